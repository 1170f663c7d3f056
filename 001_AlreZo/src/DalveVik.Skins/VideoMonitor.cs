/*
 * Monitor-layout geometry. A clamped rectangle type; a check that monitors tile a rectangle with
 * no gap or overlap; their union when they do; a count of distinct geometries; and detection of
 * running surface targets that no current monitor supports any longer.
 */
using System;

namespace DalveVik.Skins
{
    public struct VideoRechteck
    {
        public int X;
        public int Y;
        public int B;
        public int H;
        public bool Gesetzt;

        public static VideoRechteck Aus(int x, int y, int b, int h)
        {
            // Negative sizes become 0, and Gesetzt is true only when both sizes were positive.
            return new VideoRechteck { X = x, Y = y, B = Math.Max(0, b), H = Math.Max(0, h), Gesetzt = b > 0 && h > 0 };
        }
    }

    public static class VideoMonitor
    {
        public static bool Verbunden(System.Collections.Generic.IList<MonitorBildschirm> liste)
        {
            // A single monitor or an invalid entry never forms a span.
            if (liste == null || liste.Count < 2) return false;
            long pixel = 0;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            // Example: two 1920x1080 monitors at x=0 and x=1920 give a hull of 3840x1080, equal to
            // the summed area. Two identical monitors at 0,0 give half the sum, so the result is
            // false.
            foreach (var m in liste)
            {
                if (m == null || m.Breite <= 0 || m.Hoehe <= 0) return false;
                pixel += (long)m.Breite * m.Hoehe;
                if (m.X < minX) minX = m.X;
                if (m.Y < minY) minY = m.Y;
                if (m.X + m.Breite > maxX) maxX = m.X + m.Breite;
                if (m.Y + m.Hoehe > maxY) maxY = m.Y + m.Hoehe;
            }
            // Die Huelle muss die Summe der Einzelflaechen ergeben.
            return (long)(maxX - minX) * (maxY - minY) == pixel;
        }

        public static VideoRechteck Vereinigung(System.Collections.Generic.IList<MonitorBildschirm> liste)
        {
            // Layouts that are not connected give the default rectangle, with Gesetzt false.
            if (!Verbunden(liste)) return default(VideoRechteck);
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (var m in liste)
            {
                if (m.X < minX) minX = m.X;
                if (m.Y < minY) minY = m.Y;
                if (m.X + m.Breite > maxX) maxX = m.X + m.Breite;
                if (m.Y + m.Hoehe > maxY) maxY = m.Y + m.Hoehe;
            }
            return VideoRechteck.Aus(minX, minY, maxX - minX, maxY - minY);
        }

        // Gespiegelte Duplikate zaehlen einmal.
        public static int Unabhaengig(System.Collections.Generic.IList<MonitorBildschirm> liste)
        {
            var keys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            if (liste == null) return 0;
            foreach (var m in liste)
            {
                if (m == null || m.Breite <= 0 || m.Hoehe <= 0) continue;
                // Position and size form the key, so monitors with identical geometry collapse
                // into one.
                keys.Add(m.X.ToString() + "," + m.Y.ToString() + "," + m.Breite.ToString() + "," + m.Hoehe.ToString());
            }
            return keys.Count;
        }

        // Nur ein altes Flaechenziel kann wegfallen.
        public static System.Collections.Generic.List<string> Weg(System.Collections.Generic.IList<string> laufend, System.Collections.Generic.IList<MonitorBildschirm> jetzt)
        {
            var akt = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            // Current keys come only from monitors with a non-empty Schluessel.
            if (jetzt != null) foreach (var m in jetzt) if (m != null && !string.IsNullOrEmpty(m.Schluessel)) akt.Add(m.Schluessel);
            var weg = new System.Collections.Generic.List<string>();
            if (laufend == null) return weg;
            // "span" is dropped when the layout is no longer connected; any other surface key is
            // dropped when no current monitor carries it. Non-surface entries are never reported.
            foreach (var z in laufend) if (IstFlaeche(z)) { if (z == "span") { if (!Verbunden(jetzt)) weg.Add(z); } else if (!akt.Contains(z)) weg.Add(z); }
            return weg;
        }

        public static bool IstFlaeche(string schluessel)
        {
            if (string.IsNullOrEmpty(schluessel)) return false;
            if (schluessel == "span") return true;
            int p = 0;
            foreach (char c in schluessel) if (c == '|') p++;
            // A surface key has exactly four '|' separators, as in "a|b|c|d|e".
            return p == 4;
        }
    }
}
