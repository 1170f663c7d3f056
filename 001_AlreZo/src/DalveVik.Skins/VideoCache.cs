/*
 * Fetches and checks the video versions and posters of catalogue skins in a cache laid out as
 * root, skin id, version, then "video" plus version id, or "poster". Downloads go to a ".teil"
 * file that is renamed to the final name only after its length and SHA-256 hash match the
 * catalogue. A failed download removes the partial file and rethrows. Once a video version is
 * present, every other version folder under the same "video" folder is deleted where possible. The
 * chosen files can be recorded in video_lokal.json, and folder scans find finished files without
 * that record.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace DalveVik.Skins
{
    public static class VideoCache
    {
        /// <summary>
        /// A version becomes one path segment, so it must be non-empty and free of "..", slashes,
        /// backslashes, colons and invalid file-name characters. For example, "1.2" passes, while
        /// "1/2" and "..x" fail.
        /// </summary>
        public static bool VersionOk(string version)
        {
            if (string.IsNullOrEmpty(version) || version.Contains("..")) return false;
            if (version.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0) return false;
            return version.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        public static string Ordner(string wurzel, string skinId, string version, string fassungId)
        {
            // Checking all three parts keeps the result inside the root. Any bad part throws
            // instead of returning a path.
            if (!Katalog.IdOk(skinId) || !Katalog.IdOk(fassungId) || !VersionOk(version))
                throw new InvalidDataException("Ungültige Fassung");
            string basis = wurzel ?? Pfade.Designs;
            return Path.Combine(basis, skinId, version, "video", fassungId);
        }

        public static string Sicherstellen(Katalog k, KatalogSkin s, VideoFassungKatalog f,
            Action<long> fortschritt, string wurzel = null)
        {
            if (!VideoKatalog.Vollstaendig(f))
                throw new InvalidDataException("Diese Fassung kann nicht geladen werden.");
            string basis = wurzel ?? Pfade.Designs;
            string ordner = Ordner(basis, s.Id, s.Version, f.Id);
            Directory.CreateDirectory(ordner);
            string dateiName = DateiName(f.Url);
            if (!VideoKatalog.EndungErlaubt(dateiName, VideoKatalog.VideoEndungen))
                throw new InvalidDataException("Unerwartete Videodatei: " + dateiName);
            string ziel = Path.Combine(ordner, dateiName);
            // An existing final file with the expected length and hash is reused without
            // downloading, but the other version folders are still cleared.
            if (File.Exists(ziel) && DateiPasst(ziel, f.Bytes, f.Sha256))
            {
                // The parent of the version folder is its "video" folder, whose other subfolders
                // are deleted here.
                GeschwisterEntfernen(Path.GetDirectoryName(ordner), f.Id);
                return ziel;
            }
            string teil = ziel + ".teil";
            try
            {
                Quellen.StromInDatei(k.Aufloesen(f.Url), teil, f.Bytes, fortschritt);
                if (!DateiPasst(teil, f.Bytes, f.Sha256))
                    throw new InvalidDataException("Die Prüfsumme der Videofassung stimmt nicht. Sie wird nicht behalten.");
                // The two-argument File.Move fails when the target exists, so any old final file
                // is removed first.
                if (File.Exists(ziel)) File.Delete(ziel);
                File.Move(teil, ziel);
            }
            catch
            {
                // Removing the partial file is best effort. Its own error is ignored, so the
                // original exception is the one rethrown.
                try { if (File.Exists(teil)) File.Delete(teil); } catch { }
                throw;
            }
            GeschwisterEntfernen(Path.GetDirectoryName(ordner), f.Id);
            return ziel;
        }

        public static void LokalSchreiben(string wurzel, KatalogSkin s, VideoFassungKatalog f,
            string datei, string poster)
        {
            if (!VersionOk(s.Version) || !Katalog.IdOk(s.Id))
                throw new InvalidDataException("Ungültiger Speicherort");
            string basis = wurzel ?? Pfade.Designs;
            string ord = Path.Combine(basis, s.Id, s.Version);
            Directory.CreateDirectory(ord);
            Json.Schreiben(Path.Combine(ord, "video_lokal.json"),
                new VideoLokal { Fassung = f, Datei = datei, Poster = poster });
        }

        [DataContract]
        public sealed class VideoLokal
        {
            [DataMember] public VideoFassungKatalog Fassung;
            [DataMember] public string Datei;
            [DataMember] public string Poster;
        }

        /// <summary>
        /// Returns null for a null or empty folder without touching the disk.
        /// </summary>
        public static VideoLokal LokalLesen(string ordner)
        {
            if (string.IsNullOrEmpty(ordner)) return null;
            return Json.Lesen<VideoLokal>(Path.Combine(ordner, "video_lokal.json"));
        }

        // Ohne lesbare video_lokal.json: eine Fassung ohne fertige Videodatei (nur .teil
        // oder leer) ist unvollständig und wird mit aussortieren gelöscht.
        public static void Pruefen(string ordner, bool aussortieren)
        {
            string video = Path.Combine(ordner, "video");
            if (!Directory.Exists(video)) return;
            foreach (var d in Directory.GetDirectories(video))
            {
                if (FertigeDatei(d) != null) continue;
                Log.Schreiben("Fassung unvollständig " + d);
                if (aussortieren) OrdnerHelfer.Loeschen(d);
            }
        }

        // Die fertige Videodatei einer geladenen Fassung, gefunden ohne video_lokal.json.
        public static string LokalFallback(string ordner)
        {
            string video = Path.Combine(ordner, "video");
            if (!Directory.Exists(video)) return null;
            foreach (var d in Directory.GetDirectories(video))
            {
                string datei = FertigeDatei(d);
                if (datei != null) return datei;
            }
            return null;
        }

        /// <summary>
        /// Returns the first file, in the order Directory.GetFiles gives, whose extension is an
        /// allowed video extension, or null if there is none.
        /// </summary>
        static string FertigeDatei(string fassungOrdner)
        {
            foreach (var f in Directory.GetFiles(fassungOrdner))
                if (VideoKatalog.EndungErlaubt(f, VideoKatalog.VideoEndungen)) return f;
            return null;
        }

        public static string PosterSicherstellen(Katalog k, KatalogSkin s,
            Action<long> fortschritt, string wurzel = null)
        {
            // A skin without a fully described poster yields null rather than an error.
            if (!VideoKatalog.PosterVollstaendig(s)) return null;
            string basis = wurzel ?? Pfade.Designs;
            string ord = Path.Combine(basis, s.Id, s.Version, "poster");
            // The path is composed before this check, but the folder is created only after the
            // check passes.
            if (!VersionOk(s.Version) || !Katalog.IdOk(s.Id))
                throw new InvalidDataException("Ungültiges Poster");
            Directory.CreateDirectory(ord);
            string datei = DateiName(s.Poster);
            if (!VideoKatalog.EndungErlaubt(datei, VideoKatalog.BildEndungen))
                throw new InvalidDataException("Unerwartete Posterdatei");
            string ziel = Path.Combine(ord, datei);
            // Unlike video versions, poster downloads remove no other files.
            if (File.Exists(ziel) && DateiPasst(ziel, s.PosterBytes, s.PosterSha256)) return ziel;
            string teil = ziel + ".teil";
            try
            {
                Quellen.StromInDatei(k.Aufloesen(s.Poster), teil, s.PosterBytes, fortschritt);
                if (!DateiPasst(teil, s.PosterBytes, s.PosterSha256))
                    throw new InvalidDataException("Die Prüfsumme des Posters stimmt nicht.");
                if (File.Exists(ziel)) File.Delete(ziel);
                File.Move(teil, ziel);
            }
            catch
            {
                try { if (File.Exists(teil)) File.Delete(teil); } catch { }
                throw;
            }
            return ziel;
        }

        private static class OrdnerHelfer
        {
            /// <summary>
            /// Deletes recursively and only logs a failure, so a locked folder does not stop the
            /// caller's loop over the remaining folders.
            /// </summary>
            public static void Loeschen(string d)
            {
                try { Directory.Delete(d, true); }
                catch (Exception e) { Log.Schreiben("Fassung bleibt " + d + ": " + e.Message); }
            }
        }

        public static void GeschwisterEntfernen(string videoEltern, string behaltenId)
        {
            if (string.IsNullOrEmpty(videoEltern) || !Directory.Exists(videoEltern)) return;
            foreach (var d in Directory.GetDirectories(videoEltern))
            {
                // The kept folder is matched by exact, case-sensitive name.
                if (string.Equals(Path.GetFileName(d), behaltenId, StringComparison.Ordinal)) continue;
                OrdnerHelfer.Loeschen(d);
            }
        }

        /// <summary>
        /// Takes the last path segment of a URL after dropping any query, so "media/a/clip.mp4?t=1"
        /// gives "clip.mp4". Backslashes count as separators. An empty, "." or ".." segment, or one
        /// with invalid characters, throws.
        /// </summary>
        public static string DateiName(string url)
        {
            string u = url ?? "";
            int q = u.IndexOf('?'); if (q >= 0) u = u.Substring(0, q);
            string n = Path.GetFileName(u.Replace('\\', '/'));
            if (string.IsNullOrEmpty(n) || n == "." || n == "..")
                throw new InvalidDataException("Ungültiger Dateiname");
            if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("Ungültiger Dateiname");
            return n;
        }

        public static bool DateiPasst(string pfad, long bytes, string sha)
        {
            var fi = new FileInfo(pfad);
            // The cheap length check runs first, so a file of the wrong size is never hashed.
            if (!fi.Exists || fi.Length != bytes) return false;
            // The comparison is exact, so the catalogue hash must be in the same lowercase hex
            // form without dashes that ShaDatei produces.
            return ShaDatei(pfad) == sha;
        }

        public static string ShaDatei(string pfad)
        {
            using (var h = SHA256.Create())
            using (var f = File.OpenRead(pfad))
                return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
    }
}
