/*
 * Judges a video version from its catalog data (codec, profile, chroma, level, size, frame rate,
 * sound). Bewerten turns that data into a stage with a user-facing text. Modus combines the stage
 * with the decoder evidence and the presence of a poster to pick a playback mode, and ModusText
 * describes that mode. SoftwareDarf applies the same 1920×1088 limit to measured sizes. The
 * normalizing helpers accept several spellings of the same value.
 */
using System;

namespace DalveVik.Skins
{
    // Die Wiedergabeentscheidung der Vorschau.
    public sealed class VideoBewertung
    {
        public VideoStufe Stufe;
        public string Text;
        /// <summary>
        /// SoftwareErlaubt is set only for the Dokumentiert stage. Every other stage leaves it
        /// false.
        /// </summary>
        public bool SoftwareErlaubt;
    }

    public static class VideoKompat
    {
        public const int DxvaBreite = 1920;
        /// <summary>
        /// The height limit is 1088, not 1080, so 1920×1080 fits inside it.
        /// </summary>
        public const int DxvaHoehe = 1088;
        public const int MaxBreite = 4096;
        public const int MaxHoehe = 2304;
        public const int MaxLevel = 51;      // 5.1, Zehntel

        // Software nur bis zur zugesagten Groesse. Ohne gemessene Groesse (0) wird nicht verboten.
        public static bool SoftwareDarf(int breite, int hoehe)
        {
            // An unmeasured size of 0 is allowed. For example, 1920×1088 returns true and
            // 3840×2160 returns false.
            if (breite <= 0 || hoehe <= 0) return true;
            return breite <= DxvaBreite && hoehe <= DxvaHoehe;
        }

        // Nicht jede Datei ist unterstuetzt, und die Texte sagen das offen.
        public static VideoBewertung Bewerten(VideoFassungKatalog f)
        {
            VideoBewertung b = new VideoBewertung();
            if (f == null)
            {
                b.Stufe = VideoStufe.NichtBelegt;
                b.Text = "Keine Angaben.";
                return b;
            }
            bool codec = CodecH264(f.Codec);
            bool profil = ProfilOk(f.Profil);
            bool cm = Chroma420(f.PixFmt);
            int lv;
            bool lvOk = LevelZahl(f.Level, out lv);
            // The frame must lie within 48×48 to 4096×2304. The DXVA check below decides between
            // the first two stages.
            bool rahmen = f.Breite >= 48 && f.Hoehe >= 48
                          && f.Breite <= MaxBreite && f.Hoehe <= MaxHoehe;
            bool imDx = f.Breite <= DxvaBreite && f.Hoehe <= DxvaHoehe;
            // A parsed level of 0 does not count as a fitting level.
            bool levelPasst = lvOk && lv <= MaxLevel && lv > 0;
            // For example, 1920×1080 H.264 High level 4.1 yuv420p is Dokumentiert. The same file
            // at 3840×2160 level 5.1 fails only imDx and becomes HardwareOffen.
            if (codec && profil && cm && levelPasst && rahmen && imDx)
            {
                b.Stufe = VideoStufe.Dokumentiert;
                b.SoftwareErlaubt = true;
                b.Text = "Innerhalb der dokumentierten Stufe bis 1920×1088, H.264 " + f.Profil + " Level " + f.Level
                       + ". Hardwaredecode wird benutzt, wenn der Treiber ihn anbietet. Sonst darf der Windows-Decoder hier in Software laufen.";
            }
            else if (codec && profil && cm && levelPasst && rahmen)
            {
                b.Stufe = VideoStufe.HardwareOffen;
                b.Text = f.Breite + "×" + f.Hoehe + " liegt im Maximum 4096×2304 und Level 5.1, aber über der zugesagten DXVA-Größe 1920×1088."
                       + " Hardwaredecode ist nicht zugesagt. Ohne ihn wird diese Fassung nicht still in Software dekodiert.";
            }
            else
            {
                b.Stufe = VideoStufe.NichtBelegt;
                b.Text = Grund(f, codec, profil, cm, lvOk, lv, rahmen);
            }
            // Die Bildrate ist eine Angabe der Datei.
            if (f.Fps > 30)
                b.Text += " Die Datei hat " + f.Fps + " Bilder je Sekunde. Ein FPS-Regler senkt diese Decoderlast nicht."
                        + " Eine kleinere Datei wäre sparsamer.";
            else if (f.Fps > 0)
                b.Text += " Bildrate der Datei: " + f.Fps + " fps. Es gibt keinen zusätzlichen FPS-Regler.";
            // The frame rate and sound notes are added to every stage's text, including the
            // rejection text.
            if (f.Ton) b.Text += " Die Datei enthält Ton. Die Wiedergabe bleibt stumm.";
            return b;
        }

        /// <summary>
        /// The first failed check decides the text. A level of 0 that parsed fine passes the level
        /// check here and falls through to the frame check or to the generic text.
        /// </summary>
        static string Grund(VideoFassungKatalog f, bool codec, bool profil, bool cm, bool lvOk, int lv, bool rahmen)
        {
            if (!codec) return "Codec " + (f.Codec ?? "ohne Angabe") + " ist nicht der dokumentierte H.264-Decoder. Wiedergabe wird nicht versprochen.";
            if (!profil) return "Profil " + (f.Profil ?? "ohne Angabe") + " liegt außerhalb Baseline, Main und High.";
            if (!cm) return "Farbformat " + (f.PixFmt ?? "ohne Angabe") + " ist nicht als 4:2:0 belegt.";
            if (!lvOk) return "Level fehlt oder ist unlesbar. Nicht als Level 5.1 belegt.";
            if (lv > MaxLevel) return "Level " + f.Level + " liegt über 5.1. H.264 High Level 6.0, auch 8K, kann der Windows-Decoder ablehnen. Keine Allgerätezusage.";
            if (!rahmen) return f.Breite + "×" + f.Hoehe + " liegt außerhalb 48×48 bis 4096×2304. 8K wird nicht versprochen.";
            return "Nicht als unterstützt belegt.";
        }

        // Die Vorschau-Entscheidung. Hardware nur mit passender Decoderkonfiguration;
        // was nicht belegt ist, spielt nie.
        public static VideoModus Modus(VideoBewertung b, VideoDecoderNachweis nachweis, bool posterDa)
        {
            if (b == null)
                return posterDa ? VideoModus.Poster : VideoModus.Ablehnen;
            switch (b.Stufe)
            {
                case VideoStufe.Dokumentiert:
                    // A documented file never falls back to a poster. Without a matching decoder
                    // configuration it plays in software.
                    return nachweis == VideoDecoderNachweis.KonfigPasst
                        ? VideoModus.HardwareNachgewiesen
                        : VideoModus.SoftwareKlein;
                case VideoStufe.HardwareOffen:
                    if (nachweis == VideoDecoderNachweis.KonfigPasst)
                        return VideoModus.HardwareNachgewiesen;
                    // Device or MFT evidence alone only allows a DXGI start, which the mode marks
                    // as unproven. Any weaker evidence leads to a poster or a rejection.
                    if (nachweis == VideoDecoderNachweis.NurGeraet || nachweis == VideoDecoderNachweis.HardwareMftH264)
                        return VideoModus.StartMitDxgiUnbewiesen;
                    return posterDa ? VideoModus.Poster : VideoModus.Ablehnen;
                default:
                    return posterDa ? VideoModus.Poster : VideoModus.Ablehnen;
            }
        }

        public static string ModusText(VideoModus m, VideoFassungKatalog f)
        {
            // The size detail is left out when there is no catalog data. A missing level is shown
            // as "?".
            string d = f == null ? "" : " " + f.Breite + "×" + f.Hoehe + " Level " + (f.Level ?? "?") + ".";
            switch (m)
            {
                case VideoModus.HardwareNachgewiesen: return "Decoderkonfiguration für diese Größe liegt vor." + d + " Die GPU-Last ist damit nicht gemessen.";
                case VideoModus.StartMitDxgiUnbewiesen: return "Start nur mit DXGI-Manager." + d + " Gerät oder registrierter H.264-MFT ist kein Hardware-Decode-Nachweis. Kein Software-Fallback auf 4K oder 8K.";
                case VideoModus.SoftwareKlein: return "Softwaredecode nur bis zur dokumentierten Stufe 1920×1088. Nicht als Hardware ausgeben.";
                case VideoModus.Poster: return "Keine Wiedergabe dieser Datei." + d + " Es wird keine andere Auflösung geladen. Standbild, wenn eines da ist. 8K und Level 6.0 liegen außerhalb des dokumentierten Media-Foundation-H.264-Decoders (höchstens 4096×2304, Level 5.1).";
                default: return "Abgelehnt." + d + " Kein Standbild und keine andere Auflösung.";
            }
        }

        // Codec ist h264 mit einer typischen Schreibweise, das Profil eine von Baseline,
        // Main, High, das Chroma 4:2:0.
        public static bool CodecH264(string c)
        {
            if (string.IsNullOrWhiteSpace(c)) return false;
            // Dots and hyphens are removed, so "H.264" becomes "h264" and "AVC-1" becomes "avc1".
            string n = c.Trim().ToLowerInvariant().Replace(".", "").Replace("-", "");
            return n == "h264" || n == "avc" || n == "avc1";
        }
        public static bool ProfilOk(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return false;
            string n = p.Trim().ToLowerInvariant();
            return n == "baseline" || n == "main" || n == "high" || n == "constrained baseline";
        }
        public static bool Chroma420(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return false;
            string n = p.Trim().ToLowerInvariant().Replace(" ", "");
            // Spaces are removed first, so "4 : 2 : 0" passes. Ten-bit forms such as "yuv420p10le"
            // do not.
            return n == "yuv420p" || n == "420" || n == "4:2:0" || n == "420p";
        }
        // Level als Zehntel: 5.1 ist 51.
        public static bool LevelZahl(string level, out int zahl)
        {
            zahl = 0;
            if (string.IsNullOrWhiteSpace(level)) return false;
            string n = level.Trim().ToLowerInvariant();
            // Accepts prefixes such as "Level 5.1" and "L5.1". A lone "l" without a following
            // digit is left as it is and fails to parse.
            if (n.StartsWith("level")) n = n.Substring(5).Trim();
            if (n.StartsWith("l") && n.Length > 1 && char.IsDigit(n[1])) n = n.Substring(1);
            string[] teile = n.Split('.');
            int k0;
            if (teile.Length == 1 && int.TryParse(teile[0], out k0) && k0 >= 0 && k0 < 100)
            {
                // Eine Ziffer ist ein ganzes Level (5 heisst 5.0), zwei Ziffern sind Zehntel (51 heisst 5.1).
                zahl = k0 < 10 ? k0 * 10 : k0;
                return true;
            }
            int k1;
            // Two parts need a single-digit tenth. For example, "4.1" gives 41 and "6.0" gives 60,
            // which is above MaxLevel, while "5.10" fails.
            if (teile.Length == 2 && int.TryParse(teile[0], out k0)
                && int.TryParse(teile[1], out k1) && k0 >= 0 && k1 >= 0 && k1 < 10)
            {
                zahl = k0 * 10 + k1;
                return true;
            }
            return false;
        }
    }
}
