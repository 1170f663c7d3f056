/*
 * Holds the state of one video background session and turns each event (start, pause change,
 * decoder error, unclear teardown, stop) into a VideoSchritt telling the caller what to do.
 * Nothing here starts or frees a decoder. The flags already change when the step is returned, so
 * the caller has to carry out each step before passing the next event. VideoMarker stores whether
 * the background was changed, and VideoWiederanlauf reads it to decide whether a restore is owed.
 */
using System.Runtime.Serialization;

namespace DalveVik.Skins
{
    /// <summary>Reine Zustandsübergänge. Der Aufrufer führt den explizit zurückgegebenen Schritt aus.</summary>
    public sealed class VideoSitzung
    {
        /// <summary>
        /// Set by a start in a playing mode. Cleared by decoder errors, by error outcomes in
        /// AnwendenFolge and by stop.
        /// </summary>
        public bool Gewollt;
        public bool DecoderLaeuft;
        public bool PosterGesetzt;
        public bool HintergrundVeraendert;
        /// <summary>
        /// May be an existing VideoPause passed in by the caller and is never replaced afterwards.
        /// </summary>
        public readonly VideoPause Pause;

        public VideoSitzung() : this(null) { }
        public VideoSitzung(VideoPause vorhandene) { Pause = vorhandene ?? new VideoPause(); }

        public VideoSchritt BeiStart(VideoModus modus, bool posterDa, bool sofortPausiert)
        {
            // Only the three start modes set Gewollt. Every other mode clears it, even if an
            // earlier start had set it.
            Gewollt = modus == VideoModus.StartMitDxgi || modus == VideoModus.StartMitDxgiUnbewiesen || modus == VideoModus.SoftwareKlein;
            // A pause already in effect keeps the decoder off but leaves Gewollt set, so a later
            // resume in BeiPause can still start it.
            if (sofortPausiert && Gewollt)
                return new VideoSchritt { Hinweis = "Pausiert, bevor der Decoder startet. Der bisherige Hintergrund bleibt." };
            if (Gewollt) { DecoderLaeuft = true; return new VideoSchritt { DecoderStarten = true, Hinweis = "Video wird gestartet …" }; }
            // The poster is set only for Poster or Ablehnen, and only when one exists. Any other
            // non-playing mode leaves the background alone.
            if (posterDa && (modus == VideoModus.Poster || modus == VideoModus.Ablehnen))
            {
                PosterGesetzt = true; HintergrundVeraendert = true;
                return new VideoSchritt { PosterSetzen = true, Hinweis = "Kein geeigneter Decoder. Standbild statt Video. 8K und Level 6.0 bleiben ohne Zusage." };
            }
            return new VideoSchritt { Hinweis = "Keine Wiedergabe und kein Standbild. Der bisherige Hintergrund bleibt." };
        }

        public VideoSchritt BeiPause(VideoPauseEreignis e)
        {
            // Stopping takes priority. A stop event while the decoder is not running falls
            // through.
            if (e.JetztAnhalten && DecoderLaeuft)
            {
                DecoderLaeuft = false;
                return new VideoSchritt { DecoderFreigeben = true, SpeicherFreigeben = true, Hinweis = "Decoder angehalten und Speicher freigegeben." };
            }
            // Resume needs playback to be wanted, the session's pause not terminal and the decoder
            // stopped. A repeated resume event therefore gets no second start.
            if (e.JetztWeiter && Gewollt && !Pause.Terminal && !DecoderLaeuft)
            {
                DecoderLaeuft = true;
                return new VideoSchritt { DecoderStarten = true, Hinweis = "Weiter, alle Pausengründe sind weg." };
            }
            return new VideoSchritt { Hinweis = e.Terminal ? "Stopp bleibt." : "Zustand unverändert." };
        }

        public VideoSchritt BeiDecoderFehler(bool posterDa)
        {
            // Clearing Gewollt means no later resume in BeiPause restarts the decoder.
            DecoderLaeuft = false; Gewollt = false;
            Pause.Setzen(VideoGrund.Fehler);
            // The poster is set at most once. A second error keeps the existing one.
            if (posterDa && !PosterGesetzt)
            {
                PosterGesetzt = true; HintergrundVeraendert = true;
                return new VideoSchritt { DecoderFreigeben = true, PosterSetzen = true, Hinweis = "Decoderfehler. Standbild gesetzt." };
            }
            return new VideoSchritt { DecoderFreigeben = true, Hinweis = PosterGesetzt ? "Decoderfehler. Standbild bleibt, bis du ausschaltest." : "Decoderfehler. Hintergrund unverändert." };
        }

        public VideoSchritt BeiAbbauUnklar(bool posterDa)
        {
            // The teardown is described as unclear ownership and decided by AbbauEntscheid. The
            // outcome then goes through AnwendenFolge like any other rule result.
            var lage = AbbauEntscheid.AusHost(true, false, 0u, 0, "final", posterDa, PosterGesetzt, true);
            lage.BesitzUnklar = true;
            lage.PosterDa = posterDa;
            lage.PosterSchon = PosterGesetzt;
            if (!AbbauInjektion.Gueltig()) lage.Art = "host";
            return AnwendenFolge(AbbauEntscheid.Entscheiden(lage));
        }

        /// <summary>Übersetzt das Ergebnis der reinen Regel in den Zustand der Sitzung.</summary>
        public VideoSchritt AnwendenFolge(FolgeErgebnis folge)
        {
            // Without an error status the session fields stay as they are; only the start and slot
            // release are passed on.
            if (!folge.FehlerStatus)
                return new VideoSchritt { DecoderStarten = folge.StartErlaubt, DecoderFreigeben = folge.SlotFreigeben, Hinweis = folge.Grund };
            DecoderLaeuft = false; Gewollt = false;
            Pause.Setzen(VideoGrund.Fehler);
            if (folge.PosterNeu) { PosterGesetzt = true; HintergrundVeraendert = true; }
            // In the error case no release is requested, and the hint reflects whether a poster is
            // now set.
            return new VideoSchritt { DecoderFreigeben = false, PosterSetzen = folge.PosterNeu, Hinweis = PosterGesetzt ? "Abbau unklar. Standbild bleibt. Es wurde nichts Neues gestartet." : "Abbau unklar. Kein Standbild. Es wurde nichts Neues gestartet." };
        }

        public VideoSchritt BeiStop()
        {
            // Read before the reset, because the flag is cleared on the next line.
            bool zurueck = HintergrundVeraendert;
            DecoderLaeuft = false; Gewollt = false; PosterGesetzt = false; HintergrundVeraendert = false;
            return new VideoSchritt { DecoderFreigeben = true, HintergrundWiederherstellen = zurueck,
                Hinweis = zurueck ? "Ursprünglicher Hintergrund wird wiederhergestellt." : "Hintergrund war unverändert." };
        }

        public bool BeruehrtNurHintergrund { get { return true; } }
    }

    /// <summary>Ohne diesen Spur-Eintrag wird nichts zurückgesetzt.</summary>
    [DataContract]
    public sealed class VideoMarker
    {
        [DataMember] public string SkinId;
        [DataMember] public bool HintergrundVeraendert;
        [DataMember] public int Format = 1;
    }

    public static class VideoWiederanlauf
    {
        /// <summary>Ob der Marker einen veränderten Hintergrund eines Skins festhält, der zurückkommen muss.</summary>
        public static bool HintergrundZurueck(VideoMarker m)
        {
            // All three must hold. A null marker, an unchanged background or a missing skin id
            // means nothing is restored.
            return m != null && m.HintergrundVeraendert && !string.IsNullOrEmpty(m.SkinId);
        }
    }
}
