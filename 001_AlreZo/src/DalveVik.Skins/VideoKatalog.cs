/*
 * Describes the video variants of a catalog skin and validates them. Pruefen walks a whole catalog
 * and throws on the first broken rule. Waehlbare and Vollstaendig quietly filter out variants that
 * are not complete enough to offer. Both paths share Unsicher and SichererPfad for the size,
 * checksum and path checks, and Endung for suffix matching after a query string is stripped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace DalveVik.Skins
{
    /// <summary>
    /// Each field is bound to its JSON key through the DataMember name. Renaming a C# field keeps
    /// the format, but changing a Name string changes the key that is read.
    /// </summary>
    [DataContract]
    public sealed class VideoFassungKatalog
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "name_de")] public string Name;
        [DataMember(Name = "url")] public string Url;
        [DataMember(Name = "bytes")] public long Bytes;
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "breite")] public int Breite;
        [DataMember(Name = "hoehe")] public int Hoehe;
        [DataMember(Name = "codec")] public string Codec;
        [DataMember(Name = "profil")] public string Profil;
        [DataMember(Name = "level")] public string Level;
        [DataMember(Name = "fps")] public int Fps;
        [DataMember(Name = "dauer_ms")] public int DauerMs;
        [DataMember(Name = "pix_fmt")] public string PixFmt;
        [DataMember(Name = "ton")] public bool Ton;
    }

    public static class VideoKatalog
    {
        /// <summary>
        /// Upper size bound used by Vollstaendig and Unsicher. It is 2^31 bytes, one more than
        /// int.MaxValue, which is why Bytes is a long.
        /// </summary>
        public const long MaxBytes = 2147483648L;

        public static readonly string[] VideoEndungen = new[] { ".mp4", ".m4v", ".h264", ".264" };
        public static readonly string[] BildEndungen = new[] { ".png", ".jpg", ".jpeg" };

        /// <summary>
        /// A null catalog passes unchecked. For each skin, a video as preview, variants on a
        /// non-video skin or an incomplete poster throw at once. Then each variant is checked for
        /// unsafe values and for a duplicate id within that skin.
        /// </summary>
        public static void Pruefen(Katalog k)
        {
            if (k == null) return;
            foreach (var s in k.Skins)
            {
                if (!string.IsNullOrEmpty(s.Vorschau) && IstVideoEndung(s.Vorschau))
                    throw new InvalidDataException("Die Miniatur von " + s.Id + " muss ein Standbild sein, kein Video.");
                if (s.Typ != "video" && s.VideoFassungen != null && s.VideoFassungen.Count > 0)
                    throw new InvalidDataException("Videofassungen nur beim Typ video: " + s.Id);
                PosterPruefen(s);
                if (s.VideoFassungen == null) continue;
                var ids = new HashSet<string>();
                foreach (var f in s.VideoFassungen)
                {
                    var grund = Unsicher(f);
                    if (grund != null) throw new InvalidDataException(grund + " (" + s.Id + ")");
                    // Null variants were already rejected by Unsicher. Variants without an id skip
                    // the duplicate check, and the same id in two different skins is allowed
                    // because the set is per skin.
                    if (f != null && f.Id != null && !ids.Add(f.Id))
                        throw new InvalidDataException("Doppelte Videofassung " + f.Id);
                }
            }
        }

        /// <summary>Nur vollständige Fassungen mit sicherem Pfad und vollständiger Prüfsumme.</summary>
        public static List<VideoFassungKatalog> Waehlbare(KatalogSkin s)
        {
            var liste = new List<VideoFassungKatalog>();
            // Anything that is not a video skin yields an empty list, never null.
            if (s == null || s.Typ != "video" || s.VideoFassungen == null) return liste;
            foreach (var f in s.VideoFassungen)
                if (Vollstaendig(f)) liste.Add(f);
            return liste;
        }

        public static bool Vollstaendig(VideoFassungKatalog f)
        {
            // Stricter than Unsicher: the size must be positive, a checksum is required and the
            // URL must end in a video suffix. Unsicher then still checks the checksum characters
            // and the path.
            if (f == null || !Katalog.IdOk(f.Id)) return false;
            if (f.Bytes <= 0 || f.Bytes > MaxBytes) return false;
            if (f.Breite <= 0 || f.Hoehe <= 0) return false;
            // A 64-character uppercase hex checksum passes this length test but fails in Unsicher,
            // which accepts lowercase hex digits only.
            if (string.IsNullOrEmpty(f.Sha256) || f.Sha256.Length != 64) return false;
            if (string.IsNullOrEmpty(f.Url) || !EndungErlaubt(f.Url, VideoEndungen)) return false;
            return Unsicher(f) == null;
        }

        public static bool PosterVollstaendig(KatalogSkin s)
        {
            if (s == null || string.IsNullOrEmpty(s.Poster)) return false;
            // The poster limit is 20 MiB, 20971520 bytes. Here the checksum length is checked but
            // not its characters.
            return s.PosterBytes > 0 && s.PosterBytes <= 20L * 1024 * 1024
                && s.PosterSha256 != null && s.PosterSha256.Length == 64
                && EndungErlaubt(s.Poster, BildEndungen)
                && SichererPfad(s.Poster) == null;
        }

        private static void PosterPruefen(KatalogSkin s)
        {
            // A skin with no poster fields at all is fine. As soon as any one of poster name,
            // checksum or size is set, the whole poster must be complete.
            bool irgendwas = !string.IsNullOrEmpty(s.Poster) || !string.IsNullOrEmpty(s.PosterSha256) || s.PosterBytes != 0;
            if (!irgendwas) return;
            if (!PosterVollstaendig(s))
                throw new InvalidDataException("Poster von " + s.Id + " ist unvollständig oder kein png/jpg.");
        }

        public static string Unsicher(VideoFassungKatalog f)
        {
            if (f == null) return "unsicher: leere Fassung";
            if (f.Bytes < 0 || f.Bytes > MaxBytes) return "unsicher: ungültige Größe";
            // An empty checksum is accepted here; only Vollstaendig rules it out. A non-empty
            // checksum must be exactly 64 lowercase hex characters.
            if (!string.IsNullOrEmpty(f.Sha256) && (f.Sha256.Length != 64 || f.Sha256.Any(c => !"0123456789abcdef".Contains(c))))
                return "unsicher: Prüfsumme";
            return SichererPfad(f.Url);
        }

        public static string SichererPfad(string url)
        {
            // Null means no objection. An empty URL passes here, and Vollstaendig rejects it
            // separately.
            if (string.IsNullOrEmpty(url)) return null;
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "unsicher: nur https";
            // A '..' anywhere is refused, not only as a path segment, so a name such as a..b.mp4
            // is rejected as well.
            if (url.Contains("..") || url.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0) return "unsicher: Pfad";
            return null;
        }

        /// <summary>
        /// Adds .webm and .mkv to the playable suffixes, so a preview in those formats is still
        /// recognised as video.
        /// </summary>
        public static bool IstVideoEndung(string pfad)
            => EndungErlaubt(pfad, VideoEndungen) || Endung(pfad) == ".webm" || Endung(pfad) == ".mkv";

        public static bool EndungErlaubt(string pfad, string[] liste)
        {
            var e = Endung(pfad);
            return liste.Any(x => x == e);
        }

        public static string Endung(string pfad)
        {
            if (string.IsNullOrEmpty(pfad)) return "";
            var p = pfad;
            // The query is cut first, so clip.mp4?v=2 yields .mp4. Backslashes become slashes
            // before Path.GetExtension, and the result is lowercased so .MP4 matches.
            int q = p.IndexOf('?');
            if (q >= 0) p = p.Substring(0, q);
            return Path.GetExtension(p.Replace('\\', '/')).ToLowerInvariant();
        }
    }
}
