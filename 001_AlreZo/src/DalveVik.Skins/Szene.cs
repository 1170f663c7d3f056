/*
 * Defines a scene made of a background, layers and particles, upgrades older saves, validates
 * scenes, and stores the scene JSON and its PNG or JPEG assets in one folder. SzeneSpeicher.Lesen
 * runs Heben, then Pruefen, then AssetsDa, so a scene is returned only after it has been upgraded
 * and has passed every check. Schreiben runs Pruefen before anything is written. Assets are named
 * by bare file name inside SzeneSpeicher.Ordner, and every check returns a German message, or null
 * on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace DalveVik.Skins
{
    /// <summary>
    /// The field defaults pass Pruefen: format 2, 8000 ms, 1920x1080 and 4 fps.
    /// </summary>
    [DataContract]
    public sealed class SzeneDokument
    {
        [DataMember] public string Id;
        [DataMember] public string Titel;
        [DataMember] public int Format = 2;
        [DataMember] public int DauerMs = 8000;
        [DataMember] public string Hintergrund;
        [DataMember] public List<SzeneEbene> Ebenen = new List<SzeneEbene>();
        /// <summary>
        /// Pruefen caps the layer list at this count, and each layer's Reihenfolge is limited to 0
        /// to 7 on its own.
        /// </summary>
        public const int MaxEbenen = 8;
        [DataMember] public string Zeitlauf;
        [DataMember] public List<SzenePartikel> Partikel = new List<SzenePartikel>();
        /// <summary>
        /// Limits both the Anzahl of a single particle entry and the sum over all entries.
        /// </summary>
        public const int MaxPartikel = 64;
        public const int MaxSchluessel = 16;
        /// <summary>
        /// Largest size of a single asset (8 MiB), enforced on upload and when files on disk are
        /// checked.
        /// </summary>
        public const int MaxAssetBytes = 8 * 1024 * 1024;
        [DataMember] public int ZielBreite = 1920;
        [DataMember] public int ZielHoehe = 1080;
        [DataMember] public int TaktFps = 4;

        /// <summary>
        /// A lowercase letter or digit comes first, then up to 40 more lowercase letters, digits,
        /// dots, underscores or hyphens, so names run from 1 to 41 characters.
        /// </summary>
        static readonly Regex NameMuster = new Regex("^[a-z0-9][a-z0-9._-]{0,40}$");

        /// <summary>
        /// The extension test ignores case but NameMuster does not, so 'bild.PNG' passes the
        /// extension test and is still rejected.
        /// </summary>
        public static bool AssetName(string name)
        {
            // Separators and colons are refused because the name is later combined with
            // SzeneSpeicher.Ordner as a plain file name.
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0) return false;
            if (name.Contains("..")) return false;
            string erw = Path.GetExtension(name).ToLowerInvariant();
            if (erw != ".png" && erw != ".jpg" && erw != ".jpeg") return false;
            return NameMuster.IsMatch(name);
        }

        /// <summary>
        /// Hebt ältere Szenen auf Format 3 und ergänzt fehlenden Zeitlauf,
        /// fehlende Ausgabegröße und fehlenden Takt.
        /// </summary>
        public static SzeneDokument Heben(SzeneDokument d)
        {
            // A null input is passed through, and SzeneSpeicher.Lesen treats that as unreadable.
            if (d == null) return null;
            if (d.Ebenen == null) d.Ebenen = new List<SzeneEbene>();
            if (d.Partikel == null) d.Partikel = new List<SzenePartikel>();
            // Kept from before the upgrade, so the log line below reports only scenes that started
            // at format 2.
            int altes = d.Format;
            if (d.Format == 1)
            {
                // Format 1 wird als Format 2 übernommen; Ebenen werden sichtbar,
                // unskaliert und nach ihrer Position geordnet.
                d.Format = 2;
                for (int i = 0; i < d.Ebenen.Count; i++)
                {
                    SzeneEbene e = d.Ebenen[i]; if (e == null) continue;
                    e.Sichtbar = true; e.Skala = 1; e.Reihenfolge = i;
                }
            }
            // Runs right after the format 1 branch, so a format 1 scene goes 1 to 2 to 3 in one
            // call. Any other format is left as it is and rejected later by Pruefen.
            if (d.Format == 2 || d.Format == 3)
            {
                if (string.IsNullOrEmpty(d.Zeitlauf)) d.Zeitlauf = "einmal";
                foreach (SzeneEbene e in d.Ebenen)
                {
                    if (e == null) continue;
                    if (e.Schluessel == null) e.Schluessel = new List<SzeneSchluessel>();
                    if (string.IsNullOrEmpty(e.Ablauf)) e.Ablauf = "einmal";
                    // Puts each layer's keys in ascending ZeitMs order.
                    e.Schluessel.Sort(delegate(SzeneSchluessel a, SzeneSchluessel b)
                    { return a == null || b == null ? 0 : a.ZeitMs.CompareTo(b.ZeitMs); });
                }
                d.Format = 3;
            }
            if (altes == 2) Log.Schreiben("SZENE format gehoben=3 von=2 schluessel=optional");
            // Only a size that is zero in both directions counts as missing. For example, 0x1080
            // stays as it is and then fails ZielOk.
            if (d.ZielBreite == 0 && d.ZielHoehe == 0)
            {
                d.ZielBreite = 160; d.ZielHoehe = 90;
                Log.Schreiben("SZENE ziel-fehlte angenommen=160x90 art=logik kein-stillschweigend-1080p");
            }
            if (d.TaktFps == 0) { d.TaktFps = 4; Log.Schreiben("SZENE takt-fehlte angenommen=4 fps kein-30"); }
            return d;
        }

        /// <summary>
        /// Accepts only exact pairs: 160x90 as 'logik', or one of four 16:9 sizes from 1280x720 to
        /// 3840x2160 as 'komposition'. Otherwise art stays null.
        /// </summary>
        public static bool ZielOk(int b, int h, out string art)
        {
            art = null;
            if (b == 160 && h == 90) { art = "logik"; return true; }
            if ((b == 1280 && h == 720) || (b == 1920 && h == 1080) || (b == 2560 && h == 1440) || (b == 3840 && h == 2160))
            { art = "komposition"; return true; }
            return false;
        }

        /// <summary>
        /// Returns the first problem in check order, or null. Format 1 is rejected here, so older
        /// scenes must go through Heben first.
        /// </summary>
        public static string Pruefen(SzeneDokument d)
        {
            if (d == null) return "Szene fehlt";
            if (d.Format != 2 && d.Format != 3) return "Unbekanntes Szenenformat";
            if (!string.IsNullOrEmpty(d.Zeitlauf) && d.Zeitlauf != "einmal" && d.Zeitlauf != "loop" && d.Zeitlauf != "pendel")
                return "Zeitlauf nur einmal, loop oder pendel";
            if (!Katalog.IdOk(d.Id)) return "Ungültige Szenenkennung";
            if (string.IsNullOrWhiteSpace(d.Titel) || d.Titel.Length > 80) return "Titel fehlt oder ist zu lang";
            if (d.DauerMs < 1000 || d.DauerMs > 60000) return "Dauer liegt außerhalb 1 bis 60 Sekunden";
            // A size of 7680 or more in either direction gets its own message before the general
            // size check.
            if (d.ZielBreite >= 7680 || d.ZielHoehe >= 4320) return "8K ist keine Szenenausgabe";
            string art; if (!ZielOk(d.ZielBreite, d.ZielHoehe, out art)) return "Ausgabegröße nicht gewählt";
            if (d.TaktFps != 1 && d.TaktFps != 2 && d.TaktFps != 4 && d.TaktFps != 8 && d.TaktFps != 24 && d.TaktFps != 30) return "Takt nur 1, 2, 4, 8 oder nach Messung 24 oder 30";
            if (!AssetName(d.Hintergrund)) return "Hintergrund ist kein zugelassenes Bild";
            if (d.Ebenen == null || d.Partikel == null) return "Ebenen oder Partikel fehlen";
            if (d.Ebenen.Count > MaxEbenen) return "Zu viele Ebenen";
            // Example: particle entries with Anzahl 40 and 30 each pass the per-entry limit, but
            // their sum of 70 exceeds MaxPartikel (64).
            int gesamt = 0;
            foreach (SzenePartikel p in d.Partikel)
            {
                if (p == null || !AssetName(p.Asset) || p.Anzahl < 0 || p.Anzahl > MaxPartikel || p.Tempo < 0 || p.Tempo > 200) return "Partikel ungültig";
                gesamt += p.Anzahl;
            }
            if (gesamt > MaxPartikel) return "Zu viele Partikel";
            foreach (SzeneEbene e in d.Ebenen)
            {
                if (e == null || string.IsNullOrWhiteSpace(e.Name) || e.Name.Length > 40) return "Ebenenname ungültig";
                if (e.Name.IndexOfAny(new char[] { '/', '\\', ':' }) >= 0) return "Ebenenname ungültig";
                if (!AssetName(e.Asset)) return "Ebenenbild ungültig";
                if (double.IsNaN(e.Skala) || double.IsInfinity(e.Skala) || e.Skala < 0.25 || e.Skala > 4) return "Skala außerhalb 0,25 bis 4";
                if (e.Reihenfolge < 0 || e.Reihenfolge > 7) return "Reihenfolge außerhalb 0 bis 7";
                if (e.X < -3840 || e.X > 7680 || e.Y < -3840 || e.Y > 7680) return "Position außerhalb des Rahmens";
                if (e.Parallax < 0 || e.Parallax > 1) return "Parallaxe außerhalb 0 bis 1";
                // The layer's window must be non-empty and lie inside the scene. With DauerMs
                // 8000, VonMs 2000 and BisMs 8000 pass, but BisMs 2000 fails.
                if (e.VonMs < 0 || e.BisMs > d.DauerMs || e.VonMs >= e.BisMs) return "Zeitverlauf ungültig";
                if (!string.IsNullOrEmpty(e.Ablauf) && e.Ablauf != "einmal" && e.Ablauf != "loop" && e.Ablauf != "pendel")
                    return "Ablauf nur einmal, loop oder pendel";
                // Keyframe and mesh checks are handed off, and their first problem is returned
                // unchanged.
                string zeitprob = SzeneZeit.Pruefen(e.Schluessel, d.DauerMs);
                if (zeitprob != null) return zeitprob;
                string netzprob = SzeneNetz.Pruefen(e.Netz, d.DauerMs);
                if (netzprob != null) return netzprob;
            }
            return null;
        }
    }

    /// <summary>
    /// Holds one szene.json and its images in a single folder, which switches to the test root
    /// during test runs.
    /// </summary>
    public static class SzeneSpeicher
    {
        public static string Ordner { get { return Path.Combine(Pfade.IstTestLauf ? Pfade.TestWurzel : Pfade.SkinsDaten, "szene"); } }
        public static string Datei { get { return Path.Combine(Ordner, "szene.json"); } }

        public static string Schreiben(SzeneDokument d)
        {
            // A scene that fails validation is not written, and the folder is not created.
            string fehler = SzeneDokument.Pruefen(d); if (fehler != null) return fehler;
            Directory.CreateDirectory(Ordner);
            Json.Schreiben(Datei, d);
            return null;
        }

        public static SzeneDokument Lesen(out string fehler)
        {
            fehler = null;
            if (!File.Exists(Datei)) { fehler = "Szene fehlt auf der Platte"; return null; }
            // Any exception from reading or upgrading turns into the same 'nicht lesbar' message.
            SzeneDokument d; try { d = SzeneDokument.Heben(Json.Lesen<SzeneDokument>(Datei)); } catch { fehler = "Szene nicht lesbar"; return null; }
            if (d == null) { fehler = "Szene nicht lesbar"; return null; }
            fehler = SzeneDokument.Pruefen(d); if (fehler != null) return null;
            // A scene that parses and validates is still refused when an asset is missing or has a
            // bad size.
            string grund = AssetsDa(d); if (grund != null) { fehler = grund; return null; }
            return d;
        }

        /// <summary>
        /// Collects the background, every layer image, and the images of particles whose Anzahl is
        /// above zero. Distinct checks a shared file only once.
        /// </summary>
        public static string AssetsDa(SzeneDokument d)
        {
            if (d == null) return "Szene fehlt";
            List<string> alle = new List<string> { d.Hintergrund };
            foreach (SzeneEbene e in d.Ebenen) alle.Add(e.Asset);
            foreach (SzenePartikel p in d.Partikel) if (p.Anzahl > 0) alle.Add(p.Asset);
            foreach (string a in alle.Distinct())
            {
                string pfad = Path.Combine(Ordner, a);
                if (!File.Exists(pfad)) return "Asset fehlt: " + a;
                // Empty files and files larger than MaxAssetBytes are refused.
                if (new FileInfo(pfad).Length <= 0 || new FileInfo(pfad).Length > SzeneDokument.MaxAssetBytes) return "Assetgröße ungültig: " + a;
            }
            return null;
        }

        /// <summary>
        /// Stores an uploaded image under its checked name and overwrites any file with the same
        /// name.
        /// </summary>
        public static string BildAblegen(string name, byte[] inhalt)
        {
            if (!SzeneDokument.AssetName(name)) return "Dateiname nicht zugelassen";
            if (inhalt == null || inhalt.Length < 8 || inhalt.Length > SzeneDokument.MaxAssetBytes) return "Bild ungültig";
            // Only the first two bytes are compared with the PNG and JPEG signatures. The rest of
            // the content is not inspected here.
            bool png = inhalt[0] == 0x89 && inhalt[1] == 0x50;
            bool jpg = inhalt[0] == 0xFF && inhalt[1] == 0xD8;
            if (!png && !jpg) return "Nur PNG oder JPEG";
            Directory.CreateDirectory(Ordner);
            File.WriteAllBytes(Path.Combine(Ordner, name), inhalt);
            // Called only after the file has been written.
            SzeneBild.CacheLeeren();
            return null;
        }
    }
}
