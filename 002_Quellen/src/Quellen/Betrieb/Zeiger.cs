/*
 * Checks cursor file bytes before they are taken over: null means the data is acceptable,
 * otherwise the result is a German error message. Pruefen chooses the check by extension. Data for
 * .cur goes straight to Cur. Data for .ani goes to Ani, which walks the RIFF chunks and runs Cur
 * on every embedded icon chunk. Any other extension passes without a check. The readers U32, U16
 * and Id read little-endian values at absolute offsets, so a read past the end of the array
 * throws, and Pruefen turns that into an unreadable-file message.
 */
using System;
using System.IO;

namespace DalveVik.Skins
{
    // Prüft Mauszeigerdateien (.cur und .ani), bevor sie übernommen werden.
    public static class Zeiger
    {
        // Windows lädt höchstens vier Größen pro Bild.
        public const int MaxGroessenProBild = 4;

        // `null` heißt: die Datei ist fehlerfrei.
        public static string Pruefen(string name, byte[] d)
        {
            try
            {
                // A null name gives an empty extension, which matches neither case, so the data is
                // accepted.
                string e = Path.GetExtension(name ?? "").ToLowerInvariant();
                if (e == ".cur")
                    return Cur(d, 0, d.Length, name);
                if (e == ".ani")
                    return Ani(d, name);
                return null;
            }
            catch (Exception ex)
            {
                return "Mauszeiger " + name + " ist nicht lesbar: " + ex.Message;
            }
        }

        static uint U32(byte[] d, int o) { return BitConverter.ToUInt32(d, o); }
        static ushort U16(byte[] d, int o) { return BitConverter.ToUInt16(d, o); }
        static string Id(byte[] d, int o) { return System.Text.Encoding.ASCII.GetString(d, o, 4); }

        /// <summary>
        /// Checks a cursor directory that starts at offset o and is len bytes long. Entry offsets
        /// are compared against len, so they count from o, which lets Ani check cursors embedded in
        /// a larger array.
        /// </summary>
        static string Cur(byte[] d, int o, int len, string name)
        {
            // The 6-byte header plus one 16-byte directory entry is the smallest cursor that can
            // hold an image.
            if (len < 6 + 16)
                return "Mauszeiger " + name + " ist zu kurz.";
            // The reserved word must be 0 and the type must be 2, which marks a cursor rather than
            // an icon in this format.
            if (U16(d, o) != 0 || U16(d, o + 2) != 2)
                return "Mauszeiger " + name + " ist keine Zeigerdatei.";
            int n = U16(d, o + 4);
            if (n < 1)
                return "Mauszeiger " + name + " enthält kein Bild.";
            // For example, n = 3 needs 6 + 48 = 54 bytes for the directory alone.
            if (6 + 16 * n > len)
                return "Mauszeiger " + name + " ist beschädigt.";
            for (int i = 0; i < n; i++)
            {
                int c = o + 6 + 16 * i;
                uint size = U32(d, c + 8);
                // Bytes 8 to 11 of an entry hold the image size and bytes 12 to 15 its offset. The
                // sum is taken as long, so two large uint values cannot wrap around and slip past
                // the length check.
                if ((long)U32(d, c + 12) + size > len || size == 0)
                    return "Mauszeiger " + name + " ist beschädigt.";
            }
            return null;
        }

        // ANI: RIFF `ACON` mit `anih`, `seq ` und `LIST fram icon`.
        // Je Bild können mehrere Größen liegen, Windows nimmt je Größe eine.
        static string Ani(byte[] d, string name)
        {
            if (d.Length < 12 || Id(d, 0) != "RIFF" || Id(d, 8) != "ACON")
                return "Animierter Mauszeiger " + name + " ist keine ANI Datei.";
            // The RIFF size counts from byte 8. The walk is clamped to the array, so a declared
            // size larger than the file cannot push reads beyond it.
            int end = (int)Math.Min(d.Length, 8L + U32(d, 4));
            int p = 12;
            int icons = 0;
            bool anih = false;
            while (p + 8 <= end)
            {
                string id = Id(d, p);
                // A size above int.MaxValue turns negative after the cast and is rejected as
                // damaged.
                int size = (int)U32(d, p + 4);
                if (size < 0 || p + 8L + size > end)
                    return "Animierter Mauszeiger " + name + " ist beschädigt.";
                if (id == "anih") anih = true;
                if (id == "LIST" && size >= 4 && Id(d, p + 8) == "fram")
                {
                    int q = p + 12;
                    int le = p + 8 + size;
                    while (q + 8 <= le)
                    {
                        string fid = Id(d, q);
                        int fs = (int)U32(d, q + 4);
                        if (fs < 0 || q + 8L + fs > le)
                            return "Animierter Mauszeiger " + name + " ist beschädigt.";
                        if (fid == "icon")
                        {
                            icons++;
                            string msg = Cur(d, q + 8, fs, name);
                            if (msg != null) return msg;
                            // The image count of the embedded cursor directory, already checked by
                            // Cur above, is the number of sizes in this frame.
                            int groessen = U16(d, q + 8 + 4);
                            if (groessen > MaxGroessenProBild)
                                return "Animierter Mauszeiger " + name + " hat "
                                    + groessen + " Größen pro Bild. Windows lädt höchstens "
                                    + MaxGroessenProBild + ".";
                        }
                        // RIFF pads odd-sized chunks to an even length: a 5-byte chunk moves q by
                        // 8 + 5 + 1 = 14.
                        q += 8 + fs + (fs & 1);
                    }
                }
                p += 8 + size + (size & 1);
            }
            // Both checks run after the walk, so a file with valid frames but no anih chunk is
            // still rejected.
            if (!anih)
                return "Animierter Mauszeiger " + name + " hat keinen ANI Kopf.";
            if (icons == 0)
                return "Animierter Mauszeiger " + name + " enthält kein Bild.";
            return null;
        }
    }
}
