using System;
using DalveVik.Skins;

namespace DalveVik.Skins
{
    // Der Startstatus eines Videos. Eine laufende Datei ist kein Fehler, und der
    // Abschluss spricht vom Erfolg statt von der Technik, die ihn möglich machte.
    public static class VideoStartText
    {
        public const string Startet = "Video wird gestartet …";
        public const string Laeuft = "Das Video läuft jetzt als Desktop-Hintergrund.";
        public const string PausiertVorBild =
            "Das Video ist pausiert, bevor das erste Bild kam. "
            + "Es startet von selbst, sobald nichts mehr dagegen spricht.";

        // Der Modus und der Satz zum Decodepfad in einer Zeile.
        public static string Protokoll(VideoModus modus, VideoFassungKatalog fassung,
            bool dxgi)
        {
            return VideoKompat.ModusText(modus, fassung) + " "
                + VideoDecodePfad.EngineSatz(dxgi);
        }

        // Der Abschluss nennt das Ergebnis und lässt die Technik hinter sich.
        public static void AlsGestartet(Ergebnis r)
        {
            r.Erledigt.Clear();
            r.Erledigt.Add(Laeuft);
            // The closing message keeps only the result; hints with technical wording are dropped,
            // other hints stay.
            r.Hinweise.RemoveAll(IstTechnik);
        }
        public static void AlsPausiert(Ergebnis r)
        {
            r.Erledigt.Clear();
            r.Erledigt.Add(PausiertVorBild);
            r.Hinweise.RemoveAll(IstTechnik);
        }

        // Hinweise mit technischen Wörtern fallen aus dem Abschluss heraus.
        public static bool IstTechnik(string t)
        {
            // Null or empty hints are never counted as technical.
            if (string.IsNullOrEmpty(t)) return false;
            // Matching is case-insensitive and by substring, so any hint containing one of these
            // words anywhere is removed.
            foreach (string w in new[] { "DXGI", "MFT", "Decode", "Decoder", "Engine",
                "Level ", "Hardware-Decode", "Hardwaredecode", "Software-Fallback" })
            {
                if (t.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
    }
}
