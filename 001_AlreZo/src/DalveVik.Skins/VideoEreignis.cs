/*
 * Pure helpers that classify media-engine event codes and power-broadcast messages, compute a
 * window shrink factor and map the outcome of a player run to an integer exit code. None of them
 * call Windows APIs. Each takes plain values from its caller and returns a verdict, so they can be
 * exercised without a player, a window or a display.
 */
using System;

namespace DalveVik.Skins
{
    /// <summary>Ereigniscodes der Media Engine ohne MediaFoundation-Abhängigkeit.</summary>
    public static class VideoEreignis
    {
        public const uint LoadStart = 1;
        public const uint Abort = 4;
        public const uint Error = 5;
        public const uint Emptied = 6;
        public const uint Play = 8;
        public const uint Pause = 9;
        public const uint LoadedMetadata = 10;
        public const uint LoadedData = 11;
        public const uint Waiting = 12;
        public const uint Playing = 13;
        public const uint CanPlay = 14;
        public const uint CanPlayThrough = 15;
        public const uint Seeking = 16;
        public const uint Seeked = 17;
        public const uint TimeUpdate = 18;
        public const uint Ended = 19;
        public const uint DurationChange = 21;
        public const uint VolumeChange = 22;
        public const uint FormatChange = 1000;
        public const uint PurgeQueue = 1001;
        public const uint FirstFrameReady = 1009;
        public const uint ResourceLost = 1012;
        public const uint StreamRenderingError = 1014;

        /// <summary>Ab hier gilt das Bild als anwendbar.</summary>
        public static bool IstBereit(uint code)
        {
            // Either the first-frame event or the playing event counts as ready. LoadedData,
            // CanPlay and CanPlayThrough alone do not.
            return code == FirstFrameReady || code == Playing;
        }

        public static bool IstFehler(uint code)
        {
            // Only these three codes count as failures. Abort and Emptied return false here.
            return code == Error || code == ResourceLost || code == StreamRenderingError;
        }

        /// <summary>
        /// Gives the log label for a code. Any code not listed, for example 7, comes back as
        /// CODE_7, so unknown events still show up in the log.
        /// </summary>
        public static string Name(uint code)
        {
            switch (code)
            {
                case LoadStart: return "LOADSTART";
                case Abort: return "ABORT";
                case Error: return "ERROR";
                case Emptied: return "EMPTIED";
                case Play: return "PLAY";
                case Pause: return "PAUSE";
                case LoadedMetadata: return "LOADEDMETADATA";
                case LoadedData: return "LOADEDDATA";
                case Waiting: return "WAITING";
                case Playing: return "PLAYING";
                case CanPlay: return "CANPLAY";
                case CanPlayThrough: return "CANPLAYTHROUGH";
                case Seeking: return "SEEKING";
                case Seeked: return "SEEKED";
                case TimeUpdate: return "TIMEUPDATE";
                case Ended: return "ENDED";
                case DurationChange: return "DURATIONCHANGE";
                case VolumeChange: return "VOLUMECHANGE";
                case FormatChange: return "FORMATCHANGE";
                case PurgeQueue: return "PURGEQUEUEDEVENTS";
                case FirstFrameReady: return "FIRSTFRAMEREADY";
                case ResourceLost: return "RESOURCELOST";
                case StreamRenderingError: return "STREAMRENDERINGERROR";
                default: return "CODE_" + code;
            }
        }

        /// <summary>Das Videofenster, falls es eines gibt, sonst das Nachrichtenfenster.</summary>
        public static IntPtr Steuerfenster(IntPtr video, IntPtr nachrichten)
        {
            // A zero video handle means no video window exists yet, so control goes to the message
            // window instead.
            return video != IntPtr.Zero ? video : nachrichten;
        }
    }

    /// <summary>Konstanten und Prüfungen für WM_POWERBROADCAST.</summary>
    public static class PowerMeldung
    {
        public const int WmPowerBroadcast = 536;
        public const int PbtApmSuspend = 4;
        public const int PbtPowerSettingChange = 32787;

        public static bool IstSystemSuspend(uint message, int wParam)
        {
            // Only the suspend wParam on the power-broadcast message counts. A power-setting
            // change arrives with the same message but returns false here.
            return message == WmPowerBroadcast && wParam == PbtApmSuspend;
        }

        /// <summary>Ein Anzeigezustand 0 oder 2 aus mindestens vier Datenbytes gilt als aus.
        /// Unbekannte Länge kommt nie als aus durch.</summary>
        public static bool SessionDisplayAus(int len, int data)
        {
            // With fewer than four bytes the display state cannot be read, so it is treated as on.
            // With len 4, data 1 is also not off; only 0 and 2 pass.
            return len >= 4 && (data == 0 || data == 2);
        }
    }

    /// <summary>Verkleinerungsfaktor eines Fensters für die Arbeitsfläche.</summary>
    public static class Fensterfaktor
    {
        /// <summary>
        /// Shrinks a window of w by h, multiplied by sys, so that it fits within the share
        /// anteilMax of the work area. The window is never enlarged.
        /// </summary>
        public static float Berechnen(int w, int h, int arbeitsBreite, int arbeitsHoehe, float sys, float anteilMax, int minBreite)
        {
            // Any non-positive dimension or scale makes the fit meaningless, so the window keeps
            // its size.
            if (w <= 0 || h <= 0 || sys <= 0 || arbeitsBreite <= 0 || arbeitsHoehe <= 0) return 1f;
            // The tighter axis wins. Example: w 1920, h 1080, work area 1920×1040, sys 1 and
            // anteilMax 0.9 give min(0.9, 0.867), which is 0.867.
            float f = Math.Min(anteilMax * arbeitsBreite / (w * sys), anteilMax * arbeitsHoehe / (h * sys));
            // A non-positive anteilMax drives f to zero or below, so 0.05 is returned as a floor
            // instead of a collapsed window.
            if (f <= 0) return 0.05f;
            float min = Math.Min(1f, minBreite / (w * sys));
            // The minimum-width factor is capped at 1 and then at f, so it can never push the
            // window past the fit. Example: minBreite 800, w 1920 and sys 1 give 0.417, which
            // stays below 0.867.
            if (min > f) min = f;
            // The result never exceeds 1, so a window already smaller than the allowed share keeps
            // its size.
            return Math.Min(1f, Math.Max(f, min));
        }
    }

    /// <summary>Ende-Codes eines Player-Laufs.</summary>
    public static class LaufAusgang
    {
        public static int Code(bool threadLebt, bool displayAus, bool bildBereit)
        {
            // The checks run in order of precedence: a living thread beats display-off, which
            // beats the frame verdict.
            if (threadLebt) return 16;
            if (displayAus) return 14;
            return bildBereit ? 0 : 11;
        }

        public static int DesktopCode(bool threadLebt, string stand, bool wandGleich, bool displayAus)
        {
            // A living thread wins first, then a wall-clock mismatch. Display-off only counts when
            // both pass. A stand not listed, for example EngineFehler, falls through to 10.
            if (threadLebt) return 16;
            if (!wandGleich) return 15;
            if (stand == "PausiertVorBild" || displayAus) return 14;
            if (stand == "KeinWorkerW") return 12;
            if (stand == "Zeitueberschreitung") return 11;
            if (stand == "GestartetMitDxgi" || stand == "GestartetSoftware") return 0;
            return 10;
        }
    }
}
