/*
 * Collects reports of aborted video playback and decides how each one is handled.
 * WiedergabeAbbruch is a queue guarded by one lock: Melden adds at most one report per positive
 * epoch, Holen drains the queue, and Zuruecklegen puts unprocessed reports back at the front.
 * Entscheiden sorts a report into stale, next playlist item or stop, and Statustext words it for
 * the user. VideoStillstand detects hangs and frozen pictures from timings passed in on each
 * check, and StillstandNeustart limits automatic restarts per file.
 */
using System;
using System.Collections.Generic;

namespace DalveVik.Skins {
    public sealed class WiedergabeAbbruchMeldung {
        public int Epoche;
        public DateTime Zeit;
        public string Rolle = "";
        public string Grund = "";
        public string Text = "";
    }

    public static class WiedergabeAbbruch {
        /// <summary>
        /// Guards offen, gemeldet, hoechste and Gesamt together; every member that changes them
        /// takes this lock.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly List<WiedergabeAbbruchMeldung> offen = new List<WiedergabeAbbruchMeldung>();
        /// <summary>
        /// Positive epochs already accepted, so each epoch is reported only once until it is pruned
        /// or reset.
        /// </summary>
        private static readonly HashSet<int> gemeldet = new HashSet<int>();
        private static int hoechste;
        public const int MaxOffen = 16;

        public static int Gesamt { get; private set; }

        /// <summary>
        /// Returns false for a repeated positive epoch or a full queue. The full-queue check runs
        /// before the epoch is remembered, so a rejected report can be sent again later. Epochs of
        /// zero or below are never remembered and so are never treated as repeats.
        /// </summary>
        public static bool Melden(string rolle, int epoche, string grund, string text) {
            lock (Gate) {
                if (epoche > 0 && gemeldet.Contains(epoche))
                    return false;
                if (offen.Count >= MaxOffen)
                    return false;
                if (epoche > 0) {
                    gemeldet.Add(epoche);
                    if (epoche > hoechste)
                        hoechste = epoche;
                }
                // Keeps only epochs near the highest one seen. For example, with hoechste = 1000,
                // everything below 744 is dropped once more than 512 are stored, and a dropped
                // epoch can then be reported again.
                if (gemeldet.Count > 512) {
                    // Veraltete Epochen hinten weg, damit die juengsten erhalten bleiben.
                    gemeldet.RemoveWhere(delegate (int x) { return x < hoechste - 256; });
                }
                offen.Add(new WiedergabeAbbruchMeldung {
                    Rolle = rolle ?? "",
                    Epoche = epoche,
                    Grund = grund ?? "",
                    Text = text ?? "",
                    Zeit = DateTime.Now
                });
                Gesamt++;
                return true;
            }
        }

        // Liegengebliebene Meldungen wieder an den Anfang legen.
        public static void Zuruecklegen(List<WiedergabeAbbruchMeldung> l) {
            // The given list goes before any reports added since, so the next Holen returns them
            // first. MaxOffen is not checked here.
            if (l == null || l.Count == 0)
                return;
            lock (Gate) {
                offen.InsertRange(0, l);
            }
        }

        public static bool SchonGemeldet(int epoche) {
            lock (Gate) {
                return gemeldet.Contains(epoche);
            }
        }

        // Liefert die bisher offenen Eintraege in chronologischer Reihenfolge
        // und leert den Sammler.
        public static List<WiedergabeAbbruchMeldung> Holen() {
            // Returns a copy, so the caller may keep or change it while new reports arrive.
            lock (Gate) {
                List<WiedergabeAbbruchMeldung> erg = new List<WiedergabeAbbruchMeldung>(offen);
                offen.Clear();
                return erg;
            }
        }

        public static int Offen {
            get {
                lock (Gate) {
                    return offen.Count;
                }
            }
        }

        // Alle offenen Eintraege und gemerkten Epochen verwerfen.
        public static void Zuruecksetzen() {
            // Also resets the total and the highest epoch, so pruning starts over from scratch.
            lock (Gate) {
                offen.Clear();
                gemeldet.Clear();
                Gesamt = 0;
                hoechste = 0;
            }
        }

        // Wie viele Epochen gerade gemerkt sind.
        public static int GemerkteEpochen { get { lock (Gate) return gemeldet.Count; } }

        public static WiedergabeAbbruchAktion Entscheiden(
                int meldungEpoche,
                int slotEpoche,
                bool playlistAktiv,
                string rolle,
                bool playlistEintragIstVideo,
                string playlistRolle,
                int playlistEpoche) {
            // A report without a positive epoch, or from an epoch the slot has since left, is
            // stale.
            if (meldungEpoche <= 0 || meldungEpoche != slotEpoche)
                return WiedergabeAbbruchAktion.Veraltet;
            // The playlist takes over only when the role is not the preview, the playlist epoch
            // matches, and the roles are equal under ordinal comparison (null counts as empty).
            // Example: both epochs 7, same role, playlist active and the item a video gives
            // PlaylistWeiter; the same case with a non-video item gives Anhalten.
            bool playlist = rolle != "vorschau"
                && playlistEpoche > 0
                && playlistEpoche == meldungEpoche
                && string.Equals(playlistRolle ?? "", rolle ?? "", StringComparison.Ordinal);
            return playlistAktiv && playlist && playlistEintragIstVideo
                ? WiedergabeAbbruchAktion.PlaylistWeiter
                : WiedergabeAbbruchAktion.Anhalten;
        }

        public static string Statustext(string titel, string grund) {
            // A blank title falls back to a generic subject; otherwise the trimmed title is put in
            // quotes. Unknown or null reasons get the generic decoding message.
            string wer = string.IsNullOrWhiteSpace(titel) ? "Das Video" : "„" + titel.Trim() + "“";
            switch (grund) {
                case "datei-weg":
                    return "Video angehalten: " + wer + " ist nicht mehr da (Datei entfernt oder Laufwerk getrennt).";
                case "stillstand":
                    return "Video angehalten: " + wer + " lief nicht mehr weiter (Bild stand ohne Fehlermeldung).";
                case "haenger":
                    return "Video angehalten: Der Player für " + wer + " reagierte nicht mehr.";
                case "player-beendet":
                    return "Video angehalten: Der Player für " + wer + " wurde unerwartet beendet.";
                default:
                    return "Video angehalten: " + wer + " ließ sich nicht weiter abspielen (Datei beschädigt oder Decoderfehler).";
            }
        }
    }

    public sealed class VideoStillstand {
        // In Millisekunden.
        public int GrenzeMs = 20000;

        /// <summary>
        /// -1 makes the first check always count as a new epoch.
        /// </summary>
        private int epoche = -1;
        /// <summary>
        /// When the current epoch was first seen; nothing is reported until GrenzeMs has passed
        /// since then.
        /// </summary>
        private long seitMs;
        private long stehtMs;
        private long pulsAlterMs;

        // Meldet "haenger", wenn der lebende Prozess laenger als GrenzeMs
        // kein Lebenszeichen gab, "stillstand", wenn das Bild so lange stand.
        // Null: nichts zu sagen.
        public string Pruefen(long jetztMs, int ep, bool erwartet, long steht, long pulsAlter, bool lebt) {
            // Saved for StehtMs; a standing picture counts only while a picture is expected.
            stehtMs = erwartet ? steht : 0;
            pulsAlterMs = pulsAlter;
            // A new epoch restarts the grace period. Example with GrenzeMs 20000: epoch first seen
            // at 1000 ms; at 15000 nothing is reported; at 25000, a living process with pulsAlter
            // 21000 gives "haenger".
            if (ep != epoche) {
                epoche = ep;
                seitMs = jetztMs;
                return null;
            }
            if (jetztMs - seitMs < GrenzeMs)
                return null;
            // The hang check comes first, so it wins when a standing picture would also qualify.
            if (lebt && erwartet && pulsAlter >= GrenzeMs)
                return "haenger";
            if (erwartet && steht >= GrenzeMs)
                return "stillstand";
            return null;
        }

        // Die tatsaechliche vergangene Zeit, in der weder Lebensanzeichen
        // noch ein bewegliches Bild eingingen.
        public long StehtMs {
            get { return Math.Max(stehtMs, pulsAlterMs); }
        }

        public static bool PulsFaellig(long jetztMs, long letzterMs) {
            // Due on the very first call (long.MinValue), when the clock went backwards, or when
            // 400 ms or more have passed since the last pulse.
            return letzterMs == long.MinValue || jetztMs < letzterMs || jetztMs - letzterMs >= 400;
        }
    }

    // Sperrt den automatischen Neustart derselben Datei fuer SperreMs.
    public sealed class StillstandNeustart {
        public long SperreMs = 120000;
        /// <summary>
        /// Time of the last allowed restart for each file, with case-insensitive file names.
        /// </summary>
        private readonly Dictionary<string, long> zuletzt =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // true: diese Datei darf jetzt neu gestartet werden.
        public bool Darf(string datei, long jetztMs) {
            if (string.IsNullOrEmpty(datei))
                return false;
            long frueher;
            // A refused attempt does not refresh the time, so the lock counts from the last
            // allowed restart. Example: allowed at 0 ms, refused at 60000, allowed again at
            // 120000.
            if (zuletzt.TryGetValue(datei, out frueher)
                    && jetztMs - frueher < SperreMs)
                return false;
            // Once more than 32 files are stored, the whole table is cleared, including the entry
            // just written, so that file loses its lock as well.
            zuletzt[datei] = jetztMs;
            // Nicht jede Datei, die es je gab, bleibt im Speicher stehen.
            if (zuletzt.Count > 32)
                zuletzt.Clear();
            return true;
        }
    }
}
