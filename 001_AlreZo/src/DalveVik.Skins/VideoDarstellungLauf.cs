/*
 * Connects the stored per-video display with running playback. BeimStart resolves the display for
 * a video key, writes it into VideoEinstellungen, pushes it to the renderer without touching
 * sound, and only then marks the key as Laufend. Later edits through FuerVideo are stored for any
 * key but applied live, with sound, only to the running one. LaufendMerken copies the current
 * settings back to the running key, and Gestoppt clears it.
 */
using System;

namespace DalveVik.Skins
{
    public static class VideoDarstellungLauf
    {
        public static void BeimStart(string schluessel)
        {
            if (string.IsNullOrEmpty(schluessel)) return;
            // Errors are logged, not thrown, and Laufend then keeps its previous value.
            try
            {
                var s = VideoDarstellung.Laden();
                var e = VideoBetrieb.Laden();
                bool neu;
                Darstellung d = VideoDarstellung.FuerStart(s, schluessel, e, out neu);
                d.In(e);
                VideoBetrieb.Speichern(e);
                // The store is written only when FuerStart added a new entry.
                if (neu) VideoDarstellung.Speichern(s);
                Live(e, false);
                VideoDarstellung.Laufend = schluessel;
                Log.Schreiben("DARSTELLUNG start video=" + schluessel + " quelle="
                    + (neu ? "bisherige-werte-neu-gemerkt" : "gemerkt") + " " + d.Text());
            }
            catch (Exception ex) { Log.Schreiben("DARSTELLUNG start fehler " + ex.GetType().Name + " " + ex.Message); }
        }

        public static void Gestoppt(string warum)
        {
            // Clearing only when a key is set stops repeated stops from logging twice.
            if (VideoDarstellung.Laufend.Length == 0) return;
            Log.Schreiben("DARSTELLUNG laufend=aus grund=" + warum);
            VideoDarstellung.Laufend = "";
        }

        public static void Live(VideoEinstellungen e, bool ton)
        {
            BildAnpassung.Setzen(e.Anpassung, e.AusrichtungH, e.AusrichtungV);
            BildFarbe.Setzen(e.Helligkeit, e.Kontrast, e.Saettigung, e.Farbton,
                e.SpiegelH, e.SpiegelV);
            BildFarbe.FreiSetzen(e.Zoom, e.PosX, e.PosY);
            VideoDesktopHost.TempoSetzen(e.Geschwindigkeit);
            // Volume and mute are pushed only when asked for, so starting a video leaves the
            // current sound state alone.
            if (ton) VideoDesktopHost.Ton(e.Stumm, e.Lautstaerke);
        }

        public static void LaufendMerken(string anlass)
        {
            // Reading Laufend once keeps the key stable if playback stops during the save.
            var schluessel = VideoDarstellung.Laufend;
            if (string.IsNullOrEmpty(schluessel)) return;
            try
            {
                var s = VideoDarstellung.Laden();
                VideoDarstellung.Merken(s, schluessel,
                    Darstellung.Aus(VideoBetrieb.Laden()), null);
                VideoDarstellung.Speichern(s);
                Log.Schreiben("DARSTELLUNG gemerkt video=" + schluessel + " anlass=" + anlass);
            }
            catch (Exception ex) { Log.Schreiben("DARSTELLUNG merken fehler " + ex.GetType().Name); }
        }

        public static void FuerVideo(string schluessel, Darstellung d, string anlass)
        {
            if (string.IsNullOrEmpty(schluessel) || d == null) return;
            // Normalises the caller's object in place. Errors from here on are not caught.
            d.Normal();
            var s = VideoDarstellung.Laden();
            VideoDarstellung.Merken(s, schluessel, d, null);
            VideoDarstellung.Speichern(s);
            bool laeuft = schluessel == VideoDarstellung.Laufend;
            if (laeuft)
            {
                var e = VideoBetrieb.Laden();
                d.In(e);
                VideoBetrieb.Speichern(e);
                Live(e, true);
            }
            Log.Schreiben("DARSTELLUNG gesetzt video=" + schluessel + " anlass=" + anlass
                + " live=" + (laeuft ? "ja" : "nein") + " " + d.Text());
        }

        /// <summary>
        /// Resolution order: a running key shows the current settings, then a remembered entry is
        /// used, then the fill-mode default for keys starting with "bild:", and otherwise the
        /// current settings. The herkunft value names which one was used.
        /// </summary>
        public static Darstellung Anzeigen(string schluessel, out string herkunft)
        {
            var e = VideoBetrieb.Laden();
            if (!string.IsNullOrEmpty(schluessel) && schluessel == VideoDarstellung.Laufend)
            {
                herkunft = "laeuft";
                return Darstellung.Aus(e);
            }
            var d = VideoDarstellung.Holen(VideoDarstellung.Laden(), schluessel);
            if (d != null) { herkunft = "gemerkt"; return d; }
            if (schluessel != null && schluessel.StartsWith("bild:"))
            { herkunft = "standard"; return Darstellung.StandardBild(); }
            herkunft = "bisherige";
            return Darstellung.Aus(e);
        }
    }
}
