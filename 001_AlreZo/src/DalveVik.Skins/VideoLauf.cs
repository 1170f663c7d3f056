/*
 * Coordinates desktop video playback: catalog starts (Anwenden), local starts (LokalStart) and
 * diagnostic starts (DiagnoseStart) each write the shared fields skin, datei, posterDatei and
 * sitzung under Gate, then hand the file to VideoDesktopHost. Pause reasons take two steps:
 * GrundMerken updates the session under Gate and returns a PauseWirkung, and EngineAnwenden then
 * acts on the host outside the lock. StartGate orders a start's stop phase against
 * StoppenWennGilt, StartVerwerfen and the local start check, and a per-thread condition decides
 * whether a start is still current. Stoppen clears the state, stops the host, writes the marker
 * file and can restore the earlier wallpaper from the ledger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DalveVik.Skins
{
    // Spannt Sitzung, Dekoder, Poster und Desktop zusammen. Diese Klasse trifft
    // keine Entscheidung über Pausen — das macht VideoSitzung ohne Windows.
    public static class VideoLauf
    {
        /// <summary>
        /// Guards the shared static fields (skin, datei, posterDatei, nurHardware, akkuPause,
        /// sitzung, flaechen, stoppRollen, stoppFlaechen) and the read-modify-write of the marker
        /// file.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Held while a catalog start stops its predecessor, in StoppenWennGilt, in the local start
        /// check and in StartVerwerfen, so these steps never overlap; StartSperreAbwarten just
        /// enters and leaves it.
        /// </summary>
        static readonly object StartGate = new object();
        /// <summary>
        /// Thread-static, so each thread sees only the condition it set itself; a thread that never
        /// set one has null here.
        /// </summary>
        [ThreadStatic] static Func<bool> startBedingung;
        // Start hält StartGate, darum läuft die Bedingung unter StartGate.
        public static void StartBedingungSetzen(Func<bool> f) { startBedingung = f; }
        /// <summary>
        /// A missing condition counts as valid, so starts on threads without a condition always
        /// proceed.
        /// </summary>
        public static bool StartGilt()
        {
            var f = startBedingung;
            // A condition that throws counts as false, so the start is discarded rather than run
            // on an unknown state.
            try { return f == null || f(); } catch { return false; }
        }
        // Der Laden hält das Schloss den ganzen Vorgang. Wer schon startet, wartet kurz bis er fertig ist.
        public static bool StartVerwerfen(Action ungueltigMachen)
        {
            // Waits up to 3000 ms for a running start's stop phase. The invalidation runs even
            // when the wait timed out, and the return value only tells the caller whether it ran
            // while holding StartGate.
            bool geschlossen = Monitor.TryEnter(StartGate, 3000);
            try { VideoDesktopHost.UnterGate(ungueltigMachen); }
            finally { if (geschlossen) Monitor.Exit(StartGate); }
            return geschlossen;
        }
        /// <summary>
        /// Error text returned on every path where a start has been overtaken by a newer one.
        /// </summary>
        public const string VerworfenText = "Der Start wurde durch eine neuere Wahl ersetzt.";
        /// <summary>
        /// Session this thread created in Anwenden; cleanup compares it by reference so a thread
        /// removes only state it owns itself.
        /// </summary>
        [ThreadStatic] static VideoSitzung sitzungDiesesThreads;
        // Zahl, die der Läufer bei seinem Start will. Der Start nimmt sie und hält den Dienst,
        // und der Laden prüft dieselbe Zahl erst danach unter diesem Schloss. So ist beides derselbe Ablauf.
        public static bool PrimaerZuruecknehmen(string skinId)
        {
            // Nur gezähltes abbauen. Die Zahl wird nicht selbst hochgezählt, der Laden fragt sonst danach.
            int epoche = VideoDesktopHost.StartEpocheDiesesThreads;
            // Set under Gate and read afterwards, so the display stop below happens outside the
            // lock.
            bool jetzt;
            lock (Gate)
            {
                // A later start on another thread replaces sitzung with a new object, so
                // ReferenceEquals fails and that newer start's state is left untouched.
                jetzt = skin == skinId && sitzungDiesesThreads != null
                        && ReferenceEquals(sitzung, sitzungDiesesThreads);
                if (jetzt)
                {
                    skin = null; datei = null; posterDatei = null;
                    // A fresh session instead of null, so readers such as Gruende and PosterSteht
                    // can use sitzung without a null check.
                    sitzung = new VideoSitzung();
                    VideoDesktopHost.Vollbild.Leeren();
                }
            }
            // Cleared whether or not anything was removed, so a second call on the same thread
            // finds no ownership.
            sitzungDiesesThreads = null;
            // Ends display tracking only when the running display is this skin's catalog entry,
            // not a local or other skin.
            if (jetzt && VideoDarstellung.Laufend == VideoDarstellung.Katalog(skinId))
                VideoDarstellungLauf.Gestoppt("start-verworfen");
            // The host is stopped only for a positive epoch recorded on this thread; true means
            // the host actually stopped for that epoch.
            return epoche > 0 && VideoDesktopHost.StoppenWennEpoche("", epoche);
        }
        static string skin;
        static string datei;
        /// <summary>
        /// True unless the chosen mode was SoftwareKlein; NeuStart passes it to the host again when
        /// resuming.
        /// </summary>
        static bool nurHardware;
        static string posterDatei;
        static VideoSitzung sitzung = new VideoSitzung();
        /// <summary>
        /// When false, GrundMerken ignores setting the Energiesparen reason; Anwenden, LokalStart
        /// and DiagnoseStart overwrite it.
        /// </summary>
        static bool akkuPause = true;
        /// <summary>
        /// Either "pause" or "stop", written by RegelMerken and passed into VideoHaltArt.Name for
        /// every pause reason.
        /// </summary>
        static string appArt = "pause";
        // Wie viele Starts (Katalog und lokal) es vor dem nächsten schon gab.
        public static int VorigeVersuche { get; private set; }

        /// <summary>
        /// Lets JournalAnlauf in NachStart read and set the Windows wallpaper; exceptions become
        /// null or false instead of escaping.
        /// </summary>
        sealed class WindowsBesitz : IDesktopBesitz
        {
            public string Aktuell() { try { return Native.HintergrundLesen(); } catch { return null; } }
            public bool Setzen(string pfad) { try { return Native.HintergrundSetzen(pfad); } catch { return false; } }
        }

        // Mehrere Bildschirme: je Fläche eine eigene Kamera auf eine geklonte Quelle.
        static readonly Dictionary<string, MonitorFlaeche> flaechen = new Dictionary<string, MonitorFlaeche>();
        /// <summary>
        /// Passed with Pfade.IstTestLauf to DockRegel.Darf to decide whether the player may dock
        /// behind the desktop icons.
        /// </summary>
        public static bool TestDarfDocken;

        /// <summary>
        /// Catalog start: validate, stop the previous run, pick a mode, record the new session
        /// under Gate, then show a poster or start the decoder and report progress through p.
        /// </summary>
        public static Ergebnis Anwenden(string skinId, string videoDatei, VideoFassungKatalog fassung,
            string poster, bool aufAkkuPausieren, Action<int, string> p)
        {
            // First check before the checksum work, so an already overtaken start costs nothing.
            if (!StartGilt())
            {
                Log.Schreiben("START verworfen grund=startnummer-ueberholt ort=anwenden skin=" + skinId);
                return Ergebnis.Fehler(VerworfenText);
            }
            if (fassung == null) return Ergebnis.Fehler("Keine Videofassung.");
            // Die Prüfsumme gilt für die geladene Datei, nicht für einen Namen oder ein Ziel
            // davon. Wer ersetzt, tauscht nichts, sondern misst zuerst am Inhalt neu.
            if (string.IsNullOrEmpty(videoDatei) || !VideoCache.DateiPasst(videoDatei, fassung.Bytes, fassung.Sha256))
                return Ergebnis.Fehler("Die Videodatei ist unvollständig oder die Prüfsumme stimmt nicht. Sie wird nicht abgespielt.");
            // A poster path whose file is missing is dropped, so the mode choice and session both
            // treat the start as having no poster.
            if (!string.IsNullOrEmpty(poster) && fassung != null && !File.Exists(poster)) poster = null;
            // Solange die alte Anwendung noch aufräumt, nicht parallel neu starten.
            // Ohne diesen Stopp kann der neue Start auf einem noch gebundenen Mediendienst landen.
            lock (StartGate)
            {
                // Checked again under StartGate because the condition may have changed during the
                // checksum check; Stoppen(null) then stops whatever skin is running, whatever its
                // ID.
                if (!StartGilt())
                {
                    Log.Schreiben("START verworfen grund=startnummer-ueberholt ort=vor-stopp skin=" + skinId);
                    return Ergebnis.Fehler(VerworfenText);
                }
                Stoppen(null);
            }

            var q = VideoKompat.Bewerten(fassung);
            bool katalogPosterDa = !string.IsNullOrEmpty(poster) && File.Exists(poster);
            var nachweis = VideoDesktopHost.Nachweis();
            // The mode depends on the quality rating, the host's decoder proof and whether a
            // poster exists; SoftwareKlein is the only mode that does not require hardware.
            VideoModus modus = VideoKompat.Modus(q, nachweis, katalogPosterDa);
            Log.Schreiben("DECODE nachweis=" + nachweis + " modus=" + modus + " quelle="
                + fassung.Breite + "x" + fassung.Hoehe + " level=" + fassung.Level);
            // The battery is only queried on Windows and only when pausing on battery is wanted.
            bool akku = aufAkkuPausieren && VideoDesktopHost.IstWindows && NativeMf.AufAkku();

            VideoSchritt schritt;
            lock (Gate)
            {
                VorigeVersuche++;
                sitzung = new VideoSitzung();
                VideoDesktopHost.Vollbild.Leeren();
                // Links the new session to this thread so PrimaerZuruecknehmen and the Verworfen
                // branch below can recognise it as their own.
                sitzungDiesesThreads = sitzung;
                // Setting the energy reason before BeiStart lets the session start already paused.
                if (akku) sitzung.Pause.Setzen(VideoGrund.Energiesparen);
                skin = skinId; datei = videoDatei; posterDatei = poster;
                nurHardware = modus != VideoModus.SoftwareKlein; akkuPause = aufAkkuPausieren;
                // BeiStart decides whether this start shows a poster, starts the decoder or only
                // carries a hint.
                schritt = sitzung.BeiStart(modus, katalogPosterDa, akku);
            }
            p(30, schritt.Hinweis ?? "Video");
            // The marker records which attempt is active, poster or decoder; MarkerSchreiben
            // merges it with the previous marker through CrashMerker.Nach.
            if (schritt.PosterSetzen) MarkerSchreiben("poster");
            else if (schritt.DecoderStarten) MarkerSchreiben("decoder");

            Ergebnis erg = PosterOderHinweis(schritt, p);
            if (!erg.Ok) return erg;
            // Without a decoder step the start ends here, after at most setting the poster.
            if (!schritt.DecoderStarten) { p(100, "Fertig"); return erg; }

            p(60, "Player hinter den Symbolen");
            VideoDarstellungLauf.BeimStart(VideoDarstellung.Katalog(skinId));
            // Without docking there is no monitor plan, and the primary surface gets a default
            // VideoRechteck.
            bool docken = DockRegel.Darf(Pfade.IstTestLauf, TestDarfDocken);
            var plan = docken ? MonitorPlan.Erstellen(videoDatei) : null;
            if (plan != null) Log.Schreiben("MONITOR plan art=katalog " + MonitorPlan.Text(plan));
            // Grund is handed to the host as its callback, so pause events from the host go
            // through the same GrundMerken and EngineAnwenden path as user actions.
            VideoHostStand ergHost = VideoDesktopHost.Start(videoDatei,
                modus != VideoModus.SoftwareKlein, new Action<VideoGrund, bool>(Grund), docken,
                plan == null ? new VideoRechteck() : plan[0].Ort);
            // Further monitors start only after the primary surface reached one of the three
            // running states.
            if (plan != null
                && (ergHost == VideoHostStand.Ok || ergHost == VideoHostStand.GestartetSoftware
                    || ergHost == VideoHostStand.PausiertVorBild))
                FlaechenStarten(plan, "katalog");
            // Mirrors PrimaerZuruecknehmen under the same Gate, but without the epoch stop, since
            // the host already reported the start as discarded.
            if (ergHost == VideoHostStand.Verworfen)
            {
                // Der Laden hat die Wahl zurückgenommen, solange wir beim Querschnitt waren.
                // Was hier noch an Spuren hinge, fassen wir mit demselben Schloss wieder ab.
                bool nochUnsere;
                lock (Gate)
                {
                    nochUnsere = skin == skinId && ReferenceEquals(sitzung, sitzungDiesesThreads);
                    if (nochUnsere)
                    {
                        skin = null; datei = null; posterDatei = null;
                        sitzung = new VideoSitzung();
                        VideoDesktopHost.Vollbild.Leeren();
                    }
                }
                sitzungDiesesThreads = null;
                if (nochUnsere && VideoDarstellung.Laufend == VideoDarstellung.Katalog(skinId))
                    VideoDarstellungLauf.Gestoppt("start-verworfen");
                return Ergebnis.Fehler(VerworfenText);
            }
            // Stored mute and volume settings are applied for each of the three running states.
            if (ergHost == VideoHostStand.Ok || ergHost == VideoHostStand.GestartetSoftware || ergHost == VideoHostStand.PausiertVorBild)
            {
                VideoEinstellungen einAnlauf = VideoBetrieb.Laden();
                VideoDesktopHost.Ton(einAnlauf.Stumm, einAnlauf.Lautstaerke);
            }
            // A start that paused before the first frame is reported as paused; the log notes that
            // the decoder is kept.
            if (ergHost == VideoHostStand.PausiertVorBild)
            {
                Log.Schreiben("VIDEO starttext pausiert-vor-bild " + VideoStartText.Protokoll(modus, fassung, true)
                    + " Pause hält den Decoder, gibt keinen Grafikspeicher frei.");
                VideoStartText.AlsPausiert(erg); p(100, "Pausiert");
                return erg;
            }
            if (ergHost == VideoHostStand.Ok || ergHost == VideoHostStand.GestartetSoftware)
            {
                Log.Schreiben("VIDEO starttext " + VideoStartText.Protokoll(modus, fassung, ergHost == VideoHostStand.GestartetMitDxgi));
                VideoStartText.AlsGestartet(erg);
                p(100, "Fertig");
                return erg;
            }
            // Any other host state turns into the session's error step, which may fall back to the
            // poster; the host text goes first in the hints.
            var hostErg = PosterOderHinweis(FehlerNachStand(ergHost, katalogPosterDa), p);
            hostErg.Hinweise.Insert(0, HostText(ergHost));
            return hostErg;
        }

        /// <summary>
        /// Turns a session step into an Ergebnis: adds its hint and, when the step asks for a
        /// poster, sets it as the Windows wallpaper.
        /// </summary>
        static Ergebnis PosterOderHinweis(VideoSchritt schritt, Action<int, string> p)
        {
            var erg = new Ergebnis();
            if (!string.IsNullOrEmpty(schritt.Hinweis)) erg.Erledigt.Add(schritt.Hinweis);
            // Test runs never touch the Windows wallpaper; they return the hint without a poster.
            if (schritt.PosterSetzen && Pfade.IstTestLauf)
            {
                erg.Hinweise.Add("Testlauf setzt kein Standbild auf den Windows-Hintergrund.");
                return erg;
            }
            if (schritt.PosterSetzen)
            {
                string s, poster;
                // Skin and poster are copied under Gate, and the wallpaper is changed outside the
                // lock.
                lock (Gate) { s = skin; poster = posterDatei; }
                if (string.IsNullOrEmpty(poster)) return Ergebnis.Fehler("Kein Standbild vorhanden.");
                p(70, "Standbild");
                // Progress from the wallpaper change is discarded; only the fixed 70 step is
                // reported.
                var b = Hintergrund.Anwenden(s, poster, (i, m) => { });
                if (!b.Ok) return b;
                erg.Erledigt.AddRange(b.Erledigt);
                erg.Hinweise.Add("Das ist ein Standbild, kein Video. Ausschalten stellt den vorherigen Hintergrund wieder her.");
            }
            return erg;
        }

        // Der erste Monitor gehört dem Start. Was starten konnte, wird gemerkt, der Rest gezählt.
        public static int FlaechenStarten(IList<MonitorFlaeche> plan, string art)
        {
            // Counts the further surfaces that started. Index 0 is the primary surface owned by
            // the caller, so the loop begins at 1; with three entries and one failure it returns 1
            // and logs weitereOk=1/2.
            int ok = 0;
            for (int i = 1; i < plan.Count; i++)
            {
                var f = plan[i];
                // Checked before each surface; once the start is overtaken, the remaining surfaces
                // are not started and their count is logged.
                if (!StartGilt())
                {
                    Log.Schreiben("MONITOR start verworfen grund=startnummer-ueberholt rest=" + (plan.Count - i));
                    break;
                }
                // Image surfaces are shown as a still and counted, but never stored in flaechen,
                // so a pause restart does not bring them back.
                if (f.Bild)
                {
                    // Dieselbe Datei wie die Kachel, als Standbild hinter dem Symbolfenster.
                    bool g = BildFlaeche.Starten(f.Schluessel, f.Datei, f.Ort);
                    if (g) ok++;
                    Log.Schreiben("MONITOR flaeche art=" + art + " schluessel=" + f.Schluessel
                        + " herkunft=" + f.Herkunft + " stand=" + (g ? "BildGezeigt" : "BildFehler")
                        + " datei=" + Path.GetFileName(f.Datei));
                    continue;
                }
                // Weitere Flächen oben, Ton auf null, nie der Katalog-Haken Haupt.
                var st = VideoDesktopHost.StartAuf(f.Schluessel, f.Datei, false,
                    new Action<VideoGrund, bool>(Grund), f.Ort);
                // LeserOffen counts as success here too; video surfaces are stored by key so
                // EngineAnwenden can remember them for a restart after a thread-end stop.
                if (st == VideoHostStand.Ok || st == VideoHostStand.GestartetSoftware
                    || st == VideoHostStand.PausiertVorBild || st == VideoHostStand.LeserOffen)
                {
                    ok++;
                    lock (Gate) flaechen[f.Schluessel] = f;
                }
                Log.Schreiben("MONITOR flaeche art=" + art + " schluessel=" + f.Schluessel
                    + " herkunft=" + f.Herkunft + " stand=" + st + " ton=stumm datei=" + Path.GetFileName(f.Datei));
            }
            // The summary is only logged when there was more than one monitor.
            if (plan.Count > 1)
                Log.Schreiben("MONITOR fertig art=" + art + " bildschirme=" + plan.Count
                    + " weitereOk=" + ok + "/" + (plan.Count - 1));
            return ok;
        }

        /// <summary>
        /// Local roles that were alive when a thread-end stop happened; filled by EngineAnwenden
        /// and consumed once by NeuStart.
        /// </summary>
        static readonly List<string> stoppRollen = new List<string>();
        /// <summary>
        /// Further video surfaces alive at that stop, read from flaechen by key.
        /// </summary>
        static readonly List<MonitorFlaeche> stoppFlaechen = new List<MonitorFlaeche>();
        /// <summary>
        /// Takes and empties the list under Gate, then prepends a Haupt placeholder because
        /// FlaechenStarten skips index 0.
        /// </summary>
        static void FlaechenNachStopp()
        {
            MonitorFlaeche[] f;
            lock (Gate)
            {
                f = stoppFlaechen.ToArray();
                stoppFlaechen.Clear();
            }
            if (f.Length == 0) return;
            var plan = new List<MonitorFlaeche> { new MonitorFlaeche { Haupt = true } };
            plan.AddRange(f);
            FlaechenStarten(plan, "neustart-nach-pause");
        }
        /// <summary>
        /// Resumes after a thread-end stop with the file that is still recorded, either per
        /// remembered local role or as the primary catalog slot.
        /// </summary>
        static void NeuStart()
        {
            string d;
            bool nh, docken;
            string[] rollen;
            // Roles are copied and cleared in one locked step, so a second resume does not restart
            // them again.
            lock (Gate) { d = datei; nh = nurHardware; docken = DockRegel.Darf(Pfade.IstTestLauf, TestDarfDocken);
                rollen = stoppRollen.ToArray(); stoppRollen.Clear(); }
            // Without an existing source file nothing restarts, and the roles taken above are
            // lost.
            if (string.IsNullOrEmpty(d) || !File.Exists(d))
            {
                Log.Schreiben("PAUSE neu-engine quelle-fehlt");
                return;
            }
            // Each remembered role restarts on its own; only the desktop role gets a monitor plan
            // for its rectangle, the preview uses the default.
            if (rollen.Length > 0)
            {
                // Slot gehört, nur seine Rolle neu. Die Quelle bleibt gebunden.
                foreach (string rolle in rollen)
                {
                    Log.Schreiben("PAUSE neu-engine methode=StartRolle rolle=" + rolle + " quelle-bleibt");
                    var planR = rolle == "desktop" ? MonitorPlan.Erstellen(d) : null;
                    var rr = VideoDesktopHost.StartRolle(rolle, d, false,
                        new Action<VideoGrund, bool>(Grund), rolle == "desktop",
                        planR == null ? new VideoRechteck() : planR[0].Ort);
                    Log.Schreiben("PAUSE neu-engine rolle=" + rolle + " stand=" + rr);
                }
                FlaechenNachStopp();
                VideoEinstellungen einR = VideoBetrieb.Laden();
                VideoDesktopHost.Ton(einR.Stumm, einR.Lautstaerke);
                return;
            }
            // With no remembered roles the primary slot restarts with the saved hardware flag and
            // docking decision.
            Log.Schreiben("PAUSE neu-engine methode=Start quelle-bleibt");
            var plan = docken ? MonitorPlan.Erstellen(d) : null;
            var s = VideoDesktopHost.Start(d, nh,
                new Action<VideoGrund, bool>(Grund), docken, plan == null ? new VideoRechteck() : plan[0].Ort);
            FlaechenNachStopp();
            Log.Schreiben("PAUSE neu-engine stand=" + s);
            // Sound is set again only for Ok and GestartetSoftware; a paused restart keeps its
            // previous sound state.
            if (s == VideoHostStand.Ok || s == VideoHostStand.GestartetSoftware)
            {
                VideoEinstellungen ein = VideoBetrieb.Laden();
                VideoDesktopHost.Ton(ein.Stumm, ein.Lautstaerke);
            }
        }

        /// <summary>
        /// User text for a failed host state; the five listed states have their own text, and every
        /// other state gets the generic decoder text.
        /// </summary>
        static string HostText(VideoHostStand stand)
        {
            switch (stand)
            {
                case VideoHostStand.KeinWindows: return "Der Desktop-Player läuft nur unter Windows. Hier wurde nichts als Videowiedergabe gezählt.";
                case VideoHostStand.KeinWorkerW: return "Der Player konnte sich nicht hinter die Desktopsymbole hängen. Kein Software-Fallback für 4K oder 8K.";
                case VideoHostStand.KeinHardware: return "Kein DXGI-Start. Diese Fassung wird nicht still in Software dekodiert.";
                case VideoHostStand.DateiFehler: return "Die Videodatei fehlt im lokalen Speicher.";
                case VideoHostStand.AbbauHaengt: return "Der vorherige Player ist noch nicht beendet. Es wurde keine neue Datei dekodiert.";
            }
            return "Der Decoder hat die Datei nicht angenommen.";
        }

        /// <summary>
        /// Read, merge and write of the marker file all happen under Gate, so two callers cannot
        /// interleave their markers.
        /// </summary>
        static void MarkerSchreiben(string ereignis)
        {
            lock (Gate)
            {
                string h = skin;
                // Aufräumen schreibt niemandes Zeichen. Ohne eigenen Start gibt es keins zu löschen.
                if (ereignis != "stopp-sauber" && string.IsNullOrEmpty(h)) return;
                // An unreadable or missing old marker counts as none; a failed write is only
                // logged.
                VideoMarker alt = null;
                try { if (File.Exists(Pfade.VideoMarker)) alt = Json.Lesen<VideoMarker>(Pfade.VideoMarker); }
                catch { alt = null; }
                var m = CrashMerker.Nach(alt, h, ereignis);
                try { Json.Schreiben(Pfade.VideoMarker, m); }
                catch (Exception ex) { Log.Schreiben("MARKER schreiben " + ex.GetType().Name); }
            }
        }

        /// <summary>
        /// Diagnostic check: injects a fake teardown state, starts the host twice and expects
        /// AbbauHaengt both times with no engine, reader or slot created. It returns 3 for an
        /// unknown kind, 4 when an expectation fails, and otherwise the result of
        /// SchlussAusfuehren.
        /// </summary>
        public static int DiagnoseAbbau(string art, uint exitCode, bool besitzUnklar, bool posterDa,
            bool posterSchon, string joinArt)
        {
            if (art != "FAKE" && art != "INJIZIERT") return 3;
            AbbauInjektion.An = 1;
            AbbauInjektion.Art = art;
            AbbauInjektion.Lage = new FolgeLage {
                Art = art, BesitzUnklar = besitzUnklar, PosterDa = posterDa, PosterSchon = posterSchon,
                ExitGelesen = true, ExitCode = exitCode, ExitHerkunft = "injiziert",
                JoinArt = string.IsNullOrEmpty(joinArt) ? "final" : joinArt,
                SlotBelegt = true,
            };
            VideoDesktopHost.LeserAbbauOffen = besitzUnklar ? 1 : 0;
            try
            {
                // Counters are read first, so the deltas count only what the two starts created.
                int ehE0 = AbbauEntscheid.EngineCreate;
                int ehR0 = AbbauEntscheid.ReaderCreate;
                int ehS0 = AbbauEntscheid.SlotEntfernt;
                var s1 = VideoDesktopHost.Start("diagnose-kein-medium", false, null, false);
                var s2 = VideoDesktopHost.Start("diagnose-kein-medium", false, null, false);
                VideoSchritt f1 = FehlerNachStand(s1, posterDa);
                VideoSchritt f2 = FehlerNachStand(s1, posterDa);
                int schluss = VideoDesktopHost.SchlussAusfuehren();
                int n = AbbauEntscheid.EngineCreate - ehE0;
                int r = AbbauEntscheid.ReaderCreate - ehR0;
                int sl = AbbauEntscheid.SlotEntfernt - ehS0;
                Console.WriteLine("HOST markierung=" + art + " nativeInit=nein start1=" + s1
                    + " start2=" + s2 + " engineDelta=" + n
                    + " readerDelta=" + r + " slotDelta=" + sl
                    + " posterSetzen=" + (f1.PosterSetzen ? "ja" : "nein")
                    + " posterBleibt=" + (PosterSteht() && !f2.PosterSetzen ? "ja" : "nein")
                    + " fehler=" + (FehlerSteht() ? "ja" : "nein")
                    + " decoderFrei=" + (f1.DecoderFreigeben ? "ja" : "nein")
                    + " decoderStart=" + (f1.DecoderStarten ? "ja" : "nein")
                    + " schluss=" + schluss);
                Log.Schreiben("HOST diagnose start1=" + s1 + " start2=" + s2 + " schluss=" + schluss
                    + " engineDelta=" + n + " readerDelta=" + r + " slotDelta=" + sl);
                if (s1 != VideoHostStand.AbbauHaengt || s2 != VideoHostStand.AbbauHaengt
                    || n != 0 || r != 0 || sl != 0) return 4;
                return schluss;
            }
            finally
            {
                // The injection and the open-reader flag are reset even when the check throws.
                AbbauInjektion.Aus();
                VideoDesktopHost.LeserAbbauOffen = 0;
            }
        }

        /// <summary>
        /// User pause uses the same reason path as host and system events.
        /// </summary>
        public static void NutzerPause(bool an) { Grund(VideoGrund.Nutzer, an); }
        public static bool NutzerPausiert

        {
            get { lock (Gate) return sitzung != null && sitzung.Pause.Hat(VideoGrund.Nutzer); }
        }
        /// <summary>
        /// Names of all pause reasons active in the current session.
        /// </summary>
        public static List<string> Gruende()
        {
            lock (Gate) return sitzung.Pause.Namen();
        }
        // Die Pausenstufen. Wer an "maximiert" eine Pause knüpft, hält sein Video auch
        // an, wenn die andere App nur noch nebenbei läuft. Hier gibt der Nutzer die
        // Vorwahl, einmal zustimmen, danach meldet der Schirm.
        public static void MaximiertWahl(bool an)
        {
            // Turning the maximized pause off lifts an already active Maximiert reason at once;
            // turning it on only stores the choice.
            VideoEinstellungen e = VideoBetrieb.Laden();
            e.MaximiertPause = an;
            VideoBetrieb.Speichern(e);
            Log.Schreiben("PAUSE maximiert schalter=" + (an ? "an" : "aus") + " standard=aus");
            if (!an) Grund(VideoGrund.Maximiert, false);
        }
        public static void FokusWahl(bool an)
        {
            // Same pattern for the focus pause: stored, and lifted immediately when switched off.
            VideoEinstellungen e = VideoBetrieb.Laden();
            e.FokusPause = an;
            VideoBetrieb.Speichern(e);
            Log.Schreiben("PAUSE fokus schalter=" + (an ? "an" : "aus") + " standard=aus");
            if (!an) Grund(VideoGrund.Fokus, false);
        }
        // Eine Seite löst ihren Grund, die andere den Schalter. Beide sofort und ohne Neustart.
        public static void TonFremdMelden(bool an, string art)
        {
            // "pause" sets or lifts the reason, "stumm" toggles muting; they are separate
            // mechanisms.
            if (art == "pause") { Grund(VideoGrund.TonFremd, an); return; }
            if (art == "stumm") { VideoDesktopHost.FremdStummSetzen(an); return; }
            // Bestehende Abmeldung, die diesen Weg gar nicht kannte. Stumm stünde sonst
            // bis zum Neustart noch auf Ja.
            Grund(VideoGrund.TonFremd, false);
            // Any other kind lifts the reason and clears muting, so neither stays set until the
            // next start.
            if (VideoDesktopHost.FremdStumm) VideoDesktopHost.FremdStummSetzen(false);
        }
        public static void FpsWahl(int fps)
        {
            VideoEinstellungen e = VideoBetrieb.Laden();
            // FpsStufe.Pruefen normalises the value; as the log shows, 0 means no limit. The host
            // gets the new limit directly without a restart.
            e.FpsGrenze = FpsStufe.Pruefen(fps);
            VideoBetrieb.Speichern(e);
            VideoDesktopHost.FpsGrenze = e.FpsGrenze;
            Log.Schreiben("FPS grenze=" + (e.FpsGrenze == 0 ? "unbegrenzt" : e.FpsGrenze.ToString())
                + " gilt=sofort");
        }
        public static void TonFremdWahl(string art)
        {
            VideoEinstellungen e = VideoBetrieb.Laden();
            e.TonAndere = TonFremd.ArtPruefen(art);
            VideoBetrieb.Speichern(e);
            // The stored kind is checked first and then applied to TonFremd at once.
            TonFremd.Setzen(e.TonAndere);
        }
        public static void VollbildWahl(bool an)
        {
            // Same pattern as the other switches; the log notes this one defaults to on.
            VideoEinstellungen e = VideoBetrieb.Laden();
            e.VollbildPause = an;
            VideoBetrieb.Speichern(e);
            Log.Schreiben("PAUSE vollbild schalter=" + (an ? "an" : "aus") + " standard=an");
            if (!an) Grund(VideoGrund.Vollbild, false);
        }
        public static string LaufendeDatei
        {
            // Returns an empty string instead of null when nothing is running.
            get { lock (Gate) { return datei ?? ""; } }
        }

        /// <summary>
        /// Returns the error text from VideoLokalWahl or null; only on success is the chosen target
        /// remembered for LokalStart(bool).
        /// </summary>
        public static string LokalWaehlen(string datei)
        {
            string ziel, sha;
            long bytes;
            string fehler = VideoLokalWahl.Waehlen(datei, null, out ziel, out sha, out bytes);
            if (fehler != null) return fehler;
            lokalDatei = ziel;
            Log.Schreiben("VIDEO lokal gewaehlt bytes=" + bytes + " sha256=" + sha
                + " shaGemerkt=" + (VideoLokalWahl.ShaAusCache ? "ja" : "nein")
                + " katalog=nein trust=kein-katalog signatur=nein datei=" + ziel);
            return null;
        }
        static string lokalDatei;
        public static VideoHostStand LokalStart(bool desktop) { return LokalStart(desktop, lokalDatei); }
        /// <summary>
        /// Local start for the "desktop" or "vorschau" role: always in SoftwareKlein mode, without
        /// a catalog entry and without a poster.
        /// </summary>
        public static VideoHostStand LokalStart(bool desktop, string lokalDatei)
        {
            // A missing file returns DateiFehler before any state changes.
            if (string.IsNullOrEmpty(lokalDatei) || !File.Exists(lokalDatei))
            {
                Log.Schreiben("VIDEO lokal fehlt katalog=nein");
                return VideoHostStand.DateiFehler;
            }
            string rolle = desktop ? "desktop" : "vorschau";
            // Wer nicht mehr der Letzte ist, startet nichts mehr. Zählt hier mit, sonst liegt
            // nach einer schnellen Vorschau–Desktop–Folge das erste Ergebnis hinter dem zweiten.
            lock (StartGate) { if (!StartGilt()) { Log.Schreiben("START verworfen grund=startnummer-ueberholt ort=lokal-anfang rolle=" + rolle); return VideoHostStand.Verworfen; } }
            // Only the desktop role gets a monitor plan and further surfaces.
            var plan = desktop ? MonitorPlan.Erstellen(lokalDatei) : null;
            if (plan != null) Log.Schreiben("MONITOR plan art=lokal " + MonitorPlan.Text(plan));
            bool pausiert;
            lock (Gate)
            {
                // Gründe mitnehmen, sonst steht ein gerade noch pausierter Start
                // am Host vorbei auf null, und NutzerPausiert meldet nicht mehr.
                VorigeVersuche++;
                // The previous pause reasons go into the new session, and the earlier pause state
                // is captured so the start can stay paused below.
                VideoPause merker = sitzung.Pause;
                pausiert = merker.Pausiert;
                sitzung = new VideoSitzung(merker);
                skin = "lokal"; datei = lokalDatei; posterDatei = null;
                // Battery behaviour comes from the stored settings, not from a parameter.
                nurHardware = false; akkuPause = VideoBetrieb.Laden().AkkuPause;
                // The step from BeiStart is discarded; a local start has no poster choice.
                sitzung.BeiStart(VideoModus.SoftwareKlein, false, false);
            }
            MarkerSchreiben("decoder");
            Log.Schreiben("VIDEO start rolle=" + rolle + " katalog=nein trust=kein-katalog signatur=nein"
                + " wpe=nicht-beendet hw=nicht-behauptet ausgabe4k=nein nurHardware=nein"
                + " datei=" + lokalDatei);
            if (desktop) VideoDarstellungLauf.BeimStart(VideoDarstellung.Lokal(lokalDatei));
            // Existing further surfaces are stopped before the new desktop start.
            if (desktop) VideoDesktopHost.FlaechenStoppen("neuer-start", true);
            VideoHostStand s = VideoDesktopHost.StartRolle(rolle, lokalDatei, false,
                new Action<VideoGrund, bool>(Grund), desktop,
                plan == null ? new VideoRechteck() : plan[0].Ort);
            // Clears skin and datei only if they still point to this local file and the role is no
            // longer alive.
            if (s == VideoHostStand.Verworfen)
            {
                // Der Dienst ist eine Epoche weiter. Unsere Spuren sind damit überholt.
                lock (Gate)
                {
                    if (skin == "lokal" && datei == lokalDatei && !VideoDesktopHost.RolleLebt(rolle))
                    {
                        skin = null; datei = null;
                    }
                }
                Log.Schreiben("VIDEO stand rolle=" + rolle + " stand=Verworfen");
                return s;
            }
            if (s == VideoHostStand.Ok || s == VideoHostStand.GestartetSoftware
                || s == VideoHostStand.PausiertVorBild || s == VideoHostStand.LeserOffen)
            {
                // Andere Monitore hängen erst am Leben, wenn der Start der ersten
                // Fläche steht.
                if (plan != null) FlaechenStarten(plan, "lokal");
                VideoEinstellungen ein = VideoBetrieb.Laden();
                VideoDesktopHost.Ton(ein.Stumm, ein.Lautstaerke);
            }
            // A start that was paused releases the decoder right after starting instead of
            // resuming; the reasons stay active.
            if (pausiert)
            {
                // Das Starten ist kein Abmelden. Was als Grund noch steht, gehört
                // dem Schalter, nicht dem Lauf.
                Log.Schreiben("PAUSE start haelt gründe=" + string.Join(",", Gruende()) + " kein-resume");
                VideoDesktopHost.DecoderFrei();
            }
            Log.Schreiben("VIDEO stand rolle=" + rolle + " stand=" + s + " sicht=nicht-abgenommen ausgabe4k=nein");
            // The error text is logged only for states outside the four running ones.
            if (s != VideoHostStand.Ok && s != VideoHostStand.GestartetSoftware
                && s != VideoHostStand.PausiertVorBild && s != VideoHostStand.LeserOffen)
                Log.Schreiben("VIDEO fehler rolle=" + rolle + " stand=" + s + " " + HostText(s) + " wpe=nicht-beendet");
            return s;
        }
        /// <summary>
        /// Returns false without stopping when the start condition no longer holds; otherwise it
        /// stops only the given skin.
        /// </summary>
        public static bool StoppenWennGilt(string skinId)
        {
            lock (StartGate) { if (!StartGilt()) { Log.Schreiben("START verworfen grund=startnummer-ueberholt ort=katalog-stopp skin=" + skinId); return false; } Stoppen(skinId); return true; }
        }
        // Wartet, bis ein laufender Start fertig ist, ohne selbst einen neuen anzustoßen.
        public static void StartSperreAbwarten() { lock (StartGate) { } }
        /// <summary>
        /// Stops one local role; when neither role is alive afterwards, the shared local state is
        /// reset as well.
        /// </summary>
        public static void LokalStoppen(string rolle)
        {
            if (rolle == "vorschau" || rolle == "desktop")
            {
                string andere = rolle == "vorschau" ? "desktop" : "vorschau";
                VideoDesktopHost.StoppenSlot(rolle);
                if (rolle == "desktop") VideoDesktopHost.FlaechenStoppen("desktop-stopp", false);
                // Display tracking ends only for a desktop stop while a local display is running.
                if (rolle == "desktop" && VideoDarstellung.Laufend.StartsWith("lokal:"))
                    VideoDarstellungLauf.Gestoppt("desktop-stopp");
                Log.Schreiben("VIDEO stop rolle=" + rolle + " andere=" + andere
                    + " andereLebt=" + (VideoDesktopHost.RolleLebt(andere) ? "ja" : "nein")
                    + " katalogslot=" + (VideoDesktopHost.RolleLebt("") ? "lebt" : "unberuehrt")
                    + " wpe=nicht-beendet");
                // skin is cleared only if it is "lokal", but datei and the session are reset
                // either way.
                if (!VideoDesktopHost.RolleLebt("vorschau") && !VideoDesktopHost.RolleLebt("desktop"))
                {
                    lock (Gate)
                    {
                        if (skin == "lokal") skin = null;
                        datei = null;
                        sitzung = new VideoSitzung();
                        VideoDesktopHost.Vollbild.Leeren();
                    }
                }
                return;
            }
            // Altbefehl ohne Rolle: beide Rollen stoppen, die noch leben.
            bool v = VideoDesktopHost.RolleLebt("vorschau"), d = VideoDesktopHost.RolleLebt("desktop");
            // Without a known role, each role that is still alive is stopped through the same
            // method.
            if (v) LokalStoppen("vorschau");
            if (d) LokalStoppen("desktop");
        }
        /// <summary>
        /// App pause always uses the "pause" kind.
        /// </summary>
        public static void App(bool an) { Regel("pause", an); }
        public static void Regel(string art, bool an)
        {
            // Same two-step path as Grund: record under Gate, then act on the host.
            EngineAnwenden(RegelMerken(art, an));
        }

        // Der Grund wird im Lock gesetzt, der Dekoder danach angestoßen.
        public struct PauseWirkung
        {
            /// <summary>
            /// False in the default value that GrundMerken returns when it ignores an energy
            /// reason; EngineAnwenden then does nothing.
            /// </summary>
            public bool Gesetzt;
            public bool An;
            /// <summary>
            /// Set from the transition; EngineAnwenden then also calls StoppenWennFremd.
            /// </summary>
            public bool Terminal;
            /// <summary>
            /// Halt kind from VideoHaltArt.Name; "thread-ende" selects the full host stop and
            /// restart path.
            /// </summary>
            public string Halt;
            public VideoSchritt Schritt;
        }

        /// <summary>
        /// appArt changes only when a rule is set; any kind other than "stop" becomes "pause", and
        /// lifting keeps the last kind.
        /// </summary>
        public static PauseWirkung RegelMerken(string art, bool an)
        {
            if (an) appArt = art == "stop" ? "stop" : "pause";
            return GrundMerken(VideoGrund.App, an);
        }

        /// <summary>
        /// Applies a recorded pause to the host: either a full stop with a later restart for
        /// "thread-ende", or just releasing or resuming the decoder.
        /// </summary>
        public static void EngineAnwenden(PauseWirkung w)
        {
            if (!w.Gesetzt) return;
            Log.Takt("pause-engine", "PAUSE engine angewendet " + PauseProtokoll.Wirkung(
                w.Schritt.DecoderFreigeben, w.Schritt.DecoderStarten));
            // Before a full stop, the living local roles and known further surfaces are remembered
            // under Gate so NeuStart can bring them back.
            if (w.Halt == "thread-ende" && w.An && w.Schritt.DecoderFreigeben)
            {
                lock (Gate)
                {
                    stoppRollen.Clear();
                    foreach (string r in new[] { "desktop", "vorschau" })
                        if (VideoDesktopHost.RolleLebt(r)) stoppRollen.Add(r);
                    stoppFlaechen.Clear();
                    foreach (string k in VideoDesktopHost.LaufendeSchluessel())
                        if (VideoMonitor.IstFlaeche(k) && flaechen.TryGetValue(k, out MonitorFlaeche mf))
                            stoppFlaechen.Add(mf);
                }
                // Without remembered roles the log reports the primary slot.
                Log.Schreiben("PAUSE politik=stop methode=thread-ende quelle-bleibt rollen="
                    + (stoppRollen.Count == 0 ? "primaer" : string.Join(",", stoppRollen)));
                VideoDesktopHost.Stoppen();
                return;
            }
            // Lifting a thread-end pause whose step restarts the decoder rebuilds the player
            // through NeuStart instead of resuming it.
            if (w.Halt == "thread-ende" && !w.An
                && w.Schritt.DecoderStarten)
            {
                NeuStart();
                return;
            }
            // The other halts keep the player and only release or resume the decoder.
            if (w.Schritt.DecoderFreigeben) VideoDesktopHost.DecoderFrei();
            else if (w.Schritt.DecoderStarten) VideoDesktopHost.DecoderWieder();
            if (w.Terminal) VideoDesktopHost.StoppenWennFremd();
        }

        public static bool Pausiert
        {
            get { lock (Gate) return sitzung != null && sitzung.Pause.Pausiert; }
        }

        /// <summary>
        /// Also the callback handed to the host, so host events and user actions take the same
        /// path.
        /// </summary>
        static void Grund(VideoGrund grund, bool an)
        {
            // Erst den Grund setzen, den Schritt unter dem Lock holen, die Wirkung danach.
            EngineAnwenden(GrundMerken(grund, an));
        }

        static PauseWirkung GrundMerken(VideoGrund grund, bool an)
        {
            // With battery pause off, setting the energy reason is ignored entirely; lifting it is
            // still recorded.
            if (!akkuPause && grund == VideoGrund.Energiesparen && an) return new PauseWirkung();
            VideoSchritt schritt;
            bool terminal;
            lock (Gate)
            {
                // Setting or lifting yields a transition, and the session turns it into a decoder
                // step, both in the same lock.
                VideoPauseEreignis uebergang = an
                    ? sitzung.Pause.Setzen(grund)
                    : sitzung.Pause.Loesen(grund);
                schritt = sitzung.BeiPause(uebergang);
                terminal = uebergang.Terminal;
            }
            // The halt kind is worked out outside the lock from the reason name, the display-off
            // policy and appArt.
            string halt = VideoHaltArt.Name(grund.ToString(), VideoBetrieb.PolitikName(
                VideoBetrieb.Laden().DisplayAusPolitik), appArt);
            Log.Takt("pause-" + grund, "PAUSE " + grund + " " + (an ? "an" : "aus")
                + " art=" + halt + " " + PauseProtokoll.Wirkung(schritt.DecoderFreigeben, schritt.DecoderStarten)
                + " engine=noch-nicht");
            return new PauseWirkung { Gesetzt = true, An = an, Terminal = terminal,
                Halt = halt, Schritt = schritt };
        }

        /// <summary>
        /// Diagnostic start with no start condition check and no stop of the previous run; the mode
        /// is HardwareZwang or SkalierteQuelle depending on nurHardware.
        /// </summary>
        public static VideoHostStand DiagnoseStart(string datei, bool nurHardware, bool desktop)
        {
            lock (Gate)
            {
                sitzung = new VideoSitzung();
                VideoDesktopHost.Vollbild.Leeren();
                // Qualified with the class name because the parameters shadow the fields.
                skin = "diagnose"; VideoLauf.datei = datei; posterDatei = null;
                VideoLauf.nurHardware = nurHardware; akkuPause = VideoBetrieb.Laden().AkkuPause;
                sitzung.BeiStart(nurHardware ? VideoModus.HardwareZwang : VideoModus.SkalierteQuelle, false, false);
            }
            MarkerSchreiben("decoder");
            Log.Schreiben("QUELLE art=diagnose keinKatalog");
            VideoHostStand s = VideoDesktopHost.Start(datei, nurHardware, new Action<VideoGrund, bool>(Grund), desktop);
            if (s == VideoHostStand.Ok || s == VideoHostStand.GestartetSoftware)
            {
                VideoEinstellungen ein = VideoBetrieb.Laden();
                VideoDesktopHost.Ton(ein.Stumm, ein.Lautstaerke);
            }
            return s;
        }
        // Aufräumen wartet außerhalb des Schlosses.
        public static void Stoppen(string skinId)
        {
            // Set under Gate when the session asks for the wallpaper to be restored; used after
            // the host stop.
            string posterSkin = null;
            lock (Gate)
            {
                // A null skinId stops whatever runs; a given ID stops only when it matches or when
                // no skin is set.
                if (skinId != null && skin != null && !string.Equals(skinId, skin, StringComparison.Ordinal))
                    return;
                // Standbilder der übrigen Monitore gehen mit ab.
                BildFlaeche.AlleStoppen("stopp");
                // BeiStop decides whether the poster wallpaper must be undone.
                VideoSchritt s = sitzung.BeiStop();
                // Display tracking is stopped only for catalog skins, not for local or diagnostic
                // runs.
                if (skin != null && skin != "lokal" && skin != "diagnose"
                    && VideoDarstellung.Laufend.StartsWith("katalog:"))
                    VideoDarstellungLauf.Gestoppt("katalog-stopp");
                if (s.HintergrundWiederherstellen) posterSkin = skin;
                skin = null; datei = null; posterDatei = null;
                sitzung = new VideoSitzung();
                VideoDesktopHost.Vollbild.Leeren();
            }
            // Das Videozeichen bleibt stehen, solange der Dienst nicht sicher weg ist.
            if (!VideoDesktopHost.Stoppen())
            {
                // When the host stop fails, the marker is left as it is and the wallpaper is not
                // restored.
                Log.Schreiben("MARKER stopp unvollstaendig bleibt");
                return;
            }
            MarkerSchreiben("stopp-sauber");
            if (posterSkin != null)
            {
                // The ledger is loaded, the wallpaper for that skin is undone, and the ledger is
                // saved again.
                var ledger = LedgerFile.Load(Pfade.Ledger);
                Hintergrund.Zuruecknehmen(ledger, posterSkin, new Ergebnis(), false);
                ledger.Save(Pfade.Ledger);
            }
        }

        /// <summary>
        /// Marks the decoder as stopped; AbbauHaengt leads to the unclear-teardown step, and every
        /// other state to the decoder error step, both depending on whether a poster exists.
        /// </summary>
        public static VideoSchritt FehlerNachStand(VideoHostStand stand, bool posterDa)
        {
            lock (Gate)
            {
                sitzung.DecoderLaeuft = false;
                return stand == VideoHostStand.AbbauHaengt ? sitzung.BeiAbbauUnklar(posterDa) : sitzung.BeiDecoderFehler(posterDa);
            }
        }
        public static bool PosterSteht() { lock (Gate) return sitzung.PosterGesetzt; }
        public static bool FehlerSteht()
        {
            // True when the session has a pause reason named "Fehler".
            lock (Gate) { var n = sitzung.Pause.Namen(); for (int i = 0; i < n.Count; i++) if (n[i] == "Fehler") return true; return false; }
        }
        public static void NachStart()
        {
            // Runs the startup journal against the ledger and marker with Windows wallpaper
            // access, then stores and logs the result.
            AnlaufErgebnis a = JournalAnlauf.Start(Pfade.Ledger, Pfade.VideoMarker, new WindowsBesitz());
            JournalAnlauf.Merken(Pfade.JournalAnlaufDatei, a);
            Log.Schreiben("JOURNAL " + a.Protokoll());
        }
    }
}
