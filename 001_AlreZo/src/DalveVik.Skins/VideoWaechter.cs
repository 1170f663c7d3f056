/*
 * Runs a background STA thread that performs one Tick every 2000 ms until Stop signals its event.
 * Each Tick first handles a pending one-shot stop order and stops any running slot whose monitor
 * is gone. It then evaluates app rules against the running process names and turns them into
 * pause, stop, profile and mute effects. Finally it advances the catalog and local playlist
 * clocks, applying a skin change or starting the next local file. State is shared through static
 * fields, the saved settings (read and changed via MitDatei) and VideoLauf's pause reasons. An
 * Interlocked flag makes Tick skip a call that overlaps one still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DalveVik.Skins
{
    // Die Wache fuer App-Regeln, Monitorverlust und Playlist. Sie ist
    // ein eigener Thread mit einem Takt von 2000 ms.
    public static class VideoWaechter
    {
        static Thread faden;
        static ManualResetEvent weck;
        static volatile bool ende;
        /// <summary>
        /// 1 while a Tick is running and 0 otherwise; an overlapping call returns without doing
        /// anything.
        /// </summary>
        static int beschaeftigt;

        public static bool Laeuft { get; private set; }
        public static bool IstDieser { get { return Thread.CurrentThread == faden; } }
        /// <summary>
        /// Null until the first tick, so the first tick always applies the mute state.
        /// </summary>
        static bool? letzterStumm;
        static string letzterProfil;
        public static string LetzteRegel { get; private set; } = "keine";
        static string letzteRegel;
        public static string ProfilGesehen { get; private set; }
        public static bool PlaylistAn = true;
        public static int MonitorStops { get; private set; }
        /// <summary>
        /// Holds a role that the next Tick stops on the watcher thread; the order is cleared once
        /// it has been taken.
        /// </summary>
        static string stopAuftrag;
        public static void EinmalStoppen(string rolle) { stopAuftrag = rolle; }

        public static void Start()
        {
            // Calling Start again while a thread exists does nothing.
            if (faden != null) return;
            ende = false;
            weck = new ManualResetEvent(false);
            faden = new Thread(Schleife) { IsBackground = true, Name = "DalveVikWaechter" };
            faden.SetApartmentState(ApartmentState.STA);
            faden.Start();
            Laeuft = true;
            Log.Schreiben("WÄCHTER start intervallMs=2000 art=live ort=eigener-thread pool=nein " +
                "playlist=" + (PlaylistAn ? "an" : "aus"));
        }

        static void Schleife()
        {
            Log.Schreiben("WÄCHTER thread id=" + Thread.CurrentThread.ManagedThreadId +
                " pool=nein apartment=" + Thread.CurrentThread.GetApartmentState());
            while (!ende)
            {
                var m = weck;
                // Leaves the loop when the event is gone, the event is signalled, or ende was set
                // during the wait; a plain timeout runs one Tick.
                if (m == null || Geweckt(m, 2000) || ende) break;
                Tick();
            }
        }

        public static void Stop()
        {
            ende = true;
            var tor = weck;
            var f = faden;
            if (tor != null) tor.Set();
            // The join is skipped when Stop runs on the watcher thread itself, because that thread
            // cannot wait for its own end.
            if (f != null && !ReferenceEquals(Thread.CurrentThread, f)) f.Join();
            faden = null;
            weck = null;
            Laeuft = false;
            Log.Schreiben("WÄCHTER stop");
        }

        [DllImport("kernel32.dll")]
        static extern int WaitForSingleObject(IntPtr handle, int ms);

        static bool Geweckt(ManualResetEvent tor, int ms)
        {
            SafeWaitHandle sicher = tor.SafeWaitHandle;
            bool geholt = false;
            // The added reference keeps the event handle from being released while the native wait
            // uses it.
            sicher.DangerousAddRef(ref geholt);
            // Only a result of 0, meaning the event was signalled, counts as woken; a timeout or
            // error returns false.
            try { return WaitForSingleObject(sicher.DangerousGetHandle(), ms) == 0; }
            finally { if (geholt) sicher.DangerousRelease(); }
        }

        public static void Tick()
        {
            if (Interlocked.Exchange(ref beschaeftigt, 1) == 1) return;
            try
            {
                // Ein einmaliger Stopp-Auftrag wird auf dem Waechter-Thread
                // ausgefuehrt.
                string auftrag = stopAuftrag;
                if (!string.IsNullOrEmpty(auftrag))
                {
                    stopAuftrag = null;
                    Log.Schreiben("NACHLAUF stopp-auftrag rolle=" + auftrag + " thread=waechter");
                    VideoDesktopHost.StoppenSlot(auftrag);
                }
                // Monitorverlust stoppt ohne Fallback in jedem Betriebsmodus.
                var laufend = VideoDesktopHost.LaufendeSchluessel();
                var bildschirme = VideoDesktopHost.VideoBildschirme.Echt();
                // Every key returned here is stopped and counted; no other screen is used in its
                // place.
                var weg = VideoMonitor.Weg(laufend, bildschirme);
                Log.Takt("monitor", "MONITOR pruefung laufend=" + string.Join(",", laufend) +
                    " flaechen=" + (bildschirme == null ? 0 : bildschirme.Count) + " stoppt=" +
                    (weg.Count == 0 ? "keine" : string.Join(",", weg)));
                foreach (var schluessel in weg)
                {
                    MonitorStops++;
                    Log.Schreiben("MONITOR stop schluessel=" + schluessel +
                        " grund=verlust-oder-geometrie kein-umbiegen wallpaper=unberuehrt");
                    VideoDesktopHost.StoppenSlot(schluessel);
                }
                VideoBetrieb.LiveSchritt schritt = default(VideoBetrieb.LiveSchritt);
                bool andocken = false;
                // Rule signals are computed inside MitDatei together with the Andocken setting, so
                // both come from the same settings state.
                VideoBetrieb.MitDatei(x =>
                {
                    schritt = VideoBetrieb.Signale(x, Prozesse());
                    andocken = x.Andocken;
                });
                // The label gives the most important effect in the order stop, pause, profile,
                // mute. It is logged only when it changes from the previous tick.
                string regel = schritt.AppStop ? "stop" :
                    schritt.AppPause ? "pause" :
                    !string.IsNullOrEmpty(schritt.ProfilName) ? "profil:" + schritt.ProfilName :
                    schritt.AppStumm ? "stumm" : "keine";
                if (regel != letzteRegel)
                {
                    Log.Schreiben("REGEL live wirkung=" + regel + " vorher=" + (letzteRegel ?? "-") +
                        " gruende=" + string.Join(",", VideoLauf.Gruende()));
                    letzteRegel = regel;
                    LetzteRegel = regel;
                }
                // Stopp geht vor Pause; ohne beides wird der Regelgrund aufgehoben.
                VideoLauf.PauseWirkung wirkung = schritt.AppStop
                    ? VideoLauf.RegelMerken("stop", true)
                    : schritt.AppPause ? VideoLauf.RegelMerken("pause", true)
                    : VideoLauf.RegelMerken("pause", false);
                // The settings are loaded after the rule step, so profile and mute use the values
                // saved by that step.
                VideoEinstellungen stand = VideoBetrieb.Laden();
                // Clearing the remembered profile when none is active means the same profile is
                // applied again if it returns later.
                if (string.IsNullOrEmpty(schritt.ProfilName)) letzterProfil = null;
                else if (!string.Equals(schritt.ProfilName, letzterProfil, StringComparison.Ordinal))
                {
                    letzterProfil = schritt.ProfilName;
                    ProfilGesehen = schritt.ProfilName;
                    // A profile marked "fehlt:" is only logged and does not change the sound.
                    if (schritt.ProfilName.StartsWith("fehlt:", StringComparison.Ordinal))
                        Log.Schreiben("PROFIL live fehlt name=" +
                            schritt.ProfilName.Substring("fehlt:".Length) + " download=nein");
                    else
                    {
                        VideoDesktopHost.Ton(stand.Stumm, stand.Lautstaerke);
                        Log.Schreiben("PROFIL live name=" + schritt.ProfilName +
                            " stumm=" + (stand.Stumm ? "ja" : "nein") + " laut=" + stand.Lautstaerke +
                            " schreibt-haupt=ja displayPolitik=" + VideoBetrieb.PolitikName(stand.DisplayAusPolitik) +
                            " display-unveraendert=ja download=nein systemLautstaerke=unveraendert");
                    }
                }
                // The app mute rule and the saved mute setting are combined, and the host is
                // called only when this combined value changes.
                bool soll = schritt.AppStumm || stand.Stumm;
                if (soll != letzterStumm) { VideoDesktopHost.Ton(soll, stand.Lautstaerke); letzterStumm = soll; }
                // Lokal und Katalog werden nach demselben Ablauf gewaehlt.
                LokalSchritt lokal = default(LokalSchritt);
                bool desktop = false;
                int index = 0;
                long faellig = 0;
                long katalogFrist = 0;
                int intervall = 0;
                VideoBetrieb.MitDatei(x =>
                {
                    desktop = x.PlaylistRolle == "desktop";
                    // The catalog and local clocks are advanced in one MitDatei call, taking into
                    // account whether playback is paused, whether the skin is cached and whether
                    // the playlist is on.
                    var uhren = VideoBetrieb.BeideUhren(x, DateTime.Now, VideoLauf.Pausiert, Cache, PlaylistAn);
                    schritt.Playlist = uhren.Katalog;
                    lokal = uhren.Lokal;
                    index = x.LokalIndex;
                    faellig = uhren.LokalTicks;
                    katalogFrist = uhren.KatalogTicks;
                    intervall = VideoBetrieb.EffektiveSekunden(x);
                });
                // The remaining time is -1 when no local deadline is set.
                double rest = faellig <= 0 ? -1 : new DateTime(faellig).Subtract(DateTime.Now).TotalSeconds;
                Log.Takt("waechter", "WÄCHTER live appPause=" + (schritt.AppPause ? "ja" : "nein") +
                    " appStop=" + (schritt.AppStop ? "ja" : "nein") + " appStumm=" + (schritt.AppStumm ? "ja" : "nein") +
                    " index=" + index + " intervallSek=" + intervall + " lokalTicks=" + faellig +
                    " katalogTicks=" + katalogFrist +
                    " restSek=" + rest.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                    " lokal=" + lokal.Hinweis + " katalog=" + schritt.Playlist.Hinweis);
                if (schritt.Playlist.Wechsel)
                {
                    Log.Schreiben("WÄCHTER live wechsel skin=" + schritt.Playlist.SkinId +
                        " fassung=" + schritt.Playlist.FassungId + " andocken=" + (andocken ? "ja" : "nein"));
                    // The skin is applied with TestDarfDocken set to the saved Andocken value, and
                    // the previous value is restored afterwards.
                    var alt = VideoLauf.TestDarfDocken;
                    VideoLauf.TestDarfDocken = andocken;
                    foreach (var h in SkinManager.Anwenden(schritt.Playlist.SkinId, new IconOptionen(),
                        schritt.Playlist.FassungId, (n, t) => Log.Schreiben("Fortschritt " + n + " " + t)).Hinweise)
                        Log.Schreiben("Hinweis: " + h);
                    VideoLauf.TestDarfDocken = alt;
                }
                string engine = WechselUebergang.Engine(lokal.Abspielen, wirkung.Schritt.DecoderStarten);
                Log.Takt("wechsel", "WECHSEL " + engine + " index=" + index + " gruende=" +
                    string.Join(",", VideoLauf.Gruende()));
                if (lokal.Abspielen)
                {
                    Log.Schreiben("LOKAL wechsel rolle=" + (desktop ? "desktop" : "vorschau") +
                        " pfad=" + lokal.Pfad + " katalog=nein index=" + index + " " + engine);
                    // A non-null result from LokalWaehlen counts as failure, and the host is
                    // started only after a successful selection.
                    if (VideoLauf.LokalWaehlen(lokal.Pfad) == null) VideoLauf.LokalStart(desktop);
                }
                else
                {
                    // When no local change is due, the pause or stop effect from the rules is
                    // applied to the engine. A missing file or one with a different size is only
                    // logged.
                    VideoLauf.EngineAnwenden(wirkung);
                    if (lokal.Lage == "fehlt" || lokal.Lage == "groesse-anders")
                        Log.Schreiben("LOKAL " + lokal.Lage + " id=" + lokal.Id +
                            " kein-ersatz katalog=nein datei-unberuehrt=ja");
                }
            }
            catch (Exception ex) { Log.Schreiben("WÄCHTER " + ex.GetType().Name); }
            finally { Interlocked.Exchange(ref beschaeftigt, 0); }
        }

        static IEnumerable<string> Prozesse()
        {
            var werte = new List<string>();
            Process[] alle;
            // If the process list cannot be read, the rules see an empty list; a process whose
            // name cannot be read is skipped.
            try { alle = Process.GetProcesses(); } catch { return werte; }
            foreach (var p in alle)
            {
                try { werte.Add(p.ProcessName); }
                catch { }
                // Nach dem Auslesen schliessen; die Namensliste braucht kein
                // weiteres Process-Handle.
                finally { try { p.Dispose(); } catch { } }
            }
            return werte;
        }

        /// <summary>
        /// Counts as cached only when the stored entry is a video skin, matches the requested
        /// version if one is given, and its folder exists.
        /// </summary>
        static bool Cache(string id, string fassung)
        {
            var e = SkinZustand.Laden().Finde(id);
            if (e == null || e.Typ != "video") return false;
            if (!string.IsNullOrEmpty(fassung) && e.FassungId != fassung) return false;
            return !string.IsNullOrEmpty(e.Ordner) && System.IO.Directory.Exists(e.Ordner);
        }
    }
}
