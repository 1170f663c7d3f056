/*
 * Vets a user-chosen image or video and copies it into the program's own media folder, then
 * records the copy in a JSON list. Pruefen only reads: it checks the extension and size, compares
 * the file's leading bytes with its extension, and for MP4 walks the boxes to find the video
 * codec. AufloesungPruefen applies pixel limits once the caller knows the dimensions. Kopieren
 * streams the file into a temporary file while hashing it, then renames it to a name built from
 * the hash. Laden, Speichern and BildMerken manage the list; the first two share one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalveVik.Skins
{
    // Prüfung und Kopierdienst für eigene Bilder UND Videos.
    public static class EigeneMedien
    {
        /// <summary>
        /// Pruefen applies the byte limits before reading any content, and files below MinBytes are
        /// rejected whatever their type.
        /// </summary>
        public const long VideoMaxBytes = 2147483648;     // 2 GiB
        public const long BildMaxBytes = 52428800;        // 50 MiB
        public const long MinBytes = 1024;
        /// <summary>
        /// AufloesungPruefen compares the width against the longer side and the height against the
        /// shorter side, so a portrait 4320×7680 video passes just as a 7680×4320 one does.
        /// </summary>
        public const int VideoMaxBreite = 7680;
        public const int VideoMaxHoehe = 4320;
        public const int BildMaxSeite = 16384;
        public const int BildMinSeite = 320;
        /// <summary>
        /// This is a limit on width times height: 12000×10000 is exactly 120,000,000 and passes,
        /// while 12001×10000 is rejected.
        /// </summary>
        public const long BildMaxPixel = 120000000;
        /// <summary>
        /// Kopieren needs the file size plus this reserve free on the target drive, so a 3 GiB file
        /// needs 4 GiB free.
        /// </summary>
        public const long FreiReserve = 1073741824;       // 1 GiB

        /// <summary>
        /// Each extension is stored lowercase with its dot, because Endung returns it in that form.
        /// </summary>
        public static readonly string[] VideoEndungen = new string[] { ".mp4", ".m4v", ".webm" };
        public static readonly string[] BildEndungen = new string[] { ".jpg", ".jpeg", ".png", ".webp" };
        /// <summary>
        /// For an MP4, Pruefen accepts only a codec in this list; other codecs that CodecInMoov can
        /// name are rejected.
        /// </summary>
        public static readonly string[] VideoCodecs = new string[] { "h264", "hevc" };

        public static string Ordner
        {
            // In a test run the folder sits under the test root, so tests never touch the real
            // skin data.
            get { return Path.Combine(Pfade.IstTestLauf ? Pfade.TestWurzel : Pfade.SkinsDaten, "eigene"); }
        }

        public static string ListeDatei
        {
            get { return Path.Combine(Ordner, "eigene_bilder.json"); }
        }

        public static string Filter
        {
            get
            {
                // This is a file dialog filter: each entry is a description and a
                // semicolon-separated pattern list joined by '|', and the entries are also joined
                // by '|'.
                return
                    "Bilder und Videos (MP4, WebM, JPG, PNG, WebP)|*.mp4;*.m4v;*.webm;*.jpg;*.jpeg;*.png;*.webp|" +
                    "Videos (MP4, WebM)|*.mp4;*.m4v;*.webm|" +
                    "Bilder (JPG, PNG, WebP)|*.jpg;*.jpeg;*.png;*.webp";
            }
        }

        public static string Endung(string pfad)
        {
            // A null path yields "". The result keeps the dot and is lowercased, so "Foto.JPG"
            // gives ".jpg".
            return (Path.GetExtension(pfad ?? "") ?? "").ToLowerInvariant();
        }

        public static bool IstVideoEndung(string pfad)
        {
            return VideoEndungen.Contains(Endung(pfad));
        }

        public static bool IstBildEndung(string pfad)
        {
            return BildEndungen.Contains(Endung(pfad));
        }

        // Erkennt den Dateityp am Anfang der Datei.
        public static string ArtAusKopf(byte[] k)
        {
            // Every check below reads bytes up to index 11, so shorter input is treated as
            // unknown.
            if (k == null || k.Length < 12)
            {
                return "";
            }
            if (k[0] == 0xFF && k[1] == 0xD8 && k[2] == 0xFF)
            {
                return "jpg";
            }
            if (k[0] == 0x89 && k[1] == 0x50 && k[2] == 0x4E && k[3] == 0x47 &&
                k[4] == 0x0D && k[5] == 0x0A && k[6] == 0x1A && k[7] == 0x0A)
            {
                return "png";
            }
            if (k[0] == 0x52 && k[1] == 0x49 && k[2] == 0x46 && k[3] == 0x46 &&
                k[8] == 0x57 && k[9] == 0x45 && k[10] == 0x42 && k[11] == 0x50)
            {
                return "webp";
            }
            // This check looks only at bytes 4 to 7, so it runs after the image checks and catches
            // any file with those four bytes there.
            if (k[4] == 0x66 && k[5] == 0x74 && k[6] == 0x79 && k[7] == 0x70)
            {
                return "mp4";
            }
            if (k[0] == 0x1A && k[1] == 0x45 && k[2] == 0xDF && k[3] == 0xA3)
            {
                // At most the first 64 bytes are read as ASCII. The text "webm" in them gives
                // "webm"; otherwise "mkv", which EndungPasst never accepts.
                var anfang = Encoding.ASCII.GetString(k, 0, Math.Min(k.Length, 64));
                return anfang.Contains("webm") ? "webm" : "mkv";
            }
            return "";
        }

        public static bool EndungPasst(string endung, string art)
        {
            // The art strings from ArtAusKopf are matched against the extensions they allow.
            // "mkv", "" and any other value fail for every extension.
            switch (art)
            {
                case "jpg": return endung == ".jpg" || endung == ".jpeg";
                case "png": return endung == ".png";
                case "webp": return endung == ".webp";
                case "mp4": return endung == ".mp4" || endung == ".m4v";
                case "webm": return endung == ".webm";
                default: return false;
            }
        }

        // Liest den Videocodec aus der Atomtabelle.

        public static string Mp4Codec(Stream s)
        {
            // Any read or seek exception lands in the empty catch, and the method returns "" as if
            // no codec had been found.
            try
            {
                // Only top-level boxes are walked, starting at offset 0. Each step jumps by the
                // box size to the next header.
                long pos = 0;
                long len = s.Length;
                byte[] kopf = new byte[16];
                // At most 4096 boxes are visited, and the walk ends where fewer than 8 bytes
                // remain for a header.
                for (int i = 0; i < 4096 && pos + 8 <= len; i++)
                {
                    s.Position = pos;
                    if (s.Read(kopf, 0, 8) < 8)
                    {
                        break;
                    }
                    // The first four header bytes are a big-endian size. For example, 00 00 01 00
                    // gives 256, so the next box is read 256 bytes later.
                    long groesse = ((long)kopf[0] << 24) | ((long)kopf[1] << 16) | ((long)kopf[2] << 8) | kopf[3];
                    string art = Encoding.ASCII.GetString(kopf, 4, 4);
                    int kopfLaenge = 8;
                    // A size of 1 means a 64-bit size follows in the next 8 bytes, and the header
                    // becomes 16 bytes long.
                    if (groesse == 1)
                    {
                        if (s.Read(kopf, 8, 8) < 8)
                        {
                            break;
                        }
                        groesse = 0;
                        for (int j = 8; j < 16; j++)
                        {
                            groesse = (groesse << 8) | kopf[j];
                        }
                        kopfLaenge = 16;
                    }
                    else if (groesse == 0)
                    {
                        // A size of 0 means the box runs to the end of the stream.
                        groesse = len - pos;
                    }
                    // A size smaller than its own header could not move the walk forward, so the
                    // search stops there.
                    if (groesse < kopfLaenge)
                    {
                        break;
                    }
                    if (art == "moov")
                    {
                        // At most 64 MiB of the box body is read, which bounds the allocation even
                        // when a file claims a huge box.
                        long moovLen = Math.Min(groesse - kopfLaenge, 64L << 20);
                        byte[] moov = new byte[moovLen];
                        int gelesen = 0;
                        while (gelesen < moovLen)
                        {
                            int n = s.Read(moov, gelesen, (int)(moovLen - gelesen));
                            if (n <= 0)
                            {
                                break;
                            }
                            gelesen += n;
                        }
                        // Only the bytes actually read are passed on, in case the stream ended
                        // early.
                        return CodecInMoov(moov, gelesen);
                    }
                    pos += groesse;
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Scans the buffer byte by byte from offset 4 and tests every pattern at each offset. The
        /// earliest matching offset wins, not the earlier entry in the list; "hvc1" at offset 10
        /// beats "avc1" at offset 50.
        /// </summary>
        public static string CodecInMoov(byte[] b, int n)
        {
            string[][] muster = new string[][]
            {
                new string[] { "avc1", "h264" },
                new string[] { "avc3", "h264" },
                new string[] { "hvc1", "hevc" },
                new string[] { "hev1", "hevc" },
                new string[] { "av01", "av1" },
                new string[] { "vp09", "vp9" },
                new string[] { "mp4v", "mpeg4" }
            };
            for (int i = 4; i + 4 <= n; i++)
            {
                foreach (string[] m in muster)
                {
                    if (b[i] == m[0][0] && b[i + 1] == m[0][1] && b[i + 2] == m[0][2] && b[i + 3] == m[0][3])
                    {
                        return m[1];
                    }
                }
            }
            return "";
        }

        // Die Prüfung schreibt nichts auf die Platte.
        public static MedienPruefung Pruefen(string pfad)
        {
            // The checks run in a fixed order and return at the first failure. Grund holds a
            // message for the user and Kurz a short code for the log; Ok becomes true only after
            // every check has passed.
            MedienPruefung e = new MedienPruefung();
            try
            {
                if (string.IsNullOrWhiteSpace(pfad) || !File.Exists(pfad))
                {
                    e.Grund = "Die Datei wurde nicht gefunden.";
                    e.Kurz = "fehlt";
                    return e;
                }
                string endung = Endung(pfad);
                bool video = IstVideoEndung(pfad);
                bool bild = IstBildEndung(pfad);
                if (!video && !bild)
                {
                    e.Grund = "Dieser Dateityp ist nicht erlaubt. Erlaubt sind MP4 und WebM sowie JPG, PNG und WebP.";
                    e.Kurz = "endung";
                    return e;
                }
                // The length is read before the file is opened, so an oversized file is rejected
                // without reading its content.
                long laenge = new FileInfo(pfad).Length;
                if (laenge < MinBytes)
                {
                    e.Grund = "Die Datei ist zu klein oder leer.";
                    e.Kurz = "zu-klein";
                    return e;
                }
                if (video && laenge > VideoMaxBytes)
                {
                    e.Grund = "Das Video ist größer als 2 GB.";
                    e.Kurz = "zu-gross";
                    return e;
                }
                if (bild && laenge > BildMaxBytes)
                {
                    e.Grund = "Das Bild ist größer als 50 MB.";
                    e.Kurz = "zu-gross";
                    return e;
                }
                // FileShare.Read lets other readers keep the file open during the check.
                using (FileStream s = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] kopf = new byte[64];
                    int gelesen = s.Read(kopf, 0, kopf.Length);
                    if (gelesen < kopf.Length)
                    {
                        // Shrinking the buffer to the bytes actually read keeps ArtAusKopf from
                        // judging zero bytes that never came from the file.
                        Array.Resize(ref kopf, Math.Max(0, gelesen));
                    }
                    e.Art = ArtAusKopf(kopf);
                    // A PNG renamed to .jpg is rejected here with Kurz "kopf=png". A header that
                    // matches no known type gives "kopf=unbekannt".
                    if (!EndungPasst(endung, e.Art))
                    {
                        // Der Inhalt zählt, nicht die Endung
                        e.Grund = "Der Inhalt passt nicht zur Endung " + endung + ". Die Datei wird nicht übernommen.";
                        e.Kurz = "kopf=" + (e.Art == "" ? "unbekannt" : e.Art);
                        return e;
                    }
                    // The video flag comes from the extension, which the previous check has
                    // already matched to the content.
                    e.Video = video;
                    if (e.Art == "mp4")
                    {
                        // Mp4Codec sets its own stream position, so reading the first 64 bytes
                        // here does not affect it.
                        e.Codec = Mp4Codec(s);
                        if (!VideoCodecs.Contains(e.Codec))
                        {
                            e.Grund = e.Codec == ""
                                ? "Im MP4 wurde keine Videospur gefunden."
                                : "Der Videocodec " + e.Codec.ToUpperInvariant() + " wird nicht unterstützt. Bitte H.264 (oder HEVC) verwenden.";
                            e.Kurz = "codec=" + (e.Codec == "" ? "keiner" : e.Codec);
                            return e;
                        }
                    }
                    else if (e.Art == "webm")
                    {
                        e.Codec = "webm";
                    }
                }
                e.Ok = true;
                // The success line lists the detected type, the codec if one was set, and the byte
                // count, e.g. "ok art=mp4 codec=h264 bytes=1048576".
                e.Kurz = "ok art=" + e.Art + (e.Codec != "" ? " codec=" + e.Codec : "") + " bytes=" + laenge;
                return e;
            }
            catch (Exception ex)
            {
                // Any exception during the checks, including one from FileInfo or opening the
                // file, becomes a "cannot read" result instead of escaping.
                e.Ok = false;
                e.Grund = "Die Datei ließ sich nicht lesen.";
                e.Kurz = "lesen " + ex.GetType().Name;
                return e;
            }
        }

        // Auflösung gegenprüfen.
        public static string AufloesungPruefen(bool video, int breite, int hoehe)
        {
            // Returns null when the size is acceptable, otherwise a message for the user.
            if (video)
            {
                // For a video, a width or height of zero or less counts as unknown and is let
                // through. For an image, the same values are reported as unreadable.
                if (breite <= 0 || hoehe <= 0)
                {
                    return null;
                }
                // A 1920×1080 video passes both checks: its long side 1920 is at most 7680 and its
                // short side 1080 is at most 4320.
                if (Math.Max(breite, hoehe) > VideoMaxBreite || Math.Min(breite, hoehe) > VideoMaxHoehe)
                {
                    return "Das Video ist größer als 8K (7680×4320).";
                }
                if (breite < 160 || hoehe < 90)
                {
                    return "Das Video ist zu klein (mindestens 160×90).";
                }
                return null;
            }
            if (breite <= 0 || hoehe <= 0)
            {
                return "Das Bild ließ sich nicht lesen.";
            }
            if (Math.Max(breite, hoehe) > BildMaxSeite)
            {
                return "Das Bild ist breiter oder höher als " + BildMaxSeite + " Pixel.";
            }
            // The product is computed as long so that two sides of up to 16384 cannot overflow
            // int.
            if ((long)breite * hoehe > BildMaxPixel)
            {
                return "Das Bild hat mehr als 120 Megapixel.";
            }
            // The shorter side decides, so a 4000×300 banner is rejected for being 300 pixels
            // tall.
            if (Math.Min(breite, hoehe) < BildMinSeite)
            {
                return "Das Bild ist zu klein (mindestens " + BildMinSeite + " Pixel je Seite).";
            }
            return null;
        }

        /// <summary>
        /// Builds the target name from the first 12 hex characters of the hash plus a cleaned-up
        /// stem. For example, "C:\Bilder\Mein Foto (1).JPEG" with a hash starting "abcdef012345"
        /// gives "abcdef012345_Mein_Foto__1.jpg".
        /// </summary>
        public static string KopieName(string original, string sha)
        {
            string basis = original ?? "";
            // Both separators are handled by hand, so paths with either slash style give the same
            // base name on any platform.
            int sep = Math.Max(basis.LastIndexOf('\\'), basis.LastIndexOf('/'));
            if (sep >= 0)
            {
                basis = basis.Substring(sep + 1);
            }
            string roh = Path.GetFileNameWithoutExtension(basis) ?? "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in roh)
            {
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            // Leading and trailing replacement underscores are trimmed. The stem is then capped at
            // 40 characters, and "datei" is used if nothing is left.
            string stamm = sb.ToString().Trim('_');
            if (stamm.Length > 40)
            {
                stamm = stamm.Substring(0, 40);
            }
            if (stamm.Length == 0)
            {
                stamm = "datei";
            }
            string endung = Endung(original);
            if (endung == ".jpeg")
            {
                endung = ".jpg";
            }
            // A null or short hash is tolerated: at most 12 characters are taken from whatever is
            // there.
            return (sha ?? "").Substring(0, Math.Min(12, (sha ?? "").Length)) + "_" + stamm + endung;
        }

        // Blockweise kopieren, ohne die ganze Datei im Speicher zu halten.
        public static string Kopieren(string quelle, Action<int, string> fortschritt,
            Func<bool> abbrechen, out string sha, out string fehler)
        {
            // The out values are cleared first, so on failure the caller sees sha null and a
            // message in fehler.
            sha = null;
            fehler = null;
            Directory.CreateDirectory(Ordner);
            // The source must exist. This call and CreateDirectory run outside the try blocks, so
            // their exceptions reach the caller.
            long gesamt = new FileInfo(quelle).Length;
            try
            {
                // The free-space check is best effort: a drive that is not ready, or an exception
                // here, skips it and lets the copy go ahead.
                DriveInfo lw = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Ordner)));
                if (lw.IsReady && lw.AvailableFreeSpace < gesamt + FreiReserve)
                {
                    fehler = "Auf dem Laufwerk ist nicht genug Platz frei.";
                    return null;
                }
            }
            catch
            {
            }
            // The copy goes to a uniquely named temporary file in the same folder, so the final
            // Move is a rename on the same drive and no half-written file ever carries the final
            // name.
            string zwischen = Path.Combine(Ordner, "kopie-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream fin = new FileStream(quelle, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
                           FileOptions.SequentialScan))
                using (FileStream fout = new FileStream(zwischen, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
                using (SHA256 hash = SHA256.Create())
                {
                    // Den Endpfad erst an der geöffneten Datei prüfen, damit ein
                    // Austausch der Datei zwischen Prüfung und Öffnen nicht greift.
                    if (Netzpfad.EndPfadImNetz(Netzpfad.EndPfad(fin.SafeFileHandle)))
                    {
                        fehler = Netzpfad.Text("verknuepfung-netz");
                        Log.Schreiben("EIGENE abgelehnt grund=endpfad-netz");
                    }
                    // The data is copied in 1 MiB blocks, and each block is hashed as it is
                    // written.
                    byte[] puffer = new byte[1 << 20];
                    long kopiert = 0;
                    int n;
                    int zuletzt = -1;
                    // If the end-path check has already set fehler, the loop never reads, and the
                    // temporary file is deleted below.
                    while (fehler == null && (n = fin.Read(puffer, 0, puffer.Length)) > 0)
                    {
                        if (abbrechen != null && abbrechen())
                        {
                            fehler = "abgebrochen";
                            break;
                        }
                        fout.Write(puffer, 0, n);
                        hash.TransformBlock(puffer, 0, n, null, 0);
                        kopiert += n;
                        // An empty source reports 100 percent. Otherwise the integer share is
                        // used, and progress is reported only when that percentage changes.
                        int prozent = gesamt == 0 ? 100 : (int)(kopiert * 100 / gesamt);
                        if (prozent != zuletzt)
                        {
                            zuletzt = prozent;
                            if (fortschritt != null)
                            {
                                // The copy fills the 5 to 95 range of the caller's overall
                                // progress: 50 % copied gives 5 + 45 = 50, and 100 % gives 95.
                                fortschritt(Math.Min(95, 5 + prozent * 90 / 100), "Kopie anlegen " + prozent + " %");
                            }
                        }
                    }
                    if (fehler == null)
                    {
                        // The hash is finished only on success, so sha stays null after an abort.
                        hash.TransformFinalBlock(puffer, 0, 0);
                        sha = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
                        // A byte count that differs from the length read before the copy means the
                        // source changed while it was being copied; the copy is discarded even
                        // though sha is set.
                        if (kopiert != gesamt)
                        {
                            fehler = "Die Datei hat sich beim Kopieren verändert.";
                        }
                    }
                }
                // The streams are closed before this point, so the temporary file can be deleted.
                if (fehler != null)
                {
                    try { File.Delete(zwischen); } catch { }
                    return null;
                }
                // The name depends on the content hash, so the same content copied again maps to
                // the same target file.
                string ziel = Path.Combine(Ordner, KopieName(quelle, sha));
                // Derselbe SHA256-Name darf nicht die Datei ersetzen, auf die ein
                // bereits installierter Skin schon verweist.
                if (File.Exists(ziel))
                {
                    File.Delete(zwischen);
                    return ziel;
                }
                // Move throws if the target appeared in the meantime. The catch then deletes the
                // temporary file and reports the exception type.
                File.Move(zwischen, ziel);
                return ziel;
            }
            catch (Exception ex)
            {
                try { File.Delete(zwischen); } catch { }
                fehler = "Kopieren fehlgeschlagen: " + ex.GetType().Name;
                return null;
            }
        }

        // Liegt die Datei im eigenen Ordner des Programms? Der eigene Ordner gehört
        // nur dem Programm.
        public static bool IstKopie(string pfad)
        {
            if (string.IsNullOrEmpty(pfad))
            {
                return false;
            }
            try
            {
                // The trailing separator keeps a sibling folder whose name merely starts with the
                // same text from counting as inside. The comparison ignores case.
                string ordner = Path.GetFullPath(Ordner).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return Path.GetFullPath(pfad).StartsWith(ordner, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Laden and Speichern lock this object, so reading and writing the list file never overlap
        /// within this process.
        /// </summary>
        private static readonly object Tor = new object();

        /// <summary>
        /// Always returns a usable list: a missing or unreadable file gives an empty list, and
        /// entries that are null or have no path are dropped.
        /// </summary>
        public static EigeneBilderListe Laden()
        {
            lock (Tor)
            {
                EigeneBilderListe l = File.Exists(ListeDatei) ? Json.Lesen<EigeneBilderListe>(ListeDatei) : null;
                if (l == null)
                {
                    l = new EigeneBilderListe();
                }
                if (l.Bilder == null)
                {
                    l.Bilder = new List<EigenesBild>();
                }
                l.Bilder.RemoveAll(delegate (EigenesBild b) { return b == null || string.IsNullOrEmpty(b.Pfad); });
                return l;
            }
        }

        /// <summary>
        /// Creates the folder if needed and writes the whole list.
        /// </summary>
        public static void Speichern(EigeneBilderListe l)
        {
            lock (Tor)
            {
                Directory.CreateDirectory(Ordner);
                Json.Schreiben(ListeDatei, l);
            }
        }

        /// <summary>
        /// This changes only the list in memory; Speichern must be called to keep the change.
        /// </summary>
        public static EigenesBild BildMerken(EigeneBilderListe l, string kopie, string original,
            string art, int breite, int hoehe, string sha)
        {
            // Dieselbe Kopie wird nicht doppelt geführt.
            EigenesBild vorhanden = l.Bilder.FirstOrDefault(delegate (EigenesBild x)
            {
                // Entries are matched by copy path, ignoring case. A match is updated in place and
                // keeps its Id.
                return string.Equals(x.Pfad, kopie, StringComparison.OrdinalIgnoreCase);
            });
            if (vorhanden == null)
            {
                vorhanden = new EigenesBild
                {
                    Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                };
                l.Bilder.Add(vorhanden);
            }
            // Every field is overwritten, so the last call for a path wins.
            vorhanden.Pfad = kopie;
            vorhanden.Original = original;
            vorhanden.Name = Path.GetFileName(original);
            vorhanden.Art = art;
            vorhanden.Breite = breite;
            vorhanden.Hoehe = hoehe;
            vorhanden.Sha256 = sha;
            // A copy that no longer exists is recorded with a size of 0 bytes.
            vorhanden.Bytes = File.Exists(kopie) ? new FileInfo(kopie).Length : 0;
            // The time stamp is local time in a fixed format, precise to the minute.
            vorhanden.Am = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            return vorhanden;
        }

        /// <summary>
        /// The path is lowercased, so paths that differ only in case give the same key.
        /// </summary>
        public static string BildSchluessel(string pfad)
        {
            return "bild:" + (pfad ?? "").ToLowerInvariant();
        }

        // Dateiname für eine Darstellung, abgeleitet aus Id und Darstellungstext.

        public static string AnzeigeName(string id, Darstellung d)
        {
            // A null Darstellung contributes an empty text, so the hash then depends only on the
            // id.
            string quelle = d == null ? "" : d.Text();
            using (SHA256 sha = SHA256.Create())
            {
                // The first 10 hex characters of the SHA-256 of "id|text" make the name change
                // whenever the id or the text changes.
                string kurz = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id + "|" + quelle)))
                    .Replace("-", "").ToLowerInvariant().Substring(0, 10);
                // Only ASCII letters and digits are kept from the lowercased id, up to 16 of them;
                // a null id or an id left empty falls back to "bild". For example, "Ab-12" becomes
                // "ab12", giving "eigen-ab12-<10 hex>.jpg".
                string art = new string((id ?? "bild").ToLowerInvariant()
                    .Where(delegate (char c) { return (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'); }).ToArray());
                if (art.Length == 0)
                {
                    art = "bild";
                }
                if (art.Length > 16)
                {
                    art = art.Substring(0, 16);
                }
                return "eigen-" + art + "-" + kurz + ".jpg";
            }
        }
    }
}
