/*
 * Models the signed skin catalog and fetches the files it refers to. KatalogLader picks a source
 * and downloads the catalog and its ".sig" file through Quellen. It verifies the signature before
 * parsing, runs Katalog.Pruefen and caches the accepted bytes. On any failure it falls back to the
 * cached catalog, which is verified again whenever it is read. Quellen resolves paths relative to
 * the catalog, allows only https for web sources, and enforces size limits while reading into
 * memory or streaming to a file. SkinTyp and KatalogSkin decide which entries can be applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace DalveVik.Skins {

    /// <summary>Was dieses Programm überhaupt kann. Nur das wird als anwendbar angeboten.</summary>
    public static class SkinTyp {
        public const string Icons = "icons";
        public const string Hintergrund = "wallpaper";
        public const string Mauszeiger = "cursor";
        public const string Video = "video";
        public static readonly string[] Unterstuetzt = { Icons, Hintergrund, Mauszeiger, Video };
        /// <summary>
        /// Exact, case-sensitive match against the four constants, so "icons" is applicable but
        /// "Icons" is not.
        /// </summary>
        public static bool KannAnwenden(string t) { return Unterstuetzt.Contains(t); }
        /// <summary>
        /// Returns the plural display name; an unknown type is shown as its raw string.
        /// </summary>
        public static string Name(string t) {
            switch (t) {
                case Icons: return "Icons";
                case Hintergrund: return "Hintergründe";
                case Mauszeiger: return "Mauszeiger";
                case Video: return "Videohintergründe";
                default: return t;
            }
        }
        /// <summary>Einzahl für die Typzeile im Kopf: Typ und Name stimmen dann auch bei Doppelwörtern.</summary>
        public static string NameEinzahl(string t) {
            switch (t) {
                case Icons: return "Icon Skin";
                case Hintergrund: return "Hintergrund Skin";
                case Mauszeiger: return "Mauszeiger Skin";
                case Video: return "Video Skin";
                default: return "Skin";
            }
        }
    }

    /// <summary>Paket zu einem Katalogeintrag.</summary>
    [DataContract]
    public sealed class PaketInfo {
        [DataMember(Name = "url")] public string Url;
        /// <summary>
        /// Katalog.Pruefen requires a positive value whenever a package is given.
        /// </summary>
        [DataMember(Name = "bytes")] public long Bytes;
        /// <summary>
        /// Katalog.Pruefen requires exactly 64 lowercase hex digits here.
        /// </summary>
        [DataMember(Name = "sha256")] public string Sha256;
    }

    [DataContract]
    public sealed class KatalogSkin {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "typ")] public string Typ;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "titel_de")] public string Titel;
        [DataMember(Name = "beschreibung")] public string Beschreibung;
        [DataMember(Name = "vorschau")] public string Vorschau;
        [DataMember(Name = "vorschau_sha256")] public string VorschauSha256;
        [DataMember(Name = "paket")] public PaketInfo Paket;
        [DataMember(Name = "min_programm_version")] public string MinProgramm;
        [DataMember(Name = "neu")] public bool Neu;
        [DataMember(Name = "platzhalter")] public bool Platzhalter;
        [DataMember(Name = "hinweis")] public string Hinweis;
        [DataMember(Name = "bald")] public bool Bald;
        [DataMember(Name = "video_fassungen")] public List<VideoFassungKatalog> VideoFassungen;
        /// <summary>Standbild zu einem Bild Skin, getrennt vom Programmauszug.</summary>
        [DataMember(Name = "poster")] public string Poster;
        [DataMember(Name = "poster_sha256")] public string PosterSha256;
        [DataMember(Name = "poster_bytes")] public long PosterBytes;
        [DataMember(Name = "ersteller")] public string Ersteller;
        /// <summary>Wann der Skin gemacht wurde. Feststehende Angabe im Eintrag, nicht die Dateizeit.</summary>
        [DataMember(Name = "erstellt_am")] public string ErstelltAm;
        /// <summary>Kurze Vorschau als eigene Datei.</summary>
        [DataMember(Name = "vorschau_clip")] public string VorschauClip;
        [DataMember(Name = "vorschau_clip_sha256")] public string VorschauClipSha256;
        [DataMember(Name = "vorschau_clip_bytes")] public long VorschauClipBytes;
        /// <summary>Als „3840x2160“ gemeldet. Fehlt das Feld oder ist die Angabe offen, bleibt der Skin nutzbar.</summary>
        [DataMember(Name = "aufloesung")] public string Aufloesung;

        /// <summary>Braucht der Skin eine neuere Programmversion?</summary>
        public bool BrauchtUpdate {
            // True when MinProgramm parses as a version above Marke.Version (for example "2.1"
            // against "2.0.5"), or when the type is not one SkinTyp can apply. An unparseable
            // MinProgramm is ignored.
            get {
                System.Version v;
                return (!string.IsNullOrEmpty(MinProgramm) && System.Version.TryParse(MinProgramm, out v) && v > System.Version.Parse(Marke.Version))
                    || !SkinTyp.KannAnwenden(Typ);
            }
        }

        /// <summary>
        /// Versteht nur „BreitexHoehe“ mit ganzen Zahlen. Jede andere Schreibweise wird still
        /// überlesen, ohne den Skin zu verweigern.
        /// </summary>
        public bool AufloesungLesen(out int breite, out int hoehe) {
            // The outputs start at zero, but a failure at a later step can leave an already parsed
            // width in breite, so the values count only when true is returned.
            breite = hoehe = 0;
            if (string.IsNullOrWhiteSpace(Aufloesung)) return false;
            // For example, " 3840×2160 " becomes "3840x2160" and splits into 3840 and 2160,
            // whereas "3840x2160x1" has three parts and fails.
            var t = Aufloesung.Trim().ToLowerInvariant().Replace('×', 'x');
            var teile = t.Split('x');
            if (teile.Length != 2) return false;
            if (!int.TryParse(teile[0].Trim(), out breite)) return false;
            if (!int.TryParse(teile[1].Trim(), out hoehe)) return false;
            // Each side must lie between 1 and 16384; out-of-range values still return false
            // without raising an error.
            return breite > 0 && hoehe > 0 && breite <= 16384 && hoehe <= 16384;
        }
    }

    [DataContract]
    public sealed class Katalog {
        [DataMember(Name = "format")] public int Format;
        /// <summary>
        /// Sequence counter: KatalogLader rejects a downloaded catalog whose Seq is lower than that
        /// of the cached one.
        /// </summary>
        [DataMember(Name = "seq")] public long Seq;
        [DataMember(Name = "erstellt")] public string Erstellt;
        [DataMember(Name = "skins")] public List<KatalogSkin> Skins = new List<KatalogSkin>();
        /// <summary>Woher geladen - Pfad oder https-Adresse - damit Paketpfade relativ aufgelöst werden.</summary>
        [IgnoreDataMember] public string Quelle;
        /// <summary>
        /// Set, together with Hinweis, only when Laden falls back to the cached catalog.
        /// </summary>
        [IgnoreDataMember] public bool AusCache;
        [IgnoreDataMember] public string Hinweis;

        /// <summary>
        /// Allows 2 to 48 characters: a lowercase letter or digit, then lowercase letters, digits
        /// or hyphens. "abc-1" passes; a single character or any uppercase letter fails.
        /// </summary>
        static readonly Regex IdMuster = new Regex("^[a-z0-9][a-z0-9-]{1,47}$");
        static readonly Regex VersionMuster = new Regex(@"^[0-9]{1,4}(\.[0-9]{1,4}){0,3}$");
        /// <summary>
        /// A SHA-256 digest written as exactly 64 lowercase hex digits.
        /// </summary>
        static readonly Regex ShaMuster = new Regex("^[0-9a-f]{64}$");

        public static bool IdOk(string id) { return id != null && IdMuster.IsMatch(id); }

        /// <summary>
        /// Throws InvalidDataException at the first problem, so a catalog is either accepted whole
        /// or not at all. The entries are checked in order before VideoKatalog.Pruefen runs.
        /// </summary>
        public void Pruefen() {
            if (Format != 1) throw new InvalidDataException("Unbekanntes Katalogformat " + Format);
            if (Seq <= 0) throw new InvalidDataException("Katalog ohne Zähler");
            var ids = new HashSet<string>();
            foreach (var s in Skins) {
                // HashSet.Add returns false for a second occurrence, so a duplicate id fails just
                // like a malformed one.
                if (!IdOk(s.Id) || !ids.Add(s.Id)) throw new InvalidDataException("Ungültige Skin Kennung " + s.Id);
                if (s.Version == null || !VersionMuster.IsMatch(s.Version)) throw new InvalidDataException("Ungültige Version bei " + s.Id);
                if (string.IsNullOrEmpty(s.Typ) || string.IsNullOrEmpty(s.Titel)) throw new InvalidDataException("Unvollständiger Eintrag " + s.Id);
                // A missing package is allowed, but a present one needs a positive size, a valid
                // digest and a URL.
                if (s.Paket != null && (s.Paket.Bytes <= 0 || s.Paket.Sha256 == null || !ShaMuster.IsMatch(s.Paket.Sha256) || string.IsNullOrEmpty(s.Paket.Url)))
                    throw new InvalidDataException("Ungültige Paketangaben bei " + s.Id);
            }
            VideoKatalog.Pruefen(this);
        }

        /// <summary>Quellen dürfen absolut (https://…) oder relativ zum Katalog angegeben sein.</summary>
        public string Aufloesen(string relativ) { return Quellen.Aufloesen(Quelle, relativ); }
    }

    /// <summary>Erreicht die Datei aus dem Internet oder von einem freigegebenen Ordner aus.</summary>
    public static class Quellen {
        public static bool IstWeb(string q) {
            // The prefix check is case-insensitive. Plain http also counts as web here, so Holen
            // and StromInDatei can reject it explicitly instead of opening it as a file path.
            return q != null && (q.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                              || q.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
        }

        public static string Aufloesen(string katalogDatei, string relativ) {
            // Empty input yields null rather than the catalog's own location.
            if (string.IsNullOrEmpty(relativ)) return null;
            if (IstWeb(relativ)) return relativ; // absolut
            // Any relative path containing ".." is refused with InvalidDataException.
            if (relativ.Contains("..")) throw new InvalidDataException("Ungültiger Pfad " + relativ);
            // Standard URI resolution replaces the last segment of the catalog address; for
            // example, a catalog at .../skins/katalog.json and "pakete/a.zip" give
            // .../skins/pakete/a.zip.
            if (IstWeb(katalogDatei)) return new Uri(new Uri(katalogDatei), relativ).ToString();
            // For a catalog in a local or shared folder, forward slashes become the platform
            // separator and the path is joined to the catalog's directory.
            return Path.Combine(Path.GetDirectoryName(katalogDatei), relativ.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Reads the whole source into memory. Here maxBytes is only an upper bound, and shorter
        /// content is returned as it is.
        /// </summary>
        public static byte[] Holen(string quelle, long maxBytes, Action<long> fortschritt = null) {
            if (IstWeb(quelle)) {
                if (!quelle.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Nur sichere Verbindungen (https) sind erlaubt.");
                // Adds TLS 1.2 to the process-wide allowed protocols without removing the others.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var r = (HttpWebRequest)WebRequest.Create(quelle);
                r.UserAgent = "DalveVik Skins/" + Marke.Version;
                r.Timeout = 30000; r.ReadWriteTimeout = 60000;
                // With automatic decompression, the size limit applies to the decompressed bytes
                // read from the stream.
                r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (var a = (HttpWebResponse)r.GetResponse())
                using (var s = a.GetResponseStream()) return Lesen(s, maxBytes, fortschritt);
            }
            using (var f = File.OpenRead(quelle)) return Lesen(f, maxBytes, fortschritt);
        }

        /// <summary>Wie <see cref="Holen"/>, schreibt aber Block für Block auf die Platte statt
        /// den ganzen Inhalt ins Speicherfeld zu ziehen. Für weite Pakete; die ganze Datei
        /// lag sonst mit einem Mal im Arbeitsspeicher.</summary>
        public static void StromInDatei(string quelle, string zieldatei, long maxBytes, Action<long> fortschritt = null) {
            var ziel = zieldatei;
            Directory.CreateDirectory(Path.GetDirectoryName(ziel));
            // The download goes to a ".teil" file first; the target is replaced only after a
            // transfer whose length matched exactly.
            var tmp = ziel + ".teil";
            try {
                if (IstWeb(quelle)) {
                    if (!quelle.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Nur sichere Verbindungen (https) sind erlaubt.");
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    var r = (HttpWebRequest)WebRequest.Create(quelle);
                    r.UserAgent = "DalveVik Skins/" + Marke.Version;
                    // The read/write timeout is 120 s instead of Holen's 60 s, for large packages.
                    r.Timeout = 30000; r.ReadWriteTimeout = 120000;
                    r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    using (var a = (HttpWebResponse)r.GetResponse())
                    using (var s = a.GetResponseStream()) Schreib(s, tmp, maxBytes, fortschritt);
                } else using (var f = File.OpenRead(quelle)) Schreib(f, tmp, maxBytes, fortschritt);
                if (File.Exists(ziel)) File.Delete(ziel);
                File.Move(tmp, ziel);
            } catch {
                // The using block has already closed the temporary file, so it can be deleted
                // before the exception is rethrown.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Unlike Lesen, the length must equal max exactly. With max 1000, a 999-byte stream throws
        /// "unvollständig", and a 1001-byte one throws as soon as the block that crosses 1000 is
        /// counted.
        /// </summary>
        static void Schreib(Stream s, string tmp, long max, Action<long> fortschritt) {
            using (var ziel = File.Create(tmp)) {
                var puffer = new byte[81920]; int n;
                long gesamt = 0;
                while ((n = s.Read(puffer, 0, puffer.Length)) > 0) {
                    // VideoAbbruch.Pruefen runs once per block, before the block is counted or
                    // written.
                    VideoAbbruch.Pruefen();
                    gesamt += n; if (gesamt > max) throw new InvalidDataException("Datei ist größer als erwartet.");
                    ziel.Write(puffer, 0, n);
                    // Progress reports the cumulative byte count, not the block size.
                    if (fortschritt != null) fortschritt(gesamt);
                }
                if (gesamt != max) throw new InvalidDataException("Datei ist unvollständig.");
            }
        }

        static byte[] Lesen(Stream s, long max, Action<long> fortschritt) {
            using (var ms = new MemoryStream()) {
                var puffer = new byte[81920]; int n;
                long gesamt = 0;
                while ((n = s.Read(puffer, 0, puffer.Length)) > 0) {
                    VideoAbbruch.Pruefen();
                    gesamt += n; if (gesamt > max) throw new InvalidDataException("Datei ist größer als erwartet.");
                    ms.Write(puffer, 0, n);
                    if (fortschritt != null) fortschritt(gesamt);
                }
                return ms.ToArray();
            }
        }
    }

    public static class KatalogLader {
        /// <summary>
        /// Precedence: a "/katalog=" argument (prefix matched case-insensitively), then the
        /// ALREZO_KATALOG environment variable, then the built-in address.
        /// </summary>
        public static string Quelle(string[] args) {
            var a = args != null ? args.FirstOrDefault(x => x.StartsWith("/katalog=", StringComparison.OrdinalIgnoreCase)) : null;
            // Nine is the length of "/katalog="; surrounding quotes are trimmed off the rest.
            if (a != null) return a.Substring(9).Trim('"');
            var env = Environment.GetEnvironmentVariable("ALREZO_KATALOG");
            if (!string.IsNullOrEmpty(env)) return env;
            return "https://download.katalogdienst.example/windows/katalog.json";
        }

        /// <summary>
        /// An upper bound of 2 MiB for the catalog; its signature file is limited to 4096 bytes
        /// below.
        /// </summary>
        const long MaxKatalog = 2 * 1024 * 1024;

        /// <summary>
        /// Lädt und prüft den Katalog. Bei jedem Netzfehler wird der zuletzt
        /// gespeicherte und geprüfte Katalog verwendet.
        /// </summary>
        public static Katalog Laden(string quelle) {
            // The cache is loaded before the download because both the Seq check and the offline
            // fallback need it.
            Katalog cache = null;
            // A damaged or unverifiable cache is only logged; loading continues without a
            // fallback.
            try { cache = AusCache(); } catch (Exception ce) { Log.Schreiben("Cache unbrauchbar: " + ce.Message); }
            try {
                var bytes = Quellen.Holen(quelle, MaxKatalog);
                var sigRoh = Quellen.Holen(quelle + ".sig", 4096);
                // The signature file is base64 text, and surrounding whitespace is trimmed before
                // decoding.
                var sig = System.Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(sigRoh).Trim());
                // Pruefen verifies the signature before deserializing, so a mismatch throws before
                // any JSON is read.
                var k = Pruefen(bytes, sig);
                // A validly signed catalog with a lower Seq than the cached one is rejected, which
                // leads to the cache fallback below; an equal Seq is accepted.
                if (cache != null && k.Seq < cache.Seq)
                    throw new InvalidDataException("Der Katalog ist älter als der zuletzt geprüfte (" + k.Seq + " statt " + cache.Seq + ").");
                Directory.CreateDirectory(Pfade.KatalogCache);
                // The cache holds the exact signed bytes and the signature re-encoded as base64,
                // so AusCache can verify them again.
                File.WriteAllBytes(Path.Combine(Pfade.KatalogCache, "katalog.json"), bytes);
                File.WriteAllText(Path.Combine(Pfade.KatalogCache, "katalog.json.sig"), Convert.ToBase64String(sig));
                File.WriteAllText(Path.Combine(Pfade.KatalogCache, "quelle.txt"), quelle);
                k.Quelle = quelle;
                Log.Schreiben("Katalog geladen seq " + k.Seq + " mit " + k.Skins.Count + " Skins");
                return k;
            } catch (Exception e) {
                // Every failure takes this path, whether from the network, the size limit, the
                // signature, validation or the Seq check.
                Log.Schreiben("Katalog nicht geladen: " + e.Message);
                if (cache != null) { cache.AusCache = true; cache.Hinweis = "Offline. Gezeigt wird der zuletzt geprüfte Katalog."; return cache; }
                throw;
            }
        }

        /// <summary>
        /// Returns null only when no cached catalog exists; a missing signature file or a failed
        /// check throws.
        /// </summary>
        public static Katalog AusCache() {
            var datei = Path.Combine(Pfade.KatalogCache, "katalog.json");
            var sigDatei = datei + ".sig";
            if (!File.Exists(datei)) return null;
            var k = Pruefen(File.ReadAllBytes(datei), SigLesen(File.ReadAllBytes(sigDatei)));
            var qd = Path.Combine(Pfade.KatalogCache, "quelle.txt");
            // Without quelle.txt, the built-in default address serves as the base for relative
            // paths.
            k.Quelle = File.Exists(qd) ? File.ReadAllText(qd).Trim() : "https://download.katalogdienst.example/windows/katalog.json";
            return k;
        }

        /// <summary>
        /// Der Katalog kommt in Textform mit einer zweiten Datei, die sein Siegel trägt.
        /// </summary>
        static byte[] SigLesen(byte[] roh) {
            return System.Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(roh).Trim());
        }

        public static Katalog Pruefen(byte[] daten, byte[] sig) {
            // P256.Pruefen checks the raw bytes against the public key embedded here, and only
            // then is the catalog parsed and run through Katalog.Pruefen.
            if (!P256.Pruefen(daten, sig, Convert.FromBase64String("BBAkQjHh9RGDxT4n7oVrKUTyftOyo4vzAGMV7JEgf2wyIo2yz8K59FzqXF63Sma+N7Ym2OmquoQD9decNATxHg4=")))
                throw new InvalidDataException("Die Signatur des Katalogs stimmt nicht. Er wird nicht verwendet.");
            var k = Json.AusBytes<Katalog>(daten);
            k.Pruefen();
            return k;
        }
    }
}
