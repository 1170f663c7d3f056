/*
 * Runs and judges a local video playback test along the reader pipeline, and probes which decoder
 * Media Foundation picks for a file. VideoLeserLauf.Runde starts a reader session, measures
 * counters over a one-second running interval and a one-second paused interval, resumes, stops the
 * slot and merges join, phase and interval results into a process exit code. VideoLeserBild and
 * VideoLeserMessung hold pure decision functions that map flags and counts to fixed verdict
 * strings, checked in a fixed order where the first failing check wins. VideoLeserProbe.Lesen
 * builds a Direct3D 11 device manager, opens the file with a source reader, asks for NV12 output
 * and turns the decoder transform's class ID into a verdict string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DalveVik.Skins
{
    /// <summary>
    /// Stateless decision helpers; each returns one of a fixed set of verdict strings and never
    /// throws.
    /// </summary>
    public static class VideoLeserBild
    {
        /// <summary>
        /// Texture format a frame must report in Entscheiden before it is presented; any other
        /// value is rejected as "ablehnen-format".
        /// </summary>
        public const int Nv12 = 103;

        /// <summary>
        /// Checks run from epoch to processor, so the earliest failing one names the result: a
        /// closed epoch that is also paused yields "verwerfen-abbruch", not "verwerfen-pause". A
        /// missing texture and a texture on another device both give "ablehnen-eigentum".
        /// </summary>
        public static string Entscheiden(bool epocheOffen, bool pause, bool sampleDa, bool textur, bool geraetGleich, int texturFormat, bool processorEingang, bool processorAusgang)
        {
            if (!epocheOffen) return "verwerfen-abbruch";
            if (pause) return "verwerfen-pause";
            if (!sampleDa) return "kein-sample";
            if (!textur || !geraetGleich) return "ablehnen-eigentum";
            if (texturFormat != Nv12) return "ablehnen-format";
            if (!processorEingang || !processorAusgang) return "ablehnen-processor";
            return "praesentieren";
        }

        /// <summary>
        /// With the reader path and no engine there is nothing to tear down ("entfaellt"); with an
        /// engine, "shutdown" is returned whether or not the reader path is active.
        /// </summary>
        public static string EngineAbbau(bool readerWeg, bool engineVorhanden)
        {
            if (readerWeg && !engineVorhanden) return "entfaellt";
            if (!engineVorhanden) return "keine-instanz";
            return "shutdown";
        }

        /// <summary>
        /// The reader path wins even when an engine exists; only without it does the engine's
        /// presence decide.
        /// </summary>
        public static string PositionsQuelle(bool readerWeg, bool engineVorhanden)
        {
            if (readerWeg) return "reader";
            if (!engineVorhanden) return "keine-instanz";
            return "engine";
        }
    }

    /// <summary>
    /// Test driver for the reader path, only allowed in the test folder on Windows.
    /// </summary>
    public static class VideoLeserLauf
    {
        /// <summary>
        /// Exit codes: 3 when not in the test folder, not on Windows or when source selection fails
        /// for another reason; 2 when the file is missing or cannot be chosen; 10 when the run
        /// fails; 0 on full success; a teardown decision can return its own code.
        /// </summary>
        public static int Runde(string datei, string sha, string politik)
        {
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP video-weg nur im Testordner"); return 3; }
            if (!VideoDesktopHost.IstWindows) { Log.Schreiben("WEG reader pipeline=kein-windows"); return 3; }
            // A given policy name is written into the stored settings through
            // VideoBetrieb.Speichern before the run, so it outlasts this call; without one the
            // stored policy is only logged.
            if (!string.IsNullOrEmpty(politik))
            {
                VideoEinstellungen einstellungen = VideoBetrieb.Laden();
                einstellungen.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
                VideoBetrieb.Speichern(einstellungen);
                Log.Schreiben("VIDEO politik session=" + einstellungen.DisplayAusPolitik + " produkt-default=pause override=ausdruecklich datei=testordner");
            }
            else Log.Schreiben("VIDEO politik session=" + VideoBetrieb.PolitikName(VideoBetrieb.Laden().DisplayAusPolitik) + " produkt-default=pause override=nein");
            string pfad, hash; long lange;
            // Waehlen returns null on success and fills path, hash and length; any other value is
            // a refusal reason, and only "datei-fehlt" maps to exit code 2.
            string auswahl = VideoLokalWahl.Waehlen(datei, sha, out pfad, out hash, out lange);
            if (auswahl != null) { Log.Schreiben("STOP quelle " + auswahl); return auswahl == "datei-fehlt" ? 2 : 3; }
            // The host's path wish is forced to "reader" for this run and restored in the finally
            // block, even on early returns inside the try.
            string vorher = VideoDesktopHost.WegWunsch;
            VideoDesktopHost.WegWunsch = "reader";
            try
            {
                if (VideoLauf.LokalWaehlen(pfad) != null) return 2;
                VideoHostStand stand = VideoLauf.LokalStart(false);
                Log.Schreiben("WEG ergebnis stand=" + stand + " engineStandard=unveraendert");
                // Any state other than an open reader ends the run with 10 before measurements
                // start.
                if (stand != VideoHostStand.LeserOffen) return 10;
                // Waits at most 10 seconds for the first picture; a timeout does not stop the run
                // but makes the probe fail later.
                bool bild = VideoDesktopHost.LeserBildFertig.WaitOne(10000);
                VideoLeserSitzung sitzung = VideoDesktopHost.LeserSitzungAktiv;
                int kerne = Environment.ProcessorCount;
                // Counters start as defaults and stay so when no session is active, so intervals
                // then compare two default readings.
                ZaehlerGrenze a = new ZaehlerGrenze(), pa = new ZaehlerGrenze(), pb = new ZaehlerGrenze(), b = new ZaehlerGrenze();
                if (sitzung != null) sitzung.ZaehlerLesen(out a);
                // One-second running interval; IntervallLast.Pruefen gets the logical processor
                // count so CPU use can be normalised per core.
                System.Threading.Thread.Sleep(1000);
                if (sitzung != null) sitzung.ZaehlerLesen(out b);
                IntervallUrteil lauf = IntervallLast.Pruefen(a.Stand, b.Stand, kerne);
                IntervallProtokoll("lauf", a, b, kerne, lauf);
                // Releases the decoder to pause, waits up to 2 seconds for the pause to take
                // effect, then measures a second one-second interval that must show no reads and
                // no presents.
                VideoDesktopHost.DecoderFrei();
                bool pause = VideoDesktopHost.LeserPauseAngewendet.WaitOne(2000);
                if (sitzung != null) sitzung.ZaehlerLesen(out pa);
                System.Threading.Thread.Sleep(1000);
                if (sitzung != null) sitzung.ZaehlerLesen(out pb);
                IntervallUrteil ruhe = IntervallLast.Pruefen(pa.Stand, pb.Stand, kerne);
                IntervallProtokoll("pause", pa, pb, kerne, ruhe);
                // Resumes and waits up to 2 seconds for the resume signal; the flag feeds the
                // phase verdict.
                VideoDesktopHost.DecoderWieder();
                bool weiter = VideoDesktopHost.LeserWeiterAngewendet.WaitOne(2000);
                // Polls every 50 ms for up to 3 seconds until at least one frame is presented
                // after the resume.
                System.Diagnostics.Stopwatch warten = System.Diagnostics.Stopwatch.StartNew();
                while (VideoDesktopHost.LeserPresentWeiter < 1 && warten.ElapsedMilliseconds < 3000) System.Threading.Thread.Sleep(50);
                int frames = VideoDesktopHost.LeserPresentVor + VideoDesktopHost.LeserPresentWeiter;
                // The join counter is sampled before stopping so a new join attempt made by
                // StoppenSlot can be told apart from earlier ones.
                int joinsVorher = VideoDesktopHost.JoinVersuche;
                VideoDesktopHost.StoppenSlot("vorschau");
                // Counts as a clean join only if a new attempt happened, it returned, the release
                // reason was thread end and an exit code of 0 was read.
                bool join = VideoDesktopHost.JoinVersuche > joinsVorher && VideoDesktopHost.LetzterJoinZurueck && VideoDesktopHost.LetzteFreigabe == "thread-ende" && VideoDesktopHost.LetzterExitGelesen && VideoDesktopHost.LetzterExitCode == 0;
                // Requires a recorded stop time and a post time no earlier than it.
                bool stopPost = VideoDesktopHost.LeserStoppWandMs >= 0 && VideoDesktopHost.LeserStoppPostWandMs >= VideoDesktopHost.LeserStoppWandMs;
                // Minimum pause is 1000 ms, matching the paused measuring interval.
                string phasenUrteil = VideoLeserMessung.Urteil(VideoDesktopHost.LeserPresentVor, VideoDesktopHost.LeserPresentPause, VideoDesktopHost.LeserPresentWeiter, VideoDesktopHost.LeserPresentNachStopp, pause, weiter, VideoDesktopHost.LeserPauseWandMs, VideoDesktopHost.LeserWeiterWandMs, 1000, stopPost, VideoDesktopHost.LeserPresentAnzahl);
                // Only the class "nachweis-leser-hardware" is subject to HardwareDarf; every other
                // class counts as effective.
                bool effektiv = VideoDecodePfad.HardwareDarf(VideoDesktopHost.LeserDecoderKlasse, VideoDesktopHost.LeserDecoderClsid) || VideoDesktopHost.LeserDecoderKlasse != "nachweis-leser-hardware";
                // The running interval must be valid and show both reads and presents; the paused
                // one must be valid with neither.
                bool lasttest = lauf.Status == "intervall" && lauf.ReadDelta > 0 && lauf.PresentDelta > 0;
                bool ruheTest = ruhe.Status == "intervall" && ruhe.ReadDelta == 0 && ruhe.PresentDelta == 0;
                string probe = phasenUrteil == "ja" && lasttest && ruheTest && effektiv && bild ? "ja" : "intervall";
                // Reason picks the phase verdict first; otherwise the pause interval is named when
                // the running test passed, else the running interval.
                if (probe != "ja") Log.Schreiben("ABBRUCH grund=" + (phasenUrteil != "ja" ? phasenUrteil : (lasttest ? "intervall-pause" : "intervall-lauf")));
                // pauseMs is resume minus pause wall time; the line logs per-phase present counts,
                // their sum beside the raw total, decoder identity and teardown state.
                Log.Schreiben("WEG join=" + (join ? "signal" : "offen") + " phaseVor="+VideoDesktopHost.LeserPresentVor+" phasePause="+VideoDesktopHost.LeserPresentPause+" phaseWeiter="+VideoDesktopHost.LeserPresentWeiter+" phaseStopp="+VideoDesktopHost.LeserPresentNachStopp+" summe="+(VideoDesktopHost.LeserPresentVor+VideoDesktopHost.LeserPresentPause+VideoDesktopHost.LeserPresentWeiter+VideoDesktopHost.LeserPresentNachStopp)+" roh="+VideoDesktopHost.LeserPresentAnzahl+" pauseMs=" + (VideoDesktopHost.LeserWeiterWandMs - VideoDesktopHost.LeserPauseWandMs) + " frames=" + frames + " pid=" + VideoDesktopHost.LeserRessourcePid + " ressourcePause=" + VideoDesktopHost.LeserRessourcePause + " ressourceLauf=" + VideoDesktopHost.LeserRessourceLauf + " geraet=" + VideoDesktopHost.LeserGeraetEigen + " klasse=" + (string.IsNullOrEmpty(VideoDesktopHost.LeserDecoderKlasse) ? "nicht-gelesen" : VideoDesktopHost.LeserDecoderKlasse) + " clsid=" + (string.IsNullOrEmpty(VideoDesktopHost.LeserDecoderClsid) ? "nicht-gelesen" : VideoDesktopHost.LeserDecoderClsid) + " bild=" + (bild ? "ja" : "nein") + " phase=" + phasenUrteil + " lauf=" + lauf.Status + " pauseIntervall=" + ruhe.Status + " abbau=" + (VideoDesktopHost.LeserAbbauOffen != 0 ? "offen" : "frei") + " probe=" + probe + " effizienz=nein ton=nein gpu=nein");
                // An open teardown overrides every other result and ends the run with a code from
                // AbbauEntscheid.
                if (VideoDesktopHost.LeserAbbauOffen != 0)
                {
                    FolgeErgebnis fb = AbbauEntscheid.Entscheiden(AbbauEntscheid.AusHost(true, VideoDesktopHost.LetzterExitGelesen, VideoDesktopHost.LetzterExitCode, VideoDesktopHost.ExitLesung, "final", false, false, true));
                    // Exit codes of zero or below become 10 so an open teardown never reports
                    // success; for example -1 and 0 give 10, while 4 stays 4.
                    int abbruch = fb.ProzessExit < 0 || fb.ProzessExit == 0 ? 10 : fb.ProzessExit;
                    Log.Schreiben(AbbauEntscheid.Zeile("SPIELER", fb));
                    Log.Schreiben("ABBRUCH grund=" + fb.Grund + " exit=" + abbruch + " folgestart=nein");
                    return abbruch;
                }
                // Success also needs a non-negative present HRESULT from the host.
                return join && probe == "ja" && VideoDesktopHost.LeserPresentHr >= 0 ? 0 : 10;
            }
            finally { VideoDesktopHost.WegWunsch = vorher; }
        }

        /// <summary>
        /// Writes three log lines: counter state at start, at end, then the interval verdict with
        /// CPU, read, present and memory figures.
        /// </summary>
        private static void IntervallProtokoll(string id, ZaehlerGrenze anfang, ZaehlerGrenze ende, int kerne, IntervallUrteil u)
        {
            Log.Schreiben(ZaehlerProtokoll.Zeile(id, "anfang", anfang));
            Log.Schreiben(ZaehlerProtokoll.Zeile(id, "ende", ende));
            Log.Schreiben("INTERVALL id=" + id + " status=" + u.Status + " grund=" + u.Grund + " wandMs=" + u.WandMs + " cpuDeltaMs=" + u.CpuDeltaMs + " prozentEinKern=" + u.ProzentEinKern + " prozentNormiert=" + u.ProzentNormiert + " read=" + u.ReadDelta + " present=" + u.PresentDelta + " arbeit=" + u.ArbeitAnfang + "/" + u.ArbeitEnde + " privat=" + u.PrivatAnfang + "/" + u.PrivatEnde + " logischeProzessoren=" + kerne + " effizienz=nein gpu=nein");
        }
    }

    /// <summary>
    /// Pure verdict functions for phase counts, end handling, seek waits and time budget; checks
    /// are ordered and the first hit returns.
    /// </summary>
    public static class VideoLeserMessung
    {
        /// <summary>
        /// Example: before 30, pause 0, resume 25, stop 0, raw 55, both signals and stop order set,
        /// pause at 1000 ms and resume at 2100 ms gives 1100 ≥ 1000 and "ja"; resume at 1900 ms
        /// gives 900 and "pausefrist". A phase sum unequal to the raw count is checked first.
        /// </summary>
        public static string Urteil(int presentVor, int presentPause, int presentWeiter, int presentStopp, bool pauseAngewendet, bool weiterAngewendet, long pauseWandMs, long weiterWandMs, long mindestPauseMs, bool stoppVorPost, int rohPresent)
        {
            if (presentVor + presentPause + presentWeiter + presentStopp != rohPresent) return "widerspruch";
            if (presentPause != 0 || presentStopp != 0) return "grenze";
            if (!pauseAngewendet || !weiterAngewendet || !stoppVorPost) return "reihenfolge";
            if (presentVor < 1 || presentWeiter < 1) return "fehlt";
            if (weiterWandMs - pauseWandMs < mindestPauseMs) return "pausefrist";
            return "ja";
        }

        /// <summary>
        /// A closed or missing reader takes priority over a reached target; once duration is read
        /// and the target is not reached the result is "suchen-ende" whatever endeGesehen holds.
        /// </summary>
        public static string Endauftrag(bool geschlossen, bool leserDa, bool endeGesehen, bool dauerVersucht, bool dauerGelesen, bool zielErreicht)
        {
            if (geschlossen || !leserDa) return "kein-leser";
            if (zielErreicht) return "fertig";
            if (!dauerVersucht) return "dauer-lesen";
            if (!dauerGelesen) return "dauer-nicht-gelesen";
            if (!endeGesehen) return "suchen-ende";
            return "suchen-ende";
        }

        /// <summary>
        /// A duration attempt of 2 wins even over a reached target; the deadline counts as passed
        /// when elapsed equals it, e.g. 5000 of 5000 ms gives "frist-ziel".
        /// </summary>
        public static string Suchwarte(bool zielErreicht, int dauerVersuch, long vergangenMs, long fristMs)
        {
            if (dauerVersuch == 2) return "dauer-nicht-gelesen";
            if (zielErreicht) return "ziel";
            if (vergangenMs >= fristMs) return "frist-ziel";
            return "warten";
        }

        /// <summary>
        /// Budget left is supervision time minus process age minus join time; for example 30000 −
        /// 20000 − 2000 = 8000 is below a seek deadline of 10000, giving "budget-prozess". A
        /// negative age or non-positive supervision time means the age was not read.
        /// </summary>
        public static string Rest(int prozessAlterMs, int aufsichtMs, int joinMs, int suchFristMs)
        {
            if (prozessAlterMs < 0 || aufsichtMs <= 0) return "alter-nicht-gelesen";
            if (aufsichtMs - prozessAlterMs - joinMs < suchFristMs) return "budget-prozess";
            return "such-warte";
        }

        /// <summary>
        /// A failed phase verdict is passed through with a prefix, e.g. "grenze" becomes
        /// "phase-grenze"; loop checks need at least two ends and two restarts before budget, end
        /// order, duration and frame checks.
        /// </summary>
        public static string Gesamt(string phase, bool framesGenug, bool dauerGelesen, bool zielErreicht, int endeAnzahl, int neuanfangAnzahl, bool prerollGetaktet, bool fristAbgelaufen, bool endauftrag, bool budgetOffen)
        {
            if (phase != "ja") return "phase-" + phase;
            if (endeAnzahl < 2) return "schleife-fehlt";
            if (neuanfangAnzahl < 2) return "neuanfang-wenig";
            if (budgetOffen) return "budget-prozess";
            if (!endauftrag) return "endauftrag-fehlt";
            if (!dauerGelesen) return "dauer-nicht-gelesen";
            if (!framesGenug) return "frames-wenig";
            if (prerollGetaktet) return "preroll-takt";
            if (!zielErreicht && fristAbgelaufen) return "frist-ziel";
            if (!zielErreicht) return "seek-ziel-verfehlt";
            return "ja";
        }
    }

    /// <summary>
    /// Opens a file with a Media Foundation source reader to find which decoder transform is used,
    /// with the frame size and whether a Direct3D device manager could be attached.
    /// </summary>
    public static class VideoLeserProbe
    {
        /// <summary>
        /// Fakt is the verdict and Clsid the decoder class ID in "D" format; both stay
        /// "nicht-gelesen" until read. Groesse is true only when width and height are both
        /// positive.
        /// </summary>
        public struct Ergebnis
        {
            public string Fakt;
            public string Clsid;
            public bool Manager;
            public int Breite;
            public int Hoehe;
            public bool Groesse;
            public int HardwareAnzahl;
        }

        /// <summary>
        /// COM interface used only to read the class ID of the decoder transform; PreserveSig
        /// returns the HRESULT instead of throwing.
        /// </summary>
        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        [System.Runtime.InteropServices.Guid("0000010c-0000-0000-C000-000000000046")]
        internal interface IPersistKlasse
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int GetClassID(out Guid clsid);
        }

        /// <summary>
        /// Native entry points and the reader interface; the reader comes back as a raw pointer and
        /// is wrapped by the caller.
        /// </summary>
        internal static class Quelle
        {
            [System.Runtime.InteropServices.DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType")]
            public static extern int MFCreateMediaType(out IMFAttributes type);
            [System.Runtime.InteropServices.DllImport("mfreadwrite.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "MFCreateSourceReaderFromURL")]
            public static extern int MFCreateSourceReaderFromURL(string url, IMFAttributes attr, out IntPtr reader);

            [System.Runtime.InteropServices.ComImport]
            [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
            [System.Runtime.InteropServices.Guid("7b981cf0-560e-4116-9875-b099895f23d7")]
            public interface ILeser
            {
                void GetStreamSelection(uint index, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] out bool selected);
                void SetStreamSelection(uint index, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool selected);
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
                int GetNativeMediaType(uint index, uint typeIndex, out IMFAttributes type);
                void GetCurrentMediaType(uint index, out IMFAttributes type);
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
                int SetCurrentMediaType(uint index, IntPtr reserved, IMFAttributes type);
                void SetCurrentPosition(ref Guid format, IntPtr position);
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
                int ReadSample(uint index, uint flags, IntPtr actual, IntPtr sampleFlags, IntPtr timestamp, IntPtr sample);
                void Flush(uint index);
                void GetServiceForStream(uint index, ref Guid service, ref Guid riid, out IntPtr obj);
                void GetPresentationAttribute(uint index, ref Guid key, IntPtr value);
                void SetNativeMediaType(uint index, IMFAttributes type, out uint streamFlags);
                void AddTransformForStream(uint index, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] object transform);
                void RemoveAllTransformsForStream(uint index);
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
                int GetTransformForStream(uint index, uint transformIndex, out Guid category, out IntPtr transform);
            }
        }

        /// <summary>
        /// Order matters: Media Foundation is started, reader attributes and an optional device
        /// manager are set up before the reader is created, since the reader takes them at
        /// creation. Every exit goes through the finally block, which releases native pointers and
        /// shuts Media Foundation down if it was started.
        /// </summary>
        public static Ergebnis Lesen(string datei)
        {
            Ergebnis erg = new Ergebnis { Fakt = "nicht-gelesen", Clsid = "nicht-gelesen" };
            if (!VideoDesktopHost.IstWindows || string.IsNullOrEmpty(datei)) return erg;
            // Hardware class IDs are listed before startup so every return, including early ones
            // via Fertig, reports their count.
            List<Guid> hardware = NativeMf.HardwareClsids();
            erg.HardwareAnzahl = hardware.Count;
            IntPtr device = IntPtr.Zero, kontext = IntPtr.Zero, manager = IntPtr.Zero;
            object ifManager = null, ifLeser = null;
            bool shutdown = false;
            try
            {
                // shutdown is set only after a successful start, so MFShutdown is paired with it
                // in the finally block.
                if (NativeMf.MFStartup(0x00020070, 0) < 0) return Fertig(erg, hardware.Count);
                shutdown = true;
                IMFAttributes attr;
                if (NativeMf.MFCreateAttributes(out attr, 4) < 0 || attr == null) return Fertig(erg, hardware.Count);
                Guid hardwareTransformId = new Guid("a634a91c-822b-41b9-a494-4de4643612b0");
                // Set on the attribute store before the reader exists; setting it afterwards would
                // have no effect on this reader.
                attr.SetUINT32(ref hardwareTransformId, 1);
                uint flags = 0x00000820;
                int erzeug = NativeMf.D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, flags, NativeMf.FeatureLevels, (uint)NativeMf.FeatureLevels.Length, 7, out device, out _, out kontext);
                // If device creation with the first flag set fails, it is retried once with a
                // smaller flag set.
                if (erzeug < 0 || device == IntPtr.Zero)
                {
                    flags = 0x00000020;
                    erzeug = NativeMf.D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, flags, NativeMf.FeatureLevels, (uint)NativeMf.FeatureLevels.Length, 7, out device, out _, out kontext);
                }
                if (erzeug >= 0 && device != IntPtr.Zero && NativeMf.MFCreateDXGIDeviceManager(out uint token, out manager) >= 0 && manager != IntPtr.Zero)
                {
                    ifManager = Marshal.GetObjectForIUnknown(manager);
                    IMFDXGIDeviceManager verwalter = ifManager as IMFDXGIDeviceManager;
                    object da = Marshal.GetObjectForIUnknown(device);
                    // A missing manager interface yields -1, which skips attaching it; the device
                    // wrapper is released right away, while the raw device pointer is kept until
                    // the finally block.
                    int reset = verwalter == null ? -1 : verwalter.ResetDevice(da, token);
                    Marshal.ReleaseComObject(da);
                    if (reset >= 0)
                    {
                        Guid managerId = new Guid("ec822da2-e1e9-4b29-a0d8-563c719f5269");
                        // Manager becomes true only if the manager was stored in the reader
                        // attributes.
                        if (attr.SetUnknown(ref managerId, ifManager) >= 0) erg.Manager = true;
                    }
                }
                int hr = Quelle.MFCreateSourceReaderFromURL(datei, attr, out IntPtr readerPtr);
                // The attribute store is released whether or not the reader was created; the
                // reader keeps what it needs.
                Marshal.ReleaseComObject(attr);
                if (hr < 0 || readerPtr == IntPtr.Zero) { Log.Schreiben("DECODE leser hr=0x" + hr.ToString("X8") + " pipeline=source-reader"); return Fertig(erg, hardware.Count); }
                ifLeser = Marshal.GetObjectForIUnknown(readerPtr);
                // The wrapper holds its own reference, so the raw reader pointer can be released
                // at once.
                Marshal.Release(readerPtr);
                Quelle.ILeser leser = ifLeser as Quelle.ILeser;
                if (leser == null) return Fertig(erg, hardware.Count);
                // Stream selector held in erster and used for every per-stream call below.
                uint erster = 0xFFFFFFFC;
                if (leser.GetNativeMediaType(erster, 0, out IMFAttributes nativ) >= 0 && nativ != null)
                {
                    try
                    {
                        Guid groesseId = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
                        nativ.GetUINT64(ref groesseId, out ulong wert);
                        // High 32 bits are the width, low 32 the height; for 1920×1080 the value
                        // is (1920 << 32) | 1080.
                        erg.Breite = (int)(wert >> 32); erg.Hoehe = (int)(wert & 0xFFFFFFFFu);
                        erg.Groesse = erg.Breite > 0 && erg.Hoehe > 0;
                    }
                    catch { }
                    Guid subtype = Guid.Empty, subtypeId = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
                    try { nativ.GetGUID(ref subtypeId, out subtype); } catch { }
                    // Stays false when the subtype could not be read, since it then remains
                    // Guid.Empty.
                    bool eingang = subtype == new Guid(0x34363248, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
                    if (Quelle.MFCreateMediaType(out IMFAttributes ausgang) >= 0)
                    {
                        Guid videoTyp = new Guid("73646976-0000-0010-8000-00AA00389B71");
                        Guid majorId = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
                        Guid nv12 = new Guid("3231564E-0000-0010-8000-00AA00389B71");
                        ausgang.SetGUID(ref majorId, ref videoTyp);
                        ausgang.SetGUID(ref subtypeId, ref nv12);
                        // Packs the size in the same high/low layout it was read from.
                        if (erg.Groesse) { Guid groesse = new Guid("1652c33d-d6b2-4012-b834-72030849a37d"); ausgang.SetUINT64(ref groesse, ((ulong)(uint)erg.Breite << 32) | (uint)erg.Hoehe); }
                        // The HRESULT is only logged; a refused NV12 output does not stop the
                        // probe.
                        int ausgangsHr = leser.SetCurrentMediaType(erster, IntPtr.Zero, ausgang);
                        Log.Schreiben("DECODE ausgang hr=0x" + ausgangsHr.ToString("X8") + " subtype=NV12 pipeline=source-reader");
                        Marshal.ReleaseComObject(ausgang);
                    }
                    // Only the first transform on the stream is inspected.
                    int transformHr = leser.GetTransformForStream(erster, 0, out Guid kategorie, out IntPtr transformPtr);
                    bool clsidGelesen = false, microsoftH264 = false, mfHardware = false;
                    if (transformHr >= 0 && transformPtr != IntPtr.Zero)
                    {
                        IPersistKlasse persist = Marshal.GetObjectForIUnknown(transformPtr) as IPersistKlasse;
                        if (persist == null)
                            Log.Schreiben("DECODE clsid grund=persist-fehlt pipeline=source-reader");
                        else
                        {
                            Guid clsid;
                            int clsidHr = persist.GetClassID(out clsid);
                            // mfHardware is true when the class ID is in the hardware list read at
                            // start; the ID is also compared with the known software H.264
                            // decoder.
                            if (clsidHr >= 0) { clsidGelesen = true; erg.Clsid = clsid.ToString("D"); mfHardware = hardware.Contains(clsid); microsoftH264 = clsid == VideoDecodePfad.MicrosoftH264; }
                            else Log.Schreiben("DECODE clsid hr=0x" + clsidHr.ToString("X8") + " pipeline=source-reader");
                            Marshal.ReleaseComObject(persist);
                        }
                        // The raw transform pointer is released after its wrapper.
                        Marshal.Release(transformPtr);
                    }
                    Log.Schreiben("DECODE transform hr=0x" + transformHr.ToString("X8") + " pipeline=source-reader engine=nein");
                    bool hardwareKategorie = kategorie == new Guid("d6c02d4b-6833-45b4-971a-05a4b04bab91");
                    // A read class ID outside the expected category gives
                    // "keine-decoder-kategorie"; otherwise Fakt decides, and its second argument
                    // is true only when the ID was read and the category matches.
                    erg.Fakt = !clsidGelesen || hardwareKategorie ? VideoDecodePfad.Fakt(clsidGelesen, clsidGelesen && hardwareKategorie, eingang, mfHardware, microsoftH264, erg.Manager, hardware.Count) : "keine-decoder-kategorie";
                    Marshal.ReleaseComObject(nativ);
                }
                // If no native type could be read, Fakt is still "nicht-gelesen" and is computed
                // from the manager flag and hardware count alone.
                if (erg.Fakt == "nicht-gelesen") erg.Fakt = VideoDecodePfad.Fakt(false, false, false, false, false, erg.Manager, hardware.Count);
                return erg;
            }
            catch (Exception fehler)
            {
                // Only the exception type name is logged; the verdict is rebuilt as if nothing
                // about the decoder was read.
                Log.Schreiben("DECODE leser fehler=" + fehler.GetType().Name + " pipeline=source-reader");
                erg.Fakt = VideoDecodePfad.Fakt(false, false, false, false, false, erg.Manager, erg.HardwareAnzahl);
                return erg;
            }
            finally
            {
                // Release errors on the wrappers are swallowed so the raw pointers and MFShutdown
                // are still reached.
                if (ifLeser != null) try { Marshal.ReleaseComObject(ifLeser); } catch { }
                if (ifManager != null) try { Marshal.ReleaseComObject(ifManager); } catch { }
                if (manager != IntPtr.Zero) Marshal.Release(manager);
                if (kontext != IntPtr.Zero) Marshal.Release(kontext);
                if (device != IntPtr.Zero) Marshal.Release(device);
                if (shutdown) NativeMf.MFShutdown();
            }
        }
        /// <summary>
        /// Common early-exit path: records the hardware count and sets a verdict built only from
        /// the manager flag and that count.
        /// </summary>
        private static Ergebnis Fertig(Ergebnis erg, int anzahl) { erg.HardwareAnzahl = anzahl; erg.Fakt = VideoDecodePfad.Fakt(false, false, false, false, false, erg.Manager, anzahl); return erg; }
    }
}
