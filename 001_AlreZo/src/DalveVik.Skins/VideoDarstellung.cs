/*
 * Holds the per-video display settings: fit mode, alignment, zoom, position, mirroring, speed,
 * colour controls, volume and mute. Darstellung converts to and from the running
 * VideoEinstellungen and clamps its values through Normal, which also runs whenever a value is
 * copied into or out of the store. DarstellungSpeicher is the JSON file content, holding entries
 * per video key plus named presets. VideoDarstellung loads and saves it under a lock and hands out
 * normalised copies, so a caller's changes reach the store only through Merken or VorSpeichern
 * followed by Speichern. Laufend records which video key is currently applied to playback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace DalveVik.Skins
{
    [DataContract]
    public sealed class Darstellung
    {
        /// <summary>
        /// Videos default to "einpassen", while StandardBild switches pictures to "fuellen".
        /// </summary>
        [DataMember] public string Anpassung = "einpassen";
        [DataMember] public string AusrichtungH = "mitte";
        [DataMember] public string AusrichtungV = "mitte";
        [DataMember] public int Zoom = 100;
        [DataMember] public int PosX = 0;
        [DataMember] public int PosY = 0;
        [DataMember] public bool SpiegelH;
        [DataMember] public bool SpiegelV;
        [DataMember] public int Tempo = 100;
        [DataMember] public int Helligkeit;
        [DataMember] public int Kontrast;
        [DataMember] public int Saettigung;
        [DataMember] public int Farbton;
        /// <summary>
        /// New settings start muted at volume 25.
        /// </summary>
        [DataMember] public int Lautstaerke = 25;
        [DataMember] public bool Stumm = true;

        public static Darstellung Standard() { return new Darstellung(); }

        public static Darstellung StandardBild()
        {
            var d = new Darstellung();
            d.Anpassung = "fuellen";
            return d;
        }

        /// <summary>
        /// Clamps every field in place and returns the same instance so calls can be chained.
        /// Volume is clamped here directly, so 130 becomes 100 and -5 becomes 0.
        /// </summary>
        public Darstellung Normal()
        {
            Anpassung = BildAnpassung.ModusPruefen(Anpassung);
            AusrichtungH = BildAnpassung.LagePruefen(AusrichtungH);
            AusrichtungV = BildAnpassung.LagePruefen(AusrichtungV);
            Zoom = BildFarbe.ZoomPruefen(Zoom);
            PosX = BildFarbe.PosPruefen(PosX);
            PosY = BildFarbe.PosPruefen(PosY);
            Tempo = BildAnpassung.TempoPruefen(Tempo);
            Helligkeit = BildFarbe.Regler(Helligkeit);
            Kontrast = BildFarbe.Regler(Kontrast);
            Saettigung = BildFarbe.Regler(Saettigung);
            Farbton = BildFarbe.Ton(Farbton);
            Lautstaerke = Math.Max(0, Math.Min(100, Lautstaerke));
            return this;
        }

        /// <summary>
        /// A shallow copy is enough because every field is a string, int or bool, so no mutable
        /// state is shared with the original.
        /// </summary>
        public Darstellung Kopie() { return (Darstellung)MemberwiseClone(); }

        /// <summary>
        /// Speed is stored as Geschwindigkeit in the settings and as Tempo here. A null source
        /// gives the defaults without clamping.
        /// </summary>
        public static Darstellung Aus(VideoEinstellungen e)
        {
            if (e == null) return Standard();
            var d = new Darstellung();
            d.Anpassung = e.Anpassung;
            d.AusrichtungH = e.AusrichtungH;
            d.AusrichtungV = e.AusrichtungV;
            d.Zoom = e.Zoom;
            d.PosX = e.PosX;
            d.PosY = e.PosY;
            d.SpiegelH = e.SpiegelH;
            d.SpiegelV = e.SpiegelV;
            d.Tempo = e.Geschwindigkeit;
            d.Helligkeit = e.Helligkeit;
            d.Kontrast = e.Kontrast;
            d.Saettigung = e.Saettigung;
            d.Farbton = e.Farbton;
            d.Lautstaerke = e.Lautstaerke;
            d.Stumm = e.Stumm;
            return d.Normal();
        }

        /// <summary>
        /// Normalises this instance first, so both it and the target receive clamped values.
        /// </summary>
        public void In(VideoEinstellungen e)
        {
            if (e == null) return;
            Normal();
            e.Anpassung = Anpassung;
            e.AusrichtungH = AusrichtungH;
            e.AusrichtungV = AusrichtungV;
            e.Zoom = Zoom;
            e.PosX = PosX;
            e.PosY = PosY;
            e.SpiegelH = SpiegelH;
            e.SpiegelV = SpiegelV;
            e.Geschwindigkeit = Tempo;
            e.Helligkeit = Helligkeit;
            e.Kontrast = Kontrast;
            e.Saettigung = Saettigung;
            e.Farbton = Farbton;
            e.Lautstaerke = Lautstaerke;
            e.Stumm = Stumm;
        }

        /// <summary>
        /// Strings are compared with ordinal equality, so "Mitte" and "mitte" differ.
        /// </summary>
        public bool Gleich(Darstellung o)
        {
            if (o == null) return false;
            return Anpassung == o.Anpassung && AusrichtungH == o.AusrichtungH
                && AusrichtungV == o.AusrichtungV && Zoom == o.Zoom && PosX == o.PosX
                && PosY == o.PosY && SpiegelH == o.SpiegelH && SpiegelV == o.SpiegelV
                && Tempo == o.Tempo && Helligkeit == o.Helligkeit && Kontrast == o.Kontrast
                && Saettigung == o.Saettigung && Farbton == o.Farbton
                && Lautstaerke == o.Lautstaerke && Stumm == o.Stumm;
        }

        public string Text()
        {
            return "anpassung=" + Anpassung + " h=" + AusrichtungH + " v=" + AusrichtungV
                + " zoom=" + Zoom + " posX=" + PosX + " posY=" + PosY
                + " spiegelH=" + (SpiegelH ? "ja" : "nein")
                + " spiegelV=" + (SpiegelV ? "ja" : "nein")
                + " tempo=" + Tempo + " hell=" + Helligkeit + " kontrast=" + Kontrast
                + " saettigung=" + Saettigung + " farbton=" + Farbton
                + " laut=" + Lautstaerke + " stumm=" + (Stumm ? "ja" : "nein");
        }
    }

    [DataContract]
    public sealed class DarstellungEintrag
    {
        [DataMember] public string Schluessel;
        [DataMember] public string Name;
        [DataMember] public Darstellung Wert;
        /// <summary>
        /// Set from DateTime.Now in the sortable "s" format, which is local time without an offset.
        /// </summary>
        [DataMember] public string Am;
    }

    [DataContract]
    public sealed class DarstellungSpeicher
    {
        [DataMember] public int Format = 1;
        [DataMember] public List<DarstellungEintrag> Videos = new List<DarstellungEintrag>();
        [DataMember] public List<DarstellungEintrag> Voreinstellungen = new List<DarstellungEintrag>();

        /// <summary>
        /// Replaces lists missing after reading and drops entries without a key, name or value, so
        /// lookups can use Wert without a null check.
        /// </summary>
        public DarstellungSpeicher Normal()
        {
            if (Videos == null) Videos = new List<DarstellungEintrag>();
            if (Voreinstellungen == null) Voreinstellungen = new List<DarstellungEintrag>();
            Videos.RemoveAll(v => v == null || string.IsNullOrEmpty(v.Schluessel) || v.Wert == null);
            Voreinstellungen.RemoveAll(v => v == null || string.IsNullOrWhiteSpace(v.Name) || v.Wert == null);
            foreach (var v in Videos) v.Wert.Normal();
            foreach (var v in Voreinstellungen) v.Wert.Normal();
            return this;
        }
    }

    public static class VideoDarstellung
    {
        /// <summary>
        /// Recomputed on each access from Pfade.SkinsDaten.
        /// </summary>
        public static string Datei { get { return Path.Combine(Pfade.SkinsDaten, "video_darstellung.json"); } }

        /// <summary>
        /// Serialises file access for callers in this process. It does not guard the in-memory
        /// store objects.
        /// </summary>
        private static readonly object Sperre = new object();

        /// <summary>
        /// Builds a case-insensitive key from a local path by removing surrounding spaces and
        /// quotes and lowercasing the full path. On Windows, "C:\V\Clip.MP4" in quotes gives
        /// "lokal:c:\v\clip.mp4". If GetFullPath throws, the trimmed input is used as it stands.
        /// </summary>
        public static string Lokal(string pfad)
        {
            if (string.IsNullOrWhiteSpace(pfad)) return "";
            string voll;
            try { voll = Path.GetFullPath(pfad.Trim().Trim('"')); }
            catch { voll = pfad.Trim(); }
            return "lokal:" + voll.ToLowerInvariant();
        }

        /// <summary>
        /// Empty ids give "", which Holen and Merken ignore.
        /// </summary>
        public static string Katalog(string skinId)
        {
            if (string.IsNullOrWhiteSpace(skinId)) return "";
            return "katalog:" + skinId.Trim().ToLowerInvariant();
        }

        public const int NameMax = 40;

        /// <summary>
        /// Trims, removes control characters and cuts to NameMax, then trims again so a cut does
        /// not leave trailing spaces. A 45-character name keeps its first 40 characters.
        /// </summary>
        public static string NamePruefen(string name)
        {
            string n = (name ?? "").Trim();
            n = new string(n.Where(c => !char.IsControl(c)).ToArray());
            if (n.Length > NameMax) n = n.Substring(0, NameMax).Trim();
            return n;
        }

        public static DarstellungSpeicher Laden()
        {
            lock (Sperre)
            {
                DarstellungSpeicher s = null;
                if (File.Exists(Datei)) s = Json.Lesen<DarstellungSpeicher>(Datei);
                // A missing file, or a read that returns null, yields an empty normalised store.
                return (s ?? new DarstellungSpeicher()).Normal();
            }
        }

        public static void Speichern(DarstellungSpeicher s)
        {
            // Normalises the caller's store object itself before writing.
            lock (Sperre) { Json.Schreiben(Datei, s.Normal()); }
        }

        public static Darstellung Holen(DarstellungSpeicher s, string schluessel)
        {
            if (s == null || string.IsNullOrEmpty(schluessel)) return null;
            // Keys are matched with exact, case-sensitive equality; the Lokal and Katalog builders
            // lowercase theirs.
            var e = s.Videos.FirstOrDefault(v => v.Schluessel == schluessel);
            return e == null ? null : e.Wert.Kopie().Normal();
        }

        /// <summary>
        /// Updates the entry for the key or appends a new one, in memory only, so the caller must
        /// save. The stored value is a copy, and an existing name is kept when no name is given.
        /// </summary>
        public static void Merken(DarstellungSpeicher s, string schluessel, Darstellung d, string name = null)
        {
            if (s == null || string.IsNullOrEmpty(schluessel) || d == null) return;
            var e = s.Videos.FirstOrDefault(v => v.Schluessel == schluessel);
            if (e == null) { e = new DarstellungEintrag { Schluessel = schluessel }; s.Videos.Add(e); }
            e.Wert = d.Kopie().Normal();
            if (!string.IsNullOrEmpty(name)) e.Name = name;
            e.Am = DateTime.Now.ToString("s");
        }

        public static List<string> Namen(DarstellungSpeicher s)
        {
            if (s == null) return new List<string>();
            return s.Voreinstellungen.Select(v => v.Name)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns false when the cleaned name is empty. A case-insensitive match overwrites the
        /// existing preset and takes the new spelling, so saving "Abend" replaces "abend".
        /// </summary>
        public static bool VorSpeichern(DarstellungSpeicher s, string name, Darstellung d)
        {
            string n = NamePruefen(name);
            if (s == null || n.Length == 0 || d == null) return false;
            var e = s.Voreinstellungen.FirstOrDefault(v =>
                string.Equals(v.Name, n, StringComparison.CurrentCultureIgnoreCase));
            if (e == null) { e = new DarstellungEintrag { Name = n }; s.Voreinstellungen.Add(e); }
            e.Name = n;
            e.Wert = d.Kopie().Normal();
            e.Am = DateTime.Now.ToString("s");
            return true;
        }

        public static Darstellung VorLaden(DarstellungSpeicher s, string name)
        {
            string n = NamePruefen(name);
            var e = s == null ? null : s.Voreinstellungen.FirstOrDefault(v =>
                string.Equals(v.Name, n, StringComparison.CurrentCultureIgnoreCase));
            return e == null ? null : e.Wert.Kopie().Normal();
        }

        /// <summary>
        /// Removes every preset matching the cleaned name case-insensitively and reports whether
        /// any was removed.
        /// </summary>
        public static bool VorLoeschen(DarstellungSpeicher s, string name)
        {
            string n = NamePruefen(name);
            return s != null && s.Voreinstellungen.RemoveAll(v =>
                string.Equals(v.Name, n, StringComparison.CurrentCultureIgnoreCase)) > 0;
        }

        /// <summary>
        /// With no remembered entry, derives one from the current settings and records it in the
        /// store in memory. The neu flag tells the caller to save it.
        /// </summary>
        public static Darstellung FuerStart(DarstellungSpeicher s, string schluessel,
            VideoEinstellungen bisher, out bool neu)
        {
            Darstellung d = Holen(s, schluessel);
            neu = d == null;
            if (d != null) return d;
            d = Darstellung.Aus(bisher);
            Merken(s, schluessel, d, null);
            return d;
        }

        /// <summary>
        /// Empty when no video display is live. It is volatile so that a write is seen at once by
        /// other threads.
        /// </summary>
        public static volatile string Laufend = "";
    }
}
