/*
 * Plays a video file behind the desktop icons, in a visible probe window, or on per-monitor
 * surfaces, with one dedicated STA player thread per slot key, and it publishes its diagnostics in
 * many public static fields. Callers use Start, StartRolle or StartAuf; each checks the teardown
 * gates and stops whatever thread holds the same slot. It then publishes a new PlayerThread under
 * the Gate lock, but only while VideoLauf.StartGilt still holds, and blocks in Starten until the
 * thread reports its first outcome. Each PlayerThread owns its windows, Media Foundation engine or
 * reader session, Direct3D device and swap chain, and is steered only through messages posted to
 * its own window procedure. Stopping posts a quit message, waits on the OS thread handle with a
 * deadline, and returns a JoinBeleg; the slot, shutdown and restart logic use it to decide whether
 * a new epoch may start. The slots map and lauf are guarded by Gate, the pause map by PauseGate,
 * and rolleBild by its own lock.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

namespace DalveVik.Skins
{
    public static class VideoDesktopHost
    {
        /// <summary>
        /// The thread treated as primary. Start sets it to the same object as slots[""]; StartRolle
        /// sets it to a role thread only when no primary exists. It is read and written only under
        /// Gate.
        /// </summary>
        static PlayerThread lauf;
        /// <summary>
        /// Guards lauf and slots. Snapshots are taken under it, but every PlayerThread.Stoppen
        /// call, which can block for seconds, runs after the lock has been released.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Maps a slot key to its player. "" is the primary, "vorschau" and "desktop" are roles,
        /// and any other key is a monitor surface started through StartAuf. Keys compare ordinally,
        /// so case matters.
        /// </summary>
        static readonly Dictionary<string, PlayerThread> slots =
            new Dictionary<string, PlayerThread>(StringComparer.Ordinal);
        /// <summary>
        /// Set after starts and stops. After a stop it is recomputed from whether any registered
        /// thread remains, dead or alive.
        /// </summary>
        public static bool Laeuft;
        /// <summary>
        /// Most of the following public fields are plain, unlocked diagnostics written by whichever
        /// player thread is running. When several slots run at once they overwrite each other, so a
        /// value read from another thread may mix epochs.
        /// </summary>
        public static string Bericht = "noch-nicht";
        public static string LetzteFreigabe = "";
        public static bool LetzterThreadLebt;
        /// <summary>
        /// Set by each player thread as soon as its Schleife starts. BildMelden compares incoming
        /// epochs against it.
        /// </summary>
        public static int LetzteEpoche;
        /// <summary>
        /// Counts stops whose freigabe was anything other than "thread-ende", including stops of
        /// threads that never started. SchlussAusfuehren compares it before and after its own
        /// stops.
        /// </summary>
        public static int JoinUnvollstaendig;
        /// <summary>
        /// Nonzero while a reader teardown is still open. Every start and slot release then goes
        /// through AbbauEntscheid first, and Aufraeumen keeps windows, MF and COM alive.
        /// </summary>
        public static int LeserAbbauOffen;
        public static object LeserAbbauWurzel;
        public static int JoinVersuche;
        /// <summary>
        /// One-way shutdown gate claimed through SchlussTor.Erstes. While it is nonzero, StartRolle
        /// and StartAuf refuse to create a new epoch.
        /// </summary>
        static int schlussSperre;
        /// <summary>
        /// Cached result of SchlussAusfuehren, returned unchanged by repeated calls once the gate
        /// has been taken.
        /// </summary>
        static int schlussCode;
        public static bool NachlaufStapel;
        /// <summary>
        /// Incremented by StandLesen on an engine thread each time it reads the clock. StandHolen
        /// detects fresh state by watching this global counter change.
        /// </summary>
        public static int StandFolge;
        public static bool LetzterExitGelesen;
        /// <summary>
        /// Exit code of the last joined thread, or 0 when it could not be read. LetzterExitGelesen
        /// tells the two cases apart.
        /// </summary>
        public static uint LetzterExitCode;
        /// <summary>
        /// Counts successful GetExitCodeThread reads in WarteOsThread. It is passed to
        /// AbbauEntscheid as evidence.
        /// </summary>
        public static int ExitLesung;
        /// <summary>
        /// Epoch and kind of the last accepted frame report. BildMelden updates them only when
        /// Alltag.BildUebernehmen agrees.
        /// </summary>
        public static int BildEpoche;
        /// <summary>
        /// Epoch most recently asked to stop, set in StoppenDirekt before the quit message is
        /// posted.
        /// </summary>
        public static int StoppEpoche;
        public static bool LetzterJoinZurueck;
        public static string BildArt = "kein";
        public static string BildRolle = "";
        public static bool DxgiGesetzt;
        public static bool DisplayAus;
        public static int TimeUpdates;
        public static bool UhrBewegt;
        public static int TickOk;
        public static int TickLeer;
        public static int TransferOk;
        public static int PresentOk;
        public static int PresentVerdeckt;
        public static int PresentFehler;
        public static int PresentBeschaeftigt;
        public static int PresentAndere;
        public static int TransferMaxMs;
        public static int PresentMaxMs;
        public static int PtsEinzig;
        /// <summary>
        /// Frame-rate cap read by each engine thread on every frame tick. Zero or less means no
        /// cap.
        /// </summary>
        public static volatile int FpsGrenze;
        public static int FpsAusgelassen;
        public static int PtsWiederholt;
        public static long RahmenPts100ns;
        public static int LeserQuelleBreite;
        public static int LeserQuelleHoehe;
        public static int LeserPresentGerufen;
        public static int LeserPresentAnzahl;
        public static int LeserPresentNachStopp;
        public static int LeserPresentVor;
        public static int LeserPresentPause;
        public static int LeserPresentWeiter;
        public static int LeserPhase;
        public static VideoLeserSitzung LeserSitzungAktiv;
        public static int LeserEndeGesehen;
        public static int LeserNeuanfangGesehen;
        public static int LeserEndauftrag;
        public static int LeserRessourcePause;
        public static int LeserRessourceLauf;
        public static int LeserRessourcePid;
        public static int LeserGeraetEigen;
        public static int LeserReadAnzahl;
        public static long LeserPhasenWechsel;
        public static int LeserDauerVersuch;
        public static int LeserDauerGelesen;
        public static int LeserZielErreicht;
        public static int LeserEndeAnzahl;
        public static int LeserNeuanfangAnzahl;
        public static int LeserPrerollSofort;
        public static int LeserPrerollTakt;
        public static string EbeneWunsch;
        public static string HostArt = "unbekannt";
        public static string DecodeKlasseName = "unbekannt";
        public static string LetzterStand = "";
        public static string DisplayQuelle = "keine";
        public static string DisplaySeit = "";
        public static int EndedAnzahl;
        public static string TimeUpdateErste = "";
        public static string TimeUpdateLetzte = "";
        public static string Position = "nicht-gelesen";
        public static string PositionCom = "nicht-gelesen";
        public static string UhrQuelle = "keine";
        public static string UhrErste = "";
        public static string UhrLetzte = "";
        public static bool LoopGesetzt;
        public static string DauerText = "nicht-gelesen";
        public static string EngineGerendert = "n/a";
        public static string EngineVerworfen = "n/a";
        public static string EngineFps = "n/a";
        public static string EngineJitter = "n/a";
        public static string EngineVerzoegerung = "n/a";
        public static string EngineRahmen = "nicht-gelesen";
        public static string EngineDecoder = "nicht-gelesen";
        public static string WegWunsch = "engine";
        public static readonly ManualResetEvent LeserBildFertig = new ManualResetEvent(false);
        public static int LeserPresentHr = 1;
        public static bool PausiertEngine;
        /// <summary>
        /// Per calling thread, because of ThreadStatic. Only Start writes it, and only on the
        /// thread that called Start.
        /// </summary>
        [ThreadStatic]
        public static int StartEpocheDiesesThreads;
        public static int AusgabeBreite;
        public static int AusgabeHoehe;
        /// <summary>
        /// Wall-clock stamps in milliseconds from LeserWand. A value of -1 means not yet recorded.
        /// </summary>
        public static long LeserPauseWandMs = -1;
        public static long LeserWeiterWandMs = -1;
        public static long LeserStoppWandMs = -1;
        public static long LeserStoppPostWandMs = -1;
        /// <summary>
        /// Shared stopwatch. StoppenDirekt reads it to stamp when a reader stop was posted.
        /// </summary>
        public static readonly Stopwatch LeserWand = new Stopwatch();
        public static readonly ManualResetEvent LeserPauseAngewendet = new ManualResetEvent(false);
        public static readonly ManualResetEvent LeserWeiterAngewendet = new ManualResetEvent(false);
        public static readonly ManualResetEvent LeserNeuanfang = new ManualResetEvent(false);
        public static string LeserDecoderKlasse = "";
        public static string LeserDecoderClsid = "";
        public static long LeserSuchEndeWandMs = -1;
        public static long LeserZielWandMs = -1;
        public static string HostLage = "";
        /// <summary>
        /// Loop preference. WunschLesen refreshes it before every start, and Engine copies it into
        /// the engine's loop flag.
        /// </summary>
        public static bool WiederholenWunsch = true;
        /// <summary>
        /// Playback speed in percent. Engine threads divide it by 100 to get the rate, so 150
        /// becomes 1.5.
        /// </summary>
        public static volatile int TempoProzent = 100;
        static readonly object PauseGate = new object();
        /// <summary>
        /// Aggregates fullscreen reports from all slots; VollbildMelden feeds it the current set of
        /// live slot names.
        /// </summary>
        public static readonly VollbildVerteilung Vollbild = new VollbildVerteilung();
        /// <summary>
        /// Maps a VideoGrund name to whether that pause reason is currently on. It is guarded by
        /// PauseGate and emptied by TelemetrieZurueck.
        /// </summary>
        static readonly Dictionary<string, bool> Pausen = new Dictionary<string, bool>();
        /// <summary>
        /// Starts when the type initializes, so UhrMs is a monotonic millisecond count that every
        /// pulse timestamp is measured against.
        /// </summary>
        static readonly Stopwatch pulsUhr = Stopwatch.StartNew();
        /// <summary>
        /// When nonzero, timer 1 uses this handle as the foreground window instead of the real one
        /// and labels the source "test".
        /// </summary>
        public static IntPtr TestVordergrund = IntPtr.Zero;

        /// <summary>
        /// Maps a role to the epoch of its last frame report. It has its own lock, separate from
        /// Gate.
        /// </summary>
        static readonly Dictionary<string, int> rolleBild = new Dictionary<string, int>();

        /// <summary>
        /// Returns true only when the role's thread is alive and the epoch stored by BildMelden
        /// equals that thread's epoch. For example, an entry for epoch 4 left over after the role
        /// restarted as epoch 5 yields false. The two locks are taken one after the other, never
        /// nested.
        /// </summary>
        public static bool RolleHatBild(string rolle)
        {
            int epoche;
            lock (Gate)
            {
                PlayerThread t;
                if (!slots.TryGetValue(rolle ?? "", out t) || t == null || !t.Lebt)
                {
                    return false;
                }
                epoche = t.Epoche;
            }
            lock (rolleBild)
            {
                int b;
                return rolleBild.TryGetValue(rolle ?? "", out b) && b == epoche;
            }
        }

        /// <summary>
        /// Any "first-frame" or "present-epoche" report updates rolleBild unconditionally. The
        /// global BildEpoche, BildArt and BildRolle change only when Alltag.BildUebernehmen accepts
        /// the epoch given LetzteEpoche, StoppEpoche and whether a reader teardown is open.
        /// </summary>
        public static void BildMelden(int epoche, string art, string rolle)
        {
            if (art == "first-frame" || art == "present-epoche")
            {
                lock (rolleBild)
                {
                    rolleBild[rolle ?? ""] = epoche;
                }
            }
            if (!Alltag.BildUebernehmen(epoche, LetzteEpoche, StoppEpoche, LeserAbbauOffen != 0))
            {
                return;
            }
            BildEpoche = epoche;
            // A null or empty kind is stored as "kein", so readers never see an empty string.
            BildArt = string.IsNullOrEmpty(art) ? "kein" : art;
            BildRolle = rolle ?? "";
        }

        /// <summary>
        /// Collects the distinct names of live threads under Gate. The reporting slot is added even
        /// if its thread is not alive, so its own report is always counted. The nullable result of
        /// Vollbild.Melden is passed through unchanged.
        /// </summary>
        public static bool? VollbildMelden(string slot, bool bedeckt)
        {
            List<string> laufend;
            lock (Gate)
            {
                laufend = Schnappschuss().Where(t => t.Lebt).Select(t => t.SlotName).Distinct().ToList();
            }
            if (!laufend.Contains(slot ?? ""))
            {
                laufend.Add(slot ?? "");
            }
            return Vollbild.Melden(slot ?? "", bedeckt, laufend);
        }

        /// <summary>
        /// Asks every live thread to refresh its state, then formats
        /// "name=lokal-vollbild|frei:pausiert=..:pos=.." for each thread still alive. The primary
        /// slot appears as "primaer".
        /// </summary>
        public static string LokalePausen()
        {
            List<PlayerThread> a;
            lock (Gate)
            {
                a = Schnappschuss();
            }
            foreach (PlayerThread vt in a)
            {
                if (vt.Lebt)
                {
                    vt.StandAnfordern();
                }
            }
            // A fixed pause that gives the posted MsgStand time to be handled. It does not
            // synchronize with the handlers, so a thread that has not yet processed its message
            // reports its older values.
            Thread.Sleep(500);
            return string.Join(" ", a.Where(t => t.Lebt).Select(t =>
                (t.SlotName.Length == 0 ? "primaer" : t.SlotName) + "=" + (t.LokalVoll ? "lokal-vollbild" : "frei") + ":" + t.EigenerStand));
        }

        /// <summary>
        /// The caller must hold Gate. It returns lauf first, then every distinct non-null slot
        /// value, so a thread that is both lauf and a slot entry appears once. Dead threads are
        /// included; callers filter on Lebt where that matters.
        /// </summary>
        static List<PlayerThread> Schnappschuss()
        {
            List<PlayerThread> r = new List<PlayerThread>();
            if (lauf != null)
            {
                r.Add(lauf);
            }
            foreach (KeyValuePair<string, PlayerThread> kv in slots)
            {
                if (kv.Value != null && !r.Contains(kv.Value))
                {
                    r.Add(kv.Value);
                }
            }
            return r;
        }

        /// <summary>
        /// Posts MsgPause to every thread. Its handler sets gemeinsamFrei and pauses the engine or
        /// reader on the player thread; this call does not wait for that.
        /// </summary>
        public static void DecoderFrei()
        {
            List<PlayerThread> alle;
            lock (Gate)
            {
                alle = Schnappschuss();
            }
            if (alle.Count == 0)
            {
                return;
            }
            foreach (PlayerThread vt in alle)
            {
                vt.DecoderFrei();
            }
        }

        /// <summary>
        /// Posts MsgWeiter to every thread. A thread that is paused for local fullscreen stays
        /// paused.
        /// </summary>
        public static void DecoderWieder()
        {
            List<PlayerThread> alle;
            lock (Gate)
            {
                alle = Schnappschuss();
            }
            foreach (PlayerThread vt in alle)
            {
                vt.DecoderWieder();
            }
        }

        /// <summary>
        /// Mute override set by external sources. It is ORed into every mute decision in Ton and
        /// never stored in the settings.
        /// </summary>
        public static volatile bool FremdStumm;

        /// <summary>
        /// Reloads the user's stored mute and volume and reapplies them, so the override takes
        /// effect or lifts without changing what was saved.
        /// </summary>
        public static void FremdStummSetzen(bool an)
        {
            FremdStumm = an;
            VideoEinstellungen e = VideoBetrieb.Laden();
            Log.Schreiben("AUDIO fremdton stumm=" + (an ? "an" : "aus") + " nutzerStumm=" + (e.Stumm ? "ja" : "nein") + " gespeichert=nein systemLautstaerke=unveraendert");
            Ton(e.Stumm, e.Lautstaerke);
        }

        /// <summary>
        /// Each thread's mute is the request, or FremdStumm, or whether its slot is a monitor
        /// surface per VideoMonitor.IstFlaeche. Only non-surface slots can therefore be audible.
        /// The values are stored on the thread and applied when it handles MsgTon.
        /// </summary>
        public static void Ton(bool stumm, int lautProzent)
        {
            stumm = stumm || FremdStumm;
            List<PlayerThread> a;
            lock (Gate)
            {
                a = Schnappschuss();
            }
            if (a.Count == 0)
            {
                Log.Schreiben("AUDIO keine-instanz stumm=" + (stumm ? "ja" : "nein") + " systemLautstaerke=unveraendert");
            }
            foreach (PlayerThread vt in a)
            {
                vt.Ton(stumm || VideoMonitor.IstFlaeche(vt.SlotName), lautProzent);
            }
        }

        /// <summary>
        /// True on NT-family Windows. Every start path refuses to run otherwise.
        /// </summary>
        public static bool IstWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }


        /// <summary>
        /// Checks whether a hardware D3D11 device can be created and whether a hardware H.264 MFT
        /// is registered. The device and context exist only for the check and are released at once.
        /// Results are Unbekannt off Windows, KeinGeraet, NurGeraet, or HardwareMftH264.
        /// </summary>
        public static VideoDecoderNachweis Nachweis()
        {
            if (!IstWindows)
            {
                return VideoDecoderNachweis.Unbekannt;
            }
            IntPtr dev;
            IntPtr ctx;
            int stand;
            int hr = NativeMf.D3D11CreateDevice(
                IntPtr.Zero, 1, IntPtr.Zero, 0x20,
                NativeMf.FeatureLevels, (uint)NativeMf.FeatureLevels.Length,
                7, out dev, out stand, out ctx);
            if (hr < 0 || dev == IntPtr.Zero)
            {
                return VideoDecoderNachweis.KeinGeraet;
            }
            if (ctx != IntPtr.Zero)
            {
                Marshal.Release(ctx);
            }
            Marshal.Release(dev);
            if (!NativeMf.HardwareH264MftRegistriert())
            {
                return VideoDecoderNachweis.NurGeraet;
            }
            return VideoDecoderNachweis.HardwareMftH264;
        }

        /// <summary>
        /// Delegates with default(VideoRechteck), which means no explicit placement, so the window
        /// covers the host's whole client area.
        /// </summary>
        public static VideoHostStand Start(string datei, bool nurHardware,
            Action<VideoGrund, bool> grund, bool desktopAndocken = true)
        {
            return Start(datei, nurHardware, grund, desktopAndocken, default(VideoRechteck));
        }

        /// <summary>
        /// Starts the primary slot: teardown gate, platform and file checks, refresh of preferences
        /// and telemetry, stop of the old primary, a guarded publish of the new thread, and a
        /// blocking wait in Starten.
        /// </summary>
        public static VideoHostStand Start(string datei, bool nurHardware,
            Action<VideoGrund, bool> grund, bool desktopAndocken, VideoRechteck ort)
        {
            // While a reader teardown is open or an injection is active, AbbauEntscheid decides
            // whether starting is allowed. An active injection refuses the start regardless of
            // that decision.
            if (LeserAbbauOffen != 0 || AbbauInjektion.Gueltig())
            {
                FolgeErgebnis er = AbbauEntscheid.Entscheiden(AbbauEntscheid.AusHost(LeserAbbauOffen != 0, LetzterExitGelesen, LetzterExitCode, ExitLesung, "final", false, false, false));
                Log.Schreiben(AbbauEntscheid.Zeile("START", er));
                if (!er.StartErlaubt || AbbauInjektion.Gueltig())
                {
                    LetzterStand = "AbbauHaengt";
                    return VideoHostStand.AbbauHaengt;
                }
            }
            if (!IstWindows)
            {
                return VideoHostStand.KeinWindows;
            }
            // A missing or nonexistent file is rejected before any running thread is touched.
            if (string.IsNullOrEmpty(datei) || !File.Exists(datei))
            {
                return VideoHostStand.DateiFehler;
            }
            WunschLesen();
            // Clears display, clock and present counters and the pause map before the old thread
            // is stopped.
            TelemetrieZurueck();
            JoinBeleg beleg;
            int vorher;
            bool ueberholt;
            // Stops the previous primary. Passing true means that if VideoLauf.StartGilt no longer
            // holds, nothing is removed and ueberholt is set, so a newer start request takes
            // precedence.
            StoppenSlot("", out beleg, out vorher, true, out ueberholt);
            if (ueberholt)
            {
                Log.Schreiben("START verworfen grund=startnummer-ueberholt ort=vor-stopp");
                return VideoHostStand.Verworfen;
            }
            // The placement rectangle is used only when docking to the desktop; the probe window
            // always uses its own fixed size.
            PlayerThread neu = new PlayerThread(datei, nurHardware, desktopAndocken, grund, "", desktopAndocken ? ort : default(VideoRechteck));
            bool verworfen;
            VideoHostStand r;
            lock (Gate)
            {
                // StartGilt is checked again under Gate. A newer start that arrived during the
                // stop discards this thread before it is published or started.
                verworfen = !VideoLauf.StartGilt();
                if (!verworfen)
                {
                    lauf = neu;
                    slots[""] = neu;
                }
            }
            if (verworfen)
            {
                Log.Schreiben("START verworfen grund=startnummer-ueberholt ort=vor-veroeffentlichen epoche=" + neu.Epoche);
                return VideoHostStand.Verworfen;
            }
            // Records the new epoch on the calling thread only.
            StartEpocheDiesesThreads = neu.Epoche;
            // Blocks for up to 12 seconds until the thread reports ready, error or timeout.
            r = neu.Starten();
            // Here PausiertVorBild does not count as running, unlike in StartRolle and StartAuf,
            // so such a start is stopped and unpublished below.
            Laeuft = r == VideoHostStand.Gestartet || r == VideoHostStand.GestartetSoftware || r == VideoHostStand.LeserOffen;
            if (!Laeuft)
            {
                // The thread is stopped before it is unpublished. Only entries that still point to
                // this thread are cleared, so a replacement published concurrently stays in place.
                neu.Stoppen();
                lock (Gate)
                {
                    if (lauf == neu)
                    {
                        lauf = null;
                    }
                    PlayerThread d;
                    if (slots.TryGetValue("", out d) && d == neu)
                    {
                        slots.Remove("");
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// The outputs are reset first, so a caller sees zeros after a false result. False means
        /// there is no entry, or its stop has already been requested through Gewollt.
        /// </summary>
        public static bool RolleInfo(string rolle, out int epoche, out string datei, out int neueStempel, out bool lebt, out bool beendet)
        {
            lock (Gate)
            {
                epoche = 0;
                datei = "";
                neueStempel = 0;
                lebt = false;
                beendet = false;
                PlayerThread vt;
                if (!slots.TryGetValue(rolle ?? "", out vt) || vt == null || vt.Gewollt)
                {
                    return false;
                }
                epoche = vt.Epoche;
                datei = vt.Datei ?? "";
                neueStempel = vt.NeueStempel;
                lebt = vt.Lebt;
                beendet = vt.EndeGesehen;
                return true;
            }
        }

        /// <summary>
        /// Compare-and-stop: it acts only when the slot holds exactly this epoch and no stop is
        /// pending. An epoch of 0 or less never matches.
        /// </summary>
        public static bool StoppenWennEpoche(string rolle, int epoche)
        {
            string schluessel = rolle ?? "";
            PlayerThread vt;
            lock (Gate)
            {
                if (epoche <= 0 || !slots.TryGetValue(schluessel, out vt) || vt == null || vt.Epoche != epoche || vt.Gewollt)
                {
                    return false;
                }
                // Marking the thread as wanted and removing it under Gate means RolleInfo and
                // RollePuls stop reporting it at once, while the blocking join runs after the lock
                // is released.
                vt.GewolltSetzen();
                slots.Remove(schluessel);
                AbbauEntscheid.SlotEntfernt++;
                if (lauf == vt)
                {
                    lauf = null;
                }
            }
            JoinBeleg beleg;
            try
            {
                beleg = vt.Stoppen();
            }
            catch (Exception ex)
            {
                Log.Schreiben("VIDEO abbruch stopp fehler " + ex.GetType().Name + ": " + ex.Message);
                beleg = default(JoinBeleg);
            }
            bool noch;
            lock (Gate)
            {
                noch = Schnappschuss().Count > 0;
            }
            // Laeuft is recomputed from whatever threads remain, and LetzterStand is cleared only
            // when none do.
            Laeuft = noch;
            if (!noch)
            {
                LetzterStand = "";
            }
            Log.Schreiben("VIDEO abbruch stopp rolle=" + (schluessel.Length == 0 ? "primaer" : schluessel) + " epoche=" + epoche + " freigabe=" + (beleg.HatPlayer ? beleg.Freigabe : "kein-beleg"));
            return true;
        }

        public static long UhrMs
        {
            get { return pulsUhr.ElapsedMilliseconds; }
        }

        /// <summary>
        /// Heartbeat query for a watchdog. pulsAlterMs is the time since the last Puls; stehtMs is
        /// the time since the last visible progress, and only when progress is expected. For
        /// example, now 10000 and FortschrittMs 7000 give stehtMs 3000 when erwartet is true and 0
        /// otherwise.
        /// </summary>
        public static bool RollePuls(string rolle, out int epoche, out long pulsAlterMs, out long stehtMs, out bool erwartet, out bool lebt)
        {
            lock (Gate)
            {
                epoche = 0;
                pulsAlterMs = 0;
                stehtMs = 0;
                erwartet = false;
                lebt = false;
                PlayerThread vt;
                if (!slots.TryGetValue(rolle ?? "", out vt) || vt == null || vt.Gewollt)
                {
                    return false;
                }
                long jetzt = UhrMs;
                epoche = vt.Epoche;
                lebt = vt.Lebt;
                erwartet = vt.PulsErwartet;
                // Math.Max clamps to zero because the pulse fields are written by the player
                // thread and may be newer than the clock value read here.
                pulsAlterMs = Math.Max(0L, jetzt - vt.PulsMs);
                stehtMs = erwartet ? Math.Max(0L, jetzt - vt.FortschrittMs) : 0L;
                return true;
            }
        }

        /// <summary>
        /// Works only with diagnostics enabled. "faden" selects art 1, which blocks the player
        /// thread inside Puls; any other value selects art 2, which pauses the engine and freezes
        /// progress. Simulieren enforces a minimum of 1000 ms.
        /// </summary>
        public static bool StillstandSimulieren(string rolle, string art, int ms)
        {
            if (!Pfade.Diagnose)
            {
                return false;
            }
            PlayerThread th;
            lock (Gate)
            {
                if (!slots.TryGetValue(rolle ?? "", out th) || th == null || th.Gewollt)
                {
                    return false;
                }
            }
            th.Simulieren(art == "faden" ? 1 : 2, ms);
            Log.Schreiben("STILLSTAND simulation rolle=" + (string.IsNullOrEmpty(rolle) ? "primaer" : rolle) + " art=" + art + " ms=" + ms + " epoche=" + th.Epoche);
            return true;
        }

        /// <summary>
        /// Runs the callback under Gate. C# locks are reentrant, so the callback may call other
        /// methods here that take Gate on the same thread. Any long work inside it delays every
        /// start, stop and query.
        /// </summary>
        public static void UnterGate(Action a)
        {
            lock (Gate)
            {
                a();
            }
        }

        /// <summary>
        /// True when any recorded pause reason is currently on. An empty map yields false.
        /// </summary>
        public static bool IrgendeinePause()
        {
            lock (PauseGate)
            {
                foreach (KeyValuePair<string, bool> p in Pausen)
                {
                    if (p.Value)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool RolleLebt(string rolle)
        {
            lock (Gate)
            {
                PlayerThread t;
                return slots.TryGetValue(rolle ?? "", out t) && t != null && t.Lebt;
            }
        }

        public static VideoHostStand StartRolle(string rolle, string datei, bool nurHardware,
            Action<VideoGrund, bool> grund, bool desktop)
        {
            return StartRolle(rolle, datei, nurHardware, grund, desktop, default(VideoRechteck));
        }

        /// <summary>
        /// Starts the "vorschau" or "desktop" role. Any other role name is rejected with
        /// DateiFehler.
        /// </summary>
        public static VideoHostStand StartRolle(string rolle, string datei, bool nurHardware,
            Action<VideoGrund, bool> grund, bool desktop, VideoRechteck ort)
        {
            if (rolle != "vorschau" && rolle != "desktop")
            {
                return VideoHostStand.DateiFehler;
            }
            if (LeserAbbauOffen != 0 || AbbauInjektion.Gueltig())
            {
                FolgeErgebnis er = AbbauEntscheid.Entscheiden(AbbauEntscheid.AusHost(LeserAbbauOffen != 0, LetzterExitGelesen, LetzterExitCode, ExitLesung, "final", false, false, false));
                Log.Schreiben(AbbauEntscheid.Zeile("START", er) + " rolle=" + rolle);
                if (!er.StartErlaubt || AbbauInjektion.Gueltig())
                {
                    LetzterStand = "AbbauHaengt";
                    return VideoHostStand.AbbauHaengt;
                }
            }
            if (!IstWindows)
            {
                return VideoHostStand.KeinWindows;
            }
            if (string.IsNullOrEmpty(datei) || !File.Exists(datei))
            {
                return VideoHostStand.DateiFehler;
            }
            WunschLesen();
            // The shutdown gate is checked before and again after the old role is stopped, so a
            // SchlussAusfuehren that began during the join still prevents a new epoch.
            if (Volatile.Read(ref schlussSperre) != 0)
            {
                Log.Schreiben("VIDEO rolle=" + rolle + " start=verweigert grund=schluss keine-neue-epoche");
                LetzterStand = "AbbauHaengt";
                return VideoHostStand.AbbauHaengt;
            }
            // Telemetry is reset only when neither the sibling role nor the primary is alive, so
            // the counters of a running sibling survive.
            if (!RolleLebt(rolle == "vorschau" ? "desktop" : "vorschau") && !RolleLebt(""))
            {
                TelemetrieZurueck();
            }
            JoinBeleg beleg;
            int vorher;
            bool ov;
            // A false result means the old slot could not be released, either because the teardown
            // gate said no or because the stop was incomplete. No new epoch is created in that
            // case.
            bool oa = StoppenSlot(rolle, out beleg, out vorher, true, out ov);
            if (ov)
            {
                Log.Schreiben("START verworfen grund=startnummer-ueberholt ort=vor-stopp rolle=" + rolle);
                return VideoHostStand.Verworfen;
            }
            if (!oa)
            {
                Log.Schreiben("VIDEO rolle=" + rolle + " abbau=verwaist keine-neue-epoche");
                LetzterStand = "AbbauHaengt";
                return VideoHostStand.AbbauHaengt;
            }
            if (Volatile.Read(ref schlussSperre) != 0)
            {
                Log.Schreiben("VIDEO rolle=" + rolle + " start=verweigert grund=schluss-nach-stopp keine-neue-epoche");
                LetzterStand = "AbbauHaengt";
                return VideoHostStand.AbbauHaengt;
            }
            // JoinEntscheidung weighs the join record and the stopped epoch to decide whether a
            // new thread may follow.
            if (!JoinEntscheidung.DarfNeueEpoche(Volatile.Read(ref schlussSperre) != 0, beleg, rolle, vorher))
            {
                Log.Schreiben("VIDEO rolle=" + rolle + " start=verweigert grund=joinbeleg keine-neue-epoche");
                LetzterStand = "AbbauHaengt";
                return VideoHostStand.AbbauHaengt;
            }
            PlayerThread vt = new PlayerThread(datei, nurHardware, desktop, grund, rolle, ort);
            bool verworfen;
            lock (Gate)
            {
                verworfen = !VideoLauf.StartGilt();
                if (!verworfen)
                {
                    slots[rolle] = vt;
                    // The role becomes lauf only when no primary is registered, so an existing
                    // primary keeps precedence.
                    if (lauf == null)
                    {
                        lauf = vt;
                    }
                }
            }
            if (verworfen)
            {
                Log.Schreiben("START verworfen grund=startnummer-ueberholt ort=vor-veroeffentlichen rolle=" + rolle + " epoche=" + vt.Epoche);
                return VideoHostStand.Verworfen;
            }
            VideoHostStand r = vt.Starten();
            // Unlike Start, a thread that paused before its first frame counts as a successful
            // start.
            bool ok = r == VideoHostStand.Gestartet || r == VideoHostStand.GestartetSoftware || r == VideoHostStand.PausiertVorBild || r == VideoHostStand.LeserOffen;
            if (!ok)
            {
                vt.Stoppen();
                lock (Gate)
                {
                    PlayerThread d;
                    if (slots.TryGetValue(rolle, out d) && d == vt)
                    {
                        slots.Remove(rolle);
                    }
                    if (lauf == vt)
                    {
                        lauf = null;
                    }
                }
                // On failure the resulting state name is kept in LetzterStand for status
                // reporting.
                Log.Schreiben("VIDEO rolle=" + rolle + " verweigert stand=" + r + " wpe=nicht-beendet explorer=nicht-neu icons=unberuehrt");
                LetzterStand = r.ToString();
            }
            else
            {
                Laeuft = true;
                LetzterStand = "";
            }
            return r;
        }

        /// <summary>
        /// Restores the display, clock, present and engine-statistics telemetry to its initial text
        /// and zero values and empties the pause map. Reader fields, BildEpoche and FpsAusgelassen
        /// are not touched.
        /// </summary>
        static void TelemetrieZurueck()
        {
            DisplayAus = false;
            DisplayQuelle = "keine";
            DisplaySeit = "";
            TimeUpdates = 0;
            TimeUpdateErste = "";
            TimeUpdateLetzte = "";
            Position = "nicht-gelesen";
            PositionCom = "nicht-gelesen";
            UhrQuelle = "keine";
            UhrErste = "";
            UhrLetzte = "";
            UhrBewegt = false;
            DauerText = "nicht-gelesen";
            TickOk = 0;
            TickLeer = 0;
            TransferOk = 0;
            PresentOk = 0;
            PresentVerdeckt = 0;
            PresentFehler = 0;
            PresentBeschaeftigt = 0;
            PresentAndere = 0;
            TransferMaxMs = 0;
            PresentMaxMs = 0;
            EngineGerendert = "n/a";
            EngineVerworfen = "n/a";
            EngineFps = "n/a";
            EngineJitter = "n/a";
            EngineVerzoegerung = "n/a";
            PtsEinzig = 0;
            PtsWiederholt = 0;
            RahmenPts100ns = 0;
            EngineRahmen = "nicht-gelesen";
            EngineDecoder = "nicht-gelesen";
            EndedAnzahl = 0;
            LoopGesetzt = false;
            PausiertEngine = false;
            AusgabeBreite = 0;
            AusgabeHoehe = 0;
            PauseLeeren();
        }

        /// <summary>
        /// If the settings cannot be loaded, looping falls back to on.
        /// </summary>
        public static void WunschLesen()
        {
            try
            {
                WiederholenWunsch = VideoBetrieb.Laden().Wiederholen;
            }
            catch
            {
                WiederholenWunsch = true;
            }
        }

        /// <summary>
        /// The percentage passes through BildAnpassung.TempoPruefen, is stored globally, and each
        /// thread is sent MsgTempo. An engine thread then reads TempoProzent itself; a reader
        /// thread receives the same message in its reader branch.
        /// </summary>
        public static void TempoSetzen(int prozent)
        {
            TempoProzent = BildAnpassung.TempoPruefen(prozent);
            List<PlayerThread> a;
            lock (Gate)
            {
                a = Schnappschuss();
            }
            foreach (PlayerThread th in a)
            {
                th.Tempo();
            }
        }

        /// <summary>
        /// The flag is stored globally for future engines and pushed to every existing thread,
        /// which applies it on its own thread.
        /// </summary>
        public static void WiederholenSetzen(bool an)
        {
            WiederholenWunsch = an;
            List<PlayerThread> a;
            lock (Gate)
            {
                a = Schnappschuss();
            }
            foreach (PlayerThread th in a)
            {
                th.Wiederholen(an);
            }
        }

        /// <summary>
        /// Starts a monitor-surface slot, always docked to the desktop. An empty key falls back to
        /// the primary Start. This path never sets lauf.
        /// </summary>
        public static VideoHostStand StartAuf(string schluessel, string datei, bool nurHardware,
            Action<VideoGrund, bool> grund, VideoRechteck ort)
        {
            if (string.IsNullOrEmpty(schluessel))
            {
                return Start(datei, nurHardware, grund, true);
            }
            if (!IstWindows)
            {
                return VideoHostStand.KeinWindows;
            }
            if (string.IsNullOrEmpty(datei) || !File.Exists(datei))
            {
                return VideoHostStand.DateiFehler;
            }
            // A shutdown already in progress refuses the start. The reader-teardown gate is
            // consulted inside StoppenSlot.
            if (Volatile.Read(ref schlussSperre) != 0)
            {
                return VideoHostStand.AbbauHaengt;
            }
            WunschLesen();
            JoinBeleg b;
            int vorher;
            bool ov;
            bool oa = StoppenSlot(schluessel, out b, out vorher, true, out ov);
            if (ov)
            {
                Log.Schreiben("MONITOR start verworfen grund=startnummer-ueberholt schluessel=" + schluessel);
                return VideoHostStand.Verworfen;
            }
            if (!oa)
            {
                Log.Schreiben("MONITOR start abbau=verwaist keine-neue-epoche schluessel=" + schluessel);
                return VideoHostStand.AbbauHaengt;
            }
            PlayerThread vt = new PlayerThread(datei, nurHardware, true, grund, schluessel, ort);
            bool verworfen;
            lock (Gate)
            {
                verworfen = !VideoLauf.StartGilt();
                if (!verworfen)
                {
                    slots[schluessel] = vt;
                }
            }
            if (verworfen)
            {
                Log.Schreiben("MONITOR start verworfen grund=startnummer-ueberholt ort=vor-veroeffentlichen schluessel=" + schluessel);
                return VideoHostStand.Verworfen;
            }
            VideoHostStand r = vt.Starten();
            bool ok = r == VideoHostStand.Gestartet || r == VideoHostStand.GestartetSoftware || r == VideoHostStand.PausiertVorBild || r == VideoHostStand.LeserOffen;
            if (!ok)
            {
                vt.Stoppen();
                lock (Gate)
                {
                    PlayerThread d;
                    if (slots.TryGetValue(schluessel, out d) && d == vt)
                    {
                        slots.Remove(schluessel);
                    }
                }
            }
            else
            {
                Laeuft = true;
            }
            // Logged for both outcomes, with the epoch and requested rectangle, so failed surfaces
            // can be traced.
            Log.Schreiben("MONITOR start schluessel=" + schluessel + " stand=" + r + " epoche=" + vt.Epoche + " flaeche=" + ort.X + "," + ort.Y + " " + ort.B + "x" + ort.H);
            return r;
        }

        /// <summary>
        /// Stops every non-empty key that VideoMonitor.IstFlaeche marks as a surface, then adds the
        /// count from BildFlaeche.AlleStoppen. When startPruefen is true, an overtaken start stops
        /// the loop early; with the default false, that case never occurs.
        /// </summary>
        public static int FlaechenStoppen(string grund, bool startPruefen = false)
        {
            int n = 0;
            foreach (string s in LaufendeSchluessel())
            {
                if (VideoMonitor.IstFlaeche(s))
                {
                    JoinBeleg b;
                    int v;
                    bool ov;
                    bool ok = StoppenSlot(s, out b, out v, startPruefen, out ov);
                    if (ov)
                    {
                        Log.Schreiben("MONITOR flaechen stopp verworfen grund=startnummer-ueberholt");
                        break;
                    }
                    if (ok)
                    {
                        n++;
                    }
                }
            }
            n += BildFlaeche.AlleStoppen(grund);
            if (n > 0)
            {
                Log.Schreiben("MONITOR flaechen gestoppt n=" + n + " grund=" + grund);
            }
            return n;
        }

        /// <summary>
        /// Returns a copy of the non-empty keys that have a thread, so the primary is excluded. The
        /// list can be stale by the time the caller uses it.
        /// </summary>
        public static IList<string> LaufendeSchluessel()
        {
            List<string> s = new List<string>();
            lock (Gate)
            {
                foreach (KeyValuePair<string, PlayerThread> kv in slots)
                {
                    if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null)
                    {
                        s.Add(kv.Key);
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Requests fresh state from the slot's thread and polls every 40 ms for up to ms
        /// milliseconds until StandFolge changes. Because the counter is global, a StandLesen on
        /// any other thread also satisfies the wait. It returns false at once when there is no live
        /// thread.
        /// </summary>
        public static bool StandHolen(string schluessel, int ms)
        {
            PlayerThread vt = null;
            lock (Gate)
            {
                if (!slots.TryGetValue(schluessel ?? "", out vt))
                {
                    vt = null;
                }
            }
            if (vt == null || !vt.Lebt)
            {
                return false;
            }
            int folge = StandFolge;
            vt.StandAnfordern();
            Stopwatch uhr = Stopwatch.StartNew();
            while (uhr.ElapsedMilliseconds < ms)
            {
                if (StandFolge != folge)
                {
                    return true;
                }
                Thread.Sleep(40);
            }
            return StandFolge != folge;
        }

        /// <summary>
        /// Public overloads never check StartGilt; they stop unconditionally unless the teardown
        /// gate refuses.
        /// </summary>
        public static bool StoppenSlot(string schluessel)
        {
            JoinBeleg beleg;
            int epoche;
            return StoppenSlot(schluessel, out beleg, out epoche);
        }

        public static bool StoppenSlot(string schluessel, out JoinBeleg beleg, out int gestoppteEpoche)
        {
            bool verworfen;
            return StoppenSlot(schluessel, out beleg, out gestoppteEpoche, false, out verworfen);
        }

        /// <summary>
        /// Core slot release. The entry is removed under Gate, the thread is joined outside it, the
        /// join record is normalized, and the method reports whether the slot is really free.
        /// </summary>
        static bool StoppenSlot(string schluessel, out JoinBeleg beleg, out int gestoppteEpoche, bool nurWennStartGilt, out bool verworfen)
        {
            verworfen = false;
            // While a reader teardown is open or an injection is active, the slot stays registered
            // unless AbbauEntscheid allows its release, and an injection always keeps it.
            if (LeserAbbauOffen != 0 || AbbauInjektion.Gueltig())
            {
                FolgeErgebnis er = AbbauEntscheid.Entscheiden(AbbauEntscheid.AusHost(LeserAbbauOffen != 0, LetzterExitGelesen, LetzterExitCode, ExitLesung, "final", false, false, true));
                if (!er.SlotFreigeben || AbbauInjektion.Gueltig())
                {
                    Log.Schreiben(AbbauEntscheid.Zeile("SLOT", er) + " entfernt=nein");
                    beleg = default(JoinBeleg);
                    gestoppteEpoche = 0;
                    return false;
                }
            }
            PlayerThread alt = null;
            lock (Gate)
            {
                if (nurWennStartGilt && !VideoLauf.StartGilt())
                {
                    verworfen = true;
                }
                else if (string.IsNullOrEmpty(schluessel))
                {
                    alt = lauf;
                    lauf = null;
                    if (slots.Remove(""))
                    {
                        AbbauEntscheid.SlotEntfernt++;
                    }
                }
                else if (slots.TryGetValue(schluessel, out alt))
                {
                    slots.Remove(schluessel);
                    AbbauEntscheid.SlotEntfernt++;
                    if (lauf == alt)
                    {
                        lauf = null;
                    }
                }
                else
                {
                    alt = null;
                }
            }
            gestoppteEpoche = 0;
            if (verworfen)
            {
                beleg = default(JoinBeleg);
                return false;
            }
            // A one-time pilot delay taken before the first stop of a live thread in the process.
            // A JitterMs of 0 marks the delay as used without sleeping, and a negative value
            // disables it.
            if (alt != null && alt.Lebt && VideoPilot.JitterMs >= 0 && !VideoPilot.JitterVerbraucht)
            {
                VideoPilot.JitterVerbraucht = true;
                Log.Schreiben("PILOT jitter-angewendet ms=" + VideoPilot.JitterMs + " ort=vor-stop beobachter=nur-bei-259");
                if (VideoPilot.JitterMs > 0)
                {
                    Thread.Sleep(VideoPilot.JitterMs);
                }
            }
            if (alt == null)
            {
                beleg = default(JoinBeleg);
            }
            else
            {
                gestoppteEpoche = alt.Epoche;
                string rolle = schluessel ?? "";
                beleg = alt.Stoppen();
                // A record without a player, or one whose epoch or role does not match, is
                // replaced by an incomplete record. Later decisions therefore never see data from
                // another thread.
                if (!beleg.HatPlayer || beleg.Epoche != gestoppteEpoche || !string.Equals(beleg.Rolle, rolle, StringComparison.Ordinal))
                {
                    beleg = JoinBeleg.Fuer(rolle, gestoppteEpoche, false, "unvollstaendig", false, 0u);
                }
            }
            // The slot counts as free when nothing was registered or the stop ended with StoppWeg;
            // LetzterStand is cleared only then.
            bool weg = alt == null || beleg.StoppWeg;
            bool noch;
            lock (Gate)
            {
                noch = Schnappschuss().Count > 0;
            }
            Laeuft = noch;
            if (weg)
            {
                LetzterStand = "";
            }
            return weg;
        }

        /// <summary>
        /// Final shutdown. It stops the watchdog, then every live surface and role and the primary,
        /// and derives an exit code from the join records.
        /// </summary>
        public static int SchlussAusfuehren()
        {
            if (LeserAbbauOffen != 0 || AbbauInjektion.Gueltig())
            {
                FolgeErgebnis er = AbbauEntscheid.Entscheiden(AbbauEntscheid.AusHost(LeserAbbauOffen != 0, LetzterExitGelesen, LetzterExitCode, ExitLesung, "final", false, false, true));
                // If the decision gives no positive process exit, code 10 is used. The gate is not
                // taken here, so a later call evaluates the situation again.
                int code = er.ProzessExit > 0 ? er.ProzessExit : 10;
                schlussCode = code;
                Log.Schreiben(AbbauEntscheid.Zeile("SCHLUSS", er) + " code=" + code + " slot=behalten");
                return code;
            }
            // Only the first caller proceeds; every later call returns the cached code.
            if (!SchlussTor.Erstes(ref schlussSperre))
            {
                Log.Schreiben("SCHLUSS bereits code=" + schlussCode);
                return schlussCode;
            }
            // The incomplete-join count before the stops lets JoinEntscheidung.Schluss see how
            // many new incomplete joins this shutdown caused.
            int vorher = JoinUnvollstaendig;
            try
            {
                VideoWaechter.Stop();
            }
            catch (Exception ex)
            {
                Log.Schreiben("SCHLUSS waechter " + ex.GetType().Name);
            }
            List<JoinBeleg> belege = new List<JoinBeleg>();
            List<string> rollen = new List<string>();
            foreach (string s in LaufendeSchluessel())
            {
                if (VideoMonitor.IstFlaeche(s))
                {
                    rollen.Add(s);
                }
            }
            // Order of stopping: surfaces first, then "vorschau", "desktop" and finally the
            // primary.
            rollen.AddRange(new[] { "vorschau", "desktop", "" });
            foreach (string rolle in rollen.ToArray())
            {
                // Only slots whose thread is alive are stopped and recorded; dead entries stay
                // registered.
                if (RolleLebt(rolle))
                {
                    JoinBeleg b;
                    int e;
                    StoppenSlot(rolle, out b, out e);
                    belege.Add(b);
                }
            }
            schlussCode = JoinEntscheidung.Schluss(vorher, JoinUnvollstaendig, belege.ToArray());
            Log.Schreiben("SCHLUSS code=" + schlussCode + " belege=" + belege.Count + " joins=" + JoinVersuche + " unvollstaendig=" + JoinUnvollstaendig);
            return schlussCode;
        }

        /// <summary>
        /// Empties lauf and slots under Gate before any join, so queries stop seeing the threads
        /// immediately. It returns true only when every thread that had a player ended with
        /// StoppWeg, freigabe "thread-ende", a read exit code and exit code 0. An empty set returns
        /// true.
        /// </summary>
        public static bool Stoppen()
        {
            List<PlayerThread> alle;
            lock (Gate)
            {
                alle = Schnappschuss();
                lauf = null;
                slots.Clear();
            }
            Laeuft = false;
            bool sauber = true;
            foreach (PlayerThread vt in alle)
            {
                if (vt != null)
                {
                    JoinBeleg b = vt.Stoppen();
                    if (b.HatPlayer)
                    {
                        if (!b.StoppWeg || b.Freigabe != "thread-ende" || !b.ExitGelesen || b.ExitCode != 0u)
                        {
                            sauber = false;
                        }
                    }
                }
            }
            return sauber;
        }

        /// <summary>
        /// When called from one of the player threads, only that thread receives a quit message. A
        /// join from the player thread itself could end only at the deadline, because the thread
        /// cannot exit while it is waiting. From any other thread, everything is stopped.
        /// </summary>
        public static void StoppenWennFremd()
        {
            List<PlayerThread> alle;
            lock (Gate)
            {
                alle = Schnappschuss();
            }
            foreach (PlayerThread vt in alle)
            {
                if (vt != null && vt.IstDieserThread)
                {
                    vt.NurQuit();
                    return;
                }
            }
            if (alle.Count > 0)
            {
                Stoppen();
            }
        }

        public static void PauseLeeren()
        {
            lock (PauseGate)
            {
                Pausen.Clear();
            }
        }

        /// <summary>
        /// Null or empty names are ignored, so only named reasons enter the map.
        /// </summary>
        public static void PauseMerken(string name, bool an)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            lock (PauseGate)
            {
                Pausen[name] = an;
            }
        }

        /// <summary>
        /// Returns "keine" for an empty map, otherwise comma-separated "Name=an|aus" pairs in
        /// dictionary order.
        /// </summary>
        public static string PauseStand()
        {
            lock (PauseGate)
            {
                if (Pausen.Count == 0)
                {
                    return "keine";
                }
                List<string> teile = new List<string>();
                foreach (KeyValuePair<string, bool> p in Pausen)
                {
                    teile.Add(p.Key + "=" + (p.Value ? "an" : "aus"));
                }
                return string.Join(",", teile);
            }
        }

        /// <summary>
        /// Builds one line from the current global telemetry. It is not synchronized with the
        /// player threads, so fields may come from different moments.
        /// </summary>
        public static string TelemetrieZeile()
        {
            return "TELEMETRIE timeUpdates=" + TimeUpdates + " erste=" + TimeUpdateErste + " letzte=" + TimeUpdateLetzte
                + " position=" + Position + " com=" + PositionCom + " uhrQuelle=" + UhrQuelle + " uhrErste=" + UhrErste
                + " uhrLetzte=" + UhrLetzte + " uhrBewegt=" + (UhrBewegt ? "ja" : "nein") + " tickOk=" + TickOk
                + " tickLeer=" + TickLeer + " transferOk=" + TransferOk + " presentS0=" + PresentOk
                + " presentVerdeckt=" + PresentVerdeckt + " presentFehler=" + PresentFehler
                + " presentBeschaeftigt=" + PresentBeschaeftigt + " presentAndere=" + PresentAndere
                + " transferMaxMs=" + TransferMaxMs + " presentMaxMs=" + PresentMaxMs
                + " engineGerendert=" + EngineGerendert + " engineVerworfen=" + EngineVerworfen
                + " ptsEinzig=" + PtsEinzig + " ptsWiederholt=" + PtsWiederholt + " engineFpsRoh=" + EngineFps
                + " engineJitter=" + EngineJitter + " engineVerzoegerung=" + EngineVerzoegerung
                + " rahmenPts100ns=" + RahmenPts100ns + " dauer=" + DauerText + " engineRahmen=" + EngineRahmen
                + " loopGesetzt=" + (LoopGesetzt ? "ja" : "nein") + " ended=" + EndedAnzahl
                + " enginePausiert=" + (PausiertEngine ? "ja" : "nein") + " pause=" + PauseStand()
                + " displayAus=" + (DisplayAus ? "an" : "aus") + " displayQuelle=" + DisplayQuelle
                + " displaySeit=" + DisplaySeit + " hinweis=session-energie-nicht-physischer-monitor hardwareNachweis=nein";
        }

        public static class VideoBildschirme
        {
            public static List<MonitorBildschirm> Echt()
            {
                return MonitorPlan.Bildschirme(Roh());
            }

            /// <summary>
            /// Reads every Windows Forms screen with its bounds and primary flag. An exception ends
            /// the loop and returns whatever was collected so far, possibly an empty list.
            /// </summary>
            public static List<MonitorBildschirm> Roh()
            {
                List<MonitorBildschirm> liste = new List<MonitorBildschirm>();
                try
                {
                    foreach (System.Windows.Forms.Screen s in System.Windows.Forms.Screen.AllScreens)
                    {
                        liste.Add(new MonitorBildschirm
                        {
                            Geraet = s.DeviceName,
                            X = s.Bounds.X,
                            Y = s.Bounds.Y,
                            Breite = s.Bounds.Width,
                            Hoehe = s.Bounds.Height,
                            Primaer = s.Primary
                        });
                    }
                }
                catch
                {
                }
                return liste;
            }
        }

        /// <summary>
        /// One playback instance for one slot. Almost all fields are touched only on its own STA
        /// thread; the few read from other threads are volatile or accessed through Volatile.
        /// </summary>
        sealed class PlayerThread
        {
            /// <summary>
            /// Private message IDs posted to the control window and dispatched in FensterNachricht.
            /// MsgTempo is also routed to the reader session when one exists.
            /// </summary>
            const int MsgPause = 0x8001;
            const int MsgWeiter = 0x8002;
            const int MsgQuit = 0x8003;
            const int MsgTon = 0x8004;
            const int MsgStand = 0x8005;
            const int MsgHalt = 0x8006;
            const int MsgPauseEreignis = 0x8007;
            const int MsgPumpe = 0x8008;
            const int MsgSchleife = 0x8009;
            const int MsgTempo = 0x800A;
            const int MsgLeserEnde = 0x800B;
            const int MsgLeserZaehler = 0x800C;
            /// <summary>
            /// Generic failure HRESULT, used as the initial or substituted result when a call threw
            /// or was never made.
            /// </summary>
            const int EFail = unchecked((int)0x80004005);

            readonly string datei;
            readonly bool nurHardware;
            readonly bool desktop;
            readonly Action<VideoGrund, bool> grund;
            /// <summary>
            /// Kept as a field so the callback object stays referenced for as long as the engine
            /// exists.
            /// </summary>
            EngineNotify notify;
            object dxgiObj;
            IMFMediaEngine engine;
            /// <summary>
            /// Set after an engine error message. It blocks engine re-creation in MsgWeiter and in
            /// the explorer recovery.
            /// </summary>
            bool tot;
            bool mfAn;
            /// <summary>
            /// The native window procedure and event hook point at these delegates, so they are
            /// kept in fields for the thread's whole life and cannot be collected.
            /// </summary>
            readonly NativeMf.WndProc proc;
            readonly NativeMf.WinEventProc winEvent;
            Thread thread;
            /// <summary>
            /// Zero-size window created with parent new IntPtr(-3). VideoEreignis.Steuerfenster
            /// picks it or the video window as the target for posted messages.
            /// </summary>
            IntPtr msg;
            IntPtr video;
            IntPtr worker;
            IntPtr hook;
            IntPtr enginePtr;
            IntPtr dxgiPtr;
            IntPtr d3d;
            IntPtr d3dCtx;
            bool software;
            /// <summary>
            /// When set, the message loop stops after the current message.
            /// </summary>
            volatile bool ende;
            bool coAn;
            int tonLaut;
            IntPtr power1;
            IntPtr power2;
            IntPtr power3;
            IntPtr powerHwnd;
            IntPtr swap;
            DxgiPresent presentFn;
            DxgiGetBuffer bufferFn;
            DxgiResize resizeFn;
            bool dauerGeloggt;
            bool tickFehlerGeloggt;
            bool stoppWartetPause;
            bool pumpAn;
            bool inKette;
            bool ketteNotiz;
            bool statsAus;
            bool quelleGelesen;
            bool groesseEntschieden;
            /// <summary>
            /// Set last in Schleife's finally block. WarteOsThread uses it to tell "managed code
            /// finished" apart from "OS thread still running".
            /// </summary>
            volatile bool procBeendet;
            uint osId;
            int letzteSok;
            int stopArt;
            /// <summary>
            /// Unique per process and increasing; the first PlayerThread gets 1.
            /// </summary>
            readonly int epoche;
            /// <summary>
            /// Shared by StartTor between Starten and StoppenDirekt, so exactly one of start or
            /// stop wins a race.
            /// </summary>
            int startStand;
            readonly string slot;
            readonly VideoRechteck ort;
            readonly string weg;
            VideoLeserSitzung leserSitzung;
            bool mfGesperrt;
            string klassenName;
            ushort klassenAtom;
            static int naechsteEpoche;
            volatile bool gewollt;
            volatile bool endeGesehen;
            volatile bool pulsErwartet;
            volatile int simArt;
            long simBisMs;
            IntPtr letzterHandle;
            uint letzterAccess;
            bool letzterOpenOk;
            bool letzterExitGelesen;
            uint letzterExitCode;
            bool zeitenAnfangGelesen;
            ulong userAnfang;
            ulong kernelAnfang;
            bool maximiertAn;
            bool fokusAn;
            bool taktGemeldet;
            bool vollbildAn;
            volatile bool lokalVoll;
            bool gemeinsamFrei;
            /// <summary>
            /// Ensures the stop sequence begins only once, however many quit, session or
            /// size-refusal triggers arrive.
            /// </summary>
            bool quitBegonnen;
            /// <summary>
            /// 0 or 1, changed with CompareExchange, so a decoder abort is reported once per epoch
            /// unless the report fails.
            /// </summary>
            int abbruchGemeldet;
            volatile bool fehlerNachlesen;
            /// <summary>
            /// Counts frames with a new valid timestamp. It is incremented with Interlocked and
            /// read from other threads.
            /// </summary>
            int neueStempel;
            bool rahmenVersucht;
            bool letterboxGeloggt;
            bool inEngineWeg;
            bool engineGeschlossen;
            bool standFehler;
            bool standAngefordert;
            double fpsNaechster;
            BildShader shader;
            bool shaderAus;
            bool quelleVerkleinert;
            bool quelleFehlerGeloggt;
            bool leerenFehlerGeloggt;
            string letzte = "thread-start";
            string letztesEreignis = "keins";
            /// <summary>
            /// Turns engine event codes into the TimeUpdates count and the Bereit and Fehler states
            /// used for startup.
            /// </summary>
            readonly VideoStartTor tor = new VideoStartTor();
            /// <summary>
            /// Signalled once the startup outcome is known: ready, error, paused before the first
            /// frame, or cleanup. Starten waits on it, and other code calls WaitOne(0) to ask
            /// whether startup has finished.
            /// </summary>
            readonly ManualResetEvent fertig = new ManualResetEvent(false);
            /// <summary>
            /// Defaults to EngineFehler, so any path that signals without setting a state reports
            /// failure.
            /// </summary>
            VideoHostStand stand = VideoHostStand.EngineFehler;
            /// <summary>
            /// The engine starts muted until a MsgTon applies the requested values.
            /// </summary>
            bool tonStumm = true;
            bool schleife = true;
            /// <summary>
            /// int.MinValue ensures the first per-second comparison always differs and logs.
            /// </summary>
            int bildStatSek = int.MinValue;
            int bildSchreibSek = int.MinValue;
            int statSchreibSek = int.MinValue;
            int posSchreibSek = int.MinValue;
            long letzteUebertragen = long.MinValue;
            int engineGerendertZuletzt = -1;
            int bildLogSek = int.MinValue;
            readonly VideoUhrSpur spur = new VideoUhrSpur();
            /// <summary>
            /// Both stamps are set at construction, so a thread that never pulses ages from the
            /// moment it was created.
            /// </summary>
            long pulsMs = VideoDesktopHost.UhrMs;
            long fortschrittMs = VideoDesktopHost.UhrMs;
            long pulsLetzterMs = long.MinValue;
            double pulsZeit = double.NaN;
            int pulsStempel = -1;
            int pulsLeserNr = -1;
            int letzterOpenFehler = -1;
            string letzterWaitText = "nicht-gerufen";
            int letzterExitFehler = -1;
            string userDelta = "nicht-gelesen";
            string kernelDelta = "nicht-gelesen";
            string zeitenOk = "nicht-gelesen";
            string fensterWaehrend = "nicht-gelesen";
            IntPtr letzterTest = IntPtr.Zero;
            volatile string letztPausiert = "unbekannt";
            volatile string letztPos = "nicht-gelesen";
            readonly Stopwatch fpsUhr = Stopwatch.StartNew();
            int farbeGeloggt = int.MinValue;
            int anpassungGeloggt = -1;

            static readonly Guid IidSwap2 = new Guid("a8be2ac4-199f-4946-b331-79599fb98de7");
            static readonly Guid IidD3d11Device = new Guid("db6f6ddb-ac77-4e88-8253-819df9bbf140");
            static readonly float[] Randfarbe = new float[] { 0.03137255f, 0.047058824f, 0.0627451f, 1f };

            /// <summary>
            /// The reader-or-engine path is fixed from WegWunsch at construction time. The epoch is
            /// taken here, so even a thread that is never started has a unique epoch.
            /// </summary>
            public PlayerThread(string datei, bool nurHardware, bool desktop, Action<VideoGrund, bool> grund, string slot, VideoRechteck ort)
            {
                this.datei = datei;
                this.nurHardware = nurHardware;
                this.desktop = desktop;
                this.grund = grund;
                this.slot = slot ?? "";
                this.ort = ort;
                weg = VideoDesktopHost.WegWunsch == "reader" ? "reader" : "engine";
                epoche = Interlocked.Increment(ref naechsteEpoche);
                proc = new NativeMf.WndProc(Wnd);
                winEvent = new NativeMf.WinEventProc(OnVordergrund);
            }

            public int Epoche
            {
                get { return epoche; }
            }

            public string SlotName
            {
                get { return slot; }
            }

            /// <summary>
            /// Returns once startup has an outcome or 12 seconds have passed.
            /// </summary>
            public VideoHostStand Starten()
            {
                if (VideoDesktopHost.LeserAbbauOffen != 0 || AbbauInjektion.Gueltig())
                {
                    FolgeErgebnis er = AbbauEntscheid.Entscheiden(AbbauEntscheid.AusHost(VideoDesktopHost.LeserAbbauOffen != 0, VideoDesktopHost.LetzterExitGelesen, VideoDesktopHost.LetzterExitCode, VideoDesktopHost.ExitLesung, "final", false, false, false));
                    Log.Schreiben(AbbauEntscheid.Zeile("STARTEN", er));
                    if (!er.StartErlaubt || AbbauInjektion.Gueltig())
                    {
                        stand = VideoHostStand.AbbauHaengt;
                        fertig.Set();
                        return stand;
                    }
                }
                // A background STA thread, so it does not keep the process alive and can host the
                // COM and window objects it creates.
                Thread t = new Thread(Schleife) { IsBackground = true, Name = "DalveVikVideo" };
                t.SetApartmentState(ApartmentState.STA);
                thread = t;
                // If a stop has already claimed startStand, the thread is never started; clearing
                // thread keeps Lebt false.
                if (!StartTor.StartGewinnt(ref startStand))
                {
                    thread = null;
                    stand = VideoHostStand.AbbauHaengt;
                    Log.Schreiben("START verweigert grund=stopp-zuvor epoche=" + epoche);
                    fertig.Set();
                    return stand;
                }
                t.Start();
                // On timeout the thread may still be running. The caller receives
                // Zeitueberschreitung and then stops it.
                if (!fertig.WaitOne(12000))
                {
                    stand = VideoHostStand.Zeitueberschreitung;
                    VideoDesktopHost.Bericht = "ZEITUEBERSCHREITUNG warteMs=12000 letzteStufe=" + letzte + " letzterEvent=" + letztesEreignis;
                    Log.Schreiben(VideoDesktopHost.Bericht);
                    return stand;
                }
                return stand;
            }

            public void DecoderFrei()
            {
                Post(MsgPause);
            }

            public void DecoderWieder()
            {
                Post(MsgWeiter);
            }

            public void Ton(bool stumm, int laut)
            {
                tonStumm = stumm;
                // Clamps to 0..100, so 130 becomes 100 and -5 becomes 0. Both fields are written
                // here and read on the player thread when MsgTon is handled.
                tonLaut = Math.Max(0, Math.Min(100, laut));
                Post(MsgTon);
            }

            public void Wiederholen(bool an)
            {
                schleife = an;
                if (an)
                {
                    // Turning looping back on clears endeGesehen, so Puls expects progress again.
                    endeGesehen = false;
                }
                Post(MsgSchleife);
            }

            public void Tempo()
            {
                Post(MsgTempo);
            }

            public bool IstDieserThread
            {
                get { return Thread.CurrentThread == thread; }
            }

            /// <summary>
            /// False before the thread starts, after a refused start, and after the thread exits.
            /// </summary>
            public bool Lebt
            {
                get { return thread != null && thread.IsAlive; }
            }

            /// <summary>
            /// Marks the thread as wanted and posts quit without waiting for it.
            /// </summary>
            public void NurQuit()
            {
                gewollt = true;
                Post(MsgQuit);
            }

            public bool Gewollt
            {
                get { return gewollt; }
            }

            public void GewolltSetzen()
            {
                gewollt = true;
            }

            public bool EndeGesehen
            {
                get { return endeGesehen; }
            }

            public void StandAnfordern()
            {
                Post(MsgStand);
            }

            public long PulsMs
            {
                get { return Volatile.Read(ref pulsMs); }
            }

            public long FortschrittMs
            {
                get { return Volatile.Read(ref fortschrittMs); }
            }

            public bool PulsErwartet
            {
                get { return pulsErwartet; }
            }

            public void Simulieren(int art, int ms)
            {
                // The deadline is at least 1000 ms ahead; ms 300 gives now plus 1000. It is
                // written before simArt, so Puls sees the deadline as soon as it sees the kind.
                Volatile.Write(ref simBisMs, VideoDesktopHost.UhrMs + Math.Max(1000, ms));
                simArt = art;
            }

            /// <summary>
            /// Heartbeat run from timer messages and rate-limited by VideoStillstand.PulsFaellig.
            /// pulsMs proves the thread is alive; fortschrittMs advances when playback visibly
            /// moves or when no progress is expected.
            /// </summary>
            void Puls()
            {
                long jetzt = VideoDesktopHost.UhrMs;
                if (!VideoStillstand.PulsFaellig(jetzt, pulsLetzterMs))
                {
                    return;
                }
                pulsLetzterMs = jetzt;
                Volatile.Write(ref pulsMs, jetzt);
                int art = simArt;
                long bis = Volatile.Read(ref simBisMs);
                // Art 1 blocks this thread in a sleep loop until the deadline passes or a stop is
                // wanted. pulsMs stays at its last value meanwhile, so the pulse age grows.
                if (art == 1)
                {
                    simArt = 0;
                    Log.Schreiben("STILLSTAND simulation faden=blockiert epoche=" + epoche);
                    while (VideoDesktopHost.UhrMs < bis && !gewollt)
                    {
                        Thread.Sleep(100);
                    }
                    Log.Schreiben("STILLSTAND simulation faden=frei epoche=" + epoche + " gewollt=" + (gewollt ? "ja" : "nein"));
                    return;
                }
                // Art 2 is active until the deadline; once it expires the engine is resumed once
                // and the simulation is cleared.
                bool bildSim = art == 2 && jetzt < bis;
                if (art == 2 && !bildSim)
                {
                    simArt = 0;
                    try
                    {
                        if (engine != null && !engineGeschlossen)
                        {
                            engine.Play();
                        }
                    }
                    catch
                    {
                    }
                    Log.Schreiben("STILLSTAND simulation bild=ende epoche=" + epoche);
                }
                // Reader path: the presented-frame count measures progress. During an art 2
                // simulation the previous count is reused, so no progress is seen.
                if (leserSitzung != null)
                {
                    VideoLeserSitzung sitzung = leserSitzung;
                    // Progress is expected only when the reader is neither paused nor ended, no
                    // stop is pending, startup has finished, and at least one frame has been
                    // presented.
                    bool lauftErwartet = !sitzung.Pausiert && !sitzung.Beendet && !gewollt && !endeGesehen && !quitBegonnen && fertig.WaitOne(0) && sitzung.Praesentiert > 0;
                    int nr = bildSim ? pulsLeserNr : sitzung.Praesentiert;
                    bool neu = nr != pulsLeserNr;
                    pulsLeserNr = nr;
                    if (neu || !lauftErwartet)
                    {
                        Volatile.Write(ref fortschrittMs, jetzt);
                    }
                    pulsErwartet = lauftErwartet;
                    return;
                }
                if (bildSim && engine != null && !engineGeschlossen)
                {
                    try
                    {
                        if (!engine.IsPaused())
                        {
                            engine.Pause();
                        }
                    }
                    catch
                    {
                    }
                }
                // Engine path: progress is expected when the engine is playing, or deliberately
                // paused by the simulation, and no stop or end is pending after startup.
                bool erwartet = (bildSim || !SchonPausiert()) && engine != null && !engineGeschlossen && !inEngineWeg && !gewollt && !endeGesehen && !quitBegonnen && fertig.WaitOne(0);
                double zeit = double.NaN;
                if (engine != null && !engineGeschlossen && !inEngineWeg)
                {
                    try
                    {
                        zeit = engine.GetCurrentTime();
                    }
                    catch
                    {
                    }
                }
                // An implausible clock value is treated as unknown, so only the frame stamp can
                // show movement.
                if (!VideoRahmen.ZeitPlausibel(zeit))
                {
                    zeit = double.NaN;
                }
                int stempel = Volatile.Read(ref neueStempel);
                // Movement means the engine time changed by more than 0.02 s or a new frame stamp
                // arrived. 12.500 to 12.515 differs by only 0.015, so it counts as movement only
                // if the stamp changed.
                bool bewegt = (!double.IsNaN(zeit) && (double.IsNaN(pulsZeit) || Math.Abs(zeit - pulsZeit) > 0.02)) || stempel != pulsStempel;
                pulsZeit = zeit;
                pulsStempel = stempel;
                // When nothing is expected the progress stamp keeps advancing, so stehtMs starts
                // from zero again on resume.
                if (bewegt || !erwartet)
                {
                    Volatile.Write(ref fortschrittMs, jetzt);
                }
                pulsErwartet = erwartet;
            }

            /// <summary>
            /// Marks the thread as wanted, then joins it either directly or from a helper thread,
            /// depending on where it is called.
            /// </summary>
            public JoinBeleg Stoppen()
            {
                gewollt = true;
                // On the watchdog thread, or on a pool thread where StoppOrt says not to join, the
                // join runs on a new STA thread. The caller waits 6 s when it is the watchdog and
                // without limit otherwise.
                if (VideoWaechter.IstDieser || StoppOrt.JoinAufPoolthread(Thread.CurrentThread.IsThreadPoolThread))
                {
                    Log.Schreiben("STOP joinOrt=eigener-thread grund=" + (VideoWaechter.IstDieser ? "waechter" : "poolthread") + " epoche=" + epoche);
                    Exception fehler = null;
                    // The preset incomplete record is what a watchdog caller receives if the
                    // helper has not finished within 6 s; a later result from the helper is not
                    // seen.
                    JoinBeleg beleg = JoinBeleg.Fuer(slot, epoche, false, "unvollstaendig", false, 0u);
                    using (ManualResetEvent fertigStop = new ManualResetEvent(false))
                    {
                        Thread stopper = new Thread(() =>
                        {
                            try
                            {
                                beleg = StoppenDirekt();
                            }
                            catch (Exception ex)
                            {
                                fehler = ex;
                            }
                            finally
                            {
                                // After a watchdog timeout the using block may already have
                                // disposed the event, so setting it can throw
                                // ObjectDisposedException, which is ignored.
                                try
                                {
                                    fertigStop.Set();
                                }
                                catch (ObjectDisposedException)
                                {
                                }
                            }
                        }) { IsBackground = true, Name = "DalveVikVideoStop" };
                        stopper.SetApartmentState(ApartmentState.STA);
                        stopper.Start();
                        if (VideoWaechter.IstDieser)
                        {
                            fertigStop.WaitOne(6000);
                        }
                        else
                        {
                            fertigStop.WaitOne();
                        }
                    }
                    if (fehler != null)
                    {
                        // An exception from the helper's stop is rethrown on the caller's thread.
                        throw fehler;
                    }
                    return beleg;
                }
                return StoppenDirekt();
            }

            JoinBeleg StoppenDirekt()
            {
                gewollt = true;
                // If the stop claims startStand before Starten does, the thread will never run,
                // and an incomplete record is returned.
                if (StartTor.StoppGewinnt(ref startStand))
                {
                    Log.Schreiben("STOP kein-start freigabe=unvollstaendig epoche=" + epoche);
                    return OhneThread();
                }
                if (thread == null)
                {
                    Log.Schreiben("STOP kein-thread freigabe=unvollstaendig epoche=" + epoche);
                    return OhneThread();
                }
                // The class name of the target window is read only for the log line.
                IntPtr ziel = VideoEreignis.Steuerfenster(video, msg);
                StringBuilder klasse = new StringBuilder(128);
                if (ziel != IntPtr.Zero)
                {
                    NativeMf.GetClassNameW(ziel, klasse, klasse.Capacity);
                }
                if (epoche > 0)
                {
                    VideoDesktopHost.StoppEpoche = epoche;
                }
                if (leserSitzung != null)
                {
                    // The reader is told to accept the stop before the quit message is posted, and
                    // the time of the post is stamped.
                    leserSitzung.StoppAnnehmen();
                }
                if (leserSitzung != null)
                {
                    VideoDesktopHost.LeserStoppPostWandMs = VideoDesktopHost.LeserWand.ElapsedMilliseconds;
                }
                Log.Schreiben("STOP post quit ziel=" + ziel.ToInt64().ToString("X") + " klasse=" + klasse
                    + " video=" + video.ToInt64().ToString("X") + " nachrichten=" + msg.ToInt64().ToString("X")
                    + " epoche=" + epoche + " wandMs=" + VideoDesktopHost.LeserStoppPostWandMs
                    + " thread=" + Thread.CurrentThread.ManagedThreadId);
                if (ziel != IntPtr.Zero)
                {
                    // Without a control window nothing is posted, and the wait below relies on the
                    // thread ending by itself.
                    NativeMf.PostMessage(ziel, MsgQuit, IntPtr.Zero, IntPtr.Zero);
                }
                Stopwatch uhr = Stopwatch.StartNew();
                // Waits up to 4 s on the OS thread handle.
                bool zurueck = WarteOsThread(4000);
                bool lebt = thread != null && thread.IsAlive;
                // JoinWohnung.Freigabe maps whether the wait returned and whether the thread is
                // still alive to a release text. Only "thread-ende" counts as complete.
                string freigabe = JoinWohnung.Freigabe(zurueck, lebt);
                VideoDesktopHost.LetzterThreadLebt = lebt;
                VideoDesktopHost.LetzterJoinZurueck = zurueck;
                VideoDesktopHost.LetzteFreigabe = freigabe;
                VideoDesktopHost.LetzterExitGelesen = letzterExitGelesen;
                // The exit code is published only when it was actually read; otherwise 0 is
                // stored.
                VideoDesktopHost.LetzterExitCode = letzterExitGelesen ? letzterExitCode : 0u;
                VideoDesktopHost.JoinVersuche++;
                if (freigabe != "thread-ende")
                {
                    VideoDesktopHost.JoinUnvollstaendig++;
                }
                Log.Schreiben("JOIN ms=" + uhr.ElapsedMilliseconds + " warte=thread-handle joinZurueck=" + (zurueck ? "ja" : "nein")
                    + " waitStatus=" + letzterWaitText + " threadLebt=" + lebt + " procEnde=" + (procBeendet ? "ja" : "nein")
                    + " freigabe=" + freigabe + " osTid=" + osId + " handle=" + letzterHandle.ToInt64().ToString("X")
                    + " openOk=" + (letzterOpenOk ? "ja" : "nein") + " openFehler=" + letzterOpenFehler
                    + " access=0x" + letzterAccess.ToString("X") + " exitQuery=" + (letzterExitGelesen ? "ja" : "nein")
                    + " exitCode=" + JoinWohnung.ExitText(letzterExitGelesen, letzterExitCode) + " exitFehler=" + letzterExitFehler
                    + " joinerApartment=" + Thread.CurrentThread.GetApartmentState() + " threadUserMs=" + userDelta
                    + " threadKernelMs=" + kernelDelta + " zeitenOk=" + zeitenOk + " epoche=" + epoche
                    + " ramProzess=" + Process.GetCurrentProcess().WorkingSet64 + " decoderBytes=nicht-gemessen");
                return JoinBeleg.Fuer(slot, epoche, zurueck, freigabe, letzterExitGelesen, letzterExitGelesen ? letzterExitCode : 0u);
            }

            /// <summary>
            /// Counts the call as a join attempt and as incomplete, and publishes a not-alive,
            /// not-returned state.
            /// </summary>
            JoinBeleg OhneThread()
            {
                VideoDesktopHost.LetzterThreadLebt = false;
                VideoDesktopHost.LetzterJoinZurueck = false;
                VideoDesktopHost.LetzteFreigabe = "unvollstaendig";
                VideoDesktopHost.LetzterExitGelesen = false;
                VideoDesktopHost.JoinVersuche++;
                VideoDesktopHost.JoinUnvollstaendig++;
                return JoinBeleg.Fuer(slot, epoche, false, "unvollstaendig", false, 0u);
            }

            static bool Threadzeiten(IntPtr h, out ulong user, out ulong kernel)
            {
                user = 0;
                kernel = 0;
                NativeMf.FILETIME erstellt, beendet, kern, nutzer;
                if (!NativeMf.GetThreadTimes(h, out erstellt, out beendet, out kern, out nutzer))
                {
                    return false;
                }
                // Joins the two 32-bit FILETIME halves into one 64-bit value. High 1 and Low 5
                // give 4294967301.
                kernel = (ulong)kern.High << 32 | kern.Low;
                user = (ulong)nutzer.High << 32 | nutzer.Low;
                return true;
            }

            /// <summary>
            /// Enumerates another thread's windows on a helper thread, limited to ms milliseconds.
            /// On timeout it returns placeholder text with the unread Lage and lets the helper keep
            /// running; the closure variable text receives its late result unseen.
            /// </summary>
            string FensterMitFrist(uint tid, int ms)
            {
                string text = "fenster=nicht-gelesen queue=nicht-gelesen lage=nicht-gelesen enumOk=nein";
                ManualResetEvent fertigListe = new ManualResetEvent(false);
                Thread helfer = new Thread(() =>
                {
                    try
                    {
                        text = FensterGrenze(tid, false);
                    }
                    catch
                    {
                        text = "fenster=abfrage-fehler queue=nicht-gelesen lage=nicht-gelesen enumOk=nein";
                    }
                    try
                    {
                        fertigListe.Set();
                    }
                    catch
                    {
                    }
                });
                helfer.IsBackground = true;
                helfer.Name = "DalveVikFensterListe";
                Stopwatch uhr = Stopwatch.StartNew();
                helfer.Start();
                bool signal = fertigListe.WaitOne(ms);
                string zusatz = " helferMs=" + uhr.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture)
                    + " helferLebt=" + (helfer.IsAlive ? "ja" : "nein") + " helferSignal=" + (signal ? "ja" : "nein");
                if (!signal)
                {
                    return "fenster=nicht-gelesen queue=nicht-gelesen lage=" + NachlaufFenster.Lage(null, false, false, true) + " enumOk=nein" + zusatz;
                }
                string ergebnis = text + zusatz;
                // The event is disposed only when the helper signalled within the time limit.
                fertigListe.Dispose();
                return ergebnis;
            }

            /// <summary>
            /// Counts the windows of thread tid, records class names for the first 8, and stops
            /// enumerating once 32 have been seen. The message-queue status is read only for the
            /// calling thread, because GetQueueStatus reports on the thread that calls it.
            /// </summary>
            static string FensterGrenze(uint tid, bool dieserThread)
            {
                List<string> namen = new List<string>();
                int zahl = 0;
                NativeMf.EnumThreadWndProc aufzaehlen = (hwnd, l) =>
                {
                    zahl++;
                    if (namen.Count < 8)
                    {
                        StringBuilder sb = new StringBuilder(64);
                        int n = NativeMf.GetClassNameW(hwnd, sb, sb.Capacity);
                        namen.Add(n > 0 ? sb.ToString() : "ohne-name");
                    }
                    // Returning false at 32 ends enumeration early. EnumThreadWindows then reports
                    // false, which is why a nonzero count also counts as read.
                    return zahl < 32;
                };
                bool enumOk = false;
                try
                {
                    enumOk = NativeMf.EnumThreadWindows(tid, aufzaehlen, IntPtr.Zero);
                }
                finally
                {
                    // Keeps the callback delegate alive until the native enumeration has returned.
                    GC.KeepAlive(aufzaehlen);
                }
                bool gelesen = enumOk || zahl > 0;
                bool queueGelesen = false;
                bool queueAktuell = false;
                string queue = "nicht-gelesen";
                if (dieserThread)
                {
                    uint status = NativeMf.GetQueueStatus(NativeMf.QS_ALLINPUT);
                    queueGelesen = true;
                    queueAktuell = QueueStand.Aktuell(status);
                    queue = QueueStand.Text(status);
                }
                string fenster = gelesen ? NachlaufFenster.Text(zahl, namen) : "nicht-gelesen";
                string lage = gelesen ? NachlaufFenster.Lage(namen, queueGelesen, queueAktuell, false) : "nicht-gelesen";
                return "fenster=" + fenster + " queue=" + queue + " lage=" + lage + " enumOk=" + (enumOk ? "ja" : "nein");
            }

            /// <summary>
            /// Waits on the OS thread handle in slices of at most 50 ms so it can pump messages and
            /// log a lingering thread. It returns true only when the handle was signalled.
            /// </summary>
            bool WarteOsThread(int ms)
            {
                letzterWaitText = "nicht-gerufen";
                letzterExitGelesen = false;
                letzterExitFehler = -1;
                letzterOpenOk = false;
                letzterOpenFehler = -1;
                letzterHandle = IntPtr.Zero;
                // With no thread there is nothing to wait for, so the wait counts as returned.
                if (thread == null)
                {
                    letzterWaitText = "kein-thread";
                    return true;
                }
                // An OS id of 0 means Schleife never recorded it, so there is no handle to open.
                if (osId == 0u)
                {
                    letzterWaitText = "keine-tid";
                    return false;
                }
                letzterAccess = 0x100040;
                IntPtr handle = NativeMf.OpenThread(letzterAccess, false, osId);
                letzterHandle = handle;
                if (handle == IntPtr.Zero)
                {
                    letzterOpenFehler = Marshal.GetLastWin32Error();
                    letzterWaitText = "open-fehlgeschlagen";
                    return false;
                }
                letzterOpenOk = true;
                bool nachlaufGeloggt = false;
                ThreadStapel.Module module = VideoPilot.StapelAn ? ThreadStapel.Vorbereiten() : null;
                try
                {
                    // Pumps messages when the caller is an STA thread, except on the stop helper
                    // thread (recognized by its name), so the caller's own windows stay responsive
                    // during the join.
                    bool pumpen = Thread.CurrentThread.GetApartmentState() == ApartmentState.STA && Thread.CurrentThread.Name != "DalveVikVideoStop";
                    Stopwatch uhr = Stopwatch.StartNew();
                    while (uhr.ElapsedMilliseconds < ms)
                    {
                        // Wait time of this slice. With ms 4000 and 3990 elapsed it waits 10 ms;
                        // it never drops below 1 ms.
                        int rest = ms - (int)uhr.ElapsedMilliseconds;
                        if (rest < 1)
                        {
                            rest = 1;
                        }
                        uint status = NativeMf.WaitForSingleObject(handle, (uint)Math.Min(50, rest));
                        letzterWaitText = "0x" + status.ToString("X");
                        if (status == 0u)
                        {
                            return true;
                        }
                        // All bits set is the wait-failure result. The error is kept and the join
                        // is reported as not returned.
                        if (status == uint.MaxValue)
                        {
                            letzterOpenFehler = Marshal.GetLastWin32Error();
                            return false;
                        }
                        uint exitCode;
                        // Logged once: after managed code has finished (procBeendet) while the OS
                        // still reports the thread active, it records a decision, captures thread
                        // times, reads the thread's windows within at most 200 ms, and optionally
                        // reads the stack.
                        if (!nachlaufGeloggt && procBeendet && NativeMf.GetExitCodeThread(handle, out exitCode) && exitCode == AbbauEntscheid.StillActive)
                        {
                            FolgeLage lage = new FolgeLage
                            {
                                BesitzUnklar = VideoDesktopHost.LeserAbbauOffen != 0,
                                ExitGelesen = true,
                                ExitCode = exitCode,
                                ExitHerkunft = "gelesen",
                                JoinArt = "vorab",
                                Art = "host"
                            };
                            Log.Schreiben(AbbauEntscheid.Zeile("NACHLAUF", AbbauEntscheid.Entscheiden(lage)));
                            nachlaufGeloggt = true;
                            zeitenAnfangGelesen = Threadzeiten(handle, out userAnfang, out kernelAnfang);
                            int frist = ms - (int)uhr.ElapsedMilliseconds;
                            if (frist < 1)
                            {
                                frist = 1;
                            }
                            fensterWaehrend = FensterMitFrist(osId, Math.Min(200, frist));
                            if (!VideoPilot.StapelAn)
                            {
                                Log.Schreiben("NACHLAUF probe=aus anhalten=nein kontext=nein stapelworte=nein exitCode=259 osTid=" + osId + " epoche=" + epoche);
                            }
                            else
                            {
                                Log.Schreiben("NACHLAUF probe=an procEnde=ja exitCode=259 osTid=" + osId + " epoche=" + epoche);
                                ThreadStapel.Lesen(osId, module);
                            }
                            Log.Schreiben("NACHLAUF grenze ort=waehrend-259 " + fensterWaehrend + " epoche=" + epoche);
                        }
                        if (pumpen)
                        {
                            NativeMf.MSG m;
                            for (int i = 0; i < 8 && NativeMf.PeekMessage(out m, IntPtr.Zero, 0, 0, NativeMf.PM_REMOVE); i++)
                            {
                                if (m.message == NativeMf.WM_QUIT)
                                {
                                    NativeMf.PostQuitMessage(0);
                                    break;
                                }
                                NativeMf.TranslateMessage(ref m);
                                NativeMf.DispatchMessage(ref m);
                            }
                        }
                    }
                    // A final zero-timeout check decides the result once the time budget is used
                    // up.
                    uint schluss = NativeMf.WaitForSingleObject(handle, 0);
                    letzterWaitText = "0x" + schluss.ToString("X");
                    return schluss == 0u;
                }
                finally
                {
                    bool zeitenEnde = false;
                    if (zeitenAnfangGelesen)
                    {
                        ulong user, kernel;
                        zeitenEnde = Threadzeiten(handle, out user, out kernel);
                        userDelta = Threadzeit.DeltaMs(zeitenEnde, userAnfang, user);
                        kernelDelta = Threadzeit.DeltaMs(zeitenEnde, kernelAnfang, kernel);
                    }
                    zeitenOk = Threadzeit.Lesung(zeitenAnfangGelesen, zeitenEnde);
                    uint code;
                    bool gelesen = NativeMf.GetExitCodeThread(handle, out code);
                    letzterExitGelesen = gelesen;
                    if (gelesen)
                    {
                        letzterExitCode = code;
                        VideoDesktopHost.ExitLesung++;
                    }
                    else
                    {
                        letzterExitFehler = Marshal.GetLastWin32Error();
                    }
                    NativeMf.CloseHandle(handle);
                }
            }

            void FensterVertrag(IntPtr eigen, IntPtr erwartet)
            {
                IntPtr eltern = NativeMf.GetParent(eigen);
                // Tests the child style bit of the window style so the log shows whether the
                // window really is a child.
                bool kind = (NativeMf.GetWindowLong(eigen, -16) & 0x40000000) != 0;
                NativeMf.RECT rc;
                NativeMf.GetClientRect(eigen, out rc);
                int breite = Math.Max(0, rc.Right - rc.Left);
                int hoehe = Math.Max(0, rc.Bottom - rc.Top);
                // The output size is stored only when both sides are positive, so a minimized or
                // empty client area does not overwrite a good value.
                if (breite > 0 && hoehe > 0)
                {
                    VideoDesktopHost.AusgabeBreite = breite;
                    VideoDesktopHost.AusgabeHoehe = hoehe;
                }
                Log.Schreiben("HOST video=" + eigen.ToInt64().ToString("X") + " parentErwartet=" + erwartet.ToInt64().ToString("X")
                    + " parentGelesen=" + eltern.ToInt64().ToString("X") + " kind=" + (eltern == erwartet ? "ja" : "nein")
                    + " wsChild=" + (kind ? "ja" : "nein") + " client=" + breite + "x" + hoehe + " " + DpiZeile(eigen)
                    + " ausgabe4k=" + (breite >= 3840 && hoehe >= 2160 ? "ja" : "nein") + " sicht=nicht-geprueft");
            }

            /// <summary>
            /// Silently does nothing while no control window exists, before creation or after
            /// destruction, so such messages are lost.
            /// </summary>
            void Post(uint msgId)
            {
                IntPtr ziel = VideoEreignis.Steuerfenster(video, msg);
                if (ziel != IntPtr.Zero)
                {
                    NativeMf.PostMessage(ziel, msgId, IntPtr.Zero, IntPtr.Zero);
                }
            }

            /// <summary>
            /// Thread body. It records the OS id, initializes COM and Media Foundation, creates
            /// windows, chooses the reader or engine path, installs hooks, and runs the message
            /// loop. Every early exit sets fertig so Starten returns, and the finally block runs
            /// Aufraeumen.
            /// </summary>
            void Schleife()
            {
                try
                {
                    osId = NativeMf.GetCurrentThreadId();
                    VideoDesktopHost.LetzteEpoche = epoche;
                    Log.Schreiben("THREAD start epoche=" + epoche + " id=" + Thread.CurrentThread.ManagedThreadId + " os=" + osId);
                    int hrCom = NativeMf.CoInitializeEx(IntPtr.Zero, 2);
                    // ComAusgleich decides from the HRESULT whether a matching CoUninitialize is
                    // owed later.
                    coAn = ComAusgleich.Noetig(hrCom);
                    Stufe("CoInitializeEx", hrCom);
                    Log.Schreiben("COM init hr=0x" + hrCom.ToString("X8") + " ausgleich=" + (ComAusgleich.Noetig(hrCom) ? "ja" : "nein") + " schliesst=" + (ComAusgleich.Schliesst(hrCom) ? "ja" : "nein") + " epoche=" + epoche);
                    int hrMf = NativeMf.MFStartup(0x20070, 0);
                    Stufe("MFStartup-0x00020070", hrMf);
                    if (hrMf < 0)
                    {
                        // If the first MFStartup version value fails, a second one is tried before
                        // giving up.
                        hrMf = NativeMf.MFStartup(0x10070, 0);
                        Stufe("MFStartup-0x00010070", hrMf);
                    }
                    if (hrMf < 0)
                    {
                        stand = VideoHostStand.EngineFehler;
                        fertig.Set();
                        return;
                    }
                    mfAn = true;
                    if (!Fenster())
                    {
                        // A desktop slot reports KeinDesktop and the probe reports FensterFehler.
                        // MF is shut down here, so the later Aufraeumen skips it because mfAn is
                        // false.
                        stand = desktop ? VideoHostStand.KeinDesktop : VideoHostStand.FensterFehler;
                        Log.Schreiben("VIDEO fenster rolle=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot) + " erstellt=nein wpe=nicht-beendet");
                        fertig.Set();
                        if (mfAn)
                        {
                            NativeMf.MFShutdown();
                            mfAn = false;
                            Log.Schreiben("MFSHUTDOWN aufgerufen epoche=" + epoche);
                        }
                        return;
                    }
                    // LeserUhr.Weg makes the final path choice. Only "reader" and "engine" lead to
                    // playback; any other answer fails without a fallback.
                    string entscheidung = LeserUhr.Weg(epoche, weg, "keiner", true);
                    Log.Schreiben("WEG epoche=" + epoche + " ziel=" + weg + " entscheidung=" + entscheidung);
                    if (entscheidung == "reader")
                    {
                        leserSitzung = new VideoLeserSitzung();
                        VideoDesktopHost.LeserSitzungAktiv = leserSitzung;
                        // The reader opens with the current mute and loop state, and the role name
                        // is attached only after a successful open.
                        bool offen = leserSitzung.Oeffnen(datei, epoche, video, tonStumm, schleife);
                        if (offen)
                        {
                            leserSitzung.Rolle = slot ?? "";
                        }
                        if (!offen)
                        {
                            stand = VideoHostStand.EngineFehler;
                            Log.Schreiben("LESER offen=nein engine=nicht-gestartet fallback=nein");
                            Aufraeumen(true);
                            fertig.Set();
                            return;
                        }
                        stand = VideoHostStand.LeserOffen;
                        VideoDesktopHost.EngineDecoder = "nicht-gelesen";
                        Log.Schreiben("ENGINE nicht-gestartet weg=reader");
                        // On the reader path startup is signalled at once, while the engine path
                        // waits for engine events.
                        fertig.Set();
                    }
                    else
                    {
                        if (entscheidung != "engine")
                        {
                            stand = VideoHostStand.EngineFehler;
                            Log.Schreiben("WEG verweigert entscheidung=" + entscheidung + " fallback=nein");
                            Aufraeumen(true);
                            fertig.Set();
                            return;
                        }
                        // Hardware decoding is tried first. On failure the partial engine is torn
                        // down and, unless nurHardware, a software engine follows;
                        // engineGeschlossen is reset because EngineWeg set it.
                        bool hardware = Engine(true);
                        if (!hardware)
                        {
                            EngineWeg();
                            VideoDesktopHost.EngineDecoder = "nicht-gelesen";
                            if (nurHardware)
                            {
                                stand = VideoHostStand.KeinHardware;
                                Aufraeumen(true);
                                fertig.Set();
                                return;
                            }
                            engineGeschlossen = false;
                            if (!Engine(false))
                            {
                                VideoDesktopHost.EngineDecoder = "nicht-gelesen";
                                stand = VideoHostStand.EngineFehler;
                                Aufraeumen(true);
                                fertig.Set();
                                return;
                            }
                        }
                        software = !hardware;
                        VideoDesktopHost.EngineDecoder = VideoDecodePfad.EngineDecoder(true, !software);
                    }
                    // Hooks and timers are installed only once a playback object exists.
                    Haken();
                    NativeMf.MSG m;
                    // The loop ends on the ende flag, on WM_QUIT (0), or on a GetMessage error
                    // (-1).
                    while (!ende && NativeMf.GetMessage(out m, IntPtr.Zero, 0, 0) > 0)
                    {
                        NativeMf.TranslateMessage(ref m);
                        NativeMf.DispatchMessage(ref m);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception records the last step reached and sets fertig, so Starten is
                    // not left waiting.
                    VideoDesktopHost.Bericht = "AUSNAHME " + ex.GetType().Name + " letzteStufe=" + letzte + " epoche=" + epoche;
                    Log.Schreiben(VideoDesktopHost.Bericht + " " + ComText(ex));
                    stand = VideoHostStand.EngineFehler;
                    fertig.Set();
                }
                finally
                {
                    Aufraeumen(true);
                    Log.Schreiben("THREAD ende epoche=" + epoche + " id=" + Thread.CurrentThread.ManagedThreadId);
                    // Set only after cleanup has finished, so WarteOsThread treats the thread as
                    // done with managed work only then.
                    procBeendet = true;
                }
            }

            /// <summary>
            /// Creates the desktop-hosted video window. Any previous video window is destroyed
            /// first, which the explorer recovery relies on when it calls this again.
            /// </summary>
            bool Fenster()
            {
                if (video != IntPtr.Zero)
                {
                    NativeMf.DestroyWindow(video);
                    video = IntPtr.Zero;
                }
                if (!desktop)
                {
                    return ProbeFenster();
                }
                worker = NativeMf.WorkerWFinden();
                string klasse = "";
                if (worker != IntPtr.Zero)
                {
                    StringBuilder sb = new StringBuilder(64);
                    NativeMf.GetClassNameW(worker, sb, sb.Capacity);
                    klasse = sb.ToString();
                }
                // Classifies the host as missing, WorkerW, Progman behind DefView, or another
                // class name, for status and logs.
                VideoDesktopHost.HostArt = worker == IntPtr.Zero ? "kein-parent" : klasse == "WorkerW" ? "WorkerW" : klasse == "Progman" ? "Progman-hinter-DefView" : klasse;
                Log.Schreiben("HOST art=" + VideoDesktopHost.HostArt + " hwnd=" + worker.ToInt64().ToString("X") + " rolle=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot) + " wpe=nicht-beendet explorer=nicht-neu icons=unberuehrt");
                if (worker == IntPtr.Zero)
                {
                    return false;
                }
                // Each epoch registers its own class name, so a new thread does not depend on an
                // older thread's class being gone.
                if (!Klasse("DalveVikVideoWand"))
                {
                    return false;
                }
                NativeMf.RECT rc;
                NativeMf.GetClientRect(worker, out rc);
                int x = 0;
                int y = 0;
                // By default the window covers the host's whole client area, at least 1x1. An
                // explicit ort is mapped from screen to host coordinates and uses its own size.
                int breite = Math.Max(1, rc.Right - rc.Left);
                int hoehe = Math.Max(1, rc.Bottom - rc.Top);
                if (ort.Gesetzt)
                {
                    NativeMf.PUNKT p = new NativeMf.PUNKT { X = ort.X, Y = ort.Y };
                    NativeMf.MapWindowPoints(IntPtr.Zero, worker, ref p, 1);
                    x = p.X;
                    y = p.Y;
                    breite = Math.Max(1, ort.B);
                    hoehe = Math.Max(1, ort.H);
                }
                Log.Schreiben("HOST flaeche slot=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot) + " x=" + x + " y=" + y + " b=" + breite + " h=" + hoehe + " epoche=" + epoche + " gesetzt=" + (ort.Gesetzt ? "ja" : "nein"));
                IntPtr defView = IntPtr.Zero;
                IntPtr wandWorker = IntPtr.Zero;
                // Under Progman the icon view and a WorkerW child are looked up; they decide the
                // z-order and the optional parent.
                if (klasse == "Progman")
                {
                    defView = NativeMf.FindWindowExW(worker, IntPtr.Zero, "SHELLDLL_DefView", null);
                    wandWorker = NativeMf.FindWindowExW(worker, IntPtr.Zero, "WorkerW", null);
                }
                string ebene = VideoDesktopHost.EbeneWunsch ?? "auto";
                IntPtr eltern = worker;
                // The "in-workerw" level is used only when Progman actually has a WorkerW child.
                if (klasse == "Progman" && wandWorker != IntPtr.Zero && ebene == "in-workerw")
                {
                    eltern = wandWorker;
                }
                video = NativeMf.CreateWindowExW(0, klassenName, "", 0x54000000, x, y, breite, hoehe, eltern, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                ProcBinden(video);
                // The message window is created only once and reused across repeated Fenster
                // calls.
                if (msg == IntPtr.Zero)
                {
                    msg = NativeMf.CreateWindowExW(0, klassenName, "", 0, 0, 0, 0, 0, new IntPtr(-3), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    ProcBinden(msg);
                }
                // If the video window could not be created, the method fails even though the
                // message window may exist.
                if (video == IntPtr.Zero)
                {
                    return false;
                }
                // By default handle 1 is used with the label "ganz-unten". Under Progman the
                // window is placed after DefView, and inside a WorkerW parent the zero handle is
                // used.
                IntPtr danach = (IntPtr)1;
                string lage = "ganz-unten";
                if (klasse == "Progman" && eltern == worker && defView != IntPtr.Zero)
                {
                    danach = defView;
                    lage = "unter-symbolen-ueber-hintergrund";
                }
                else if (eltern == wandWorker && wandWorker != IntPtr.Zero)
                {
                    danach = IntPtr.Zero;
                    lage = "kind-von-hintergrund-workerw";
                }
                NativeMf.SetWindowPos(video, danach, x, y, breite, hoehe, NativeMf.SWP_NOACTIVATE);
                VideoDesktopHost.HostLage = lage;
                Log.Schreiben("HOST lage=" + lage + " ebene=" + ebene + " defView=" + defView.ToInt64().ToString("X") + " wandWorkerW=" + wandWorker.ToInt64().ToString("X") + " eltern=" + eltern.ToInt64().ToString("X"));
                FensterVertrag(video, eltern);
                return true;
            }

            /// <summary>
            /// Creates a visible 640x360 top-level window at (40,40) instead of docking. The output
            /// size is taken from the actual client area.
            /// </summary>
            bool ProbeFenster()
            {
                worker = IntPtr.Zero;
                if (!Klasse("DalveVikVideoProbe"))
                {
                    return false;
                }
                video = NativeMf.CreateWindowExW(0x08000000, klassenName, "DalveVik Skins VideoProbe", 0x10CF0000, 40, 40, 640, 360, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                ProcBinden(video);
                bool gezeigt = video != IntPtr.Zero && NativeMf.ShowWindow(video, 5);
                Log.Schreiben("STUFE fenster hwnd=" + video.ToInt64().ToString("X") + " show=" + gezeigt + " stil=sichtbar");
                if (video != IntPtr.Zero)
                {
                    NativeMf.RECT rc;
                    NativeMf.GetClientRect(video, out rc);
                    int breite = Math.Max(0, rc.Right - rc.Left);
                    int hoehe = Math.Max(0, rc.Bottom - rc.Top);
                    VideoDesktopHost.AusgabeBreite = breite;
                    VideoDesktopHost.AusgabeHoehe = hoehe;
                    Log.Schreiben("HOST video=" + video.ToInt64().ToString("X") + " art=probe rolle=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot)
                        + " parent=kein angefordert=640x360 client=" + breite + "x" + hoehe + " " + DpiZeile(video)
                        + " ausgabe4k=" + (breite >= 3840 && hoehe >= 2160 ? "ja" : "nein") + " sicht=nicht-geprueft");
                }
                // Same single message window as on the desktop path.
                if (msg == IntPtr.Zero)
                {
                    msg = NativeMf.CreateWindowExW(0, klassenName, "", 0, 0, 0, 0, 0, new IntPtr(-3), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    ProcBinden(msg);
                }
                return video != IntPtr.Zero;
            }

            bool Klasse(string basis)
            {
                // FensterKlasse.Name derives a per-epoch class name. The class's procedure is this
                // instance's delegate, and no background brush is set.
                klassenName = FensterKlasse.Name(basis, epoche);
                NativeMf.WNDCLASS wc = new NativeMf.WNDCLASS
                {
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate<NativeMf.WndProc>(proc),
                    lpszClassName = klassenName,
                    hbrBackground = IntPtr.Zero
                };
                klassenAtom = NativeMf.RegisterClassW(ref wc);
                int fehler = klassenAtom == 0 ? Marshal.GetLastWin32Error() : 0;
                Log.Schreiben("KLASSE name=" + klassenName + " atom=" + klassenAtom + " win32=" + (klassenAtom == 0 ? fehler.ToString() : "nur-bei-atom-0") + " epoche=" + epoche + " proc=diese-instanz");
                return klassenAtom != 0;
            }

            /// <summary>
            /// Also sets the procedure on the window itself and logs the previous pointer.
            /// </summary>
            void ProcBinden(IntPtr hwnd)
            {
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                IntPtr vorher = NativeMf.SetWindowLongPtrW(hwnd, NativeMf.GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate<NativeMf.WndProc>(proc));
                Log.Schreiben("PROC hwnd=" + hwnd.ToInt64().ToString("X") + " gebunden=diese-instanz epoche=" + epoche + " vorher=" + vorher.ToInt64().ToString("X"));
            }

            /// <summary>
            /// Runs only when a class was registered; the atom is cleared afterwards so a second
            /// call does nothing.
            /// </summary>
            void KlasseWeg()
            {
                if (klassenAtom == 0 || string.IsNullOrEmpty(klassenName))
                {
                    return;
                }
                bool ok = NativeMf.UnregisterClassW(klassenName, IntPtr.Zero);
                int fehler = ok ? 0 : Marshal.GetLastWin32Error();
                Log.Schreiben("KLASSE unregister name=" + klassenName + " ok=" + (ok ? "ja" : "nein") + " win32=" + (ok ? "nur-bei-fehler" : fehler.ToString()) + " epoche=" + epoche);
                klassenAtom = 0;
            }

            /// <summary>
            /// Remembers the last step and its HRESULT for timeout and exception reports.
            /// </summary>
            void Stufe(string name, int hr)
            {
                letzte = name + " hr=0x" + hr.ToString("X8");
                VideoDesktopHost.Bericht = "STUFE " + letzte + " event=" + letztesEreignis;
                Log.Schreiben(VideoDesktopHost.Bericht);
            }

            /// <summary>
            /// Builds a Media Foundation engine. In hardware mode it first creates a D3D11 device
            /// and DXGI manager, so frames are pulled in frame-server mode; without a manager the
            /// engine renders straight into the window.
            /// </summary>
            bool Engine(bool hardware)
            {
                object manager = null;
                if (hardware)
                {
                    int stufe;
                    uint flags = 0x820;
                    // The first device attempt uses flags 0x820. If it fails, the partial objects
                    // are released and flags 0x20 are tried.
                    int hr = NativeMf.D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, flags, NativeMf.FeatureLevels, (uint)NativeMf.FeatureLevels.Length, 7, out d3d, out stufe, out d3dCtx);
                    bool videoSupport = hr >= 0 && d3d != IntPtr.Zero;
                    if (!videoSupport)
                    {
                        Log.Schreiben("DEVICE videoSupport=fehlgeschlagen hr=0x" + hr.ToString("X8") + " versuch=bgra");
                        if (d3d != IntPtr.Zero)
                        {
                            Marshal.Release(d3d);
                            d3d = IntPtr.Zero;
                        }
                        if (d3dCtx != IntPtr.Zero)
                        {
                            Marshal.Release(d3dCtx);
                            d3dCtx = IntPtr.Zero;
                        }
                        flags = 0x20;
                        hr = NativeMf.D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, flags, NativeMf.FeatureLevels, (uint)NativeMf.FeatureLevels.Length, 7, out d3d, out stufe, out d3dCtx);
                    }
                    Stufe("D3D11CreateDevice", hr);
                    Log.Schreiben("DEVICE flags=0x" + flags.ToString("X") + " videoSupport=" + (videoSupport ? "ja" : "nein") + " hinweis=kein-decode-nachweis");
                    if (hr < 0 || d3d == IntPtr.Zero)
                    {
                        return false;
                    }
                    // Multithread protection is enabled on the device before it is shared with
                    // Media Foundation.
                    Multithread();
                    uint token;
                    int hrManager = NativeMf.MFCreateDXGIDeviceManager(out token, out dxgiPtr);
                    Stufe("MFCreateDXGIDeviceManager", hrManager);
                    if (hrManager < 0 || dxgiPtr == IntPtr.Zero)
                    {
                        return false;
                    }
                    // The runtime wrapper holds its own reference, so the raw pointer is released
                    // and cleared immediately.
                    dxgiObj = Marshal.GetObjectForIUnknown(dxgiPtr);
                    Marshal.Release(dxgiPtr);
                    dxgiPtr = IntPtr.Zero;
                    manager = dxgiObj;
                    IMFDXGIDeviceManager geraeteManager = (IMFDXGIDeviceManager)manager;
                    // A temporary wrapper for the device is released right after ResetDevice,
                    // whatever the outcome.
                    object geraet = Marshal.GetObjectForIUnknown(d3d);
                    int hrReset;
                    try
                    {
                        hrReset = geraeteManager.ResetDevice(geraet, token);
                    }
                    finally
                    {
                        try
                        {
                            Marshal.ReleaseComObject(geraet);
                        }
                        catch
                        {
                        }
                    }
                    Stufe("ResetDevice", hrReset);
                    if (hrReset < 0)
                    {
                        return false;
                    }
                }
                IMFMediaEngineClassFactory fabrik = (IMFMediaEngineClassFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(NativeMf.ClsidEngine));
                IMFAttributes attribute;
                int hrAttr = NativeMf.MFCreateAttributes(out attribute, 7);
                Stufe("MFCreateAttributes", hrAttr);
                if (hrAttr < 0)
                {
                    return false;
                }
                Guid hwndKey = NativeMf.PlaybackHwnd;
                Guid callbackKey = NativeMf.CallbackKey;
                Guid dxgiKey = NativeMf.DxgiKey;
                Guid formatKey = NativeMf.VideoOutputFormat;
                // Without a manager the engine is told the window handle. With a manager no handle
                // is set, and frames are pulled through OnVideoStreamTick in BildZiehen.
                if (manager == null)
                {
                    Stufe("SetHWND", attribute.SetUINT64(ref hwndKey, (ulong)video.ToInt64()));
                    Log.Schreiben("MODUS rendering hwndAttribut=ja OnVideoStreamTick=nein fpsGrenze=" + (VideoDesktopHost.FpsGrenze > 0 ? "nicht-moeglich-in-diesem-modus" : "aus"));
                }
                else
                {
                    Log.Schreiben("MODUS frame-server hwndAttribut=nein OnVideoStreamTick=bei-takt");
                }
                if (hardware)
                {
                    try
                    {
                        // Output format 87, logged as bgra8, matches the swap-chain format used in
                        // Kette and Groesse.
                        attribute.SetUINT32(ref formatKey, 87);
                        Log.Schreiben("STUFE SetVideoFormat bgra8");
                    }
                    catch (Exception ex)
                    {
                        Log.Schreiben("STUFE SetVideoFormat " + ex.GetType().Name);
                    }
                }
                notify = new EngineNotify(this);
                Stufe("SetCallback", attribute.SetUnknown(ref callbackKey, notify));
                if (manager != null)
                {
                    Stufe("SetDxgi", attribute.SetUnknown(ref dxgiKey, manager));
                }
                AbbauEntscheid.EngineCreate++;
                IMFMediaEngine neu;
                // Flags 0. The factory and attributes are released below regardless of the result.
                int hrCreate = fabrik.CreateInstance(0, attribute, out neu);
                Log.Schreiben("ENGINE create flags=0 forceMute=nein unterdrueckt=0x4 grund=FORCEMUTE-blockiert-GetMuted-false");
                Stufe("CreateInstance", hrCreate);
                try
                {
                    Marshal.FinalReleaseComObject(fabrik);
                }
                catch
                {
                }
                try
                {
                    Marshal.FinalReleaseComObject(attribute);
                }
                catch
                {
                }
                if (hrCreate < 0 || neu == null)
                {
                    return false;
                }
                engine = neu;
                VideoDesktopHost.EngineDecoder = VideoDecodePfad.EngineDecoder(true, manager != null);
                Log.Schreiben("ENGINE decoder=" + VideoDesktopHost.EngineDecoder + " manager=" + (manager != null ? "gesetzt" : "nein") + " beweis=" + (manager != null ? "nein" : "software-ohne-manager"));
                enginePtr = Marshal.GetIUnknownForObject(neu);
                // The engine starts muted; the user's volume arrives later through MsgTon.
                Stufe("SetMuted", neu.SetMuted(true));
                schleife = VideoDesktopHost.WiederholenWunsch;
                int hrLoop = neu.SetLoop(schleife);
                Stufe("SetLoop", hrLoop);
                bool loopGelesen = false;
                try
                {
                    loopGelesen = neu.GetLoop();
                }
                catch (Exception ex)
                {
                    Log.Schreiben("LOOP lesen " + ex.GetType().Name);
                }
                VideoDesktopHost.LoopGesetzt = hrLoop >= 0 && loopGelesen;
                Log.Schreiben("LOOP gesetzt hr=0x" + hrLoop.ToString("X8") + " gelesen=" + (loopGelesen ? "ja" : "nein") + " rolle=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot));
                // Percent to rate: 100 gives 1.0 and 50 gives 0.5. The default rate is set too, so
                // it survives restarts after looping.
                double rate = VideoDesktopHost.TempoProzent / 100d;
                try
                {
                    neu.SetDefaultPlaybackRate(rate);
                }
                catch (Exception ex)
                {
                    Log.Schreiben("TEMPO default " + ex.GetType().Name);
                }
                Stufe("SetRate", neu.SetPlaybackRate(rate));
                string url = VideoQuelle.Url(datei);
                int hrQuelle = neu.SetSource(url);
                Stufe("SetSource", hrQuelle);
                // A source that VideoQuelle.Url did not turn into a file URL is logged as a direct
                // path.
                if (!url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Schreiben("ENGINE quelle=pfad-direkt grund=nicht-ascii");
                }
                if (hrQuelle < 0)
                {
                    return false;
                }
                int hrLoad = neu.Load();
                Stufe("Load", hrLoad);
                if (hrLoad < 0)
                {
                    return false;
                }
                // Play returns before any frame exists. Readiness and errors arrive later in
                // Ereignis.
                int hrPlay = neu.Play();
                Stufe("Play", hrPlay);
                if (hrPlay < 0)
                {
                    return false;
                }
                Stufe("Play-zurueck", 0);
                return true;
            }

            /// <summary>
            /// Installs the foreground-change event hook, power and session notifications on the
            /// control window, and timer 1 every 2000 ms, then reports the battery state once.
            /// </summary>
            void Haken()
            {
                hook = NativeMf.SetWinEventHook(3, 3, IntPtr.Zero, winEvent, 0, 0, 2);
                IntPtr ziel = VideoEreignis.Steuerfenster(video, msg);
                if (ziel == IntPtr.Zero)
                {
                    return;
                }
                Guid session = NativeMf.SessionDisplay;
                Guid acdc = NativeMf.Acdc;
                Guid sparen = NativeMf.PowerSaving;
                powerHwnd = ziel;
                power1 = NativeMf.RegisterPowerSettingNotification(ziel, ref session, 0);
                power2 = NativeMf.RegisterPowerSettingNotification(ziel, ref acdc, 0);
                power3 = NativeMf.RegisterPowerSettingNotification(ziel, ref sparen, 0);
                Log.Schreiben("POWER registriert fenster=" + ziel.ToInt64().ToString("X") + " session=" + (power1 != IntPtr.Zero) + " acdc=" + (power2 != IntPtr.Zero) + " saving=" + (power3 != IntPtr.Zero));
                NativeMf.WTSRegisterSessionNotification(ziel, 0);
                NativeMf.SetTimer(ziel, (IntPtr)1, 2000, IntPtr.Zero);
                Melde(VideoGrund.Energiesparen, NativeMf.AufAkku());
            }

            void OnVordergrund(IntPtr hHook, uint ev, IntPtr hwnd, int idObject, int idChild, uint tid, uint time)
            {
                Vordergrund(hwnd, "ereignis");
            }

            /// <summary>
            /// Decides fullscreen, maximized and focus pauses from a window handle. A null handle
            /// from the timer is ignored so a missing foreground window does not clear states.
            /// </summary>
            void Vordergrund(IntPtr hwnd, string quelle)
            {
                if (hwnd == IntPtr.Zero && quelle == "takt")
                {
                    return;
                }
                string art = "nichts";
                try
                {
                    art = NativeMf.FensterArt(hwnd);
                }
                catch
                {
                }
                VideoEinstellungen e = VideoBetrieb.Laden();
                // When a fullscreen window exists somewhere, its monitor is compared with this
                // slot's area. If the monitor cannot be read, the fullscreen window counts as
                // affecting this slot.
                bool irgendwo = VideoBetrieb.VollbildMelden(e, art == "vollbild");
                bool hier = irgendwo;
                if (irgendwo)
                {
                    NativeMf.RECT mon;
                    bool monOk = false;
                    try
                    {
                        monOk = NativeMf.FensterMonitor(hwnd, out mon);
                    }
                    catch
                    {
                        mon = default(NativeMf.RECT);
                    }
                    // Desktop slots pass their placement; the probe passes the default, leaving
                    // the decision to MonitorPlan.
                    hier = monOk
                        ? MonitorPlan.VollbildBetrifft(desktop ? ort : default(VideoRechteck), mon.Left, mon.Top, mon.Right, mon.Bottom)
                        : true;
                }
                bool maximiert = VideoBetrieb.MaximiertMelden(e, art == "maximiert");
                string fenster;
                bool fremd = NativeMf.FremdFokus(hwnd, out fenster);
                bool fokus = VideoBetrieb.FokusMelden(e, fremd);
                if (quelle == "test" && hwnd != letzterTest)
                {
                    letzterTest = hwnd;
                    Log.Schreiben("FOKUS pruefung quelle=test fenster=" + fenster + " schalter=" + (e != null && e.FokusPause ? "an" : "aus") + " ergebnis=" + (fokus ? "pause" : "weiter"));
                }
                // Reasons are reported only on change, so the callback sees transitions rather
                // than every tick.
                if (fokus != fokusAn)
                {
                    Log.Schreiben("PAUSE vordergrund fokus=" + (fokus ? "an" : "aus") + " fenster=" + fenster + " quelle=" + quelle);
                    fokusAn = fokus;
                    Melde(VideoGrund.Fokus, fokus);
                }
                if (hier != vollbildAn)
                {
                    Log.Schreiben("PAUSE vordergrund art=" + art + " vollbild=" + (hier ? "an" : "aus") + " hier=" + (hier ? "ja" : "nein") + " irgendwo=" + (irgendwo ? "ja" : "nein") + " rolle=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot) + " quelle=" + quelle);
                    vollbildAn = hier;
                    LokalPause(hier);
                }
                // Reports this slot's local state and applies the combined fullscreen decision
                // only when the aggregate returns a value.
                bool? gemeinsam = VideoDesktopHost.VollbildMelden(slot, hier);
                if (gemeinsam.HasValue)
                {
                    Log.Schreiben("PAUSE vollbild gemeinsam=" + (gemeinsam.Value ? "an" : "aus") + " " + VideoDesktopHost.Vollbild.Text());
                    Melde(VideoGrund.Vollbild, gemeinsam.Value);
                }
                if (maximiert != maximiertAn)
                {
                    Log.Schreiben("PAUSE vordergrund art=" + art + " maximiert=" + (maximiert ? "an" : "aus") + " quelle=" + quelle);
                    maximiertAn = maximiert;
                    Melde(VideoGrund.Maximiert, maximiert);
                }
            }

            public bool LokalVoll
            {
                get { return lokalVoll; }
            }

            public string EigenerStand
            {
                get { return "pausiert=" + letztPausiert + ":pos=" + letztPos; }
            }

            /// <summary>
            /// Applies a local fullscreen pause. Resuming happens only when no shared pause from
            /// MsgPause is active, so leaving fullscreen during a shared pause stays paused.
            /// </summary>
            void LokalPause(bool an)
            {
                lokalVoll = an;
                string rolle = string.IsNullOrEmpty(slot) ? "primaer" : slot;
                try
                {
                    if (leserSitzung != null)
                    {
                        if (an)
                        {
                            leserSitzung.PauseSetzen(true);
                        }
                        else if (!gemeinsamFrei)
                        {
                            leserSitzung.PauseSetzen(false);
                        }
                        Log.Schreiben("PAUSE lokal vollbild=" + (an ? "an" : "aus") + " rolle=" + rolle + " weg=reader gemeinsam=" + (gemeinsamFrei ? "pausiert" : "frei"));
                        return;
                    }
                    if (engine == null || engineGeschlossen)
                    {
                        Log.Schreiben("PAUSE lokal vollbild=" + (an ? "an" : "aus") + " rolle=" + rolle + " engine=keine");
                        return;
                    }
                    int hr = 0;
                    if (an)
                    {
                        hr = engine.Pause();
                    }
                    else if (!gemeinsamFrei)
                    {
                        hr = engine.Play();
                    }
                    Log.Schreiben("PAUSE lokal vollbild=" + (an ? "an" : "aus") + " rolle=" + rolle + " methode=" + (an ? "Pause" : gemeinsamFrei ? "bleibt-gemeinsam-pausiert" : "Play") + " hr=0x" + hr.ToString("X8") + " epoche=" + epoche);
                }
                catch (Exception ex)
                {
                    Log.Schreiben("PAUSE lokal " + ComText(ex));
                }
                // The state is re-read afterwards so the pause flag and position shown stay
                // current.
                StandLesen();
            }

            /// <summary>
            /// Records the reason in the pause map before calling the owner's callback. Callback
            /// exceptions are logged and do not escape into the window procedure.
            /// </summary>
            void Melde(VideoGrund art, bool an)
            {
                VideoDesktopHost.PauseMerken(art.ToString(), an);
                try
                {
                    if (grund != null)
                    {
                        grund(art, an);
                    }
                }
                catch (Exception ex)
                {
                    Log.Schreiben("Videogrund: " + ex.Message);
                }
            }

            /// <summary>
            /// Any exception from message handling starts quitting once, so a broken procedure does
            /// not keep the thread looping.
            /// </summary>
            IntPtr Wnd(IntPtr h, uint message, IntPtr wParam, IntPtr lParam)
            {
                try
                {
                    return FensterNachricht(h, message, wParam, lParam);
                }
                catch (Exception ex)
                {
                    Log.Schreiben("AUSNAHME fenster " + ComText(ex) + " epoche=" + epoche + " msg=0x" + message.ToString("X"));
                    if (!quitBegonnen)
                    {
                        quitBegonnen = true;
                        ende = true;
                        NativeMf.PostQuitMessage(0);
                    }
                    return IntPtr.Zero;
                }
            }

            /// <summary>
            /// Applies volume and then mute, reading the engine state before and after. A tonLaut
            /// of 35 becomes a volume of 0.35.
            /// </summary>
            void TonSetzen()
            {
                string vorher = TonLesen("vorher");
                int hrVolume = EFail;
                int hrMute = hrVolume;
                try
                {
                    hrVolume = engine.SetVolume(tonLaut / 100d);
                }
                catch (Exception ex)
                {
                    Log.Schreiben("AUDIO setVolume " + ex.GetType().Name);
                }
                try
                {
                    hrMute = engine.SetMuted(tonStumm);
                }
                catch (Exception ex)
                {
                    Log.Schreiben("AUDIO setMute " + ex.GetType().Name);
                }
                string nachher = TonLesen("nachher");
                bool hatTon = false;
                try
                {
                    hatTon = engine.HasAudio();
                }
                catch
                {
                }
                Log.Schreiben("AUDIO folge " + vorher + " setVolume=0x" + hrVolume.ToString("X8") + " setMute=0x" + hrMute.ToString("X8") + " " + nachher
                    + " reihenfolge=get-setVolume-setMute-get gewuenschtStumm=" + (tonStumm ? "ja" : "nein") + " gewuenschtLaut=" + tonLaut
                    + " hasAudio=" + (hatTon ? "ja" : "nein") + " systemLautstaerke=unveraendert kein-hoer-pass");
                // Warns when a requested unmute did not take effect.
                if (!tonStumm && nachher.IndexOf("nachherMute=ja", StringComparison.Ordinal) >= 0)
                {
                    Log.Schreiben("AUDIO native bleibt-stumm trotz-setMute-false");
                }
            }

            string TonLesen(string phase)
            {
                try
                {
                    bool stumm = engine.GetMuted();
                    double laut = engine.GetVolume();
                    return phase + "Mute=" + (stumm ? "ja" : "nein") + " " + phase + "Volume=" + laut.ToString("0.###", CultureInfo.InvariantCulture) + " ";
                }
                catch (Exception ex)
                {
                    return phase + "=" + ex.GetType().Name + " ";
                }
            }

            /// <summary>
            /// Handles all private messages plus window, timer, power and session messages. Handled
            /// private messages return zero; the rest fall through to the default procedure.
            /// </summary>
            IntPtr FensterNachricht(IntPtr h, uint message, IntPtr wParam, IntPtr lParam)
            {
                // Reader messages are checked first. Because MsgTempo also serves the reader, the
                // engine tempo branch below runs only when there is no reader.
                if (message == MsgTempo && leserSitzung != null)
                {
                    leserSitzung.Verarbeiten(lParam);
                    return IntPtr.Zero;
                }
                if (message == MsgLeserEnde && leserSitzung != null)
                {
                    leserSitzung.EndeAnsteuern();
                    return IntPtr.Zero;
                }
                if (message == MsgLeserZaehler && leserSitzung != null)
                {
                    leserSitzung.ZaehlerAufSta();
                    return IntPtr.Zero;
                }
                if (message == NativeMf.WM_DESTROY)
                {
                    Log.Schreiben("STOP WM_DESTROY hwnd=" + h.ToInt64().ToString("X"));
                }
                // Resizes the swap-chain buffers to the new size, then falls through to default
                // handling.
                if (message == 0x0005)
                {
                    Log.Schreiben("RESIZE WM_SIZE hwnd=" + h.ToInt64().ToString("X") + " wParam=" + wParam.ToInt32());
                    Groesse(lParam);
                }
                if (message == MsgPauseEreignis)
                {
                    // The engine's pause event completes a pending two-phase stop.
                    Zu("pause-ereignis");
                    return IntPtr.Zero;
                }
                if (message == MsgPumpe)
                {
                    PumpAn();
                    return IntPtr.Zero;
                }
                if (message == MsgSchleife)
                {
                    if (leserSitzung != null)
                    {
                        leserSitzung.SchleifeSetzen(schleife);
                        return IntPtr.Zero;
                    }
                    if (engine == null)
                    {
                        Log.Schreiben("LOOP keine-instanz");
                        return IntPtr.Zero;
                    }
                    int hrLoop = engine.SetLoop(schleife);
                    bool gelesen = false;
                    try
                    {
                        gelesen = engine.GetLoop();
                    }
                    catch
                    {
                    }
                    VideoDesktopHost.LoopGesetzt = hrLoop >= 0 && gelesen;
                    Log.Schreiben("LOOP gesetzt hr=0x" + hrLoop.ToString("X8") + " gelesen=" + (gelesen ? "ja" : "nein") + " gewuenscht=" + (schleife ? "ja" : "nein") + " rolle=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot));
                    return IntPtr.Zero;
                }
                if (message == MsgTon)
                {
                    if (leserSitzung != null)
                    {
                        Log.Schreiben("TON hoerbar=nein weg=reader");
                        return IntPtr.Zero;
                    }
                    if (engine != null)
                    {
                        TonSetzen();
                    }
                    else
                    {
                        Log.Schreiben("AUDIO native keine-instanz hinweis=engine-wert kein-hoer-pass");
                    }
                    Log.Schreiben("AUDIO stumm=" + (tonStumm ? "ja" : "nein") + " laut=" + tonLaut + " systemLautstaerke=unveraendert konfiguration=getrennt");
                    return IntPtr.Zero;
                }
                if (message == MsgStand)
                {
                    StandLesen();
                    return IntPtr.Zero;
                }
                if (message == MsgTempo)
                {
                    if (engine == null)
                    {
                        Log.Schreiben("TEMPO keine-instanz");
                        return IntPtr.Zero;
                    }
                    double rate = VideoDesktopHost.TempoProzent / 100d;
                    try
                    {
                        engine.SetDefaultPlaybackRate(rate);
                    }
                    catch
                    {
                    }
                    int hrRate = engine.SetPlaybackRate(rate);
                    double gelesen = 0d;
                    try
                    {
                        gelesen = engine.GetPlaybackRate();
                    }
                    catch
                    {
                    }
                    Log.Schreiben("TEMPO gesetzt prozent=" + VideoDesktopHost.TempoProzent + " hr=0x" + hrRate.ToString("X8") + " gelesen=" + gelesen.ToString("0.00", CultureInfo.InvariantCulture) + " rolle=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot));
                    return IntPtr.Zero;
                }
                // A shared pause. Pausing before startup has been signalled ends the startup wait
                // with PausiertVorBild.
                if (message == MsgPause)
                {
                    gemeinsamFrei = true;
                    int tid = Thread.CurrentThread.ManagedThreadId;
                    Log.Schreiben("PAUSE fensterprozedur hwnd=" + h.ToInt64().ToString("X") + " methode=Pause thread=" + tid);
                    if (leserSitzung != null)
                    {
                        leserSitzung.PauseSetzen(true);
                        return IntPtr.Zero;
                    }
                    if (engine == null)
                    {
                        Log.Schreiben("PAUSE engine.Pause ergebnis=keine-instanz thread=" + tid);
                        return IntPtr.Zero;
                    }
                    try
                    {
                        int hr = engine.Pause();
                        Log.Schreiben("PAUSE engine.Pause hr=0x" + hr.ToString("X8") + " ergebnis=" + (hr >= 0 ? "zurueck" : "fehlgeschlagen") + " thread=" + tid);
                        if (hr >= 0 && !fertig.WaitOne(0))
                        {
                            stand = VideoHostStand.PausiertVorBild;
                            VideoDesktopHost.Bericht = "PAUSIERT vor erstem Bild";
                            Log.Schreiben(VideoDesktopHost.Bericht);
                            fertig.Set();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Schreiben("PAUSE engine.Pause " + ComText(ex));
                    }
                    StandLesen();
                    return IntPtr.Zero;
                }
                // Display-off stop policy: the engine is shut down with art 2, so the message loop
                // and windows stay alive. StoppEinleiten also marks the thread as wanted, so
                // RolleInfo and RollePuls stop reporting it.
                if (message == MsgHalt)
                {
                    Log.Schreiben("PAUSE politik=stop methode=Shutdown thread=" + Thread.CurrentThread.ManagedThreadId + " vram=gehalten-bis-shutdown");
                    if (!stoppWartetPause)
                    {
                        StoppEinleiten(2);
                    }
                    return IntPtr.Zero;
                }
                if (message == MsgWeiter)
                {
                    // Clears the shared pause. A slot still in local fullscreen stays paused.
                    gemeinsamFrei = false;
                    if (lokalVoll)
                    {
                        Log.Schreiben("PAUSE weiter rolle=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot) + " bleibt=lokal-vollbild");
                        return IntPtr.Zero;
                    }
                    if (leserSitzung != null)
                    {
                        leserSitzung.PauseSetzen(false);
                        return IntPtr.Zero;
                    }
                    if (engine != null)
                    {
                        try
                        {
                            int hr = engine.Play();
                            Log.Schreiben("PAUSE engine.Play hr=0x" + hr.ToString("X8") + " ergebnis=" + (hr >= 0 ? "zurueck" : "fehlgeschlagen") + " thread=" + Thread.CurrentThread.ManagedThreadId);
                        }
                        catch (Exception ex)
                        {
                            Log.Schreiben("PAUSE engine.Play " + ComText(ex));
                        }
                    }
                    else if (!tot)
                    {
                        engineGeschlossen = false;
                        pumpAn = false;
                        if (Engine(nurHardware || !software))
                        {
                            PumpAn();
                        }
                        else
                        {
                            VideoDesktopHost.EngineDecoder = "nicht-gelesen";
                        }
                        Log.Schreiben("PAUSE engine neu quelle-bleibt swap=" + (swap != IntPtr.Zero));
                    }
                    StandLesen();
                    return IntPtr.Zero;
                }
                // Starts stopping once. If a stop is already waiting for pause, only the kind is
                // upgraded to quit so Zu ends the loop.
                if (message == MsgQuit || message == 0x0016)
                {
                    if (quitBegonnen)
                    {
                        return IntPtr.Zero;
                    }
                    quitBegonnen = true;
                    StringBuilder klasse = new StringBuilder(128);
                    NativeMf.GetClassNameW(h, klasse, klasse.Capacity);
                    bool pausiert = SchonPausiert();
                    string schritt = VideoStopSchritt.Naechster(engine != null && !engineGeschlossen, pausiert);
                    Log.Schreiben("STOP fensterprozedur msg=0x" + message.ToString("X") + " hwnd=" + h.ToInt64().ToString("X") + " klasse=" + klasse + " schritt=" + schritt + " enginePausiert=" + (pausiert ? "ja" : "nein"));
                    if (stoppWartetPause)
                    {
                        stopArt = 1;
                        return IntPtr.Zero;
                    }
                    StoppEinleiten(1);
                    return IntPtr.Zero;
                }
                // wParam 7 or 6 reports SitzungGesperrt on, 8 or 3 reports it off, and 5 starts a
                // stop once.
                if (message == 0x02B1)
                {
                    int art = wParam.ToInt32();
                    if (art == 7 || art == 6)
                    {
                        Melde(VideoGrund.SitzungGesperrt, true);
                    }
                    else if (art == 8 || art == 3)
                    {
                        Melde(VideoGrund.SitzungGesperrt, false);
                    }
                    else if (art == 5 && !quitBegonnen)
                    {
                        quitBegonnen = true;
                        StoppEinleiten(1);
                    }
                    return IntPtr.Zero;
                }
                // Only setting changes are evaluated; other power broadcasts are just logged.
                if (message == NativeMf.WM_POWERBROADCAST && wParam.ToInt32() == NativeMf.PBT_POWERSETTINGCHANGE)
                {
                    Power(lParam);
                }
                else if (message == NativeMf.WM_POWERBROADCAST)
                {
                    Log.Schreiben("ENERGIE WM_POWERBROADCAST wParam=0x" + wParam.ToInt32().ToString("X") + (PowerMeldung.IstSystemSuspend(message, wParam.ToInt32()) ? " name=PBT_APMSUSPEND" : "") + " gewertet=nein");
                }
                NativeMf.RECT rc;
                // For message 0x007E, a window without an explicit placement is resized to the
                // current host client area.
                if (message == 0x007E && video != IntPtr.Zero && worker != IntPtr.Zero && !ort.Gesetzt && NativeMf.GetClientRect(worker, out rc))
                {
                    NativeMf.SetWindowPos(video, IntPtr.Zero, 0, 0, Math.Max(1, rc.Right - rc.Left), Math.Max(1, rc.Bottom - rc.Top), 0x14);
                }
                // Timer 4 drives the reader, timer 2 pulls engine frames, and any other timer runs
                // pulse and state. Timer 1 additionally checks focus and fullscreen.
                if (message == NativeMf.WM_TIMER && wParam.ToInt64() == 4L && leserSitzung != null)
                {
                    leserSitzung.Takt("takt");
                    return IntPtr.Zero;
                }
                if (message == NativeMf.WM_TIMER && wParam.ToInt64() == 2L)
                {
                    Puls();
                    BildZiehen();
                    return IntPtr.Zero;
                }
                if (message == NativeMf.WM_TIMER)
                {
                    Puls();
                    StandLesen();
                }
                if (message == NativeMf.WM_TIMER && wParam.ToInt64() == 1L && !taktGemeldet)
                {
                    taktGemeldet = true;
                    Log.Schreiben("FOKUS takt laeuft fenster=" + h.ToInt64().ToString("X"));
                }
                if (message == NativeMf.WM_TIMER && wParam.ToInt64() == 1L)
                {
                    IntPtr vorne = IntPtr.Zero;
                    IntPtr test = VideoDesktopHost.TestVordergrund;
                    try
                    {
                        vorne = test != IntPtr.Zero ? test : NativeMf.GetForegroundWindow();
                    }
                    catch
                    {
                    }
                    Vordergrund(vorne, test != IntPtr.Zero ? "test" : "takt");
                }
                // If the desktop host window vanished, the engine is torn down and the video
                // window rebuilt. The engine is not recreated here.
                if (message == NativeMf.WM_TIMER && desktop && !tot && worker != IntPtr.Zero && !NativeMf.IsWindow(worker))
                {
                    Melde(VideoGrund.ExplorerWeg, true);
                    EngineWeg();
                    if (Fenster())
                    {
                        Melde(VideoGrund.ExplorerWeg, false);
                    }
                }
                // Message 0x0432 arriving before startup has been signalled marks a successful
                // start.
                if (message == 0x0432 && !fertig.WaitOne(0))
                {
                    stand = software ? VideoHostStand.GestartetSoftware : VideoHostStand.Gestartet;
                    VideoDesktopHost.DxgiGesetzt = !software;
                    Log.Schreiben("START render=" + (desktop ? "desktop" : "probe") + " dxgi=" + (software ? "nein" : "gesetzt") + " decodeNachweis=offen engineDecoder=" + VideoDesktopHost.EngineDecoder);
                    fertig.Set();
                }
                // Message 0x0433 marks a fatal engine error: the thread becomes dead, the engine
                // is torn down, startup is released, and the owner is told.
                if (message == 0x0433)
                {
                    tot = true;
                    stand = VideoHostStand.EngineFehler;
                    string fehler = Fehlertext();
                    VideoDesktopHost.Bericht = "ENGINEFEHLER event=" + letztesEreignis + " " + fehler + " letzteStufe=" + letzte;
                    Log.Schreiben(VideoDesktopHost.Bericht);
                    EngineWeg();
                    fertig.Set();
                    Melde(VideoGrund.Fehler, true);
                }
                return NativeMf.DefWindowProcW(h, message, wParam, lParam);
            }

            /// <summary>
            /// Reads a power-setting block: the setting GUID at offset 0, the data length at 16,
            /// and the first data word at 20 when the length is at least 4.
            /// </summary>
            void Power(IntPtr lParam)
            {
                try
                {
                    Guid art = (Guid)Marshal.PtrToStructure(lParam, typeof(Guid));
                    int laenge = Marshal.ReadInt32(lParam, 16);
                    int daten = laenge >= 4 ? Marshal.ReadInt32(lParam, 20) : -1;
                    string politik = VideoBetrieb.PolitikName(VideoBetrieb.Laden().DisplayAusPolitik);
                    Log.Schreiben("POWER guid=" + art.ToString("D") + " len=" + laenge + " data=" + daten + " politik=" + politik);
                    if (art == NativeMf.SessionDisplay && laenge >= 4)
                    {
                        bool aus = PowerMeldung.SessionDisplayAus(laenge, daten);
                        // Policy "weiter" only logs display-off and forwards display-on.
                        if (politik == "weiter")
                        {
                            Log.Schreiben("POWER display data=" + daten + " politik=weiter pausiert=nein meldung=geloggt");
                            if (!aus)
                            {
                                Melde(VideoGrund.DisplayAus, false);
                            }
                            return;
                        }
                        // Policy "stop" with the display off reports the reason and posts MsgHalt,
                        // so the shutdown runs on this thread.
                        if (politik == "stop" && aus)
                        {
                            Log.Schreiben("POWER display politik=stop gui-bleibt");
                            Melde(VideoGrund.DisplayAus, true);
                            Post(MsgHalt);
                            return;
                        }
                        // DisplaySeit keeps the time of the first off report until the display
                        // comes back on.
                        if (aus && string.IsNullOrEmpty(VideoDesktopHost.DisplaySeit))
                        {
                            VideoDesktopHost.DisplaySeit = DateTime.Now.ToString("HH:mm:ss.fff");
                        }
                        if (!aus)
                        {
                            VideoDesktopHost.DisplaySeit = "";
                        }
                        VideoDesktopHost.DisplayAus = aus;
                        VideoDesktopHost.DisplayQuelle = "SESSION_DISPLAY data=" + daten + " len=" + laenge;
                        Melde(VideoGrund.DisplayAus, aus);
                    }
                    else if (art == NativeMf.Acdc && laenge >= 4)
                    {
                        Melde(VideoGrund.Energiesparen, daten == 1);
                    }
                    else if (art == NativeMf.PowerSaving && laenge >= 4)
                    {
                        Melde(VideoGrund.Energiesparen, daten == 1);
                    }
                }
                catch (Exception ex)
                {
                    Log.Schreiben("Power: " + ex.Message);
                }
            }

            /// <summary>
            /// Engine callback, which may arrive on a thread other than the player thread; the
            /// IstDieserThread checks cover that. It updates counters and posts messages for any
            /// work that must run on the player thread.
            /// </summary>
            internal void Ereignis(uint code)
            {
                tor.Anwenden(code);
                VideoDesktopHost.TimeUpdates = tor.TimeUpdates;
                if (code == VideoEreignis.TimeUpdate)
                {
                    string jetzt = DateTime.Now.ToString("HH:mm:ss.fff");
                    if (tor.TimeUpdates == 1)
                    {
                        VideoDesktopHost.TimeUpdateErste = jetzt;
                    }
                    VideoDesktopHost.TimeUpdateLetzte = jetzt;
                    // The first time update after a state read requests one more state read, and
                    // the flag prevents flooding.
                    if (!standAngefordert && video != IntPtr.Zero)
                    {
                        standAngefordert = true;
                        NativeMf.PostMessage(video, MsgStand, IntPtr.Zero, IntPtr.Zero);
                    }
                }
                if (code == VideoEreignis.FirstFrameReady)
                {
                    VideoDesktopHost.BildMelden(epoche, "first-frame", slot ?? "");
                }
                if (code == VideoEreignis.Ended)
                {
                    VideoDesktopHost.EndedAnzahl++;
                    // With looping off, the end is remembered so Puls stops expecting progress.
                    if (!schleife)
                    {
                        endeGesehen = true;
                    }
                }
                if (code == VideoEreignis.Pause && stoppWartetPause && video != IntPtr.Zero)
                {
                    NativeMf.PostMessage(video, MsgPauseEreignis, IntPtr.Zero, IntPtr.Zero);
                }
                if (VideoRahmen.BildEreignis(code) && video != IntPtr.Zero)
                {
                    NativeMf.PostMessage(video, MsgPumpe, IntPtr.Zero, IntPtr.Zero);
                }
                letztesEreignis = code + " " + tor.Letztes;
                // Time updates are logged only the first time; after that they are only counted.
                if (code != VideoEreignis.TimeUpdate || tor.TimeUpdates == 1)
                {
                    Log.Schreiben("EVENT " + tor.Letztes + " code=" + code + (code == VideoEreignis.TimeUpdate ? " anzahl=1 weitere=nur-zaehler" : ""));
                }
                // A decoder error after startup that is not part of a stop is reported once per
                // epoch. Off the player thread, the error text is read later in StandLesen through
                // fehlerNachlesen.
                if (VideoEreignis.IstFehler(code) && fertig.WaitOne(0) && !gewollt && !ende && !quitBegonnen && !stoppWartetPause && !inEngineWeg && !engineGeschlossen && Interlocked.CompareExchange(ref abbruchGemeldet, 1, 0) == 0)
                {
                    string fehler = IstDieserThread ? Fehlertext() : "mediaError=nachgelesen-im-player";
                    if (!IstDieserThread && video != IntPtr.Zero)
                    {
                        fehlerNachlesen = true;
                        NativeMf.PostMessage(video, MsgStand, IntPtr.Zero, IntPtr.Zero);
                    }
                    Log.Schreiben("VIDEO abbruch erkannt rolle=" + (slot.Length == 0 ? "primaer" : slot) + " epoche=" + epoche + " grund=decoder event=" + VideoEreignis.Name(code) + " " + fehler + " bilder=" + neueStempel);
                    // If the report fails and the epoch was never reported, the flag is reset so a
                    // later error can try again.
                    if (!WiedergabeAbbruch.Melden(slot, epoche, "decoder", VideoEreignis.Name(code) + " " + fehler) && !WiedergabeAbbruch.SchonGemeldet(epoche))
                    {
                        Interlocked.Exchange(ref abbruchGemeldet, 0);
                    }
                }
                // An error before startup ends the wait with EngineFehler.
                if (tor.Fehler && !fertig.WaitOne(0))
                {
                    stand = VideoHostStand.EngineFehler;
                    VideoDesktopHost.Bericht = "ENGINEFEHLER " + Fehlertext() + " event=" + letztesEreignis;
                    Log.Schreiben(VideoDesktopHost.Bericht);
                    fertig.Set();
                    return;
                }
                // Readiness ends the wait with a hardware or software state and requests a first
                // state read.
                if (tor.Bereit && !fertig.WaitOne(0))
                {
                    stand = software ? VideoHostStand.GestartetSoftware : VideoHostStand.Gestartet;
                    if (!standAngefordert && video != IntPtr.Zero)
                    {
                        standAngefordert = true;
                        NativeMf.PostMessage(video, MsgStand, IntPtr.Zero, IntPtr.Zero);
                    }
                    VideoDesktopHost.DxgiGesetzt = !software;
                    VideoDesktopHost.Bericht = "BEREIT " + tor.Letztes + " dxgi=" + (software ? "nein" : "gesetzt") + " decoder=" + VideoDesktopHost.EngineDecoder + " hardwareNachweis=nein engineDecoder=" + VideoDesktopHost.EngineDecoder + " rahmen=" + VideoDesktopHost.EngineRahmen;
                    Log.Schreiben(VideoDesktopHost.Bericht);
                    fertig.Set();
                }
            }

            string Fehlertext()
            {
                try
                {
                    if (engine == null)
                    {
                        return "mediaError=keine-instanz";
                    }
                    IMFMediaError fehler;
                    engine.GetError(out fehler);
                    if (fehler == null)
                    {
                        return "mediaError=null";
                    }
                    return "mediaErrorCode=" + fehler.GetErrorCode() + " extended=0x" + fehler.GetExtendedErrorCode().ToString("X8");
                }
                catch (Exception ex)
                {
                    return "mediaErrorLesen=" + ex.GetType().Name;
                }
            }

            public int NeueStempel
            {
                get { return Volatile.Read(ref neueStempel); }
            }

            public string Datei
            {
                get { return datei; }
            }

            /// <summary>
            /// Formats an exception with its COM HRESULT and the first stack line, cut to 160
            /// characters.
            /// </summary>
            static string ComText(Exception e)
            {
                COMException com = e as COMException;
                string hr = com != null ? " hr=0x" + ((uint)com.ErrorCode).ToString("X8") : "";
                string stapel = "";
                if (!string.IsNullOrEmpty(e.StackTrace))
                {
                    string zeile = e.StackTrace.Split('\n')[0].Trim();
                    if (zeile.Length > 160)
                    {
                        zeile = zeile.Substring(0, 160);
                    }
                    stapel = " stack=" + zeile;
                }
                return e.GetType().Name + hr + " " + e.Message + " thread=" + Thread.CurrentThread.ManagedThreadId + stapel;
            }

            /// <summary>
            /// Refreshes position, pause flag, native size and decode decision. It is skipped while
            /// the swap chain is being built or the engine is closing.
            /// </summary>
            void StandLesen()
            {
                if (fehlerNachlesen && !inEngineWeg && !engineGeschlossen)
                {
                    fehlerNachlesen = false;
                    Log.Schreiben("VIDEO abbruch fehlercode epoche=" + epoche + " " + Fehlertext());
                }
                if (inKette)
                {
                    if (!ketteNotiz)
                    {
                        ketteNotiz = true;
                        Log.Schreiben("POSITION entfaellt grund=dxgi-aufbau");
                    }
                    return;
                }
                if (inEngineWeg || engineGeschlossen)
                {
                    return;
                }
                standAngefordert = false;
                int tid = Thread.CurrentThread.ManagedThreadId;
                // With a reader session only its clock is logged, and StandFolge does not change.
                if (VideoLeserBild.PositionsQuelle(leserSitzung != null, engine != null) == "reader")
                {
                    Log.Schreiben("POSITION quelle=reader uhr=" + (leserSitzung != null && leserSitzung.UhrDa ? leserSitzung.Uhr100ns.ToString() : "nicht-gelesen") + " thread=" + tid);
                    return;
                }
                if (engine == null)
                {
                    Log.Schreiben("POSITION methode=GetCurrentTime ergebnis=keine-instanz thread=" + tid);
                    return;
                }
                UhrLesen(tid);
                letztPos = VideoDesktopHost.Position;
                try
                {
                    VideoDesktopHost.PausiertEngine = engine.IsPaused();
                    letztPausiert = VideoDesktopHost.PausiertEngine ? "ja" : "nein";
                    Log.Takt("POSITION-IsPaused-" + slot, "POSITION methode=IsPaused wert=" + (VideoDesktopHost.PausiertEngine ? "ja" : "nein") + " rolle=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot));
                }
                catch (Exception ex)
                {
                    Log.Schreiben("POSITION methode=IsPaused " + ComText(ex));
                }
                // Signals StandHolen that fresh state exists.
                VideoDesktopHost.StandFolge++;
                if (rahmenVersucht)
                {
                    return;
                }
                try
                {
                    ushort bereit = engine.GetReadyState();
                    // The native size is read once, after metadata is available (ready state 1 or
                    // more).
                    if (bereit < 1)
                    {
                        Log.Schreiben("POSITION methode=GetNativeVideoSize ergebnis=vor-metadaten ready=" + bereit + " thread=" + tid);
                        return;
                    }
                    uint qb, qh;
                    engine.GetNativeVideoSize(out qb, out qh);
                    rahmenVersucht = true;
                    VideoDesktopHost.EngineRahmen = qb + "x" + qh;
                    int cb = 0;
                    int ch = 0;
                    NativeMf.RECT rc;
                    if (video != IntPtr.Zero && NativeMf.GetClientRect(video, out rc))
                    {
                        cb = Math.Max(0, rc.Right - rc.Left);
                        ch = Math.Max(0, rc.Bottom - rc.Top);
                    }
                    if (cb > 0 && ch > 0)
                    {
                        VideoDesktopHost.AusgabeBreite = cb;
                        VideoDesktopHost.AusgabeHoehe = ch;
                    }
                    Log.Schreiben("POSITION methode=GetNativeVideoSize wert=" + VideoDesktopHost.EngineRahmen + " thread=" + tid);
                    Log.Schreiben("GROESSE rolle=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot) + " quelleNative=" + qb + "x" + qh + " ausgabeClient=" + cb + "x" + ch + " ausgabe4k=" + (cb >= 3840 && ch >= 2160 ? "ja" : "nein") + " hinweis=native-ist-nicht-die-ausgabe sicht=nicht-abgenommen");
                    VideoLokalBibliothek.BildUebernehmen(datei, (int)qb, (int)qh);
                    string decoder = VideoDecodePfad.EngineDecoder(true, !software);
                    VideoDesktopHost.EngineDecoder = decoder;
                    string entscheidung = VideoDecodePfad.LaufEntscheidung(decoder, (int)qb, (int)qh);
                    Log.Schreiben("DECODE entscheidung=" + entscheidung + " engineDecoder=" + decoder + " quelleNative=" + qb + "x" + qh + " download=nein umrechnung=nein");
                    // The decode decision is made once per thread. "stop-software-zu-gross" stops
                    // playback instead of falling back.
                    if (!groesseEntschieden)
                    {
                        groesseEntschieden = true;
                        if (entscheidung == "stop-software-zu-gross")
                        {
                            Log.Schreiben("DECODE abgelehnt quelleNative=" + qb + "x" + qh + " stufe=ueber-1920x1088 software-fallback=nein dxgi=nein wpe=nicht-beendet hinweis=" + VideoDecodePfad.FehlendeFassung((int)qb, (int)qh, false, true));
                            if (!quitBegonnen)
                            {
                                quitBegonnen = true;
                                StoppEinleiten(1);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    VideoDesktopHost.EngineRahmen = "nicht-verfuegbar";
                    Log.Schreiben("POSITION methode=GetNativeVideoSize " + ComText(ex));
                }
            }

            /// <summary>
            /// A value that cannot be read stays 0 in the line.
            /// </summary>
            string DpiZeile(IntPtr hwnd)
            {
                uint dpiFenster = 0;
                uint dpiX = 0;
                uint dpiY = 0;
                try
                {
                    dpiFenster = NativeMf.GetDpiForWindow(hwnd);
                }
                catch
                {
                }
                try
                {
                    IntPtr monitor = NativeMf.MonitorVon(hwnd);
                    uint x, y;
                    if (monitor != IntPtr.Zero && NativeMf.GetDpiForMonitor(monitor, 0, out x, out y) >= 0)
                    {
                        dpiX = x;
                        dpiY = y;
                    }
                }
                catch
                {
                }
                return "dpiFenster=" + dpiFenster + " dpiMonitor=" + dpiX + "x" + dpiY;
            }

            /// <summary>
            /// No engine, or a closed one, counts as paused, while an exception counts as not
            /// paused.
            /// </summary>
            bool SchonPausiert()
            {
                if (engine == null || engineGeschlossen)
                {
                    return true;
                }
                try
                {
                    return engine.IsPaused();
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Two-phase stop. An engine that is already paused is flushed and shut down at once;
            /// otherwise a pause is requested, and Zu runs when the pause event arrives or
            /// BildZiehen sees IsPaused.
            /// </summary>
            void StoppEinleiten(int art)
            {
                gewollt = true;
                bool pausiert = SchonPausiert();
                string schritt = VideoStopSchritt.Naechster(engine != null && !engineGeschlossen, pausiert);
                stopArt = art;
                if (schritt == "shutdown")
                {
                    stoppWartetPause = true;
                    Log.Schreiben("STOP schritt=bereits-pausiert spuelen=vor-shutdown art=" + (art == 1 ? "quit" : "halt"));
                    TimerAus("vor-spuelen");
                    if (swap != IntPtr.Zero && engine != null && !engineGeschlossen)
                    {
                        BildZiehen();
                    }
                    // BildZiehen may already have called Zu and cleared the flag, so this is
                    // checked again.
                    if (stoppWartetPause)
                    {
                        Zu("bereits-pausiert-nach-spuelen");
                    }
                    return;
                }
                stoppWartetPause = true;
                int tid = Thread.CurrentThread.ManagedThreadId;
                Log.Schreiben("STOP schritt=pause methode=Pause thread=" + tid + " pump=laeuft art=" + (art == 1 ? "quit" : "halt"));
                if (swap != IntPtr.Zero)
                {
                    BildZiehen();
                }
                if (!stoppWartetPause || engine == null || engineGeschlossen)
                {
                    return;
                }
                try
                {
                    int hr = engine.Pause();
                    Log.Schreiben("STOP pause hr=0x" + hr.ToString("X8") + " warte=pause-ereignis-oder-IsPaused");
                }
                catch (Exception ex)
                {
                    Log.Schreiben("STOP pause " + ComText(ex));
                }
            }

            /// <summary>
            /// Runs the shutdown once. Kind 1 ends the loop and posts quit after draining; kind 2
            /// only tears down the engine and keeps the thread.
            /// </summary>
            void Zu(string grund)
            {
                if (!stoppWartetPause || inEngineWeg)
                {
                    return;
                }
                stoppWartetPause = false;
                TimerAus("vor-shutdown");
                int art = stopArt;
                Log.Schreiben("STOP schritt=Shutdown grund=" + grund + " art=" + (art == 1 ? "quit" : "halt") + " thread=" + Thread.CurrentThread.ManagedThreadId);
                if (art == 1)
                {
                    ende = true;
                }
                EngineWeg();
                NachrichtenLeeren();
                if (art == 1)
                {
                    NativeMf.PostQuitMessage(0);
                }
            }

            /// <summary>
            /// Drains at most 16 pending messages. WM_QUIT is posted again, and
            /// StoppNachricht.Zustellen decides which messages are still dispatched.
            /// </summary>
            void NachrichtenLeeren()
            {
                int n = 0;
                NativeMf.MSG m;
                while (n < 16 && NativeMf.PeekMessage(out m, IntPtr.Zero, 0, 0, NativeMf.PM_REMOVE))
                {
                    if (m.message == NativeMf.WM_QUIT)
                    {
                        NativeMf.PostQuitMessage(0);
                        break;
                    }
                    n++;
                    if (!StoppNachricht.Zustellen(m.message))
                    {
                        Log.Schreiben("STOP nachricht nicht-zugestellt msg=0x" + m.message.ToString("X") + " hwnd=" + m.hwnd.ToInt64().ToString("X") + " epoche=" + epoche);
                    }
                    else
                    {
                        Log.Schreiben("STOP nachricht msg=0x" + m.message.ToString("X") + " hwnd=" + m.hwnd.ToInt64().ToString("X") + " epoche=" + epoche);
                        NativeMf.TranslateMessage(ref m);
                        NativeMf.DispatchMessage(ref m);
                    }
                }
                Log.Schreiben("STOP nachrichten n=" + n + " epoche=" + epoche);
            }

            /// <summary>
            /// Kills timers 1 and 2 so neither pulse nor frame pull runs during shutdown. Reader
            /// timer 4 is not touched.
            /// </summary>
            void TimerAus(string ort)
            {
                if (powerHwnd != IntPtr.Zero)
                {
                    bool ok = NativeMf.KillTimer(powerHwnd, (IntPtr)1);
                    Log.Schreiben("TIMER kill id=1 ok=" + (ok ? "ja" : "nein") + " ort=" + ort + " epoche=" + epoche);
                }
                if (video != IntPtr.Zero)
                {
                    bool ok = NativeMf.KillTimer(video, (IntPtr)2);
                    Log.Schreiben("TIMER kill id=2 ok=" + (ok ? "ja" : "nein") + " ort=" + ort + " epoche=" + epoche);
                }
            }

            /// <summary>
            /// Starts the 15 ms frame timer once. It requires a playing engine, a D3D device and a
            /// swap chain, which is created on demand.
            /// </summary>
            void PumpAn()
            {
                if (pumpAn || inEngineWeg || engineGeschlossen || engine == null)
                {
                    return;
                }
                if (SchonPausiert())
                {
                    Log.Schreiben("BILD takt=aus grund=pausiert thread=" + Thread.CurrentThread.ManagedThreadId);
                    return;
                }
                if (d3d == IntPtr.Zero)
                {
                    Log.Schreiben("BILD takt=aus grund=kein-dxgi");
                    return;
                }
                if (swap == IntPtr.Zero)
                {
                    Kette();
                }
                if (swap == IntPtr.Zero || video == IntPtr.Zero)
                {
                    Log.Schreiben("BILD takt=aus grund=keine-swapchain");
                    return;
                }
                pumpAn = true;
                NativeMf.SetTimer(video, (IntPtr)2, 15, IntPtr.Zero);
                Log.Schreiben("BILD takt=an ms=15 fpsGrenze=" + (VideoDesktopHost.FpsGrenze > 0 ? VideoDesktopHost.FpsGrenze.ToString() : "aus") + " thread=" + Thread.CurrentThread.ManagedThreadId + " epoche=" + epoche);
                BildZiehen();
            }

            void UhrLesen(int tid)
            {
                if (engine == null)
                {
                    return;
                }
                string wert = "nicht-verfuegbar";
                try
                {
                    double zeit = engine.GetCurrentTime();
                    // An implausible time is published as "unplausibel". A thrown exception leaves
                    // "nicht-verfuegbar", and that value is still published.
                    wert = VideoRahmen.ZeitPlausibel(zeit) ? VideoRahmen.Sekunden(zeit) : "unplausibel";
                }
                catch (Exception ex)
                {
                    if (!standFehler)
                    {
                        standFehler = true;
                        Log.Schreiben("POSITION methode=GetCurrentTime " + ComText(ex));
                    }
                }
                VideoDesktopHost.PositionCom = wert;
                VideoDesktopHost.Position = wert;
                VideoDesktopHost.UhrQuelle = "com";
                spur.Probe(wert);
                VideoDesktopHost.UhrErste = spur.Erste;
                VideoDesktopHost.UhrLetzte = spur.Letzte;
                VideoDesktopHost.UhrBewegt = spur.Bewegt;
                if (Log.LaufzeileFaellig(ref posSchreibSek, Environment.TickCount / 1000, false, 0))
                {
                    Log.Schreiben("POSITION methode=GetCurrentTime com=" + wert + " quelle=com thread=" + tid + " hinweis=rcw keine-vtable keine-uptime");
                }
                // The duration is logged once, after metadata is available.
                if (dauerGeloggt || engine == null)
                {
                    return;
                }
                try
                {
                    if (engine.GetReadyState() < 1)
                    {
                        return;
                    }
                    dauerGeloggt = true;
                    string dauer;
                    try
                    {
                        double d = engine.GetDuration();
                        dauer = VideoRahmen.ZeitPlausibel(d) ? VideoRahmen.Sekunden(d) : "unplausibel";
                    }
                    catch (Exception ex)
                    {
                        dauer = ex.GetType().Name;
                    }
                    VideoDesktopHost.DauerText = dauer;
                    Log.Schreiben("DAUER methode=GetDuration com=" + dauer + " quelle=com thread=" + tid + " hinweis=rcw keine-vtable keine-uptime");
                }
                catch (Exception ex)
                {
                    Log.Schreiben("DAUER " + ComText(ex));
                }
            }

            void Groesse(IntPtr lParam)
            {
                if (swap == IntPtr.Zero || resizeFn == null || inEngineWeg)
                {
                    return;
                }
                long wert = lParam.ToInt64();
                // Splits lParam into low and high 16-bit halves; 0x04380780 gives 1920x1080. A
                // zero side is skipped.
                uint breite = (uint)(wert & 0xFFFF);
                uint hoehe = (uint)((wert >> 16) & 0xFFFF);
                if (breite == 0u || hoehe == 0u)
                {
                    return;
                }
                // Count 0 keeps the existing buffer count; 87 is the same format used when the
                // chain was created.
                int hr = resizeFn(swap, 0, breite, hoehe, 87, 0);
                if (hr < 0)
                {
                    Log.Schreiben("SWAP ResizeBuffers hr=0x" + hr.ToString("X8") + " client=" + breite + "x" + hoehe + " ausgabe4k=nein");
                }
            }

            /// <summary>
            /// Pulls one frame while playing, and during a pending stop also flushes and completes
            /// the stop once the engine reports paused.
            /// </summary>
            void BildZiehen()
            {
                if (inEngineWeg || engine == null || engineGeschlossen || swap == IntPtr.Zero || presentFn == null || bufferFn == null)
                {
                    return;
                }
                if (!stoppWartetPause && SchonPausiert())
                {
                    return;
                }
                EinRahmen();
                if (stoppWartetPause && SchonPausiert())
                {
                    Zu("IsPaused");
                }
            }

            /// <summary>
            /// Pulls one frame. It returns true only when a new frame passed the rate cap and a
            /// transfer was attempted.
            /// </summary>
            bool EinRahmen()
            {
                long pts = 0;
                int hrTick;
                try
                {
                    hrTick = engine.OnVideoStreamTick(out pts);
                }
                catch (Exception ex)
                {
                    if (!tickFehlerGeloggt)
                    {
                        tickFehlerGeloggt = true;
                        Log.Schreiben("BILD OnVideoStreamTick " + ComText(ex));
                    }
                    return false;
                }
                bool hatRahmen = VideoRahmen.TickHatRahmen(hrTick);
                bool ptsOk = VideoTakt.PtsGueltig(hrTick, pts);
                if (!hatRahmen)
                {
                    VideoDesktopHost.TickLeer++;
                    LogBild(hrTick, 1, 1, 1, false, 0, 0, "nicht-gerufen");
                    return false;
                }
                // A repeated timestamp counts as a tick but transfers nothing.
                if (!VideoTakt.NeuerStempel(letzteUebertragen, pts, ptsOk))
                {
                    VideoDesktopHost.TickOk++;
                    VideoDesktopHost.PtsWiederholt++;
                    LogBild(hrTick, 1, 1, 1, false, 0, 0, "wiederholt");
                    return false;
                }
                if (ptsOk)
                {
                    Interlocked.Increment(ref neueStempel);
                }
                // The FPS cap can drop a new frame; that frame is still counted as a new stamp but
                // not shown.
                if (!FpsStufe.Durchlassen(VideoDesktopHost.FpsGrenze, fpsUhr.ElapsedMilliseconds, ref fpsNaechster))
                {
                    VideoDesktopHost.FpsAusgelassen++;
                    return false;
                }
                if (ptsOk)
                {
                    VideoDesktopHost.RahmenPts100ns = pts;
                }
                letzteUebertragen = pts;
                VideoDesktopHost.PtsEinzig++;
                // Milliseconds since the previous delivered frame, 0 for the first. The int
                // subtraction also survives TickCount wrapping.
                int seitSok = letzteSok == 0 ? 0 : Environment.TickCount - letzteSok;
                letzteSok = Environment.TickCount;
                VideoDesktopHost.TickOk++;
                int hrBuf = 1;
                int hrTr = 1;
                int hrPr = 1;
                int transferMs = 0;
                int presentMs = 0;
                Guid iid = NativeMf.Texture2D;
                IntPtr tex = IntPtr.Zero;
                Stopwatch uhr = Stopwatch.StartNew();
                try
                {
                    hrBuf = bufferFn(swap, 0, ref iid, out tex);
                }
                catch (Exception ex)
                {
                    hrBuf = EFail;
                    if (!tickFehlerGeloggt)
                    {
                        tickFehlerGeloggt = true;
                        Log.Schreiben("BILD GetBuffer " + ComText(ex));
                    }
                }
                // The back-buffer reference is released right after the transfer, before
                // presenting.
                if (hrBuf >= 0 && tex != IntPtr.Zero)
                {
                    try
                    {
                        hrTr = FrameUebergeben(tex);
                    }
                    catch (Exception ex)
                    {
                        hrTr = EFail;
                        if (!tickFehlerGeloggt)
                        {
                            tickFehlerGeloggt = true;
                            Log.Schreiben("BILD TransferVideoFrame " + ComText(ex));
                        }
                    }
                    Marshal.Release(tex);
                    transferMs = (int)uhr.ElapsedMilliseconds;
                    if (hrTr >= 0)
                    {
                        VideoDesktopHost.TransferOk++;
                    }
                    if (transferMs > VideoDesktopHost.TransferMaxMs)
                    {
                        VideoDesktopHost.TransferMaxMs = transferMs;
                    }
                }
                // Presents only when both the buffer and the transfer succeeded, and classifies
                // the result with VideoTakt.PresentKlasse.
                if (hrTr >= 0 && hrBuf >= 0)
                {
                    uhr.Restart();
                    try
                    {
                        hrPr = presentFn(swap, 0, 8);
                    }
                    catch (Exception ex)
                    {
                        hrPr = EFail;
                        if (!tickFehlerGeloggt)
                        {
                            tickFehlerGeloggt = true;
                            Log.Schreiben("BILD Present " + ComText(ex));
                        }
                    }
                    presentMs = (int)uhr.ElapsedMilliseconds;
                    if (presentMs > VideoDesktopHost.PresentMaxMs)
                    {
                        VideoDesktopHost.PresentMaxMs = presentMs;
                    }
                    string klasse = VideoTakt.PresentKlasse(hrPr);
                    if (klasse == "s_ok")
                    {
                        VideoDesktopHost.PresentOk++;
                    }
                    else if (klasse == "verdeckt")
                    {
                        VideoDesktopHost.PresentVerdeckt++;
                    }
                    else if (klasse == "beschaeftigt")
                    {
                        VideoDesktopHost.PresentBeschaeftigt++;
                    }
                    else if (klasse == "fehler")
                    {
                        VideoDesktopHost.PresentFehler++;
                    }
                    else
                    {
                        VideoDesktopHost.PresentAndere++;
                    }
                }
                // The first delivered frame also reads the clock and the stream attributes.
                if (VideoDesktopHost.TickOk == 1)
                {
                    UhrLesen(Thread.CurrentThread.ManagedThreadId);
                    QuelleLesen();
                }
                LogBild(hrTick, hrBuf, hrTr, hrPr, ptsOk, transferMs, presentMs, seitSok.ToString());
                return true;
            }

            /// <summary>
            /// Writes at most one line per second, plus the first frame, and refreshes the
            /// statistics on the same schedule.
            /// </summary>
            void LogBild(int hrTick, int hrBuf, int hrTr, int hrPr, bool ptsOk, int transferMs, int presentMs, string seitSok)
            {
                int sek = Environment.TickCount / 1000;
                bool erstes = VideoRahmen.TickHatRahmen(hrTick) && VideoDesktopHost.TickOk == 1;
                if (!erstes && sek == bildLogSek)
                {
                    return;
                }
                bildLogSek = sek;
                Statistik();
                if (!Log.LaufzeileFaellig(ref bildSchreibSek, sek, erstes, 0))
                {
                    return;
                }
                string pts = ptsOk ? VideoDesktopHost.RahmenPts100ns.ToString() : "ungueltig";
                Log.Schreiben("BILD tickHr=0x" + hrTick.ToString("X8") + " tickOk=" + VideoDesktopHost.TickOk + " tickLeer=" + VideoDesktopHost.TickLeer
                    + (VideoRahmen.TickHatRahmen(hrTick)
                        ? " bufferHr=0x" + hrBuf.ToString("X8") + " transferHr=0x" + hrTr.ToString("X8") + " transferMs=" + transferMs
                          + " presentHr=0x" + hrPr.ToString("X8") + " presentKlasse=" + VideoTakt.PresentKlasse(hrPr) + " presentMs=" + presentMs
                          + " seitSokMs=" + seitSok
                        : " transfer=nicht-gerufen")
                    + " transferOk=" + VideoDesktopHost.TransferOk + " presentS0=" + VideoDesktopHost.PresentOk
                    + " presentVerdeckt=" + VideoDesktopHost.PresentVerdeckt + " presentFehler=" + VideoDesktopHost.PresentFehler
                    + " presentBeschaeftigt=" + VideoDesktopHost.PresentBeschaeftigt + " pts=" + pts
                    + " engineGerendert=" + VideoDesktopHost.EngineGerendert + " engineVerworfen=" + VideoDesktopHost.EngineVerworfen
                    + " ptsEinzig=" + VideoDesktopHost.PtsEinzig + " ptsWiederholt=" + VideoDesktopHost.PtsWiederholt
                    + " engineFpsRoh=" + VideoDesktopHost.EngineFps + " hinweis=gleicher-pts-kein-transfer s_ok-ist-keine-sicht ausgabe4k=nein");
            }

            /// <summary>
            /// Reads engine statistics through the extended interface's function slot 46 with ids
            /// 0, 1, 4, 5 and 7. Any failure disables the statistics for the rest of the thread.
            /// </summary>
            void Statistik()
            {
                if (statsAus || engine == null)
                {
                    return;
                }
                int sek = Environment.TickCount / 1000;
                if (sek == bildStatSek && VideoDesktopHost.EngineGerendert != "n/a")
                {
                    return;
                }
                bildStatSek = sek;
                IntPtr unk = IntPtr.Zero;
                IntPtr ex = IntPtr.Zero;
                try
                {
                    unk = Marshal.GetIUnknownForObject(engine);
                    Guid iid = NativeMf.EngineEx;
                    int hr = Marshal.QueryInterface(unk, ref iid, out ex);
                    if (hr < 0 || ex == IntPtr.Zero)
                    {
                        statsAus = true;
                        Log.Schreiben("STATISTIK n/a hr=0x" + hr.ToString("X8") + " grund=keine-ex");
                        return;
                    }
                    EngineStat lesen = (EngineStat)Marshal.GetDelegateForFunctionPointer(Slot(ex, 46), typeof(EngineStat));
                    string gerendert = StatWert(lesen, ex, 0);
                    int zahl;
                    // Logs when the rendered count goes backwards compared with the last read.
                    if (engineGerendertZuletzt >= 0 && int.TryParse(gerendert, out zahl) && zahl < engineGerendertZuletzt)
                    {
                        Log.Schreiben("STATISTIK gerendert-ruecksetzung vorher=" + engineGerendertZuletzt + " jetzt=" + zahl + " hinweis=beobachteter-zaehler-kein-fps");
                    }
                    if (int.TryParse(gerendert, out zahl))
                    {
                        engineGerendertZuletzt = zahl;
                    }
                    VideoDesktopHost.EngineGerendert = gerendert;
                    VideoDesktopHost.EngineVerworfen = StatWert(lesen, ex, 1);
                    VideoDesktopHost.EngineFps = StatWert(lesen, ex, 4);
                    VideoDesktopHost.EngineJitter = StatWert(lesen, ex, 5);
                    VideoDesktopHost.EngineVerzoegerung = StatWert(lesen, ex, 7);
                    if (Log.LaufzeileFaellig(ref statSchreibSek, sek, false, 0))
                    {
                        Log.Schreiben("STATISTIK quelle=GetStatistics gerendert=" + gerendert + " verworfen=" + VideoDesktopHost.EngineVerworfen
                            + " fpsRoh=" + VideoDesktopHost.EngineFps + " fpsRohEinheit=engine-bilder-je-sekunde jitter=" + VideoDesktopHost.EngineJitter
                            + " verzoegerung=" + VideoDesktopHost.EngineVerzoegerung + " jitterEinheit=nicht-dokumentiert verzoegerungEinheit=nicht-dokumentiert hinweis=weder-quellfps-noch-app-pts");
                    }
                }
                catch (Exception e)
                {
                    statsAus = true;
                    VideoDesktopHost.EngineGerendert = "n/a";
                    VideoDesktopHost.EngineVerworfen = "n/a";
                    VideoDesktopHost.EngineFps = "n/a";
                    Log.Schreiben("STATISTIK n/a " + e.GetType().Name);
                }
                finally
                {
                    if (ex != IntPtr.Zero)
                    {
                        Marshal.Release(ex);
                    }
                    if (unk != IntPtr.Zero)
                    {
                        Marshal.Release(unk);
                    }
                }
            }

            /// <summary>
            /// Runs once. It reads the stream count through slot 54 and per-stream attributes
            /// through slot 55 for at most 4 streams, treating a failed read or a zero count as one
            /// stream.
            /// </summary>
            void QuelleLesen()
            {
                if (quelleGelesen || engine == null)
                {
                    return;
                }
                quelleGelesen = true;
                IntPtr unk = IntPtr.Zero;
                IntPtr ex = IntPtr.Zero;
                try
                {
                    unk = Marshal.GetIUnknownForObject(engine);
                    Guid iid = NativeMf.EngineEx;
                    int hr = Marshal.QueryInterface(unk, ref iid, out ex);
                    if (hr < 0 || ex == IntPtr.Zero)
                    {
                        Log.Schreiben("QUELLE strom rate=n/a groesse=n/a hr=0x" + hr.ToString("X8"));
                        return;
                    }
                    EngineZahl zaehlen = (EngineZahl)Marshal.GetDelegateForFunctionPointer(Slot(ex, 54), typeof(EngineZahl));
                    uint stroeme = 0;
                    hr = zaehlen(ex, out stroeme);
                    if (hr < 0 || stroeme == 0u)
                    {
                        stroeme = 1;
                    }
                    EngineAttr attr = (EngineAttr)Marshal.GetDelegateForFunctionPointer(Slot(ex, 55), typeof(EngineAttr));
                    for (uint i = 0; i < stroeme && i < 4u; i++)
                    {
                        string rate = StromPack(attr, ex, i, NativeMf.FrameRate, true);
                        string groesse = StromPack(attr, ex, i, NativeMf.FrameSize, false);
                        if (rate != "n/a" || groesse != "n/a")
                        {
                            Log.Schreiben("QUELLE strom=" + i + " rate=" + rate + " groesse=" + groesse + " epoche=" + epoche + " hinweis=mf-mt-kein-app-pts");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Schreiben("QUELLE strom " + e.GetType().Name);
                }
                finally
                {
                    if (ex != IntPtr.Zero)
                    {
                        Marshal.Release(ex);
                    }
                    if (unk != IntPtr.Zero)
                    {
                        Marshal.Release(unk);
                    }
                }
            }

            /// <summary>
            /// Reads a 24-byte zeroed PROPVARIANT. Only the 64-bit unsigned type 21 is decoded: the
            /// high half then the low half, with 30 and 1 giving "30/1" as a rate, and 1920 and
            /// 1080 giving "1920x1080" as a size.
            /// </summary>
            static string StromPack(EngineAttr fn, IntPtr ex, uint index, Guid key, bool rate)
            {
                IntPtr puffer = Marshal.AllocHGlobal(24);
                try
                {
                    for (int i = 0; i < 24; i++)
                    {
                        Marshal.WriteByte(puffer, i, 0);
                    }
                    if (fn(ex, index, ref key, puffer) < 0)
                    {
                        return "n/a";
                    }
                    ushort vt = (ushort)Marshal.ReadInt16(puffer);
                    if (vt != 21)
                    {
                        return "vt=" + vt;
                    }
                    long wert = Marshal.ReadInt64(puffer, 8);
                    uint unten = (uint)wert;
                    uint oben = (uint)((ulong)wert >> 32);
                    return rate ? oben + "/" + unten : oben + "x" + unten;
                }
                finally
                {
                    Marshal.FreeHGlobal(puffer);
                }
            }

            /// <summary>
            /// Formats a statistic by its variant type: float, 32-bit integer, 64-bit integer, or
            /// double with one decimal. Any other type is shown as "vt=" plus its number.
            /// </summary>
            static string StatWert(EngineStat fn, IntPtr ex, int id)
            {
                IntPtr puffer = Marshal.AllocHGlobal(24);
                try
                {
                    for (int i = 0; i < 24; i++)
                    {
                        Marshal.WriteByte(puffer, i, 0);
                    }
                    int hr = fn(ex, id, puffer);
                    if (hr < 0)
                    {
                        return "hr=0x" + hr.ToString("X8");
                    }
                    ushort vt = (ushort)Marshal.ReadInt16(puffer);
                    if (vt == 4)
                    {
                        byte[] bytes = new byte[4];
                        Marshal.Copy(new IntPtr(puffer.ToInt64() + 8L), bytes, 0, 4);
                        return BitConverter.ToSingle(bytes, 0).ToString("0.###", CultureInfo.InvariantCulture);
                    }
                    if (vt == 19 || vt == 3)
                    {
                        return Marshal.ReadInt32(puffer, 8).ToString(CultureInfo.InvariantCulture);
                    }
                    if (vt == 21 || vt == 20)
                    {
                        return Marshal.ReadInt64(puffer, 8).ToString(CultureInfo.InvariantCulture);
                    }
                    if (vt == 5)
                    {
                        return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(puffer, 8)).ToString("0.0", CultureInfo.InvariantCulture);
                    }
                    return "vt=" + vt;
                }
                finally
                {
                    Marshal.FreeHGlobal(puffer);
                }
            }

            /// <summary>
            /// Computes the source crop and target rectangle for the current client size. With
            /// non-neutral color settings it goes through the shader; otherwise it transfers
            /// directly. Stretch mode additionally resizes the swap chain's source.
            /// </summary>
            int FrameUebergeben(IntPtr tex)
            {
                NativeMf.RECT rc;
                NativeMf.GetClientRect(video, out rc);
                int cb = Math.Max(0, rc.Right - rc.Left);
                int ch = Math.Max(0, rc.Bottom - rc.Top);
                int qb, qh;
                bool quelle = Alltag.ParseGroesse(VideoDesktopHost.EngineRahmen, out qb, out qh);
                string modus = BildAnpassung.Modus;
                BildRechnung rechnung = BildAnpassung.Rechnen(modus, BildAnpassung.LageH, BildAnpassung.LageV, quelle ? qb : 0, quelle ? qh : 0, cb, ch);
                string hinweis = "";
                bool farbe = !BildFarbe.Neutral && d3d != IntPtr.Zero && d3dCtx != IntPtr.Zero && !shaderAus;
                if (farbe)
                {
                    if (shader == null)
                    {
                        shader = new BildShader(d3d, d3dCtx);
                    }
                    if (!shader.Bereit())
                    {
                        farbe = false;
                        shaderAus = true;
                    }
                }
                if (farbe)
                {
                    // Restores the full source size if stretching had shrunk it earlier.
                    if (quelleVerkleinert && cb > 0 && ch > 0 && QuelleGroesse((uint)cb, (uint)ch))
                    {
                        quelleVerkleinert = false;
                    }
                    int hr = FarbeUebergeben(tex, rechnung, modus, cb, ch, quelle, qb, qh);
                    if (hr >= 0)
                    {
                        return hr;
                    }
                    // A shader failure disables the color path for the rest of the thread and
                    // falls back to the plain transfer.
                    shaderAus = true;
                    Log.Schreiben("FARBE weg=aus grund=fehler hr=0x" + hr.ToString("X8") + " ersatz=ohne-farbe");
                }
                if (modus == "strecken" && rechnung.Bekannt)
                {
                    // If the source size cannot be set, stretch falls back to a centered fit.
                    if (!QuelleGroesse((uint)rechnung.QuelleW, (uint)rechnung.QuelleH))
                    {
                        hinweis = " strecken=nicht-moeglich ersatz=einpassen";
                        rechnung = BildAnpassung.Rechnen("einpassen", "mitte", "mitte", qb, qh, cb, ch);
                    }
                    else
                    {
                        quelleVerkleinert = rechnung.QuelleW != cb || rechnung.QuelleH != ch;
                    }
                }
                else if (quelleVerkleinert && cb > 0 && ch > 0 && QuelleGroesse((uint)cb, (uint)ch))
                {
                    quelleVerkleinert = false;
                }
                // Without full coverage, the back buffer is cleared with the border color first,
                // so old pixels do not show in the bars.
                if (!rechnung.Voll)
                {
                    Leeren(tex);
                }
                AnpassungLoggen(rechnung, modus, quelle, qb, qh, cb, ch, hinweis + (BildFarbe.Neutral ? "" : " farbe=nicht-angewendet"));
                NativeMf.RECT ziel = new NativeMf.RECT
                {
                    Left = rechnung.X,
                    Top = rechnung.Y,
                    Right = rechnung.X + rechnung.W,
                    Bottom = rechnung.Y + rechnung.H
                };
                return Transfer(tex, rechnung.L, rechnung.T, rechnung.R, rechnung.B, ziel);
            }

            void AnpassungLoggen(BildRechnung a, string modus, bool quelle, int qb, int qh, int cb, int ch, string hinweis)
            {
                // Combines the fit and color state into one key, so a log line is written only
                // when either changes.
                int stand = BildAnpassung.Stand + BildFarbe.Stand * 7919;
                if (letterboxGeloggt && stand == anpassungGeloggt)
                {
                    return;
                }
                letterboxGeloggt = true;
                anpassungGeloggt = stand;
                CultureInfo ci = CultureInfo.InvariantCulture;
                Log.Schreiben("BILD anpassung modus=" + modus + " h=" + BildAnpassung.LageH + " v=" + BildAnpassung.LageV
                    + (modus == "frei" ? " zoom=" + BildFarbe.Zoom + " posX=" + BildFarbe.PosX + " posY=" + BildFarbe.PosY : "")
                    + " quelle=" + (quelle ? qb + "x" + qh : "unbekannt") + " client=" + cb + "x" + ch
                    + " src=" + a.L.ToString("0.###", ci) + "," + a.T.ToString("0.###", ci) + "," + a.R.ToString("0.###", ci) + "," + a.B.ToString("0.###", ci)
                    + " ziel=" + a.X + "," + a.Y + "," + a.W + "x" + a.H + " ausschnitt=" + a.QuelleW + "x" + a.QuelleH
                    + " voll=" + (a.Voll ? "ja" : "nein") + hinweis);
            }

            /// <summary>
            /// Marshals the source rectangle, target rectangle and border color into unmanaged
            /// memory for TransferVideoFrame and always frees them.
            /// </summary>
            int Transfer(IntPtr ziel, float l, float t, float r, float b, NativeMf.RECT dst)
            {
                NormRect quelle = new NormRect { L = l, T = t, R = r, B = b };
                Argb rand = new Argb { B = 16, G = 12, R = 8, A = 255 };
                IntPtr quellePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NormRect)));
                IntPtr zielPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeMf.RECT)));
                IntPtr randPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Argb)));
                try
                {
                    Marshal.StructureToPtr(quelle, quellePtr, false);
                    Marshal.StructureToPtr(dst, zielPtr, false);
                    Marshal.StructureToPtr(rand, randPtr, false);
                    return engine.TransferVideoFrame(ziel, quellePtr, zielPtr, randPtr);
                }
                finally
                {
                    Marshal.FreeHGlobal(quellePtr);
                    Marshal.FreeHGlobal(zielPtr);
                    Marshal.FreeHGlobal(randPtr);
                }
            }

            /// <summary>
            /// Transfers into an intermediate texture the size of the target, or of the crop when
            /// stretching, then draws it into the back buffer with the color matrix and mirroring.
            /// </summary>
            int FarbeUebergeben(IntPtr tex, BildRechnung a, string modus, int cb, int ch, bool quelle, int qb, int qh)
            {
                bool strecken = modus == "strecken" && a.Bekannt;
                int breite = strecken ? a.QuelleW : a.W;
                int hoehe = strecken ? a.QuelleH : a.H;
                BildShader.Viewport ansicht = strecken
                    ? new BildShader.Viewport { X = 0f, Y = 0f, W = Math.Max(1, cb), H = Math.Max(1, ch), MinD = 0f, MaxD = 1f }
                    : new BildShader.Viewport { X = a.X, Y = a.Y, W = a.W, H = a.H, MinD = 0f, MaxD = 1f };
                bool voll = strecken || a.Voll;
                bool spiegelH = BildFarbe.SpiegelH;
                bool spiegelV = BildFarbe.SpiegelV;
                float l = a.L;
                float t = a.T;
                float r = a.R;
                float b = a.B;
                BildFarbe.AusschnittSpiegeln(ref l, ref t, ref r, ref b, spiegelH, spiegelV);
                IntPtr zwischen = shader.Zwischen(breite, hoehe);
                if (zwischen == IntPtr.Zero)
                {
                    return EFail;
                }
                int hr = Transfer(zwischen, l, t, r, b, new NativeMf.RECT { Left = 0, Top = 0, Right = breite, Bottom = hoehe });
                if (hr < 0)
                {
                    return hr;
                }
                float[] matrix = BildFarbe.Matrix(BildFarbe.Helligkeit, BildFarbe.Kontrast, BildFarbe.Saettigung, BildFarbe.Farbton);
                int hrZeichnen = shader.Zeichnen(tex, ansicht, !voll, matrix, BildFarbe.Uv(spiegelH, spiegelV));
                if (hrZeichnen >= 0 && farbeGeloggt != BildFarbe.Stand + BildAnpassung.Stand * 7919)
                {
                    farbeGeloggt = BildFarbe.Stand + BildAnpassung.Stand * 7919;
                    CultureInfo ci = CultureInfo.InvariantCulture;
                    Log.Schreiben("FARBE weg=shader " + BildFarbe.Text() + " zwischen=" + breite + "x" + hoehe
                        + " ziel=" + ansicht.X.ToString(ci) + "," + ansicht.Y.ToString(ci) + "," + ansicht.W.ToString(ci) + "x" + ansicht.H.ToString(ci)
                        + " matrix=" + string.Join(",", Array.ConvertAll(matrix, x => x.ToString("0.###", ci))));
                }
                AnpassungLoggen(a, modus, quelle, qb, qh, cb, ch, " weg=shader");
                return hrZeichnen;
            }

            /// <summary>
            /// Sets the swap chain's source size through its second interface: slot 30 reads it and
            /// slot 29 sets it. The set is skipped when the size already matches.
            /// </summary>
            bool QuelleGroesse(uint w, uint h)
            {
                if (swap == IntPtr.Zero)
                {
                    return false;
                }
                Guid iid = IidSwap2;
                IntPtr kette2;
                if (Marshal.QueryInterface(swap, ref iid, out kette2) < 0 || kette2 == IntPtr.Zero)
                {
                    if (!quelleFehlerGeloggt)
                    {
                        quelleFehlerGeloggt = true;
                        Log.Schreiben("BILD strecken swapchain2=nein");
                    }
                    return false;
                }
                try
                {
                    uint aktW, aktH;
                    GetSourceSizeFn lesen = (GetSourceSizeFn)Marshal.GetDelegateForFunctionPointer(Slot(kette2, 30), typeof(GetSourceSizeFn));
                    if (lesen(kette2, out aktW, out aktH) >= 0 && aktW == w && aktH == h)
                    {
                        return true;
                    }
                    SetSourceSizeFn setzen = (SetSourceSizeFn)Marshal.GetDelegateForFunctionPointer(Slot(kette2, 29), typeof(SetSourceSizeFn));
                    int hr = setzen(kette2, w, h);
                    Log.Schreiben("BILD SetSourceSize " + w + "x" + h + " hr=0x" + hr.ToString("X8"));
                    return hr >= 0;
                }
                finally
                {
                    Marshal.Release(kette2);
                }
            }

            /// <summary>
            /// Clears the back buffer to Randfarbe through a render-target view: device slot 40
            /// gives the context, slot 9 creates the view, and context slot 50 clears. Each failure
            /// is logged only once.
            /// </summary>
            void Leeren(IntPtr tex)
            {
                if (d3d == IntPtr.Zero || tex == IntPtr.Zero)
                {
                    return;
                }
                Guid iid = IidD3d11Device;
                IntPtr geraet;
                if (Marshal.QueryInterface(d3d, ref iid, out geraet) < 0 || geraet == IntPtr.Zero)
                {
                    if (!leerenFehlerGeloggt)
                    {
                        leerenFehlerGeloggt = true;
                        Log.Schreiben("BILD leeren device=nein");
                    }
                    return;
                }
                IntPtr ctx = IntPtr.Zero;
                IntPtr rtv = IntPtr.Zero;
                try
                {
                    GetContextFn kontext = (GetContextFn)Marshal.GetDelegateForFunctionPointer(Slot(geraet, 40), typeof(GetContextFn));
                    kontext(geraet, out ctx);
                    if (ctx == IntPtr.Zero)
                    {
                        return;
                    }
                    CreateRtvFn erstellen = (CreateRtvFn)Marshal.GetDelegateForFunctionPointer(Slot(geraet, 9), typeof(CreateRtvFn));
                    int hr = erstellen(geraet, tex, IntPtr.Zero, out rtv);
                    if (hr < 0 || rtv == IntPtr.Zero)
                    {
                        if (!leerenFehlerGeloggt)
                        {
                            leerenFehlerGeloggt = true;
                            Log.Schreiben("BILD leeren rtv hr=0x" + hr.ToString("X8"));
                        }
                        return;
                    }
                    ClearRtvFn leeren = (ClearRtvFn)Marshal.GetDelegateForFunctionPointer(Slot(ctx, 50), typeof(ClearRtvFn));
                    leeren(ctx, rtv, Randfarbe);
                }
                catch (Exception ex)
                {
                    if (!leerenFehlerGeloggt)
                    {
                        leerenFehlerGeloggt = true;
                        Log.Schreiben("BILD leeren " + ex.GetType().Name);
                    }
                }
                finally
                {
                    if (rtv != IntPtr.Zero)
                    {
                        Marshal.Release(rtv);
                    }
                    if (ctx != IntPtr.Zero)
                    {
                        Marshal.Release(ctx);
                    }
                    Marshal.Release(geraet);
                }
            }

            /// <summary>
            /// Builds the swap chain, in 64-bit processes only. An existing chain is released
            /// first, and inKette makes StandLesen skip while building.
            /// </summary>
            void Kette()
            {
                if (IntPtr.Size != 8)
                {
                    Log.Schreiben("SWAP nur-x64 ausgabe4k=nein");
                    return;
                }
                if (d3d == IntPtr.Zero || video == IntPtr.Zero)
                {
                    Log.Schreiben("SWAP kein-geraet ausgabe4k=nein");
                    return;
                }
                if (swap != IntPtr.Zero)
                {
                    Marshal.Release(swap);
                    swap = IntPtr.Zero;
                    presentFn = null;
                    bufferFn = null;
                    resizeFn = null;
                }
                inKette = true;
                try
                {
                    KetteInnen();
                }
                finally
                {
                    inKette = false;
                }
            }

            /// <summary>
            /// Goes from the device to its adapter and factory, associates the window with flags 3,
            /// then tries two buffers with effect 4 and falls back to one buffer with effect 0.
            /// </summary>
            void KetteInnen()
            {
                Multithread();
                Guid iidGeraet = NativeMf.DxgiDevice;
                IntPtr dxgiGeraet;
                int hr = Marshal.QueryInterface(d3d, ref iidGeraet, out dxgiGeraet);
                if (hr < 0 || dxgiGeraet == IntPtr.Zero)
                {
                    Log.Schreiben("SWAP IDXGIDevice hr=0x" + hr.ToString("X8"));
                    return;
                }
                IntPtr adapter = IntPtr.Zero;
                IntPtr fabrik = IntPtr.Zero;
                try
                {
                    DxgiGetAdapter holeAdapter = (DxgiGetAdapter)Marshal.GetDelegateForFunctionPointer(Slot(dxgiGeraet, 7), typeof(DxgiGetAdapter));
                    hr = holeAdapter(dxgiGeraet, out adapter);
                    if (hr < 0 || adapter == IntPtr.Zero)
                    {
                        Log.Schreiben("SWAP GetAdapter hr=0x" + hr.ToString("X8"));
                        return;
                    }
                    Guid iidFabrik = NativeMf.DxgiFactory;
                    DxgiGetParent holeEltern = (DxgiGetParent)Marshal.GetDelegateForFunctionPointer(Slot(adapter, 6), typeof(DxgiGetParent));
                    hr = holeEltern(adapter, ref iidFabrik, out fabrik);
                    if (hr < 0 || fabrik == IntPtr.Zero)
                    {
                        Log.Schreiben("SWAP GetParent hr=0x" + hr.ToString("X8"));
                        return;
                    }
                    DxgiMakeAssoc verbinden = (DxgiMakeAssoc)Marshal.GetDelegateForFunctionPointer(Slot(fabrik, 8), typeof(DxgiMakeAssoc));
                    int hrAssoc = verbinden(fabrik, video, 3);
                    NativeMf.RECT rc;
                    NativeMf.GetClientRect(video, out rc);
                    uint breite = (uint)Math.Max(1, rc.Right - rc.Left);
                    uint hoehe = (uint)Math.Max(1, rc.Bottom - rc.Top);
                    DxgiCreateSwap erstellen = (DxgiCreateSwap)Marshal.GetDelegateForFunctionPointer(Slot(fabrik, 10), typeof(DxgiCreateSwap));
                    int[] puffer = new int[] { 2, 1 };
                    uint[] effekte = new uint[] { 4u, 0u };
                    string[] effektNamen = new string[] { "flip", "discard" };
                    for (int i = 0; i < 2 && swap == IntPtr.Zero; i++)
                    {
                        VideoRahmen.SwapKettenBeschreibung beschreibung = new VideoRahmen.SwapKettenBeschreibung
                        {
                            Width = breite,
                            Height = hoehe,
                            Format = 87,
                            SampleCount = 1,
                            BufferUsage = 32,
                            BufferCount = (uint)puffer[i],
                            OutputWindow = video,
                            Windowed = 1,
                            SwapEffect = effekte[i]
                        };
                        IntPtr beschreibungPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VideoRahmen.SwapKettenBeschreibung)));
                        try
                        {
                            Marshal.StructureToPtr(beschreibung, beschreibungPtr, false);
                            IntPtr neueKette;
                            hr = erstellen(fabrik, d3d, beschreibungPtr, out neueKette);
                            Log.Schreiben("SWAP CreateSwapChain hr=0x" + hr.ToString("X8") + " zeiger=" + neueKette.ToInt64().ToString("X") + " slot=10 assoc=0x" + hrAssoc.ToString("X8")
                                + " client=" + breite + "x" + hoehe + " format=bgra8 effekt=" + effektNamen[i] + " puffer=" + puffer[i]
                                + " epoche=" + epoche + " ausgabe4k=nein sicht=nicht-geprueft");
                            if (hr < 0 || neueKette == IntPtr.Zero)
                            {
                                if (neueKette != IntPtr.Zero)
                                {
                                    Marshal.Release(neueKette);
                                }
                                continue;
                            }
                            // Present, GetBuffer and ResizeBuffers are bound from slots 8, 9 and
                            // 13 of the new chain.
                            swap = neueKette;
                            presentFn = (DxgiPresent)Marshal.GetDelegateForFunctionPointer(Slot(swap, 8), typeof(DxgiPresent));
                            bufferFn = (DxgiGetBuffer)Marshal.GetDelegateForFunctionPointer(Slot(swap, 9), typeof(DxgiGetBuffer));
                            resizeFn = (DxgiResize)Marshal.GetDelegateForFunctionPointer(Slot(swap, 13), typeof(DxgiResize));
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(beschreibungPtr);
                        }
                    }
                }
                finally
                {
                    if (fabrik != IntPtr.Zero)
                    {
                        Marshal.Release(fabrik);
                    }
                    if (adapter != IntPtr.Zero)
                    {
                        Marshal.Release(adapter);
                    }
                    Marshal.Release(dxgiGeraet);
                }
            }

            /// <summary>
            /// Turns on multithread protection through slot 5 of the queried interface; the
            /// returned value is the previous setting.
            /// </summary>
            void Multithread()
            {
                Guid iid = NativeMf.Multithread;
                IntPtr mt;
                int hr = Marshal.QueryInterface(d3d, ref iid, out mt);
                if (hr < 0 || mt == IntPtr.Zero)
                {
                    Log.Schreiben("SWAP multithread hr=0x" + hr.ToString("X8"));
                    return;
                }
                try
                {
                    D3dSetMt setzen = (D3dSetMt)Marshal.GetDelegateForFunctionPointer(Slot(mt, 5), typeof(D3dSetMt));
                    int vorher = setzen(mt, 1);
                    Log.Schreiben("DEVICE multithread vorher=" + vorher + " gesetzt=1 slot=5 hinweis=rueckgabe-ist-vorheriger-zustand");
                }
                catch (Exception ex)
                {
                    Log.Schreiben("SWAP multithread " + ex.GetType().Name);
                }
                finally
                {
                    Marshal.Release(mt);
                }
            }

            /// <summary>
            /// Reads entry index of the object's function table; index 8 in a 64-bit process sits
            /// at byte offset 64.
            /// </summary>
            static IntPtr Slot(IntPtr com, int index)
            {
                return Marshal.ReadIntPtr(Marshal.ReadIntPtr(com), index * IntPtr.Size);
            }

            /// <summary>
            /// Tears the engine down once. Its references are released only when Shutdown succeeded
            /// according to EngineFreigabe; otherwise they are kept and engineGeschlossen stays
            /// false.
            /// </summary>
            void EngineWeg()
            {
                if (inEngineWeg)
                {
                    return;
                }
                // On the reader path no engine is expected, so it is only marked closed.
                if (engine == null && weg == "reader")
                {
                    if (!engineGeschlossen)
                    {
                        Log.Schreiben("ENGINEWEG entfaellt weg=reader grund=keine-instanz-erwartet thread=" + Thread.CurrentThread.ManagedThreadId);
                    }
                    engineGeschlossen = true;
                    return;
                }
                if (engineGeschlossen)
                {
                    Log.Schreiben("ENGINEWEG bereits-geschlossen thread=" + Thread.CurrentThread.ManagedThreadId);
                    return;
                }
                inEngineWeg = true;
                try
                {
                    int tid = Thread.CurrentThread.ManagedThreadId;
                    Log.Schreiben("ENGINEWEG beginn engine=" + (engine != null) + " dxgi=" + (dxgiObj != null) + " d3d=" + (d3d != IntPtr.Zero) + " methode=Shutdown thread=" + tid);
                    int hr = EFail;
                    string fehler = "";
                    try
                    {
                        if (engine == null)
                        {
                            fehler = "keine-instanz";
                        }
                        else
                        {
                            hr = engine.Shutdown();
                        }
                    }
                    catch (Exception ex)
                    {
                        fehler = ComText(ex);
                    }
                    bool loesen = fehler.Length == 0 && EngineFreigabe.ReferenzLoesen(hr);
                    Log.Schreiben(loesen
                        ? "ENGINEWEG shutdown=zurueck hr=0x" + hr.ToString("X8") + " thread=" + tid
                        : "ENGINEWEG shutdown=fehlgeschlagen " + (fehler.Length > 0 ? fehler : "hr=0x" + hr.ToString("X8")) + " refs=behalten thread=" + tid);
                    if (!loesen)
                    {
                        return;
                    }
                    if (enginePtr != IntPtr.Zero)
                    {
                        try
                        {
                            Marshal.Release(enginePtr);
                        }
                        catch
                        {
                        }
                        enginePtr = IntPtr.Zero;
                    }
                    if (engine != null)
                    {
                        try
                        {
                            Marshal.FinalReleaseComObject(engine);
                        }
                        catch (Exception ex)
                        {
                            Log.Schreiben("ENGINEWEG rcw " + ex.GetType().Name);
                        }
                        engine = null;
                    }
                    notify = null;
                    if (shader != null)
                    {
                        try
                        {
                            shader.Dispose();
                        }
                        catch
                        {
                        }
                        shader = null;
                    }
                    if (swap != IntPtr.Zero)
                    {
                        try
                        {
                            Marshal.Release(swap);
                        }
                        catch
                        {
                        }
                        swap = IntPtr.Zero;
                        presentFn = null;
                        bufferFn = null;
                        resizeFn = null;
                    }
                    if (dxgiObj != null)
                    {
                        try
                        {
                            Marshal.FinalReleaseComObject(dxgiObj);
                        }
                        catch
                        {
                        }
                        dxgiObj = null;
                    }
                    if (dxgiPtr != IntPtr.Zero)
                    {
                        Marshal.Release(dxgiPtr);
                        dxgiPtr = IntPtr.Zero;
                    }
                    if (d3dCtx != IntPtr.Zero)
                    {
                        Marshal.Release(d3dCtx);
                        d3dCtx = IntPtr.Zero;
                    }
                    if (d3d != IntPtr.Zero)
                    {
                        Marshal.Release(d3d);
                        d3d = IntPtr.Zero;
                    }
                    engineGeschlossen = true;
                    Log.Schreiben("ENGINEWEG ergebnis=referenzen-geloest ramProzess=" + Process.GetCurrentProcess().WorkingSet64 + " decoderBytes=nicht-gemessen thread=" + tid);
                }
                finally
                {
                    inEngineWeg = false;
                }
            }

            /// <summary>
            /// Cleanup that can run twice, on a failure path and in finally. Every resource is
            /// zeroed after release, so a second run skips it. When the reader teardown stays open,
            /// windows, MF and COM are left in place.
            /// </summary>
            void Aufraeumen(bool mf)
            {
                VideoDesktopHost.DxgiGesetzt = false;
                try
                {
                    if (hook != IntPtr.Zero)
                    {
                        bool ab = NativeMf.UnhookWinEvent(hook);
                        Log.Schreiben("HAKEN ab ok=" + (ab ? "ja" : "nein") + " epoche=" + epoche);
                        hook = IntPtr.Zero;
                    }
                    bool hat1 = power1 != IntPtr.Zero;
                    bool hat2 = power2 != IntPtr.Zero;
                    bool hat3 = power3 != IntPtr.Zero;
                    bool ab1 = hat1 && NativeMf.UnregisterPowerSettingNotification(power1);
                    bool ab2 = hat2 && NativeMf.UnregisterPowerSettingNotification(power2);
                    bool ab3 = hat3 && NativeMf.UnregisterPowerSettingNotification(power3);
                    power1 = IntPtr.Zero;
                    power2 = IntPtr.Zero;
                    power3 = IntPtr.Zero;
                    if (hat1 || hat2 || hat3)
                    {
                        Log.Schreiben("POWER abgemeldet session=" + (ab1 ? "ja" : "nein") + " acdc=" + (ab2 ? "ja" : "nein") + " saving=" + (ab3 ? "ja" : "nein") + " rolle=" + (string.IsNullOrEmpty(slot) ? "primaer" : slot) + " epoche=" + epoche);
                    }
                    if (powerHwnd != IntPtr.Zero)
                    {
                        bool timerAb = NativeMf.KillTimer(powerHwnd, (IntPtr)1);
                        Log.Schreiben("TIMER kill id=1 ok=" + (timerAb ? "ja" : "nein") + " epoche=" + epoche);
                        bool wtsAb = NativeMf.WTSUnRegisterSessionNotification(powerHwnd);
                        Log.Schreiben("WTS ab ok=" + (wtsAb ? "ja" : "nein") + " epoche=" + epoche);
                        powerHwnd = IntPtr.Zero;
                    }
                    if (pumpAn && video != IntPtr.Zero)
                    {
                        bool taktAb = NativeMf.KillTimer(video, (IntPtr)2);
                        Log.Schreiben("TIMER kill id=2 ok=" + (taktAb ? "ja" : "nein") + " epoche=" + epoche);
                    }
                    else if (video != IntPtr.Zero)
                    {
                        NativeMf.KillTimer(video, (IntPtr)2);
                    }
                    bool leserAbgebaut = true;
                    if (leserSitzung != null)
                    {
                        leserAbgebaut = leserSitzung.Abbauen();
                        if (leserAbgebaut)
                        {
                            leserSitzung = null;
                            VideoDesktopHost.LeserSitzungAktiv = null;
                        }
                    }
                    // AbbauEntscheid.ShutdownDarf decides whether MF and COM may be shut down now
                    // that the reader teardown has been tried.
                    if (!AbbauEntscheid.ShutdownDarf(leserAbgebaut, VideoDesktopHost.LeserAbbauOffen != 0))
                    {
                        mfGesperrt = true;
                    }
                    EngineWeg();
                    if (!mfGesperrt)
                    {
                        if (video != IntPtr.Zero)
                        {
                            NativeMf.DestroyWindow(video);
                            video = IntPtr.Zero;
                        }
                        if (msg != IntPtr.Zero)
                        {
                            NativeMf.DestroyWindow(msg);
                            msg = IntPtr.Zero;
                        }
                        KlasseWeg();
                    }
                    else
                    {
                        Log.Schreiben("FENSTER belassen grund=abbau-offen epoche=" + epoche);
                    }
                    if (mf && mfAn && !mfGesperrt)
                    {
                        NativeMf.MFShutdown();
                        mfAn = false;
                        Log.Schreiben("MFSHUTDOWN aufgerufen epoche=" + epoche);
                    }
                    else if (mf && mfAn)
                    {
                        mfAn = false;
                        Log.Schreiben("MFSHUTDOWN ausgelassen grund=callback-offen epoche=" + epoche);
                    }
                    if (!mfGesperrt)
                    {
                        Stopwatch uhr = Stopwatch.StartNew();
                        try
                        {
                            Marshal.CleanupUnusedObjectsInCurrentContext();
                        }
                        catch (Exception ex)
                        {
                            Log.Schreiben("COM kontext " + ex.GetType().Name + " epoche=" + epoche);
                        }
                        Log.Schreiben("COM kontext-frei ms=" + uhr.ElapsedMilliseconds + " epoche=" + epoche);
                    }
                    else
                    {
                        Log.Schreiben("COM kontext belassen grund=abbau-offen epoche=" + epoche);
                    }
                    if (coAn && !mfGesperrt)
                    {
                        Stopwatch uhr = Stopwatch.StartNew();
                        NativeMf.CoUninitialize();
                        coAn = false;
                        Log.Schreiben("COUNINITIALIZE ms=" + uhr.ElapsedMilliseconds + " epoche=" + epoche + " thread=" + Thread.CurrentThread.ManagedThreadId);
                    }
                    else if (coAn)
                    {
                        coAn = false;
                        Log.Schreiben("COUNINITIALIZE ausgelassen grund=callback-offen epoche=" + epoche);
                    }
                    Log.Schreiben("NACHLAUF grenze ort=vor-rueckkehr " + FensterGrenze(NativeMf.GetCurrentThreadId(), true) + " epoche=" + epoche);
                }
                catch (Exception ex)
                {
                    Log.Schreiben("AUFRAEUMEN " + ex.GetType().Name);
                }
                // Always signals startup completion, so no waiter is left hanging even after a
                // cleanup exception.
                fertig.Set();
            }

            /// <summary>
            /// Border color in blue, green, red, alpha byte order, marshaled for
            /// TransferVideoFrame.
            /// </summary>
            struct Argb
            {
                public byte B;
                public byte G;
                public byte R;
                public byte A;
            }

            /// <summary>
            /// Normalized source rectangle passed to TransferVideoFrame.
            /// </summary>
            struct NormRect
            {
                public float L;
                public float T;
                public float R;
                public float B;
            }

            /// <summary>
            /// Delegate shapes for calls through function slots, with the object pointer passed
            /// explicitly as the first argument.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate void ClearRtvFn(IntPtr self, IntPtr rtv, [MarshalAs(UnmanagedType.LPArray, SizeConst = 4)] float[] farbe);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int CreateRtvFn(IntPtr self, IntPtr res, IntPtr desc, out IntPtr rtv);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int D3dSetMt(IntPtr self, int enable);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int DxgiCreateSwap(IntPtr self, IntPtr device, IntPtr desc, out IntPtr swapChain);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int DxgiGetAdapter(IntPtr self, out IntPtr adapter);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int DxgiGetBuffer(IntPtr self, uint buffer, ref Guid iid, out IntPtr surface);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int DxgiGetParent(IntPtr self, ref Guid iid, out IntPtr parent);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int DxgiMakeAssoc(IntPtr self, IntPtr hwnd, uint flags);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int DxgiPresent(IntPtr self, uint sync, uint flags);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int DxgiResize(IntPtr self, uint count, uint width, uint height, uint format, uint flags);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int EngineAttr(IntPtr self, uint index, ref Guid key, IntPtr wert);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int EngineStat(IntPtr self, int id, IntPtr wert);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int EngineZahl(IntPtr self, out uint zahl);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate void GetContextFn(IntPtr self, out IntPtr ctx);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int GetSourceSizeFn(IntPtr self, out uint w, out uint h);

            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            delegate int SetSourceSizeFn(IntPtr self, uint w, uint h);
        }

        /// <summary>
        /// COM callback handed to the engine. It forwards every event to its owner, logs
        /// exceptions, and always returns 0.
        /// </summary>
        [ComVisible(true)]
        sealed class EngineNotify : IMFMediaEngineNotify
        {
            readonly PlayerThread owner;

            public EngineNotify(PlayerThread owner)
            {
                this.owner = owner;
            }

            public int EventNotify(uint eventCode, IntPtr param1, uint param2)
            {
                try
                {
                    owner.Ereignis(eventCode);
                }
                catch (Exception ex)
                {
                    Log.Schreiben("AUSNAHME rueckruf " + ex.GetType().Name + " epoche=" + owner.Epoche + " code=" + eventCode);
                }
                return 0;
            }
        }
    }
}
