/*
 * Works out which file each display surface shows and which surface becomes the single main frame.
 * Bildschirme filters and orders the reported displays, or in diagnostic mode splits the primary
 * display into test displays. The full Erstellen overload checks the mode and resolves each
 * display's assignment to a still image (InhaltBild) or its own video (InhaltDatei), or through
 * injected resolvers. It then picks the main surface and puts it first. The default catalog
 * resolvers look the id up among installed packages in the loaded skin state. VollbildVerteilung
 * separately tracks fullscreen coverage per display under a lock and reports only changes of the
 * combined state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalveVik.Skins
{
    /// <summary>
    /// Reine Planung und Zuordnung der Flächen je Bildschirm. Fenster, APIs und Videoquellen
    /// leben in der UI; diese Klasse bleibt testbar.
    /// </summary>
    public static class MonitorPlan
    {
        /// <summary>Maschinennamen der Modi; Belegung ist fest.</summary>
        public static readonly string[] Modi = { "gesamt", "spiegeln", "je" };
        /// <summary>Anzeigetexte in genau dieser Reihenfolge.</summary>
        public static readonly string[] ModusTexte = { "Ein Video über alle Bildschirme", "Gleiches Video auf jedem Bildschirm", "Eigenes Video je Bildschirm" };

        /// <summary>0 oder 1 ist aus; ab 2 teilt es die Fläche des Hauptbildschirms im Diagnosebetrieb in 2–4 Testbildschirme.</summary>
        public static volatile int TestTeilung;

        /// <summary>
        /// Bildschirmliste: reale Bildschirme bestimmen Lage. Der Diagnoseteiler darf vorhandene
        /// Flächen zerlegen, erfindet aber keinen weiteren Bildschirm außerhalb der vorhandenen Fläche.
        /// </summary>
        public static List<MonitorBildschirm> Bildschirme(IList<MonitorBildschirm> roh)
        {
            // A null input becomes an empty list, and null entries or entries with zero or
            // negative width or height are dropped before any ordering or splitting.
            List<MonitorBildschirm> list = (roh ?? new List<MonitorBildschirm>()).Where(delegate(MonitorBildschirm m) { return m != null && m.Breite > 0 && m.Hoehe > 0; }).ToList();
            // The volatile field is read once, so the check and the split use the same value even
            // if another thread changes it meanwhile.
            int teile = TestTeilung;
            // Splitting needs both a value of at least 2 and diagnostic mode; an empty list skips
            // it and returns an empty result below.
            if (teile >= 2 && Pfade.Diagnose && list.Count > 0)
            {
                // The flagged primary display is the base; if none is flagged, the first valid
                // entry is used.
                MonitorBildschirm basis = list.FirstOrDefault(delegate(MonitorBildschirm m) { return m.Primaer; }) ?? list[0];
                return Teilen(basis, teile);
            }
            // Primary first, then by X, then by Y; e.g. a primary at X=0 comes before a display at
            // X=-1920, which comes before one at X=1920.
            return list.OrderBy(delegate(MonitorBildschirm m) { return m.Primaer ? 0 : 1; }).ThenBy(delegate(MonitorBildschirm m) { return m.X; }).ThenBy(delegate(MonitorBildschirm m) { return m.Y; }).ToList();
        }

        public static List<MonitorBildschirm> Teilen(MonitorBildschirm p, int n)
        {
            List<MonitorBildschirm> list = new List<MonitorBildschirm>();
            // The count is clamped to 2..4, so 1 gives two parts and 7 gives four.
            n = Math.Max(2, Math.Min(4, n));
            // Integer division: for width 1000 and n=3 each part is 333 wide, at offsets X, X+333
            // and X+666.
            int teil = p.Breite / n;
            for (int i = 0; i < n; i++)
            {
                int x = p.X + (i * teil);
                // The last part takes the remainder, 1000-666=334 in the example, so the parts
                // cover the base width exactly.
                int breite = i == n - 1 ? p.Breite - (i * teil) : teil;
                // Only the first part is flagged primary; all parts keep the base's Y and height.
                list.Add(new MonitorBildschirm { Geraet = "TEST" + (i + 1), X = x, Y = p.Y, Breite = breite, Hoehe = p.Hoehe, Primaer = i == 0 });
            }
            return list;
        }

        /// <summary>Ob ein Vollbildfenster (l,t,r,b) mindestens die Hälfte dieser Fläche bedeckt; ohne Ort oder bei leerem Fenster immer.</summary>
        public static bool VollbildBetrifft(VideoRechteck ort, int l, int t, int r, int b)
        {
            // Without a set location, or with an empty or inverted window rectangle, the window
            // counts as affecting this surface.
            if (!ort.Gesetzt) return true;
            if (r <= l || b <= t) return true;
            // Overlap is the intersection of [ort.X, ort.X+B) with [l, r), clamped at 0 when they
            // do not meet; the height uses the same rule.
            long breite = Math.Max(0, Math.Min(ort.X + ort.B, r) - Math.Max(ort.X, l));
            long hoehe = Math.Max(0, Math.Min(ort.Y + ort.H, b) - Math.Max(ort.Y, t));
            long flaeche = (long)ort.B * ort.H;
            // Multiplying by 2 avoids a division, and long keeps the products from overflowing.
            // For a 1920x1080 surface, a window covering 960x1080 gives 2073600*... exactly half,
            // so it counts; a surface with zero area never counts.
            return flaeche > 0 && breite * hoehe * 2 >= flaeche;
        }

        /// <summary>Zuordnungsinhalt: lokal:&lt;Datei&gt; oder katalog:&lt;Videoid&gt;.</summary>
        public static string InhaltDatei(string inhalt, Func<string, string> katalogDatei)
        {
            // Empty or whitespace-only content resolves to nothing.
            if (string.IsNullOrWhiteSpace(inhalt)) return null;
            try
            {
                if (inhalt.StartsWith("lokal:", StringComparison.OrdinalIgnoreCase))
                {
                    // 6 is the length of "lokal:"; the rest is the path, returned only if the file
                    // exists at the time of the call.
                    string f = inhalt.Substring(6);
                    return File.Exists(f) ? f : null;
                }
                // A catalog reference resolves only when a resolver is given, and only to a file
                // that exists.
                if (inhalt.StartsWith("katalog:", StringComparison.OrdinalIgnoreCase) && katalogDatei != null)
                {
                    string f = katalogDatei(inhalt.Substring(8));
                    return !string.IsNullOrEmpty(f) && File.Exists(f) ? f : null;
                }
            }
            catch { }
            // Exceptions from the resolver or file check are swallowed, so any failure reads as
            // unresolved, the same as unknown prefixes.
            return null;
        }

        /// <summary>Je-Bildschirm-Zuordnung: bild:&lt;Datei&gt; ist ein Standbild auf dieser Fläche.</summary>
        public static string InhaltBild(string inhalt, Func<string, string> katalogBild)
        {
            if (string.IsNullOrWhiteSpace(inhalt)) return null;
            try
            {
                // Only "bild:" and "katalog:" are recognised here; a "lokal:" entry yields null,
                // which lets Erstellen try it as a video instead.
                if (inhalt.StartsWith("bild:", StringComparison.OrdinalIgnoreCase))
                {
                    string f = inhalt.Substring(5);
                    return File.Exists(f) ? f : null;
                }
                if (inhalt.StartsWith("katalog:", StringComparison.OrdinalIgnoreCase) && katalogBild != null)
                {
                    string f = katalogBild(inhalt.Substring(8));
                    return !string.IsNullOrEmpty(f) && File.Exists(f) ? f : null;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Default resolvers used by Erstellen when no resolver is passed; being public static
        /// fields, they can be replaced.
        /// </summary>
        public static Func<string, string> KatalogLeser = new Func<string, string>(KatalogDatei);
        public static Func<string, string> KatalogBildLeser = new Func<string, string>(KatalogBildDatei);

        /// <summary>Standbild-Fassung eines installierten Hintergrundpakets; bevorzugt das gewählte Hintergrundbild.</summary>
        public static string KatalogBildDatei(string id)
        {
            try
            {
                // The skin state is loaded on every call.
                SkinZustand z = SkinZustand.Laden();
                InstSkin i = z.Installiert.FirstOrDefault(delegate(InstSkin s) { return s != null && string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase); });
                // Only installed entries of type "wallpaper" with a folder count; a video package
                // gives null here.
                if (i == null || i.Typ != "wallpaper" || string.IsNullOrEmpty(i.Ordner)) return null;
                PaketInhalt inhalt = Pakete.Lesen(i.Ordner);
                if (inhalt == null || inhalt.Bilder == null || inhalt.Bilder.Count == 0) return null;
                // The image whose Id equals the chosen HintergrundBild is preferred, otherwise the
                // package's first image.
                BildEintrag b = inhalt.Bilder.FirstOrDefault(delegate(BildEintrag eintrag) { return eintrag.Id == z.HintergrundBild; }) ?? inhalt.Bilder.First();
                return Hintergrund.FassungWaehlen(b, i.Ordner);
            }
            catch { return null; }
        }

        /// <summary>Videodatei eines installierten Videopakets aus dem lokalen Cache; sonst null.</summary>
        public static string KatalogDatei(string id)
        {
            try
            {
                // Same id lookup as KatalogBildDatei but for type "video"; the ?. gives null when
                // the cache has no local entry.
                InstSkin i = SkinZustand.Laden().Installiert.FirstOrDefault(delegate(InstSkin s) { return s != null && string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase); });
                if (i == null || i.Typ != "video" || string.IsNullOrEmpty(i.Ordner)) return null;
                return VideoCache.LokalLesen(i.Ordner)?.Datei;
            }
            catch { return null; }
        }

        public static List<MonitorFlaeche> Erstellen(string haupt)
        {
            VideoEinstellungen e = VideoBetrieb.Laden();
            // The display list goes through Bildschirme, so ordering and the diagnostic split
            // apply, and the null resolvers select the default catalog readers.
            return Erstellen(haupt, e.Bildschirme, Bildschirme(VideoDesktopHost.VideoBildschirme.Roh()), e.Monitore, null, null);
        }

        /// <summary>
        /// Plant genau einen Hauptrahmen und daraus exakt eine Fläche je gemeldetem Bildschirm.
        /// Den Hauptrahmen übernimmt bevorzugt eine Fläche ohne Standbild und ohne eigenes Video.
        /// </summary>
        public static List<MonitorFlaeche> Erstellen(string haupt, string modus, IList<MonitorBildschirm> bildschirme, IList<MonitorZuordnung> zuordnung, Func<string, string> aufloesen, Func<string, string> aufloesenBild = null)
        {
            // Any unknown or null mode is treated as "gesamt".
            modus = ModusPruefen(modus);
            List<MonitorFlaeche> plan = new List<MonitorFlaeche>();
            IList<MonitorBildschirm> screens = bildschirme ?? new List<MonitorBildschirm>();
            // Whole-desktop mode or fewer than two displays gives one main surface with no
            // location set; Herkunft records which case applied.
            if (modus == "gesamt" || screens.Count < 2)
            {
                plan.Add(new MonitorFlaeche { Haupt = true, Datei = haupt, Herkunft = screens.Count < 2 ? "ein-bildschirm" : "gesamt" });
                return plan;
            }

            List<MonitorFlaeche> flach = new List<MonitorFlaeche>();
            for (int i = 0; i < screens.Count; i++)
            {
                MonitorBildschirm m = screens[i];
                // Every surface starts out showing the main file with Herkunft "haupt"; later
                // steps only change that.
                MonitorFlaeche f = new MonitorFlaeche { Schluessel = m.Schluessel, Ort = VideoRechteck.Aus(m.X, m.Y, m.Breite, m.Hoehe), Datei = haupt, Herkunft = "haupt" };
                if (modus == "je")
                {
                    // Assignments match on the display key, and with duplicates the first match
                    // wins.
                    MonitorZuordnung z = zuordnung != null ? zuordnung.FirstOrDefault(delegate(MonitorZuordnung x) { return x != null && x.Schluessel == m.Schluessel; }) : null;
                    string inhalt = z != null ? z.Inhalt : null;
                    // A still image is checked first and takes precedence over an own video, on
                    // any display including the first.
                    string bild = !string.IsNullOrEmpty(inhalt) ? (aufloesenBild != null ? aufloesenBild(inhalt) : InhaltBild(inhalt, KatalogBildLeser)) : null;
                    if (!string.IsNullOrEmpty(bild))
                    {
                        f.Datei = bild;
                        f.Bild = true;
                        f.Herkunft = "bild";
                    }
                    else if (i > 0)
                    {
                        // Own videos are looked up only for displays after the first; the first
                        // display with unresolvable content is only marked "fehlt-wie-haupt" and
                        // keeps the main file.
                        string eigen = !string.IsNullOrEmpty(inhalt) ? (aufloesen != null ? aufloesen(inhalt) : InhaltDatei(inhalt, KatalogLeser)) : null;
                        if (!string.IsNullOrEmpty(eigen)) { f.Datei = eigen; f.Herkunft = "eigen"; }
                        else f.Herkunft = string.IsNullOrEmpty(inhalt) ? "wie-haupt" : "fehlt-wie-haupt";
                    }
                    else if (!string.IsNullOrEmpty(inhalt)) f.Herkunft = "fehlt-wie-haupt";
                }
                else if (i > 0) f.Herkunft = "gespiegelt";
                flach.Add(f);
            }

            // The main frame goes to the first surface that is neither an image nor an own video,
            // else the first non-image, else index 0. For [bild, eigen, wie-haupt] this picks
            // index 2, marked "haupt-verlegt".
            int hauptIndex = flach.FindIndex(delegate(MonitorFlaeche x) { return !x.Bild && x.Herkunft != "eigen"; });
            if (hauptIndex < 0) hauptIndex = flach.FindIndex(delegate(MonitorFlaeche x) { return !x.Bild; });
            if (hauptIndex < 0) hauptIndex = 0;
            MonitorFlaeche hauptFlaeche = flach[hauptIndex];
            if (hauptFlaeche.Bild) hauptFlaeche.Herkunft = "haupt-statt-bild";
            else hauptFlaeche.Herkunft = hauptFlaeche.Herkunft == "eigen" ? "haupt-statt-eigen" : (hauptIndex == 0 ? "haupt" : "haupt-verlegt");
            // The chosen surface loses any image or own video: it always shows the main file and
            // takes the key "desktop".
            hauptFlaeche.Bild = false;
            hauptFlaeche.Datei = haupt;
            hauptFlaeche.Haupt = true;
            hauptFlaeche.Schluessel = "desktop";
            plan.Add(hauptFlaeche);
            // The main surface comes first, and the others follow in display order.
            for (int j = 0; j < flach.Count; j++) if (j != hauptIndex) plan.Add(flach[j]);
            return plan;
        }

        public static string Text(IList<MonitorFlaeche> plan)
        {
            // Each surface becomes key=X,Y/BxH (or "voll" without a location), then an optional
            // "bild:", the Herkunft and the file name, joined with spaces.
            return string.Join(" ", plan.Select(delegate(MonitorFlaeche f) { return (f.Haupt ? "haupt" : f.Schluessel) + "=" + (f.Ort.Gesetzt ? f.Ort.X + "," + f.Ort.Y + "/" + f.Ort.B + "x" + f.Ort.H : "voll") + ":" + (f.Bild ? "bild:" : "") + f.Herkunft + ":" + Path.GetFileName(f.Datei ?? ""); }).ToArray());
        }

        public static string ModusPruefen(string m)
        {
            // The match is exact and case-sensitive against Modi.
            return Array.IndexOf(Modi, m) >= 0 ? m : "gesamt";
        }
    }

    /// <summary>Vollbildzustand über alle Bildschirme; er gilt erst, wenn jeder lebende Bildschirm bedeckt ist.</summary>
    public sealed class VollbildVerteilung
    {
        /// <summary>
        /// Slot key to covered flag, compared ordinally; gesamt holds the last reported combined
        /// state and both are guarded by locking on this dictionary.
        /// </summary>
        private readonly Dictionary<string, bool> stand = new Dictionary<string, bool>(StringComparer.Ordinal);
        private bool gesamt;
        public bool Gesamt { get { lock (stand) return gesamt; } }
        /// <summary>Meldet den Zustand eines Bildschirms; liefert nur bei geänderter Gesamtlage einen Wert.</summary>
        public bool? Melden(string slot, bool bedeckt, IEnumerable<string> lebend)
        {
            lock (stand)
            {
                // A null slot is stored under the empty key, which Text shows as "primaer".
                stand[slot ?? ""] = bedeckt;
                HashSet<string> bestimmend = new HashSet<string>(lebend ?? new string[0], StringComparer.Ordinal);
                // Slots no longer live are dropped, including the one just reported if it is not
                // in the live list.
                foreach (string schluessel in stand.Keys.ToList()) if (!bestimmend.Contains(schluessel)) stand.Remove(schluessel);
                // Full only when there is at least one live slot and every live slot has reported
                // covered; a live slot that never reported counts as not covered.
                bool voll = bestimmend.Count > 0 && bestimmend.All(delegate(string k) { bool b; return stand.TryGetValue(k, out b) && b; });
                // Unchanged state yields null; e.g. the first covered report of two live displays
                // leaves voll false and returns null, and the second returns true.
                if (voll == gesamt) return null;
                gesamt = voll;
                return voll;
            }
        }
        /// <summary>
        /// Clears all slots and resets the combined state to off without reporting a change.
        /// </summary>
        public void Leeren() { lock (stand) { stand.Clear(); gesamt = false; } }
        public string Text()
        {
            lock (stand) return "gesamt=" + (gesamt ? "an" : "aus") + " [" + string.Join(" ", stand.OrderBy(delegate(KeyValuePair<string, bool> k) { return k.Key; }, StringComparer.Ordinal).Select(delegate(KeyValuePair<string, bool> k) { return (k.Key.Length == 0 ? "primaer" : k.Key) + "=" + (k.Value ? "voll" : "frei"); }).ToArray()) + "]";
        }
    }
}
