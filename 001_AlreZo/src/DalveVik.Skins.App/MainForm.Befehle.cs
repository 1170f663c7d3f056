/*
 * Runs a named-pipe command server. A background thread creates pipe instances in a loop, waits
 * for a client and hands each connection to the thread pool. The pool thread reads one line, runs
 * it through BefehlAusfuehren and writes back one UTF-8 line. befehlAktiv guards start and stop,
 * befehlEnde signals shutdown, and befehlOffen, locked with befehlPipeGate, tracks the open
 * instances so that stopping can dispose them all.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace DalveVik.Skins.App
{
    internal sealed partial class MainForm : NtFenster
    {
        // Befehle von außen (AlreZo.exe /befehl ...): je Verbindung eine Anfragezeile und eine
        // Antwortzeile. Ausgeführt wird auf dem Hauptfaden, so wie der Eintrag im Infobereich.
        internal void BefehlServerStarten()
        {
            // The exchange makes a repeated start a no-op. The reset must come before the thread
            // starts, or a signal left over from an earlier stop would end the new loop at once.
            if (Interlocked.Exchange(ref befehlAktiv, 1) != 0) return;
            befehlEnde.Reset();
            string name = Program.BefehlPipe();
            befehlFaden = new Thread(() => BefehlWarten(name)) { IsBackground = true, Name = "DalveVikBefehl" };
            befehlFaden.Start();
            Log.Schreiben("BEFEHL server an instanzen=" + BefehlInstanzen);
        }

        internal void BefehlServerStoppen()
        {
            // Setting befehlEnde first lets the loop see the shutdown. Disposing the open
            // instances under the lock then ends any pending waits, and Join gives the thread up
            // to 2 s before moving on.
            if (Interlocked.Exchange(ref befehlAktiv, 0) == 0) return;
            befehlEnde.Set();
            lock (befehlPipeGate)
            {
                foreach (var p in befehlOffen) try { p.Dispose(); } catch { }
                befehlOffen.Clear();
                befehlPipe = null;
            }
            befehlFaden.Join(2000);
            Log.Schreiben("BEFEHL server aus befehle=" + BefehleGesamt);
        }

        void BefehlWarten(string name)
        {
            while (!befehlEnde.WaitOne(0))
            {
                NamedPipeServerStream p;
                // Up to BefehlInstanzen instances may exist, with Asynchronous needed for
                // BeginWaitForConnection. An IOException leads to a wait of 200 ms, or until stop,
                // before retrying; any other error ends the thread.
                try { p = new NamedPipeServerStream(name, PipeDirection.InOut, BefehlInstanzen, PipeTransmissionMode.Byte, PipeOptions.Asynchronous); }
                catch (IOException) { befehlEnde.WaitOne(200); continue; } // alle Instanzen belegt
                catch (Exception e) { Log.Schreiben("BEFEHL server fehler " + e.GetType().Name + ": " + e.Message); return; }
                lock (befehlPipeGate)
                {
                    // This check runs under the same lock as stopping. If a stop happened after
                    // the instance was created, the instance is disposed here instead of being
                    // left untracked.
                    if (befehlEnde.WaitOne(0)) { p.Dispose(); return; }
                    befehlPipe = p;
                    befehlOffen.Add(p);
                }
                try
                {
                    var warten = p.BeginWaitForConnection(null, null);
                    // Index 0 means a client connected. Any other result means stop was signalled,
                    // and the stop routine disposes the pipe.
                    if (WaitHandle.WaitAny(new[] { warten.AsyncWaitHandle, befehlEnde }) != 0) return;
                    p.EndWaitForConnection(warten);
                }
                catch (Exception) { BefehlSchliessen(p); continue; }
                // The connection is served on the thread pool, so the loop can create the next
                // instance right away.
                ThreadPool.QueueUserWorkItem(_ => BefehlBedienen(p));
            }
        }

        void BefehlBedienen(NamedPipeServerStream p)
        {
            try
            {
                // Ohne Zeile: die Gegenstelle hat vor dem Senden aufgegeben.
                string zeile = Program.AntwortZeile(p);
                if (zeile == null) return;
                byte[] antwort = Encoding.UTF8.GetBytes(BefehlAusfuehren(zeile) + "\n");
                p.Write(antwort, 0, antwort.Length);
                p.Flush();
                // Waits until the client has read the answer. Platforms without support for this
                // skip the wait.
                try { p.WaitForPipeDrain(); } catch (PlatformNotSupportedException) { }
            }
            catch (Exception e) { Log.Schreiben("BEFEHL server verbindung " + e.GetType().Name); }
            finally { BefehlSchliessen(p); }
        }

        void BefehlSchliessen(NamedPipeServerStream p)
        {
            lock (befehlPipeGate) befehlOffen.Remove(p);
            try { p.Dispose(); } catch { }
        }

        /// <summary>Eine Anfragezeile rein, eine Antwortzeile raus.</summary>
        internal string BefehlAusfuehren(string zeile)
        {
            // Counts every request, including invalid ones.
            Interlocked.Increment(ref BefehleGesamt);
            string fehler = "Unbekannter Befehl.";
            string antwort;
            // The zeigen command skips the argument check. A failed parse keeps the default
            // message "Unbekannter Befehl.", and any rejection answers Ungueltig together with the
            // help text.
            if (!Befehlszeile.AnfrageLesen(zeile, out string befehl, out string arg)
                || (befehl != Befehlszeile.Zeigen && !Befehlszeile.ArgumentPruefen(befehl, arg, out fehler)))
                antwort = BefehlAntwort(Befehlszeile.Ungueltig, fehler + "\r\n" + Befehlszeile.Hilfe);
            else if (befehl == "oeffnen")
                antwort = BefehlOeffnen(arg);
            else
                antwort = (string)Invoke(new Func<string>(() => BefehlAufUi(befehl)));
            // Tabs are replaced so the answer fits on one log line.
            Log.Schreiben("BEFEHL server " + befehl + " antwort=" + antwort.Replace('\t', ' '));
            return antwort;
        }

        string BefehlAufUi(string befehl)
        {
            switch (befehl)
            {
                case "zeigen":
                    TrayOeffnen();
                    return BefehlAntwort(Befehlszeile.Ok, "Das Fenster ist vorn.");
                case "pause":
                    if (!VideoRolleLebt()) return BefehlAntwort(Befehlszeile.Abgelehnt, "Es läuft kein Hintergrund.");
                    TrayPause(true);
                    return BefehlAntwort(Befehlszeile.Ok, "Pausiert.");
                case "weiter":
                    TrayPause(false);
                    return BefehlAntwort(Befehlszeile.Ok, "Die Wiedergabe läuft weiter.");
                case "stumm":
                    // stumm and ton toggle only when the state differs, so repeating either
                    // command changes nothing and still answers Ok.
                    if (!VideoBetrieb.Laden().Stumm) TrayTon();
                    return BefehlAntwort(Befehlszeile.Ok, "Ton aus.");
                case "ton":
                    if (VideoBetrieb.Laden().Stumm) TrayTon();
                    return BefehlAntwort(Befehlszeile.Ok, "Ton an.");
                case "naechstes":
                    var v = VideoBetrieb.Laden();
                    var pl = PlaylistBetrieb.Laden().Aktuell;
                    // Tried in order: the active playlist with more than one entry, then the local
                    // list, then the video list.
                    if (pl.Aktiv && pl.Eintraege.Count > 1) PlaylistWeiter("befehl");
                    else if (v.Lokal != null && v.Lokal.Count > 1) LokalNaechstes();
                    else if (v.Liste != null && v.Liste.Count > 1) NaechstesVideo();
                    else return BefehlAntwort(Befehlszeile.Abgelehnt, "Es gibt keinen nächsten Eintrag.");
                    return BefehlAntwort(Befehlszeile.Ok, "Nächster Eintrag.");
                case "stopp":
                    if (!VideoRolleLebt()) return BefehlAntwort(Befehlszeile.Abgelehnt, "Es läuft kein Hintergrund.");
                    BeideStoppen();
                    TrayText();
                    return BefehlAntwort(Befehlszeile.Ok, "Hintergrund gestoppt. Die App bleibt.");
                default:
                    // Any command that passes the checks but matches no case gets a status line:
                    // the page, the open progress while an opening runs, the rule state and the
                    // playlist state.
                    return BefehlAntwort(Befehlszeile.Ok, "seite=" + SteuerSeiteText
                        + (oeffnenLaeuft != 0 ? " oeffnen=" + oeffnenProzent + "%" : "")
                        + " " + RegelStand() + " " + PlaylistStand());
            }
        }

        // Netzpfade werden auch hier abgewiesen. Prüfen und Kopieren laufen auf diesem Faden,
        // nur das Eintragen auf dem Hauptfaden.
        string BefehlOeffnen(string datei)
        {
            string grund = null;
            bool pruefFehler = false;
            // The path check runs on its own thread with a limit of 3 s. A timeout turns into the
            // reason "zeitlimit", and the checking thread keeps running in the background.
            var pruefer = new Thread(() => { try { grund = Netzpfad.Grund(datei); } catch { pruefFehler = true; } }) { IsBackground = true, Name = "DalveVikPfadServer" };
            pruefer.Start();
            if (!pruefer.Join(3000)) grund = "zeitlimit";
            else if (pruefFehler) return BefehlAntwort(Befehlszeile.Ungueltig, "Der Pfad konnte nicht geprüft werden.");
            if (grund != null) return BefehlAntwort(Befehlszeile.Ungueltig, Netzpfad.Text(grund));
            // Only one opening can run at a time; a second request gets Zeitueberschreitung at
            // once.
            if (Interlocked.CompareExchange(ref oeffnenLaeuft, 1, 0) != 0)
                return BefehlAntwort(Befehlszeile.Zeitueberschreitung, "Es wird schon eine Datei übernommen.");
            try
            {
                oeffnenProzent = 0;
                // Progress goes to oeffnenProzent for the status answer, and the cancel callback
                // watches befehlEnde.
                var v = MedienVorbereiten(datei, (prozent, text) => oeffnenProzent = prozent, () => befehlEnde.WaitOne(0));
                return (string)Invoke(new Func<string>(() =>
                {
                    string kurz = MedienEintragen(v, true);
                    Interlocked.Increment(ref OeffnenFertig);
                    // The answer is Ok only when the result starts with "ok ". videoHinweis, when
                    // set, replaces the short result as the text.
                    return BefehlAntwort(kurz.StartsWith("ok ") ? Befehlszeile.Ok : Befehlszeile.Abgelehnt, videoHinweis ?? kurz);
                }));
            }
            finally { Interlocked.Exchange(ref oeffnenLaeuft, 0); }
        }

        // Der Klient liest höchstens MaxZeile Bytes bis zum Zeilenende.
        static string BefehlAntwort(int code, string text)
        {
            string zeile = Befehlszeile.Antwort(code, text);
            while (Encoding.UTF8.GetByteCount(zeile) >= Befehlszeile.MaxZeile) zeile = zeile.Substring(0, zeile.Length - 50);
            return zeile;
        }
    }
}
