/*
 * Holds the user-facing texts for starting a video and turns a raw result into the short message
 * the user sees. The done lines are replaced by one status sentence, and every hint that mentions
 * decoding or engine details is removed.
 */
using System;

namespace DalveVik.Skins {
    public static class VideoStartText {
        public const string Startet = "Video wird gestartet …";
        public const string Laeuft = "Das Video läuft jetzt als Desktop-Hintergrund.";
        public const string PausiertVorBild = "Das Video ist pausiert, bevor das erste Bild kam. Es startet von selbst, sobald nichts mehr dagegen spricht.";

        /// <summary>
        /// Log line that joins the mode text with the decode-path sentence.
        /// </summary>
        public static string Protokoll(VideoModus modus, VideoFassungKatalog fassung, bool dxgi) {
            return VideoKompat.ModusText(modus, fassung) + " " + VideoDecodePfad.EngineSatz(dxgi);
        }

        public static void AlsGestartet(Ergebnis r) {
            r.Erledigt.Clear();
            r.Erledigt.Add(Laeuft);
            r.Hinweise.RemoveAll((Predicate<string>)IstTechnik);
        }

        public static void AlsPausiert(Ergebnis r) {
            r.Erledigt.Clear();
            r.Erledigt.Add(PausiertVorBild);
            r.Hinweise.RemoveAll((Predicate<string>)IstTechnik);
        }

        /// <summary>
        /// Case-insensitive substring match, so hints such as "Hardware-Decode aktiv" or "dxgi
        /// fehlt" count as technical. Null or empty text never does.
        /// </summary>
        public static bool IstTechnik(string t) {
            if (string.IsNullOrEmpty(t))
                return false;
            string[] wort = new string[] {
                "DXGI", "MFT", "Decode", "Decoder", "Engine", "Level ",
                "Hardware-Decode", "Hardwaredecode", "Software-Fallback"
            };
            foreach (string w in wort)
                if (t.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }
    }
}
