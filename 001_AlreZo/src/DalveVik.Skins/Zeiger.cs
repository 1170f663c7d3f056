/*
 * Checks that data for a system pointer really has the layout of a Windows cursor. A .cur file is
 * checked by its directory header; an .ani file is checked by walking its RIFF chunks and checking
 * each embedded frame as a cursor. Pruefen picks the check by extension and turns any exception,
 * such as a read past the array end, into a German message. Files with other extensions pass
 * unchecked.
 */
using System;
using System.IO;
using System.Text;

namespace DalveVik.Skins {
    // Dateien, die in den Pfad eines Systemzeigers gelegt werden, muessen
    // echte Mauszeiger sein.
    public static class Zeiger {
        /// <summary>
        /// Limit on the number of images per animation frame, also quoted in the error message.
        /// </summary>
        public const int MaxGroessenProBild = 4;

        // Gibt einen deutschen Grund zurück, falls der Zeiger nicht
        // verwendet werden kann, sonst null.
        public static string Pruefen(string name, byte[] d) {
            try {
                string erweiterung = Path.GetExtension(name ?? "").ToLowerInvariant();
                if (erweiterung == ".cur")
                    return Cur(d, 0, d.Length, name);
                if (erweiterung == ".ani")
                    return Ani(d, name);
                return null;
            } catch (Exception e) {
                return "Mauszeiger " + name + " ist nicht lesbar: " + e.Message;
            }
        }

        private static uint U32(byte[] d, int o) { return BitConverter.ToUInt32(d, o); }
        private static ushort U16(byte[] d, int o) { return BitConverter.ToUInt16(d, o); }
        private static string Id(byte[] d, int o) { return Encoding.ASCII.GetString(d, o, 4); }

        /// <summary>
        /// Checks a cursor that starts at offset o and spans len bytes. The 22-byte minimum is the
        /// 6-byte header plus one 16-byte directory entry. The header must have reserved 0 and type
        /// 2, followed by an image count of at least 1.
        /// </summary>
        private static string Cur(byte[] d, int o, int len, string name) {
            if (len < 22)
                return "Mauszeiger " + name + " ist zu kurz.";
            if (U16(d, o) != 0 || U16(d, o + 2) != 2)
                return "Mauszeiger " + name + " ist keine Zeigerdatei.";
            int n = U16(d, o + 4);
            if (n < 1)
                return "Mauszeiger " + name + " enthält kein Bild.";
            if (6 + 16 * n > len)
                return "Mauszeiger " + name + " ist beschädigt.";
            for (int i = 0; i < n; i++) {
                int k = o + 6 + 16 * i;
                // Each entry holds the image size at +8 and its offset at +12, measured from the
                // cursor start. Both are added as ulong, so a huge offset cannot wrap. Example:
                // len 1000, offset 900 and size 200 fail because 1100 > 1000.
                uint laenge = U32(d, k + 8);
                if (U32(d, k + 12) + (ulong)laenge > (ulong)len || laenge == 0)
                    return "Mauszeiger " + name + " ist beschädigt.";
            }
            return null;
        }

        private static string Ani(byte[] d, string name) {
            if (d.Length < 12 || Id(d, 0) != "RIFF" || Id(d, 8) != "ACON")
                return "Animierter Mauszeiger " + name + " ist keine ANI Datei.";
            // The end is the declared RIFF size plus the 8-byte header, but never past the array.
            // Trailing bytes are ignored, and a shorter file is walked only as far as it goes.
            int ende = (int)Math.Min((long)d.Length, 8 + U32(d, 4));
            int o = 12, bilder = 0;
            bool kopf = false;
            while (o + 8 <= ende) {
                string kennung = Id(d, o);
                int groesse = (int)U32(d, o + 4);
                // A size that turns negative after the cast, or that runs past the end, marks the
                // file as damaged; the sum is done in long so it cannot overflow.
                if (groesse < 0 || o + 8L + groesse > ende)
                    return "Animierter Mauszeiger " + name + " ist beschädigt.";
                if (kennung == "anih")
                    kopf = true;
                // Only a LIST chunk of type fram is searched for frames; its subchunks start after
                // the 4-byte list type.
                if (kennung == "LIST" && groesse >= 4 && Id(d, o + 8) == "fram") {
                    int p = o + 12;
                    int listenende = o + 8 + groesse;
                    while (p + 8 <= listenende) {
                        string teil = Id(d, p);
                        int teillaenge = (int)U32(d, p + 4);
                        if (teillaenge < 0 || p + 8L + teillaenge > listenende)
                            return "Animierter Mauszeiger " + name + " ist beschädigt.";
                        if (teil == "icon") {
                            bilder++;
                            string grund = Cur(d, p + 8, teillaenge, name);
                            if (grund != null)
                                return grund;
                            // The image count sits at +4 of the embedded cursor, which Cur has
                            // already checked.
                            int groessen = U16(d, p + 8 + 4);
                            if (groessen > MaxGroessenProBild)
                                return "Animierter Mauszeiger " + name + " hat " + groessen +
                                    " Größen pro Bild. Windows lädt höchstens " +
                                    MaxGroessenProBild + ".";
                        }
                        // Chunks are padded to an even length, so a 5-byte chunk advances by 8 + 5
                        // + 1 = 14.
                        p += 8 + teillaenge + (teillaenge & 1);
                    }
                }
                o += 8 + groesse + (groesse & 1);
            }
            // Both an anih header chunk and at least one icon frame are required.
            if (!kopf)
                return "Animierter Mauszeiger " + name + " hat keinen ANI Kopf.";
            if (bilder == 0)
                return "Animierter Mauszeiger " + name + " enthält kein Bild.";
            return null;
        }
    }
}
