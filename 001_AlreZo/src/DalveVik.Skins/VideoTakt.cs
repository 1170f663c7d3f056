/*
 * Pure timing evaluation for playback ticks: when a presentation stamp is valid, how a present
 * result is classified, when a stamp is new, a trace of clock samples, and which stop step comes
 * next.
 */
using System;

namespace DalveVik.Skins
{
    // Reine Taktauswertung ohne DXGI, MF und Foto.
    public static class VideoTakt
    {
        public const int DxgiStatusOccluded = 0x087A0001;
        public const int DxgiErrorWasStillDrawing = unchecked((int)0x887A000A);

        /// <summary>
        /// Sentinel for "no stamp yet", used both as a tick value and as NeuerStempel's starting
        /// state.
        /// </summary>
        public const long PtsUnbelegt = long.MinValue;

        // PTS ist nur mit S_OK belegt.
        public static bool PtsGueltig(int tickHr, long pts)
        {
            return tickHr == 0 && pts != PtsUnbelegt && pts >= 0;
        }

        public static string PresentKlasse(int hr)
        {
            if (hr == 0) return "s_ok";
            if (hr == DxgiStatusOccluded) return "verdeckt";
            if (hr == DxgiErrorWasStillDrawing) return "beschaeftigt";
            // Success codes other than S_OK and occluded are classed "andere".
            return hr < 0 ? "fehler" : "andere";
        }

        public static bool PresentZaehlt(int hr)
        {
            return hr == 0;
        }

        // Nur eine echte Folge zaehlt.
        public static bool NeuerStempel(long letzte, long aktuell, bool aktuellGueltig)
        {
            if (!aktuellGueltig) return false;
            // The first valid stamp after the sentinel always counts; repeating the same stamp
            // does not.
            if (letzte == PtsUnbelegt) return true;
            return aktuell != letzte;
        }
    }

    // Nur fuer den Nachweis.
    public sealed class VideoUhrSpur
    {
        public string Erste = "";
        public string Letzte = "";
        public int Proben;
        public bool Bewegt;

        public void Probe(string wert)
        {
            if (string.IsNullOrEmpty(wert)) return;
            // Placeholder texts are skipped, so they neither set Erste nor count as movement.
            if (wert == "nicht-gelesen" || wert == "nicht-verfuegbar" || wert == "ungueltig") return;
            if (Proben == 0) Erste = wert;
            else if (!string.Equals(wert, Letzte, StringComparison.Ordinal)) Bewegt = true;
            Letzte = wert;
            Proben++;
        }
    }

    public static class VideoStopSchritt
    {
        public static string Naechster(bool engineVorhanden, bool schonPausiert)
        {
            // Without an engine, or when already paused, the next step is shutdown; otherwise it
            // pauses first.
            return !engineVorhanden || schonPausiert ? "shutdown" : "pause";
        }
    }
}
