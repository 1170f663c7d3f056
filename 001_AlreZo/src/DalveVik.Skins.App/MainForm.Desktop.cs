/*
 * Handles the desktop-background side of the main form: starting a local video file, choosing what
 * each screen shows, and running the playlist clock. VideoLokal gives every start a rising number
 * and writes it into the shared fields katalogStartGueltig, playlistArbeit and lokalStartNr. It
 * then selects and starts the file on a background thread, and DesktopStartFertig, back on the UI
 * thread, accepts the result only if katalogStartGueltig still holds that number. The screen
 * methods load VideoEinstellungen, change the mode or per-screen content, save it, and restart
 * whatever is running through BildschirmeNeuAnwenden. A one-second timer drives PlaylistTick, and
 * while playlistArbeit is nonzero no playlist change is started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DalveVik.Skins.App {

    internal sealed partial class MainForm : NtFenster {

        // ------------------------------------------------------------------
        // Start einer Wahl: der gewählte Satz der sichtbaren Videoseite
        // (rolle=desktop). Schalter, Abspielen, Datei-Neuladen und Playlist
        // rufen das.
        // ------------------------------------------------------------------
        private void VideoLokal(bool desktop, Action<bool, string> fertig, string katalogStoppen = null)
        {
            // With desktop false the call is handed to VideoLokalSofort and returns at once, so no
            // start number is drawn and none of the shared start fields change.
            if (!desktop) { VideoLokalSofort(false); return; }
            string pfad = videoLokal;
            // A missing path or a file that no longer exists ends here: the hint is set, the
            // callback (which may be null) gets false, and no thread is created.
            if (string.IsNullOrEmpty(pfad) || !File.Exists(pfad)) {
                videoHinweis = "Keine Datei. Desktop bleibt aus.";
                Log.Schreiben("VIDEO lokal fehlt katalog=nein rolle=desktop");
                if (fertig != null) fertig(false, videoHinweis);
                return;
            }
            var uhr = Stopwatch.StartNew();
            // Each call gets a unique, rising number; if two calls arrive quickly and get 7 and 8,
            // only 8 remains in katalogStartGueltig, so the result of start 7 is later discarded.
            int nr = Interlocked.Increment(ref katalogStartNr);
            // Diese Wahl ist die einzig gültige. Alle späteren Rückmeldungen,
            // auch ein sehr langsamer Katalogstart, dürfen den Sieger danach
            // nicht mehr ersetzen.
            VideoDesktopHost.UnterGate(() => Volatile.Write(ref katalogStartGueltig, nr));
            // A nonzero playlistArbeit makes PlaylistFrei refuse new playlist actions and makes
            // PlaylistTick skip its clock work until DesktopStartFertig clears this number.
            Interlocked.Exchange(ref playlistArbeit, nr);
            // lokalStartNr is read by StartStand and released only by compare-exchange against
            // this same number.
            Volatile.Write(ref lokalStartNr, nr);
            LetzteKatalogStartNr = nr;
            DesktopStartsGesamt++;
            // The artificial delay applies only in diagnosis mode and runs on the worker before
            // the validity check, so a newer start can overtake this one in a test.
            int verz = Pfade.Diagnose ? KatalogTestVerzoegerungMs : 0;
            videoHinweis = "";
            Log.Schreiben("DESKTOPSTART startNr=" + nr + " datei=" +
                Path.GetFileName(pfad) + " uiMs=" + uhr.ElapsedMilliseconds + " weg=hintergrund");
            // Selecting and starting the file happens off the UI thread; as a background thread it
            // does not keep the process alive on exit.
            var t = new Thread(() => {
                VideoHostStand stand = VideoHostStand.DateiFehler;
                string fehler = null;
                long wahl = 0, dauer = 0;
                var uhr2 = Stopwatch.StartNew();
                // The registered condition compares katalogStartGueltig with this call's nr, so it
                // turns false once a newer start or KatalogStartVerwerfen changes the field; the
                // finally block removes it again.
                VideoLauf.StartBedingungSetzen(() => Volatile.Read(ref katalogStartGueltig) == nr);
                try {
                    VideoLauf.StartSperreAbwarten();
                    if (verz > 0) Thread.Sleep(verz);
                    // A start that is no longer valid, or whose optional catalog stop does not
                    // succeed, ends as Verworfen without any file being selected.
                    if (!VideoLauf.StartGilt()) stand = VideoHostStand.Verworfen;
                    else if (katalogStoppen != null && !VideoLauf.StoppenWennGilt(katalogStoppen))
                        stand = VideoHostStand.Verworfen;
                    else {
                        string reserviert, sha; long bytes;
                        // A null return means success; any other value is the error text, and the
                        // reserved name, not the original path, is what gets started.
                        fehler = VideoLokalWahl.Waehlen(pfad, null,
                            out reserviert, out sha, out bytes);
                        // wahl is the time up to the end of selection and dauer the time spent
                        // after it; both go into the log line below.
                        wahl = uhr2.ElapsedMilliseconds;
                        if (fehler == null) {
                            Log.Schreiben("VIDEO lokal gewaehlt bytes=" + bytes + " sha256=" + sha +
                                " shaGemerkt=" + (VideoLokalWahl.ShaAusCache ? "ja" : "nein") +
                                " katalog=nein trust=kein-katalog signatur=nein datei=" + reserviert +
                                " startNr=" + nr);
                            stand = VideoLauf.LokalStart(true, reserviert);
                        }
                        dauer = uhr2.ElapsedMilliseconds - wahl;
                    }
                } catch (Exception ex) {
                    // A non-null fehler makes DesktopStartFertig report failure no matter which
                    // state stand holds.
                    fehler = ex.GetType().Name;
                    // Line breaks are flattened and the text is cut at 1500 characters so the
                    // whole exception stays on one log line.
                    string ausnahme = ex.ToString().Replace("\r", "").Replace("\n", " | ");
                    Log.Schreiben("DESKTOPSTART fehler startNr=" + nr + " " +
                        ausnahme.Substring(0, Math.Min(1500, ausnahme.Length)));
                } finally { VideoLauf.StartBedingungSetzen(null); }
                Log.Schreiben("VIDEO lokal ui rolle=desktop wahlMs=" + wahl + " startMs=" +
                    dauer + " shaGemerkt=" + (VideoLokalWahl.ShaAusCache ? "ja" : "nein") +
                    " startNr=" + nr + " faden=hintergrund stand=" + stand);
                try {
                    // The result is handed back to the UI thread, where DesktopStartFertig decides
                    // whether this start won.
                    BeginInvoke(new Action(() =>
                        DesktopStartFertig(nr, pfad, stand, fehler, fertig)));
                } catch (Exception) {
                    // If posting to the form fails, the fields are released here instead;
                    // compare-exchange resets each one only while it still holds this nr, so
                    // values of a newer start stay untouched.
                    Interlocked.CompareExchange(ref playlistArbeit, 0, nr);
                    Interlocked.CompareExchange(ref katalogStartGueltig, 0, nr);
                    Interlocked.CompareExchange(ref lokalStartNr, 0, nr);
                }
            }) { IsBackground = true, Name = "DalveVikDesktopStart" };
            t.Start();
        }

        private void DesktopStartFertig(int nr, string pfad, VideoHostStand stand, string fehler,
            Action<bool, string> fertig)
        {
            // Both fields are cleared only if they still carry this start's number.
            Interlocked.CompareExchange(ref playlistArbeit, 0, nr);
            Interlocked.CompareExchange(ref lokalStartNr, 0, nr);
            // The test both clears katalogStartGueltig and checks that it held nr; if a newer
            // start or KatalogStartVerwerfen replaced it, or the worker reported Verworfen, the
            // start counts as discarded and the callback is not called.
            if (Interlocked.CompareExchange(ref katalogStartGueltig, 0, nr) != nr ||
                stand == VideoHostStand.Verworfen) {
                DesktopStartsVerworfen++;
                DesktopStartLetzter = nr + ":verworfen";
                KatalogErgebnisMerken(nr, false, "Der Wechsel wurde durch eine neuere Wahl ersetzt.");
                Log.Schreiben("DESKTOPSTART verworfen startNr=" + nr + " stand=" + stand +
                    " lebt=" + (VideoDesktopHost.RolleLebt("desktop") ? "ja" : "nein"));
                return;
            }
            // Success needs no error and one of these four states; any other state produces a hint
            // from Alltag.Handlung on the state's name.
            bool ok = fehler == null && (stand == VideoHostStand.LaeuftSpiegel ||
                stand == VideoHostStand.GestartetSoftware ||
                stand == VideoHostStand.PausiertVorBild ||
                stand == VideoHostStand.LeserOffen);
            // The flag only ever goes from false to true here; a later failure leaves it set.
            videoJeGestartet |= ok;
            string text = ok ? "" : fehler != null ? "Datei nicht verwendbar. Desktop bleibt aus."
                : Alltag.Handlung(stand.ToString());
            videoHinweis = text;
            if (ok) {
                // Only a successful start records the path under the "lokal:" prefix and clears
                // reparaturNeustart.
                EinzelMerken("lokal:" + pfad);
                reparaturNeustart = null;
            }
            DesktopStartLetzter = nr + ":" + (ok ? "ok" : "fehler") + ":" + stand;
            // The result is stored under its start number; a failure without text is recorded as
            // "Start fehlgeschlagen.".
            KatalogErgebnisMerken(nr, ok,
                ok ? "video " + LokalAnzeigeName(pfad) :
                string.IsNullOrEmpty(text) ? "Start fehlgeschlagen." : text);
            Log.Schreiben("DESKTOPSTART fertig startNr=" + nr + " ok=" + (ok ? "ja" : "nein") +
                " stand=" + stand + (fehler != null ? " fehler=" + fehler : ""));
            // An exception in the caller's callback is logged and swallowed so the page refresh
            // below still happens.
            try { if (fertig != null) fertig(ok, text); }
            catch (Exception ex) { Log.Schreiben("DESKTOPSTART rueckmeldung fehler " +
                ex.GetType().Name + ": " + ex.Message); }
            // The page is redrawn only when the video or info page is showing.
            if (seite == "video" || seite == "info") Zeigen(seite);
        }

        private List<GalerieEintrag> MonitorKandidaten()
        {
            // Video sources for a screen: own entries with a path, or loaded catalog entries whose
            // instance type is "video"; pictures of both kinds are excluded.
            return GalerieListe().Where(g => g != null && !g.Fehlt && !g.IstBild && !g.KatalogBild &&
                ((!g.Katalog && !string.IsNullOrEmpty(g.Pfad)) ||
                 (g.Katalog && g.Geladen && g.Inst != null && g.Inst.Typ == "video"))).ToList();
        }

        // Bilder je Bildschirm: jeder Bildschirm kann ein EIGENES BILD als
        // Hintergrund zeigen statt eines Videos.
        private List<GalerieEintrag> MonitorBilder()
        {
            // Own pictures need a path; catalog pictures must be loaded and have an instance of
            // type "wallpaper".
            return GalerieListe().Where(g => g != null && !g.Fehlt &&
                ((g.IstBild && !string.IsNullOrEmpty(g.Pfad)) ||
                 (g.KatalogBild && g.Geladen && g.Inst != null && g.Inst.Typ == "wallpaper"))).ToList();
        }

        private static string KandidatText(GalerieEintrag g)
        {
            // IstBild is tested first, then KatalogBild, then Katalog, so the first matching flag
            // decides the suffix.
            return g.Titel + (g.IstBild ? " · Eigenes Bild"
                : g.KatalogBild ? " · Katalog-Bild" : g.Katalog ? " · Katalog-Video" : " · Eigenes Video");
        }

        private void BildschirmGruppe(Zeilen z)
        {
            VideoEinstellungen cfg = VideoBetrieb.Laden();
            List<MonitorBildschirm> bildschirme = VideoDesktopHost.VideoBildschirme.Echt();
            // The stored mode is passed through ModusPruefen before it is looked up in
            // MonitorPlan.Modi.
            string aktuell = MonitorPlan.ModusPruefen(cfg.Bildschirme);
            z.Gruppe("Bildschirme", bildschirme.Count < 2
                ? "Erkannt: 1 Bildschirm. Mit einem zweiten Bildschirm kannst du hier wählen, was er zeigt."
                : "Erkannt: " + bildschirme.Count + " Bildschirme. Jeder Bildschirm kann ein Video oder ein Bild zeigen. Weitere Bildschirme spielen immer ohne Ton, damit nichts doppelt klingt.");
            // IndexOf gives -1 for a mode not in the list, and Max turns that into 0, so the first
            // mode is preselected.
            int aktionsIndex = System.Math.Max(0, System.Array.IndexOf(MonitorPlan.Modi, aktuell));
            string aktionsLabel = "Bei mehreren Bildschirmen";
            string aktionsHint = "Gleiches oder eigenes Video je Bildschirm braucht je Bildschirm einen eigenen Decoder (mehr Grafikleistung). Standard: ein Video über alle.";
            z.Wahl(aktionsLabel, aktionsHint, MonitorPlan.ModusTexte, aktionsIndex, i => {
                // A negative choice index is clamped to 0; BildschirmModus saves the mode and
                // restarts the running background.
                BildschirmModus(MonitorPlan.Modi[System.Math.Max(0, i)], "einstellung");
                Zeigen("info");
            });
            // Per-screen choosers appear only in mode "je" and with at least two detected screens.
            if (aktuell == "je" && bildschirme.Count >= 2) {
                // Der Hauptbildschirm bekommt nur Bilder, die anderen Videos und Bilder.
                List<GalerieEintrag> bilder = MonitorBilder();
                List<GalerieEintrag> quellen = MonitorKandidaten().Concat(bilder).ToList();
                for (int i = 0; i < bildschirme.Count; i++) {
                    MonitorBildschirm m = bildschirme[i];
                    // Screen 0 is offered pictures only; every other screen gets videos followed
                    // by pictures.
                    List<GalerieEintrag> kand = i == 0 ? bilder : quellen;
                    // Position 0 of the chooser stands for empty content, so chooser index si
                    // refers to kand[si - 1].
                    string[] texte = new[] { i == 0 ? "Das gewählte Video" : "Wie der Hauptbildschirm" }
                        .Concat(kand.Select(KandidatText)).ToArray();
                    MonitorZuordnung zu = cfg.Monitore.FirstOrDefault(x => x != null && x.Schluessel == m.Schluessel);
                    // If the saved content matches kand[2], idx is 3; with no saved entry or no
                    // match (FindIndex gives -1), idx is 0, the "same as main" choice.
                    int idx = zu == null ? 0 : 1 + kand.FindIndex(g => g.Schluessel == zu.Inhalt);
                    // The for-loop variable is shared by all iterations, so the lambda needs its
                    // own copy of the screen index.
                    int bi = i;
                    z.Wahl("Bildschirm " + (i + 1),
                        m.Breite + " × " + m.Hoehe + " · " + (m.Geraet ?? "").Replace(@"\\.\", "") +
                        (i == 0 ? " · Hauptbildschirm" : ""), texte, System.Math.Max(0, idx), si => {
                        // Choosing position 0 stores an empty key, which means the screen shows
                        // the same as the main screen.
                        MonitorInhaltSetzen(bi, si <= 0 ? "" : kand[si - 1].Schluessel, "einstellung");
                    });
                }
            }
            z.Knoepfe(
                K("Jetzt anwenden", false, () => {
                    // The text returned by the restart becomes the visible hint.
                    videoHinweis = BildschirmeNeuAnwenden("knopf");
                    Zeigen("info");
                }, "Startet den laufenden Hintergrund mit der neuen Aufteilung neu."),
                K("Bildschirme merken", false, BildschirmeMerken, "Speichert die Flächen. Spielt nichts ab."));
            z.Ende();
        }

        // Ändert die Aufteilung. Nur bei „je" ist die Auswahl je Bildschirm belegt.
        internal string BildschirmModus(string modus, string quelle)
        {
            VideoEinstellungen cfg = VideoBetrieb.Laden();
            // A null mode becomes an empty string and is trimmed before ModusPruefen validates it.
            string neu = MonitorPlan.ModusPruefen((modus ?? "").Trim());
            cfg.Bildschirme = neu;
            VideoBetrieb.Speichern(cfg);
            Log.Schreiben("MONITOR modus=" + neu + " quelle=" + quelle + " bildschirme=" +
                VideoDesktopHost.VideoBildschirme.Echt().Count);
            // The return value combines mode and restart result, for example "modus=je neu=lokal".
            return "modus=" + neu + " " + BildschirmeNeuAnwenden(quelle);
        }

        // Was ein Bildschirm zeigt: "" = dasselbe wie der Hauptbildschirm, sonst der
        // Schlüssel eines Eintrags. Der Hauptbildschirm selbst nimmt nur ein eigenes Bild.
        internal string MonitorInhaltSetzen(int b, string schluessel, string quelle)
        {
            List<MonitorBildschirm> bildschirme = VideoDesktopHost.VideoBildschirme.Echt();
            // An index outside the detected screens returns a FEHLT text and saves nothing.
            if (b < 0 || b >= bildschirme.Count) return "FEHLT bildschirm " + b;
            // For the main screen a non-empty key must belong to MonitorBilder; an empty key is
            // always accepted.
            if (b == 0 && !string.IsNullOrEmpty(schluessel) &&
                !MonitorBilder().Any(g => g.Schluessel == schluessel))
                return "FEHLT hauptbildschirm-nur-bild";
            VideoEinstellungen cfg = VideoBetrieb.Laden();
            string key = bildschirme[b].Schluessel;
            MonitorZuordnung z = cfg.Monitore.FirstOrDefault(x => x != null && x.Schluessel == key);
            // Assignments are matched by the screen's key, not its position; a screen without one
            // gets a new entry.
            if (z == null) { z = new MonitorZuordnung { Schluessel = key }; cfg.Monitore.Add(z); }
            z.Inhalt = schluessel ?? "";
            VideoBetrieb.Speichern(cfg);
            Log.Schreiben("MONITOR inhalt bildschirm=" + (b + 1) + " schluessel=" + key + " inhalt=" +
                (string.IsNullOrEmpty(z.Inhalt) ? "wie-haupt" : z.Inhalt) + " quelle=" + quelle);
            return "bildschirm=" + (b + 1) + " inhalt=" + (string.IsNullOrEmpty(z.Inhalt) ? "wie-haupt" : z.Inhalt);
        }

        // MONITORINHALT <n> <such> — "haupt" setzt mit leerem Schlüssel „wie der Hauptbildschirm".
        internal string SteuerMonitorInhalt(string arg)
        {
            // Splitting into at most two parts keeps spaces in the search text: "1 Meer am Abend"
            // gives screen 1 and "Meer am Abend".
            string[] w = (arg ?? "").Trim().Split(new[] { ' ' }, 2);
            // A first word that is not a number returns FEHLT index.
            int b; if (w.Length < 1 || !int.TryParse(w[0], out b)) return "FEHLT index";
            string such = w.Length > 1 ? w[1].Trim() : "";
            if (such.Length == 0 || such == "haupt") return MonitorInhaltSetzen(b, "", "steuerung");
            // The candidate lists are the same ones BildschirmGruppe offers for that screen.
            List<GalerieEintrag> ks = b == 0 ? MonitorBilder() : MonitorKandidaten().Concat(MonitorBilder()).ToList();
            // An exact key match wins; otherwise the first entry whose title or path contains the
            // text, ignoring case, is used.
            GalerieEintrag g = ks.FirstOrDefault(x => x.Schluessel == such)
                ?? ks.FirstOrDefault(x => (x.Titel ?? "").IndexOf(such, StringComparison.OrdinalIgnoreCase) >= 0
                    || (x.Pfad ?? "").IndexOf(such, StringComparison.OrdinalIgnoreCase) >= 0);
            if (g == null) return "FEHLT " + such;
            return MonitorInhaltSetzen(b, g.Schluessel, "steuerung");
        }

        // Startet den laufenden Hintergrund neu, damit die neue Aufteilung gilt.
        internal string BildschirmeNeuAnwenden(string quelle)
        {
            int epoche, stempel; string datei; bool lebt, beendet;
            // If the desktop role is alive and its file still exists, that file is started again
            // through VideoLokal.
            if (VideoDesktopHost.RolleInfo("desktop", out epoche, out datei, out stempel, out lebt, out beendet) && lebt && File.Exists(datei)) {
                videoLokal = datei;
                VideoLokal(true);
                Log.Schreiben("MONITOR neu-anwenden art=lokal quelle=" + quelle);
                return "neu=lokal";
            }
            SkinZustand s = SkinZustand.Laden();
            // Otherwise a live primary role with an active catalog video is replayed through the
            // playlist with index -1, provided the entry is still playlist-capable.
            if (VideoDesktopHost.RolleLebt("") && !string.IsNullOrEmpty(s.AktivVideo)) {
                GalerieEintrag g = GalerieListe().FirstOrDefault(x => x.Katalog && x.Inst != null && x.Inst.Id == s.AktivVideo);
                if (g != null && PlaylistTauglich(g)) {
                    PlaylistAbspielen(g, -1);
                    Log.Schreiben("MONITOR neu-anwenden art=katalog quelle=" + quelle);
                    return "neu=katalog";
                }
            }
            // Nothing is restarted in this case; the saved settings apply the next time a
            // background starts.
            return "neu=nichts-laeuft";
        }

        internal string MonitorStand()
        {
            VideoEinstellungen cfg = VideoBetrieb.Laden();
            List<MonitorBildschirm> b = VideoDesktopHost.VideoBildschirme.Echt();
            System.Collections.Generic.IList<string> schl = VideoDesktopHost.LaufendeSchluessel();
            List<string> laufend = new List<string>();
            foreach (string s in schl) {
                int rollenNr, bilder; string datei; bool lebt, zusatz;
                // Each running role appears as key#number, "(tot)" if not alive, then file name
                // and frame count.
                if (VideoDesktopHost.RolleInfo(s, out rollenNr, out datei, out bilder, out lebt, out zusatz))
                    laufend.Add(s + "#" + rollenNr + (lebt ? "" : "(tot)") + ":" +
                        System.IO.Path.GetFileName(datei) + ":bilder=" + bilder);
            }
            return "MONITORSTAND modus=" + MonitorPlan.ModusPruefen(cfg.Bildschirme) +
                " teilung=" + MonitorPlan.TestTeilung + " bildschirme=" + string.Join(",", b.Select(x => x.Schluessel)) +
                " laufend=[" + string.Join(" ", laufend) + "]" +
                " primaer=" + (VideoDesktopHost.RolleLebt("") ? "lebt" : "aus") +
                " bildflaechen=[" + BildFlaeche.Stand() + "]" +
                " lokal=[" + VideoDesktopHost.LokalePausen() + "]" +
                " vollbild=" + VideoDesktopHost.Vollbild.Text() +
                " gruende=" + string.Join(",", VideoLauf.Gruende());
        }

        internal string StartStand()
        {
            // Diagnostic snapshot of the start fields and counters; the fields are read without
            // locks, so the values may belong to different moments.
            return "STARTSTAND laeuft=" + (LokalStartLaeuft ? "ja nr=" + Volatile.Read(ref lokalStartNr) : "nein") +
                " arbeit=" + Volatile.Read(ref playlistArbeit) +
                " gueltig=" + Volatile.Read(ref katalogStartGueltig) +
                " gesamt=" + DesktopStartsGesamt + " verworfen=" + DesktopStartsVerworfen +
                " letzter=" + DesktopStartLetzter +
                " desktop=" + (VideoDesktopHost.RolleLebt("desktop") ? "lebt" : "aus") +
                " primaer=" + (VideoDesktopHost.RolleLebt("") ? "lebt" : "aus") +
                " hinweis=" + videoHinweis;
        }

        internal void KatalogStartVerwerfen(string grund)
        {
            // A zero value means no start is pending, so there is nothing to discard.
            int nr = Volatile.Read(ref katalogStartGueltig);
            if (nr == 0) return;
            // The action clears katalogStartGueltig unconditionally and playlistArbeit only if it
            // still holds nr; a false return is logged as "frist".
            bool sauber = VideoLauf.StartVerwerfen(() => {
                Volatile.Write(ref katalogStartGueltig, 0);
                Interlocked.CompareExchange(ref playlistArbeit, 0, nr);
            });
            KatalogVerworfen++;
            KatalogErgebnisMerken(nr, false, "Der Wechsel wurde durch eine neuere Wahl ersetzt.");
            Log.Schreiben("PLAYLIST katalogstart verworfen startNr=" + nr +
                " grund=" + grund + " sauber=" + (sauber ? "ja" : "frist"));
        }

        private void KatalogErgebnisMerken(int nr, bool ok, string text)
        {
            // Numbers of zero or below are ignored, and the first result for a number is kept
            // while later ones are dropped.
            if (nr <= 0 || katalogErgebnisse.ContainsKey(nr)) return;
            katalogErgebnisse[nr] = Tuple.Create(ok, text ?? "");
            // Beyond 16 entries, all numbers older than nr - 12 are removed; with nr = 30, every
            // key below 18 goes.
            if (katalogErgebnisse.Count <= 16) return;
            foreach (int alt in katalogErgebnisse.Keys.Where(x => x < nr - 12).ToList())
                katalogErgebnisse.Remove(alt);
        }

        // ------------------------------------------------------------------
        // Playlist: Takt, Start, Weiter, Stopp.
        private void PlaylistTaktStarten()
        {
            // Calling this again leaves the existing timer in place, so there is only ever one.
            if (playlistTakt != null) return;
            // A Windows Forms timer ticks on the UI thread, so PlaylistTick can update controls
            // directly.
            playlistTakt = new System.Windows.Forms.Timer { Interval = 1000 };
            playlistTakt.Tick += (s, e) => PlaylistTick();
            playlistTakt.Start();
        }

        private void PlaylistTick()
        {
            // Once PlaylistBeimBeenden has set the flag, every tick does nothing.
            if (playlistWirdBeendet) return;
            // Errors from AbbruchWache are logged so the rest of the tick still runs.
            try { AbbruchWache(); }
            catch (Exception abbruch) { Log.Schreiben("ABBRUCH wache fehler " + abbruch.GetType().Name + ": " + abbruch.Message); }
            PlaylistSpeicher sp = PlaylistBetrieb.Laden();
            Playliste pl = sp.Aktuell;
            DateTime jetzt = DateTime.Now;
            bool arbeitet = Volatile.Read(ref playlistArbeit) != 0;
            // The clock is held when no start is running, the playlist is active, the video is
            // paused with a live role, and the setting does not allow switching during a pause.
            bool aussetzen = !arbeitet && pl.Aktiv && VideoLauf.Pausiert && VideoRolleLebt() &&
                !VideoBetrieb.Laden().WechselWaehrendPause;
            // The playlist is saved only when Anhalten returns true.
            if (aussetzen && PlaylistBetrieb.Anhalten(pl, jetzt)) {
                PlaylistBetrieb.Speichern(sp);
                Log.Schreiben("PLAYLIST uhr angehalten restSek=" +
                    PlaylistBetrieb.RestSekunden(pl, jetzt).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                    " gruende=" + string.Join(",", VideoLauf.Gruende()));
            } else if (!aussetzen && !arbeitet && PlaylistBetrieb.Angehalten(pl)) {
                double rest = PlaylistBetrieb.RestSekunden(pl, jetzt);
                PlaylistBetrieb.Fortsetzen(pl, jetzt);
                PlaylistBetrieb.Speichern(sp);
                Log.Schreiben("PLAYLIST uhr weiter restSek=" + rest.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                    " faellig=" + new DateTime(pl.NaechsterTicks).ToString("HH:mm:ss.fff"));
            }
            if (playlistStatus != null && !playlistStatus.IsDisposed) {
                // The status label is written only when its text actually changes.
                string text = arbeitet ? "Hintergrund wird gestartet …" : PlaylistBetrieb.Text(pl, jetzt);
                if (playlistStatus.Text != text) playlistStatus.Text = text;
            }
            // While a start is running or the clock is held, no switch is made.
            if (arbeitet || aussetzen) return;
            // Ein Tageszeitfenster geht der Uhr vor.
            if (PlaylistBetrieb.ZeitWechselNoetig(pl, jetzt)) {
                Log.Schreiben("PLAYLIST tageszeit wechsel index=" + pl.Index +
                    " uhr=" + PlaylistBetrieb.UhrText(PlaylistBetrieb.Minute(jetzt)) +
                    " fenster=" + (pl.Eintraege[pl.Index].Zeit ?? "immer") +
                    " passend=" + string.Join(",", PlaylistBetrieb.Passend(pl, jetzt)));
                // Returning here keeps the timer check from triggering a second switch in the same
                // tick.
                PlaylistWeiter("tageszeit");
                return;
            }
            if (PlaylistBetrieb.Faellig(pl, jetzt))
                PlaylistWeiter("timer");
        }

        // Beim Beenden wird die Restzeit der Uhr gemerkt.
        internal void PlaylistBeimBeenden()
        {
            // The flag is set first so that timer ticks stop before the clock is saved.
            playlistWirdBeendet = true;
            try { KatalogStartVerwerfen("beenden"); }
            catch (Exception e) { Log.Schreiben("PLAYLIST verwerfen fehler " + e.Message); }
            try {
                PlaylistSpeicher sp = PlaylistBetrieb.Laden();
                // Stopping the clock and saving it keeps the remaining time for the next run.
                if (PlaylistBetrieb.Anhalten(sp.Aktuell, DateTime.Now)) {
                    PlaylistBetrieb.Speichern(sp);
                    Log.Schreiben("PLAYLIST beenden restSek=" +
                        PlaylistBetrieb.RestSekunden(sp.Aktuell, DateTime.Now).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " gemerkt=ja");
                }
            } catch (Exception e) { Log.Schreiben("PLAYLIST beenden fehler " + e.Message); }
        }

        private List<GalerieEintrag> PlaylistKandidaten()
        {
            return GalerieListe().Where(PlaylistTauglich).ToList();
        }

        private static bool PlaylistTauglich(GalerieEintrag g)
        {
            // Unlike the screen lists, own pictures are accepted here and catalog pictures are
            // not.
            return g != null && !g.Fehlt && !g.KatalogBild && // Hintergrundbilder taugen nicht
                (g.IstBild || (!g.Katalog && !string.IsNullOrEmpty(g.Pfad)) || // eigene Videos UND eigene Bilder
                 (g.Katalog && g.Geladen && g.Inst != null && g.Inst.Typ == "video"));
        }

        private string PlaylistHinzu(GalerieEintrag g)
        {
            // A null return means added; otherwise the text says why, including the hint that
            // PlaylistFrei set.
            if (!PlaylistFrei()) return videoHinweis;
            if (!PlaylistTauglich(g)) return "Nur eigene Videos, eigene Bilder und geladene Katalogvideos passen in die Playlist.";
            PlaylistSpeicher sp = PlaylistBetrieb.Laden();
            // Hinzu returns false for a key already in the list, which produces the "already
            // there" message.
            if (!PlaylistBetrieb.Hinzu(sp.Aktuell, g.Schluessel, g.Titel))
                return "„" + g.Titel + "“ ist schon in der Playlist.";
            PlaylistBetrieb.Speichern(sp);
            Log.Schreiben("PLAYLIST hinzu schluessel=" + g.Schluessel + " n=" + sp.Aktuell.Eintraege.Count);
            return null;
        }

        private bool PlaylistFrei()
        {
            // Zero means no desktop or catalog start is pending, so playlist actions may proceed.
            if (Volatile.Read(ref playlistArbeit) == 0) return true;
            videoHinweis = "Ein Hintergrund wird gerade gestartet. Bitte kurz warten.";
            Log.Schreiben("PLAYLIST abgelehnt grund=start-laeuft");
            return false;
        }

        private void AlteUhrAus()
        {
            // When the older interval setting has a positive duration, it is switched off quietly
            // so only the playlist clock changes backgrounds.
            if (VideoBetrieb.EffektiveSekunden(VideoBetrieb.Laden()) > 0) {
                IntervallSetzenStill(0); // eine Abspiellogik, eine Uhr
                Log.Schreiben("PLAYLIST alte-liste intervall=aus");
            }
        }

        // index >= 0: diesen Eintrag von Anfang an, zufaellig gewaehlt -> Rest ohne ihn.
        internal void PlaylistStarten(int index, string grund)
        {
            if (!PlaylistFrei()) return;
            PlaylistSpeicher sp = PlaylistBetrieb.Laden();
            Playliste pl = sp.Aktuell;
            if (pl.Eintraege.Count == 0) { videoHinweis = "Die Playlist ist leer."; return; }
            AlteUhrAus();
            pl.Aktiv = true;
            pl.Index = -1;     // -1, nicht 0: „wollte nicht zu starten“ darf nicht wie „der erste Eintrag läuft“ aussehen
            pl.Rest.Clear();
            // A valid index is taken as given; otherwise time windows, then random mode, decide,
            // and entry 0 is the fallback.
            bool gewaehlt = index >= 0 && index < pl.Eintraege.Count;
            int ziel = gewaehlt ? index
                : PlaylistBetrieb.HatZeiten(pl) ? PlaylistBetrieb.NaechsterZeit(pl, playlistZufall, DateTime.Now)
                : pl.Zufall ? PlaylistBetrieb.Naechster(pl, playlistZufall) : 0;
            // With an explicit entry in random mode, the remaining entries are shuffled
            // (Fisher–Yates); with four entries and ziel 2, Rest starts as 0, 1, 3 in random
            // order.
            if (gewaehlt && pl.Zufall) {
                pl.Rest = Enumerable.Range(0, pl.Eintraege.Count).Where(x => x != ziel).ToList();
                for (int i = pl.Rest.Count - 1; i > 0; i--) {
                    int j = playlistZufall.Next(i + 1);
                    int t = pl.Rest[i]; pl.Rest[i] = pl.Rest[j]; pl.Rest[j] = t;
                }
            }
            PlaylistZeigen(sp, ziel, grund, false);
        }

        internal void PlaylistStoppen(string grund)
        {
            PlaylistSpeicher sp = PlaylistBetrieb.Laden();
            // Stopping an inactive playlist does nothing; otherwise the due time is cleared and
            // any pending catalog start is discarded, while the current background keeps running.
            if (!sp.Aktuell.Aktiv) return;
            sp.Aktuell.Aktiv = false;
            sp.Aktuell.NaechsterTicks = 0;
            PlaylistBetrieb.Speichern(sp);
            KatalogStartVerwerfen("playlist-stopp");
            Log.Schreiben("PLAYLIST stopp grund=" + grund + " hintergrund=bleibt");
        }

        internal void PlaylistWeiter(string grund)
        {
            if (!PlaylistFrei()) return;
            PlaylistSpeicher sp = PlaylistBetrieb.Laden();
            Playliste pl = sp.Aktuell;
            if (pl.Eintraege.Count == 0) return;
            if (!pl.Aktiv) { AlteUhrAus(); pl.Aktiv = true; }  // „⏭ Weiter“ beim Intervall-Stopp
            // The next entry is chosen with time windows taken into account, using the shared
            // random source.
            int ziel = PlaylistBetrieb.NaechsterZeit(pl, playlistZufall, DateTime.Now);
            PlaylistZeigen(sp, ziel, grund, false);
        }
    }
}
