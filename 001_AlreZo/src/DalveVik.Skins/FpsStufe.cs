using System;
using System.Threading;

namespace DalveVik.Skins
{
    // Zusatzlogik für die pausierbaren Optik-Downloads: Festlegung der
    // erlaubten Bildraten und Abbruch-Flagge. Keine UI-Abhängigkeiten.
    public static class FpsStufe
    {
        // Erlaubte Werte; 0 = unbegrenzt.
        public static readonly int[] Werte = { 0, 60, 30, 24, 15 };
        /// <summary>
        /// Indexes must match Werte.
        /// </summary>
        public static readonly string[] Texte = { "Unbegrenzt (Bildrate des Videos)", "60 Bilder pro Sekunde", "30 Bilder pro Sekunde", "24 Bilder pro Sekunde", "15 Bilder pro Sekunde" };
        /// <summary>
        /// Unknown values fall back to 0, unlimited.
        /// </summary>
        public static int Pruefen(int w) { return Array.IndexOf(Werte, w) >= 0 ? w : 0; }

        // Taktung: max. n Bilder/s, 0 = unbegrenzt. Liefert, ob dieses Bild
        // zu zeigen ist, und setzt den Zeitpunkt des nächsten erlaubten Bildes
        // fort (gleichmäßige Folge).
        public static bool Durchlassen(int grenze, long jetzt, ref double naechster)
        {
            if (grenze <= 0) { naechster = 0; return true; }
            double raster = 1000.0 / grenze;
            // Frames up to 8 ms early still pass.
            if (naechster > 0 && jetzt + 8 < naechster) return false;
            // More than one interval late restarts the schedule rather than sending a burst to
            // catch up. At 30 fps (33.3 ms), naechster 1000 and jetzt 1010 give 1033.3, but jetzt
            // 1100 gives 1133.3.
            naechster = naechster <= 0 || (jetzt - naechster) > raster ? jetzt + raster : naechster + raster;
            return true;
        }
    }

    // Abbruch der Optik-Downloads: threadsichere Flagge, die ein laufender
    // Download abfragen kann.
    public static class VideoAbbruch
    {
        static int an;
        /// <summary>
        /// Call before each download so an earlier request is cleared.
        /// </summary>
        public static void Anfang() { Interlocked.Exchange(ref an, 0); }
        public static void Bitten() { Interlocked.Exchange(ref an, 1); }
        public static bool Gebeten { get { return Volatile.Read(ref an) != 0; } }
        public static void Pruefen() { if (Gebeten) throw new OperationCanceledException("Download abgebrochen"); }
    }
}
