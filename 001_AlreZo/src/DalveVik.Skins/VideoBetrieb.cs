/*
 * Keeps the video playback settings in one JSON file under the skins data folder and drives the
 * playlist and app rules from them. Loading, saving and the read-modify-write in MitDatei share
 * one lock, and both reading and writing pass the settings through Normal, which fills missing
 * lists and pulls values into range. Tick and Live decide the next playlist step from the day
 * window, the interval clock and the pause state, and they only step to entries whose version the
 * caller reports as cached. App rules match running process names and yield stop, pause, profile
 * or mute signals. Profiles snapshot and restore a subset of the settings, and monitor assignments
 * are keyed by device name plus geometry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DalveVik.Skins
{
    public static class VideoBetrieb
    {
        /// <summary>
        /// Any nonzero interval below this is refused by IntervallWaehlen and counts as no interval
        /// in EffektiveSekunden; 0 stays the way to switch the interval off.
        /// </summary>
        public const int MindestSekunden = 10;

        /// <summary>
        /// Shared lock for Laden, Speichern and MitDatei, so a read-modify-write in MitDatei cannot
        /// interleave with another save from this process.
        /// </summary>
        static readonly object DateiTor = new object();

        /// <summary>
        /// Recomputed on every access from Pfade.SkinsDaten, so it always follows that folder's
        /// current value.
        /// </summary>
        public static string Datei
        {
            get { return Path.Combine(Pfade.SkinsDaten, "video_betrieb.json"); }
        }

        public static VideoEinstellungen Laden()
        {
            lock (DateiTor) return Lesen();
        }

        public static void Speichern(VideoEinstellungen e)
        {
            lock (DateiTor) Schreiben(e);
        }

        /// <summary>
        /// Reads, lets the action change the settings, and writes back under one lock, so two
        /// callers cannot overwrite each other's changes. A null action leaves the file untouched,
        /// and if the action throws, the exception escapes before Schreiben and nothing is written.
        /// </summary>
        public static void MitDatei(Action<VideoEinstellungen> arbeit)
        {
            if (arbeit == null) return;
            lock (DateiTor)
            {
                var e = Lesen();
                arbeit(e);
                Schreiben(e);
            }
        }

        /// <summary>
        /// Called only while DateiTor is held. A missing file, or a null result from Json.Lesen,
        /// yields fresh default settings, so callers never receive null.
        /// </summary>
        static VideoEinstellungen Lesen()
        {
            var e = File.Exists(Datei)
                ? Json.Lesen<VideoEinstellungen>(Datei) : null;
            if (e == null) e = new VideoEinstellungen();
            return Normal(e);
        }

        static void Schreiben(VideoEinstellungen e)
        {
            // Normal works in place, so the caller's object is corrected as well, and the file
            // holds the same checked values that readers later get.
            Json.Schreiben(Datei, Normal(e));
        }

        /// <summary>
        /// Changes and returns the same instance; only for a null argument does it return a new
        /// object, so callers must use the return value.
        /// </summary>
        public static VideoEinstellungen Normal(VideoEinstellungen e)
        {
            if (e == null) e = new VideoEinstellungen();
            if (e.Liste == null) e.Liste = new List<PlaylistEintrag>();
            if (e.Lokal == null) e.Lokal = new List<LokalEintrag>();
            // Bildanpassung: unbekanntes fällt auf die Voreinstellung.
            e.Anpassung = BildAnpassung.ModusPruefen(e.Anpassung);
            e.AusrichtungH = BildAnpassung.LagePruefen(e.AusrichtungH);
            e.AusrichtungV = BildAnpassung.LagePruefen(e.AusrichtungV);
            e.Geschwindigkeit = BildAnpassung.TempoPruefen(e.Geschwindigkeit);
            e.Helligkeit = BildFarbe.Regler(e.Helligkeit);
            e.Kontrast = BildFarbe.Regler(e.Kontrast);
            e.Saettigung = BildFarbe.Regler(e.Saettigung);
            e.Farbton = BildFarbe.Ton(e.Farbton);
            e.Zoom = BildFarbe.ZoomPruefen(e.Zoom);
            e.PosX = BildFarbe.PosPruefen(e.PosX);
            e.PosY = BildFarbe.PosPruefen(e.PosY);
            e.TonAndere = TonFremd.ArtPruefen(e.TonAndere);
            if (e.TonAusnahmen == null)
                e.TonAusnahmen = new List<string>();
            if (e.Regeln == null) e.Regeln = new List<AppRegel>();
            if (e.Monitore == null)
                e.Monitore = new List<MonitorZuordnung>();
            e.Bildschirme = MonitorPlan.ModusPruefen(e.Bildschirme);
            if (e.Profile == null) e.Profile = new List<ProfilStand>();
            // Volume is clamped to 0..100, for example 140 becomes 100 and -5 becomes 0.
            if (e.Lautstaerke < 0) e.Lautstaerke = 0;
            if (e.Lautstaerke > 100) e.Lautstaerke = 100;
            if (e.IntervallMinuten < 0) e.IntervallMinuten = 0;
            if (e.IntervallSekunden < 0) e.IntervallSekunden = 0;
            // The comparison is case-sensitive, so "Gleich", null or any other text becomes
            // "einzeln".
            if (e.Modus != "gleich") e.Modus = "einzeln";
            e.DisplayAusPolitik = PolitikName(e.DisplayAusPolitik);
            // An out-of-range position is reset to 0 rather than clamped: with 3 entries and Index
            // 5, the result is 0, not 2.
            if (e.Liste.Count == 0) e.Index = 0;
            else if (e.Index < 0 || e.Index >= e.Liste.Count) e.Index = 0;
            if (e.Lokal.Count == 0) e.LokalIndex = 0;
            else if (e.LokalIndex < 0 || e.LokalIndex >= e.Lokal.Count) e.LokalIndex = 0;
            // Only the exact value "desktop" survives; null or any other text becomes "vorschau".
            if (e.PlaylistRolle != "desktop") e.PlaylistRolle = "vorschau";
            return e;
        }

        // Filter der Auswahl. Typ und Suche ohne Rücksicht auf Groß- und
        // Kleinschreibung; die Suche schlägt Titel und Kennung nach.
        public static bool PasstSuche(string titel, string id, string typ,
                                      string text, string typFilter)
        {
            // An empty type filter lets every type through; once a filter is set, a null type
            // fails.
            if (!string.IsNullOrEmpty(typFilter) &&
                !string.Equals(typ, typFilter, StringComparison.OrdinalIgnoreCase))
                return false;
            // A blank search text matches everything that passed the type filter.
            if (string.IsNullOrWhiteSpace(text)) return true;
            // Only the outer spaces are removed, so " abc " finds "abc" while inner spaces still
            // have to match.
            var s = text.Trim();
            return (titel != null &&
                    titel.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)
                   || (id != null &&
                       id.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Tagesfenster. Negative Stunden sind aus.
        public static bool ImTagesfenster(VideoEinstellungen e, DateTime lokal)
        {
            // Only the hour counts and minutes are ignored; e must not be null.
            if (e.TageszeitVon < 0 || e.TageszeitBis < 0) return true;
            int s = lokal.Hour;
            // Equal hours mean the whole day, not an empty window.
            if (e.TageszeitVon == e.TageszeitBis) return true;
            // The end hour is exclusive: with Von=8 and Bis=18, hour 17 is inside and hour 18 is
            // outside. With Von=22 and Bis=6 the branch below applies, so hours 23 and 3 are
            // inside and hour 12 is outside.
            if (e.TageszeitVon < e.TageszeitBis)
                return s >= e.TageszeitVon && s < e.TageszeitBis;
            // über Mitternacht hinweg
            return s >= e.TageszeitVon || s < e.TageszeitBis;
        }

        // Die wirksame Sekundenzahl. Die Sekunden gewinnen; unter der
        // Mindestzahl gilt kein Intervall.
        public static int EffektiveSekunden(VideoEinstellungen e)
        {
            if (e == null) return 0;
            // Seconds take precedence over minutes: Sekunden=30 with Minuten=2 gives 30.
            // Sekunden=5 with Minuten=2 gives 0, because seconds that are set but below the
            // minimum switch the interval off rather than falling back to minutes. Sekunden=0 with
            // Minuten=2 gives 120.
            if (e.IntervallSekunden >= MindestSekunden) return e.IntervallSekunden;
            if (e.IntervallSekunden > 0) return 0;
            if (e.IntervallMinuten > 0) return e.IntervallMinuten * 60;
            return 0;
        }

        /// <summary>
        /// Each of the three Melden helpers is true only when its pause option is on and the
        /// reported condition holds; null settings always give false.
        /// </summary>
        public static bool MaximiertMelden(VideoEinstellungen e, bool maximiert)
        {
            return e != null && e.MaximiertPause && maximiert;
        }

        public static bool FokusMelden(VideoEinstellungen e, bool fremdFokus)
        {
            return e != null && e.FokusPause && fremdFokus;
        }

        public static bool VollbildMelden(VideoEinstellungen e, bool deckt)
        {
            return e != null && e.VollbildPause && deckt;
        }

        public static bool IntervallWaehlen(VideoEinstellungen e, int sekunden,
                                            DateTime jetzt)
        {
            // Negative values and 1..9 are refused without changing anything; 0 and values of at
            // least MindestSekunden are accepted.
            if (e == null || sekunden < 0 ||
                (sekunden > 0 && sekunden < MindestSekunden)) return false;
            e.IntervallSekunden = sekunden;
            // Minutes are cleared so EffektiveSekunden takes only the new seconds value.
            e.IntervallMinuten = 0;
            // 0 ist aus, die Uhr läuft nicht.
            long t = sekunden == 0 ? 0 : jetzt.AddSeconds(sekunden).Ticks;
            // Both the local clock and the catalog clock restart together: choosing 60 at 12:00:00
            // sets both deadlines to 12:01:00.
            e.LokalWechselTicks = t;
            e.NaechsterWechselTicks = t;
            return true;
        }

        /// <summary>
        /// Outcome of one clock evaluation. Ticks is the deadline to store back, Armiert is set
        /// only when an unset clock was just started, and Hinweis names the case that applied.
        /// </summary>
        public struct UhrStand
        {
            public bool Wechseln;
            public bool Armiert;
            public long Ticks;
            public string Hinweis;
        }

        // Eine Uhr rechnen: ohne Intervall nichts, ungestellt wird sie
        // gestellt, fällig gibt sie einen Wechsel frei.
        public static UhrStand Uhr(int sekunden, long ticks, DateTime jetzt,
                                   bool pausiert, bool wechselWaehrendPause)
        {
            // The checks run in this order, so a missing interval wins over everything else and
            // returns the stored ticks unchanged.
            if (sekunden <= 0)
                return new UhrStand { Ticks = ticks, Hinweis = "kein Intervall" };
            // An unset clock is only started, so the first evaluation after enabling never
            // switches immediately.
            if (ticks <= 0)
                return new UhrStand
                {
                    Armiert = true, Ticks = jetzt.AddSeconds(sekunden).Ticks,
                    Hinweis = "Uhr gestellt, kein Wechsel"
                };
            if (jetzt.Ticks < ticks)
                return new UhrStand { Ticks = ticks, Hinweis = "Intervall läuft noch" };
            // A pause without the allowance keeps the old deadline, so the clock stays due and
            // switches on the first evaluation after the pause ends.
            if (pausiert && !wechselWaehrendPause)
                return new UhrStand { Ticks = ticks, Hinweis = "Pause friert die Wechseluhr ein" };
            // The new deadline counts from now, not from the old deadline, so missed intervals are
            // not caught up: with 60 seconds, a deadline of 12:01:00 and now at 12:03:30, there is
            // one switch and the next deadline is 12:04:30.
            return new UhrStand
            {
                Wechseln = true, Ticks = jetzt.AddSeconds(sekunden).Ticks,
                Hinweis = "fällig, ein Wechsel"
            };
        }

        public static BetriebSchritt Tick(VideoEinstellungen e, DateTime lokal,
                                          bool pausiert,
                                          Func<string, string, bool> cacheDa)
        {
            // Outside the day window the clock is neither started nor advanced, so
            // NaechsterWechselTicks keeps its old value.
            e = Normal(e);
            // Außerhalb des Tagesfensters entsteht kein Wechsel und kein
            // Download.
            if (!ImTagesfenster(e, lokal))
            {
                return Hinweis("außerhalb der Tageszeit, kein Wechsel und kein Download");
            }
            var uhr = Uhr(EffektiveSekunden(e), e.NaechsterWechselTicks, lokal,
                          pausiert, e.WechselWaehrendPause);
            // The clock value is stored back on e so the next Tick continues from it, even when no
            // switch happens.
            e.NaechsterWechselTicks = uhr.Ticks;
            if (!uhr.Wechseln) return Hinweis(uhr.Hinweis);
            return Springe(e, 1, cacheDa, "Intervall");
        }

        public static BetriebSchritt Naechstes(VideoEinstellungen e, bool pausiert,
                                               Func<string, string, bool> cacheDa)
        {
            // A manual step ignores the clock and the day window but still respects the pause
            // unless WechselWaehrendPause is set; the interval clock is not restarted.
            e = Normal(e);
            if (pausiert && !e.WechselWaehrendPause)
                return Hinweis("während der Pause kein Wechsel");
            return Springe(e, 1, cacheDa, "manuell");
        }

        static BetriebSchritt Springe(VideoEinstellungen e, int schritt,
                                      Func<string, string, bool> cacheDa,
                                      string grund)
        {
            // Walks at most Liste.Count steps after the current position, wrapping around, and
            // takes the first entry with a SkinId that cacheDa reports as cached. With 4 entries
            // and Index 3 it checks 0, 1, 2 and then 3. If none is cached, Count steps of 1 bring
            // Index back to its starting value.
            if (e.Liste.Count == 0) return Hinweis("die Liste ist leer");
            // Without a cache check, every entry counts as not cached, so the result is the "keine
            // geladene Fassung" hint.
            if (cacheDa == null) cacheDa = (a, b) => false;
            for (int schritte = 0; schritte < e.Liste.Count; schritte++)
            {
                e.Index = (e.Index + schritt) % e.Liste.Count;
                // The C# remainder keeps the sign of the dividend, so a negative step needs this:
                // Index 0 with step -1 and 4 entries gives -1, which becomes 3.
                if (e.Index < 0) e.Index += e.Liste.Count;
                var it = e.Liste[e.Index];
                if (it != null && !string.IsNullOrEmpty(it.SkinId) &&
                    cacheDa(it.SkinId, it.FassungId))
                {
                    return new BetriebSchritt
                    {
                        Wechsel = true, SkinId = it.SkinId, FassungId = it.FassungId,
                        Hinweis = grund + ", nur bereits geladene Fassung",
                        Stumm = e.Stumm
                    };
                }
            }
            return Hinweis("keine geladene Fassung in der Liste, es wird nichts heruntergeladen");
        }

        public static string Regeln(VideoEinstellungen e,
                                    IEnumerable<string> laufendeProzesse,
                                    VideoPause pause)
        {
            e = Normal(e);
            // Running processes are reduced to their stem and compared case-insensitively, so
            // "C:\Spiele\Spiel.EXE" and "spiel" both match a rule for "spiel.exe".
            var laufend = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (laufendeProzesse != null)
                foreach (var p in laufendeProzesse)
                    if (!string.IsNullOrWhiteSpace(p)) laufend.Add(Stamm(p));
            AppRegel pauseRegel = null, stummRegel = null, stopRegel = null, profilRegel = null;
            // Per action kind, only the first matching rule in list order is kept; unknown actions
            // and rules with a blank process are skipped.
            foreach (var r in e.Regeln)
            {
                if (r == null || string.IsNullOrWhiteSpace(r.Prozess)) continue;
                string k = Stamm(r.Prozess);
                if (!laufend.Contains(k)) continue;
                string aktion = (r.Aktion ?? "").Trim().ToLowerInvariant();
                if (aktion == "stop" && stopRegel == null) stopRegel = r;
                else if (aktion == "pause" && pauseRegel == null) pauseRegel = r;
                else if (aktion.StartsWith("profil:", StringComparison.Ordinal) && profilRegel == null && aktion.Length > 7) profilRegel = r;
                else if (aktion == "stumm" && stummRegel == null) stummRegel = r;
            }
            if (pause != null)
            {
                // Only a pause rule sets the App pause reason, and the reason is released as soon
                // as no pause rule matches; a stop rule does not set it.
                if (pauseRegel != null) pause.Setzen(VideoGrund.App);
                else pause.Loesen(VideoGrund.App);
            }
            // The result ranks stop, then pause, then profile, then mute, whatever the order of
            // the rules in the list.
            if (stopRegel != null) return "stop " + stopRegel.Prozess;
            if (pauseRegel != null) return "pause " + pauseRegel.Prozess;
            // The name comes from the untouched Aktion, so "Profil:Abend" yields "profil Abend"
            // with the name's case kept.
            if (profilRegel != null) return "profil " + profilRegel.Aktion.Trim().Substring(7).Trim();
            if (stummRegel != null) return "stumm " + stummRegel.Prozess;
            return "keine";
        }

        static string Dateiname(string roh)
        {
            // Forward slashes are turned into backslashes before the last segment is taken, so
            // "C:/a/b.exe" gives "b.exe"; roh must not be null.
            string d = roh.Trim().Replace('/', '\\');
            int i = d.LastIndexOf('\\');
            return i < 0 ? d : d.Substring(i + 1);
        }

        public static string PolitikName(string roh)
        {
            // Input is trimmed and lowercased, so "STOP " gives "stop"; null or any unknown value
            // gives "pause".
            string p = (roh ?? "").Trim().ToLowerInvariant();
            if (p == "stop" || p == "weiter") return p;
            return "pause";
        }

        public static string Stamm(string roh)
        {
            string d = Dateiname(roh);
            // Only a trailing ".exe" is removed, in any case, and the rest keeps its case:
            // "Spiel.EXE" gives "Spiel".
            if (d.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                d = d.Substring(0, d.Length - 4);
            return d;
        }

        /// <summary>
        /// Signals for one live pass. Signale sets Art to "live", and Playlist is filled only by
        /// Live.
        /// </summary>
        public struct LiveSchritt
        {
            public bool AppPause;
            public bool AppStop;
            public bool AppStumm;
            public string ProfilName;
            public BetriebSchritt Playlist;
            public string Art;
        }

        /// <summary>
        /// Results of the catalog clock and the local clock, with both deadlines read after both
        /// clocks have run.
        /// </summary>
        public struct UhrPaar
        {
            public BetriebSchritt Katalog;
            public LokalSchritt Lokal;
            public long KatalogTicks;
            public long LokalTicks;
        }

        // App-Regeln für den Tickpfad.
        public static LiveSchritt Signale(
            VideoEinstellungen e,
            IEnumerable<string> prozesse)
        {
            // With a null pause object the rules only report and leave every pause state alone.
            string szenario = Regeln(e, prozesse, null);
            bool stop = szenario.StartsWith("stop ", StringComparison.Ordinal);
            bool pause = szenario.StartsWith("pause ", StringComparison.Ordinal);
            string profil = szenario.StartsWith("profil ", StringComparison.Ordinal)
                ? szenario.Substring(7).Trim() : null;
            // List and position are noted before a profile is applied, because ProfilLaden resets
            // Index to 0.
            string altListe = ListenBild(e);
            int altIndex = e == null ? 0 : e.Index;
            // A profile that cannot be found leaves the settings unchanged and is reported as
            // "fehlt:" plus the name.
            if (!string.IsNullOrEmpty(profil) &&
                !ProfilUebernehmen(e, profil))
                profil = "fehlt:" + profil;
            else if (!string.IsNullOrEmpty(profil) && ListenBild(e) == altListe)
                e.Index = altIndex;
            return new LiveSchritt
            {
                AppPause = pause,
                AppStop = stop,
                AppStumm = szenario.StartsWith("stumm ",
                    StringComparison.Ordinal),
                ProfilName = profil,
                Art = "live"
            };
        }

        public static UhrPaar BeideUhren(VideoEinstellungen e,
                                         DateTime jetzt, bool pausiert,
                                         Func<string, string, bool> cacheDa,
                                         bool playlistAn)
        {
            // The catalog clock advances only while the playlist is on, while the local library
            // clock ticks every time; e must not be null because its ticks are read afterwards.
            BetriebSchritt skin = playlistAn
                ? Tick(e, jetzt, pausiert, cacheDa)
                : new BetriebSchritt { Hinweis = "Playlist bleibt aus" };
            LokalSchritt lokal = VideoLokalBibliothek.Tick(e, jetzt, pausiert);
            return new UhrPaar
            {
                Katalog = skin,
                Lokal = lokal,
                KatalogTicks = e.NaechsterWechselTicks,
                LokalTicks = e.LokalWechselTicks
            };
        }

        // App-Regeln und Playlist in einem Durchlauf; Pause oder Stopp
        // einer App-Regel halten die Playlist an.
        public static LiveSchritt Live(VideoEinstellungen e, DateTime jetzt,
                                       bool spielPausiert,
                                       IEnumerable<string> prozesse,
                                       Func<string, string, bool> cacheDa,
                                       bool playlistAn)
        {
            LiveSchritt schritt = Signale(e, prozesse);
            // A pause or stop from an app rule counts as paused for both clocks, just like a
            // paused game.
            bool pausiert = spielPausiert || schritt.AppPause || schritt.AppStop;
            // Only the catalog step is returned; the local step is not passed on, but its clock
            // change stays on e.
            schritt.Playlist = BeideUhren(e, jetzt, pausiert, cacheDa, playlistAn).Katalog;
            return schritt;
        }

        public static string MonitorSchluessel(string geraet, int x, int y, int b, int h)
        {
            // For example, ("DISPLAY1", 0, 0, 1920, 1080) gives "DISPLAY1|0|0|1920|1080", and a
            // null device gives "ohne" in first place. The invariant culture keeps the numbers the
            // same on every system.
            return (geraet ?? "ohne") + "|"
                + x.ToString(CultureInfo.InvariantCulture) + "|"
                + y.ToString(CultureInfo.InvariantCulture) + "|"
                + b.ToString(CultureInfo.InvariantCulture) + "|"
                + h.ToString(CultureInfo.InvariantCulture);
        }

        public static string MonitorMelden(VideoEinstellungen e,
                                           IList<MonitorBildschirm> jetzt)
        {
            e = Normal(e);
            if (jetzt == null || jetzt.Count == 0) return "keine Monitore";
            var meldung = new List<string>();
            // First, an empty assignment is created for each unknown current key. Those new
            // entries then match a current screen and report "bleibt" in MonitorePruefen, so only
            // older keys that are gone can move.
            foreach (var m in jetzt)
            {
                var z = e.Monitore.FirstOrDefault(x => x.Schluessel == m.Schluessel);
                if (z == null)
                {
                    z = new MonitorZuordnung { Schluessel = m.Schluessel, Inhalt = "" };
                    e.Monitore.Add(z);
                }
                meldung.Add("erfasst schluessel=" + z.Schluessel + " inhalt="
                            + (string.IsNullOrEmpty(z.Inhalt) ? "leer" : z.Inhalt));
            }
            string nachholung = MonitorePruefen(e, jetzt);
            if (!string.IsNullOrEmpty(nachholung)) meldung.Add(nachholung);
            return string.Join("; ", meldung);
        }

        public static bool MonitorInhalt(VideoEinstellungen e, string roh, out string fehler)
        {
            fehler = null;
            e = Normal(e);
            if (string.IsNullOrWhiteSpace(roh))
            {
                fehler = "monitor-inhalt fehlt";
                return false;
            }
            // The split uses the last '=': "DISPLAY1|0|0|1920|1080=nacht" gives the key
            // "DISPLAY1|0|0|1920|1080" and the skin "nacht". A missing '=' or a leading '=' is
            // refused.
            int trenner = roh.LastIndexOf('=');
            if (trenner <= 0)
            {
                fehler = "monitor-inhalt erwartet schlüssel=skin";
                return false;
            }
            string schluessel = roh.Substring(0, trenner);
            string skin = roh.Substring(trenner + 1).Trim();
            var geometrie = schluessel.Split('|');
            int x;
            int y;
            int b;
            int h;
            // The key needs exactly five '|' parts, with whole numbers in the last four; the
            // parsed numbers only serve as a check and are not kept. The device part is not
            // checked, and only the skin is trimmed.
            if (geometrie.Length != 5 || string.IsNullOrEmpty(skin) ||
                skin.IndexOf('|') >= 0 ||
                !int.TryParse(geometrie[1], out x) || !int.TryParse(geometrie[2], out y) ||
                !int.TryParse(geometrie[3], out b) || !int.TryParse(geometrie[4], out h))
            {
                fehler = "Geometrie bleibt der Schlüssel, nicht die Skin-Id";
                return false;
            }
            // An existing assignment with the same key gets its content replaced; otherwise a new
            // assignment is added.
            var z = e.Monitore.FirstOrDefault(m => m.Schluessel == schluessel);
            if (z == null) e.Monitore.Add(new MonitorZuordnung { Schluessel = schluessel, Inhalt = skin });
            else z.Inhalt = skin;
            return true;
        }

        // Monitorwechsel: eine Zuordnung folgt nur einem eindeutig
        // wiedergefundenen Gerätenamen; sonst bleibt sie stehen.
        public static string MonitorePruefen(VideoEinstellungen e,
                                             IList<MonitorBildschirm> jetzt)
        {
            e = Normal(e);
            if (jetzt == null || jetzt.Count == 0) return "keine Monitore";
            var meldung = new List<string>();
            // Each stored assignment is checked once against the current screens, and assignments
            // are moved but never removed.
            foreach (var alt in e.Monitore.ToList())
            {
                // vorhandenes Fach: die Zuordnung bleibt.
                if (jetzt.Any(m => m.Schluessel == alt.Schluessel))
                {
                    meldung.Add(alt.Schluessel + "=bleibt");
                    continue;
                }
                // nur an die einzige Stelle mit demselben Gerät.
                string geraet = (alt.Schluessel ?? "").Split('|')[0];
                int gleicheGeraete = jetzt.Count(m => string.Equals(
                    m.Geraet, geraet, StringComparison.OrdinalIgnoreCase));
                // The assignment moves only when exactly one current screen has that device name,
                // ignoring case. For example, "DISPLAY2|1920|0|1920|1080" follows
                // "DISPLAY2|0|0|2560|1440". With none or several matches, the key stays as it is.
                if (gleicheGeraete == 1)
                {
                    MonitorBildschirm neu = jetzt.First(m => string.Equals(
                        m.Geraet, geraet, StringComparison.OrdinalIgnoreCase));
                    meldung.Add(alt.Schluessel + " folgt " + neu.Schluessel);
                    alt.Schluessel = neu.Schluessel;
                }
                else
                    meldung.Add(alt.Schluessel + "=mehrdeutig, nicht verschoben");
            }
            return string.Join("; ", meldung);
        }

        public static int ProduktLauf()
        {
            // A self-check on fresh in-memory settings that never touches the file; it returns 0
            // when every expectation holds and 1 otherwise.
            var e = new VideoEinstellungen();
            ProfilSpeichern(e, "Abend");
            e.Stumm = false; e.Lautstaerke = 40;
            // The profile saved from the defaults must bring back Stumm true and volume 0 after
            // the values were changed to false and 40.
            bool profil = ProfilLaden(e, "Abend") && e.Stumm && e.Lautstaerke == 0;
            e.Regeln.Add(new AppRegel { Prozess = "spiel.exe", Aktion = "profil:Abend" });
            string treffer = Regeln(e, new[] { "spiel" }, null);
            e.Regeln.Add(new AppRegel { Prozess = "spiel.exe", Aktion = "stop" });
            // The stop rule is added after the profile rule and must still win, which shows the
            // ranking in Regeln.
            string stoppVorRegel = Regeln(e, new[] { "spiel" }, null);
            bool neu = InListe(e, "nacht", "4k");
            // The second identical add must be refused as a duplicate.
            bool doppelt = InListe(e, "nacht", "4k");
            VideoAbbruch.Anfang();
            bool alt = VideoAbbruch.Gebeten;
            VideoAbbruch.Bitten();
            bool geworfen = false;
            // Right after Anfang, Gebeten must be false, and after Bitten, Pruefen must throw
            // OperationCanceledException; Anfang is called again before the results are logged.
            try { VideoAbbruch.Pruefen(); } catch (OperationCanceledException) { geworfen = true; }
            VideoAbbruch.Anfang();
            Log.Schreiben("PRODUKT profil=" + (profil ? "geladen" : "fehler")
                          + " regel=" + treffer + " vorStopp=" + stoppVorRegel
                          + " listeNeu=" + (neu ? "ja" : "nein")
                          + " doppelt=" + (doppelt ? "ja" : "nein")
                          + " abbruch=" + (geworfen && !alt ? "ja" : "nein"));
            Log.Schreiben("KATALOG video=keine-signierte-fassung lokaleDatei=kein-pass spannen=nicht-gebaut download=nur-gewaehlte-fassung signatur=P256-pruefen-ohne-privaten-schluessel festplatte=nein");
            return profil && treffer.StartsWith("profil ", StringComparison.Ordinal)
                   && stoppVorRegel.StartsWith("stop ", StringComparison.Ordinal)
                   && neu && !doppelt && geworfen && !alt ? 0 : 1;
        }

        // Neue Einträge ohne Doppelte. Skin-Kennung und Fassung ohne
        // Rücksicht auf Groß- und Kleinschreibung.
        public static bool InListe(VideoEinstellungen e, string skinId, string fassungId)
        {
            e = Normal(e);
            // A blank id is refused, and a null version counts as "" both in the comparison and in
            // the stored entry, so ("NACHT", "4K") is a duplicate of ("nacht", "4k").
            if (string.IsNullOrWhiteSpace(skinId)) return false;
            fassungId = fassungId ?? "";
            if (e.Liste.Any(x => x != null
                && string.Equals(x.SkinId, skinId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.FassungId ?? "", fassungId, StringComparison.OrdinalIgnoreCase)))
                return false;
            e.Liste.Add(new PlaylistEintrag { SkinId = skinId.Trim(), FassungId = fassungId });
            return true;
        }

        // Nach einer Katalogreparatur: der Eintrag der eigenen Liste mit dieser Kennung
        // zeigt auf die frisch geladene Datei, wie nach einer lokalen Reparatur.
        public static void NachReparaturKatalog(string id)
        {
            // Nothing changes when the id is unknown or no local file can be read for its folder.
            var inst = SkinZustand.Laden().Finde(id);
            var frisch = inst == null ? null : VideoCache.LokalLesen(inst.Ordner);
            if (frisch == null || frisch.Fassung == null || string.IsNullOrEmpty(frisch.Datei)) return;
            // Under the file lock, every local entry with exactly this Id (case-sensitive) gets
            // the new path, size and SHA-256 value.
            MitDatei(e =>
            {
                foreach (var l in e.Lokal.Where(x => x != null && x.Id == id))
                {
                    l.Pfad = frisch.Datei; l.Bytes = frisch.Fassung.Bytes; l.Sha256 = frisch.Fassung.Sha256;
                }
            });
        }

        // Der Platz in der Katalogliste steht auf dem reparierten Skin, falls er in der Liste ist.
        public static void KatalogPlatzIm(string skinId)
        {
            MitDatei(e =>
            {
                // The first match ignoring case wins; with no match, the position stays where it
                // was.
                int i = e.Liste.FindIndex(x => x != null && string.Equals(x.SkinId, skinId, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) e.Index = i;
            });
        }

        // Den aktuellen Stand unter dem Namen sichern. Gibt es den Namen,
        // wird er still ersetzt und das Profil ganz unten angehängt.
        public static void ProfilSpeichern(VideoEinstellungen e, string name)
        {
            e = Normal(e);
            // A blank name throws. The name is trimmed, and because the old entry is removed
            // ignoring case, saving "abend" replaces "Abend" and adds the new profile at the end.
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Profilname fehlt");
            ProfilStand stand = Kopie(e, name.Trim());
            e.Profile.RemoveAll(p => string.Equals(
                p.Name, stand.Name, StringComparison.OrdinalIgnoreCase));
            e.Profile.Add(stand);
        }

        // Wie ProfilLaden, nur die App-Regeln bleiben stehen.
        public static bool ProfilUebernehmen(VideoEinstellungen e, string name)
        {
            // The current rule list is kept and put back after loading, so the rules that pick
            // profiles stay in force; if e is null, ProfilLaden finds nothing and false is
            // returned.
            var regeln = e == null ? null : e.Regeln;
            if (!ProfilLaden(e, name)) return false;
            e.Regeln = regeln ?? new List<AppRegel>();
            return true;
        }

        // Schreiben, dann von der Festplatte holen und den gelesenen
        // Stand melden.
        public static string Festplatte(VideoEinstellungen e)
        {
            // A round trip through the file: save, load again, and report what was read. The same
            // text is logged and returned.
            Speichern(e);
            VideoEinstellungen gelesen = Laden();
            // The profile named "Kern" is looked up ignoring case; if it is absent, its fields are
            // reported as "fehlt".
            ProfilStand kern = gelesen.Profile.FirstOrDefault(
                p => p != null && string.Equals(p.Name, "Kern",
                StringComparison.OrdinalIgnoreCase));
            bool regel = gelesen.Regeln.Any(r => r != null &&
                (r.Aktion ?? "").Trim().StartsWith(
                "profil:", StringComparison.OrdinalIgnoreCase));
            string spur = "READBACK festplatte=ja hauptStumm=" + (gelesen.Stumm ? "ja" : "nein")
                 + " hauptLaut=" + gelesen.Lautstaerke
                 + " profilStumm=" + (kern == null ? "fehlt"
                 : (kern.Stumm ? "ja" : "nein"))
                 + " profilLaut=" + (kern == null ? "fehlt"
                 : kern.Lautstaerke.ToString(CultureInfo.InvariantCulture))
                 + " displayPolitik=" + PolitikName(gelesen.DisplayAusPolitik)
                 + " liste=" + gelesen.Liste.Count
                 + " regel=" + (regel ? "ja" : "nein") + " hinweis=konfiguration-nicht-engine";
            Log.Schreiben(spur);
            return spur;
        }

        /// <summary>
        /// Restores only the fields Kopie saves. Colour, zoom, position, local list, other profiles
        /// and the display policy stay as they are.
        /// </summary>
        public static bool ProfilLaden(VideoEinstellungen e, string name)
        {
            e = Normal(e);
            // The name is matched ignoring case but not trimmed: "abend" finds "Abend", while "
            // Abend" finds nothing, since saved names are trimmed.
            ProfilStand gefunden = e.Profile.FirstOrDefault(x =>
                string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (gefunden == null) return false;
            e.Stumm = gefunden.Stumm;
            e.Lautstaerke = gefunden.Lautstaerke;
            e.AkkuPause = gefunden.AkkuPause;
            e.IntervallMinuten = gefunden.IntervallMinuten;
            e.IntervallSekunden = gefunden.IntervallSekunden;
            e.TageszeitVon = gefunden.TageszeitVon;
            e.TageszeitBis = gefunden.TageszeitBis;
            e.WechselWaehrendPause = gefunden.WechselWaehrendPause;
            e.Wiederholen = gefunden.Wiederholen;
            // A stored role is taken only when it is "desktop" or "vorschau"; otherwise the
            // current role stays. The mode is forced to one of its two values.
            if (gefunden.PlaylistRolle == "desktop" || gefunden.PlaylistRolle == "vorschau")
                e.PlaylistRolle = gefunden.PlaylistRolle;
            e.Modus = gefunden.Modus == "gleich" ? "gleich" : "einzeln";
            e.Andocken = gefunden.Andocken;
            // The entries are copied, so later edits to e do not change the stored profile.
            e.Liste = gefunden.Liste.Select(x => new PlaylistEintrag
            {
                SkinId = x.SkinId, FassungId = x.FassungId
            }).ToList();
            e.Regeln = gefunden.Regeln.Select(x => new AppRegel
            {
                Prozess = x.Prozess, Aktion = x.Aktion
            }).ToList();
            e.Monitore = gefunden.Monitore.Select(x => new MonitorZuordnung
            {
                Schluessel = x.Schluessel, Inhalt = x.Inhalt
            }).ToList();
            // The position always starts at the first entry of the loaded list.
            e.Index = 0;
            return true;
        }

        /// <summary>
        /// Copies each list entry by entry, so the profile keeps its own objects. Role and mode are
        /// copied as they are, and ProfilLaden checks them when restoring.
        /// </summary>
        private static ProfilStand Kopie(VideoEinstellungen e, string name)
        {
            return new ProfilStand
            {
                Name = name,
                Stumm = e.Stumm,
                Lautstaerke = e.Lautstaerke,
                AkkuPause = e.AkkuPause,
                IntervallMinuten = e.IntervallMinuten,
                IntervallSekunden = e.IntervallSekunden,
                TageszeitVon = e.TageszeitVon,
                TageszeitBis = e.TageszeitBis,
                WechselWaehrendPause = e.WechselWaehrendPause,
                Wiederholen = e.Wiederholen,
                PlaylistRolle = e.PlaylistRolle,
                Modus = e.Modus,
                Andocken = e.Andocken,
                Liste = e.Liste.Select(x => new PlaylistEintrag
                    { SkinId = x.SkinId, FassungId = x.FassungId }).ToList(),
                Regeln = e.Regeln.Select(x => new AppRegel
                    { Prozess = x.Prozess, Aktion = x.Aktion }).ToList(),
                Monitore = e.Monitore.Select(x => new MonitorZuordnung
                    { Schluessel = x.Schluessel, Inhalt = x.Inhalt }).ToList()
            };
        }

        // Nur die Sicherung. Ein Ziel außerhalb des Testordners bleibt
        // einem Testlauf verschlossen.
        public static Ergebnis Sichern(string ziel)
        {
            if (string.IsNullOrWhiteSpace(ziel)) return Ergebnis.Fehler("Ziel fehlt");
            string pfad;
            // Surrounding quotes are removed first, and any error from GetFullPath is turned into
            // "Ziel ungültig".
            try { pfad = Path.GetFullPath(ziel.Trim('"')); }
            catch { return Ergebnis.Fehler("Ziel ungültig"); }
            if (Pfade.IstTestLauf)
            {
                // The root ends in a separator, so in a test run a root of "C:\Test" lets
                // "C:\Test\a.json" through but not "C:\Test2\a.json"; the root itself is also
                // accepted.
                string wurzel = Path.GetFullPath(Pfade.TestWurzel).TrimEnd(Path.DirectorySeparatorChar)
                                + Path.DirectorySeparatorChar;
                if (!pfad.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase)
                    && !pfad.Equals(Path.GetFullPath(Pfade.TestWurzel), StringComparison.OrdinalIgnoreCase))
                    return Ergebnis.Fehler("Die Sicherung bleibt im Testordner.");
            }
            // The normalized settings are written to Datei under the lock before the copy;
            // File.Copy then overwrites any existing target.
            Speichern(Laden());
            // The target folder is created if it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            File.Copy(Datei, pfad, true);
            var e = new Ergebnis(); e.Erledigt.Add("Sicherung " + pfad);
            return e;
        }

        static BetriebSchritt Hinweis(string text)
        {
            // A step without a switch that carries only the reason text.
            return new BetriebSchritt { Hinweis = text };
        }

        private static string ListenBild(VideoEinstellungen e)
        {
            // One line "SkinId|FassungId" per entry, with null entries as empty lines. In Signale
            // this string only serves to compare the list before and after a profile; null
            // settings give "".
            if (e == null || e.Liste == null) return "";
            return string.Join("\n", e.Liste.Select(x =>
                x == null ? "" : x.SkinId + "|" + x.FassungId));
        }
    }
}
