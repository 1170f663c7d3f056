/*
 * Runs a playlist that switches the desktop medium (own image, local video or catalogue video) on
 * a timer, and stops it when the user picks something by hand. PlaylistZeigen resolves an index,
 * stores the new state through PlaylistBetrieb and hands the gallery entry to PlaylistAbspielen.
 * Images report success at once, local videos through a callback, and catalogue starts from a
 * background thread via BeginInvoke. Failed indices collect in playlistFehlKette and the next
 * untried entry is tried until none is left, which deactivates the playlist. Late feedback is
 * dropped unless the stored Index and Schluessel (and for catalogue starts the start number) still
 * match.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DalveVik.Skins.App {
    // ═══════════════════════════════════════════════════════════════════════
    //  Playliste — fortlaufender Wechsel
    //
    //  Wird selbst eine Auswahl getroffen, hört die Playliste auf.
    // ═══════════════════════════════════════════════════════════════════════
    internal sealed partial class MainForm : NtFenster {

        // ─── Zeigen ───────────────────────────────────────────────────────

        private void PlaylistZeigen(PlaylistSpeicher sp, int i, string grund, bool restBehalten = false) {
            // A playlist being shut down must not start anything new.
            if (playlistWirdBeendet) return;
            var pl = sp.Aktuell;
            int n = pl.Eintraege.Count;
            if (n == 0) return;
            // Only retries after a failure and timer steps keep the failure chain; any other
            // reason starts a fresh round in which every entry gets another chance.
            if (grund != "fehler" && grund != "timer") playlistFehlKette.Clear();
            PlaylistBindungLoesen();
            // Die vom Nutzer angehaltene Restzeit erst sichern, danach neu planen.
            long pauseTicks = restBehalten ? pl.PauseRestTicks : 0L;
            var galerie = GalerieListe();
            // Folds any integer into 0..n-1, negatives included: i=-1, n=5 gives ((-1 % 5) + 5) %
            // 5 = 4; i=7 gives 2.
            int start = (i % n + n) % n;
            // The loop ends when NaechsterUnversucht returns a negative index, meaning no untried
            // entry is left.
            while (start >= 0) {
                // An index that already failed in this round is skipped without another start
                // attempt.
                if (playlistFehlKette.Contains(start)) {
                    start = PlaylistBetrieb.NaechsterUnversucht(pl, start, playlistFehlKette, playlistZufall); continue;
                }
                var ein = pl.Eintraege[start];
                // g stays null when the entry's key is no longer in the gallery, which
                // PlaylistTauglich then reports as a failure.
                var g = galerie.FirstOrDefault(x => x.Schluessel == ein.Schluessel);
                pl.Index = start;
                pl.Aktiv = true;
                // Planen sets a fresh interval first; a remainder saved by the user's pause then
                // overrides it with NaechsterTicks zeroed. pauseTicks is cleared so a retry on the
                // next entry gets a normal interval.
                PlaylistBetrieb.Planen(pl, DateTime.Now);
                if (pauseTicks > 0) {
                    pl.PauseRestTicks = pauseTicks;
                    pl.NaechsterTicks = 0;
                    pauseTicks = 0;
                }
                // The clock is halted right away and only resumed by PlaylistUhrNachStart once the
                // medium has really started, so a slow or failing start uses up no interval time.
                PlaylistBetrieb.Anhalten(pl, DateTime.Now);
                // Saved before playback, because the start callbacks reload the state and compare
                // its Index and Schluessel.
                PlaylistBetrieb.Speichern(sp);
                // wege is null on success or on a start that is still pending; otherwise it holds
                // the reason for the failure.
                string wege = PlaylistTauglich(g) ? PlaylistAbspielen(g, start) : (g == null ? "nicht in der Galerie" : "Datei fehlt");
                PlaylistLetztes = ein.Schluessel;
                Log.Schreiben("PLAYLIST zeige index=" + start + " von=" + n
                    + " art=" + ein.Art + " schluessel=" + ein.Schluessel + " grund=" + grund
                    + " zufall=" + (pl.Zufall ? "ja" : "nein") + " intervallSek=" + PlaylistBetrieb.IntervallSekunden(pl)
                    + " restSek=" + PlaylistBetrieb.RestSekunden(pl, DateTime.Now).ToString("0", CultureInfo.InvariantCulture)
                    + " ergebnis=" + (wege ?? (ein.Art == "katalog" ? "startet" : "ok")));
                // Ein Katalogstart trifft asynchron ein. Ein Bild ist dagegen sofort
                // das am Desktop sichtbare Medium.
                if (wege == null) {
                    // Only an image is bound here; local and catalogue videos bind in their start
                    // callbacks inside PlaylistAbspielen.
                    if (ein.Art == "bild") {
                        PlaylistBindungMerken(start, ein.Schluessel, false, false);
                        PlaylistUhrNachStart(start, ein.Schluessel);
                    }
                    if (seite == "video" || seite == "info") Zeigen(seite);
                    return;
                }
                // Der nächste gültige Eintrag wird sofort versucht.
                playlistFehlKette.Add(start);
                Log.Schreiben("PLAYLIST fehlschlag index=" + start + " grund=" + wege
                    + " weiter=sofort versucht=" + playlistFehlKette.Count + "/" + n);
                start = PlaylistBetrieb.NaechsterUnversucht(pl, start, playlistFehlKette, playlistZufall);
            }
            // Reached only once every entry has failed in this round.
            PlaylistAlleFehlgeschlagen(sp, grund);
        }

        // ─── Uhr des Mediums, das wirklich Ziel geworden ist ─────────────
        private void PlaylistUhrNachStart(int index, string schluessel) {
            if (playlistWirdBeendet) return;
            var sp = PlaylistBetrieb.Laden();
            var pl = sp.Aktuell;
            // Spätere Rückmeldung des alten Eintrags ausschließen.
            if (!pl.Aktiv || pl.Index != index || index < 0 || index >= pl.Eintraege.Count || pl.Eintraege[index].Schluessel != schluessel) return;
            // Während einer Videopause bleibt die Uhr stehen, außer ein Wechsel
            // während der Pause ist erlaubt.
            if (pl.Eintraege[index].Art != "bild" && VideoLauf.Pausiert && VideoRolleLebt() && !VideoBetrieb.Laden().WechselWaehrendPause) return;
            // Fortsetzen reports whether it changed anything, so the state is saved only then.
            if (PlaylistBetrieb.Fortsetzen(pl, DateTime.Now)) PlaylistBetrieb.Speichern(sp);
        }

        // Kein Eintrag ließ sich starten: Die Playliste hält an.
        private void PlaylistAlleFehlgeschlagen(PlaylistSpeicher sp, string grund) {
            var pl = sp.Aktuell;
            // Clearing both timing fields leaves no due time and no paused remainder behind.
            pl.Aktiv = false; pl.NaechsterTicks = 0; pl.PauseRestTicks = 0;
            PlaylistBetrieb.Speichern(sp);
            Log.Schreiben("PLAYLIST alle-fehlgeschlagen n=" + pl.Eintraege.Count + " grund=" + grund + " aktiv=nein");
            // Emptied so a later start tries every entry again.
            playlistFehlKette.Clear();
            videoHinweis = "Playlist angehalten: Kein Eintrag ließ sich starten. Dateien und Downloads prüfen.";
            if (seite == "video" || seite == "info") Zeigen(seite);
        }

        // Ein asynchron gemeldeter Fehlstart: nächsten unversuchten Eintrag zeigen.
        private void PlaylistKatalogFehler(int index, string schluessel, string grund) {
            var sp = PlaylistBetrieb.Laden();
            var pl = sp.Aktuell;
            // Same staleness check as in PlaylistUhrNachStart: a failure of an entry that is no
            // longer current is only logged.
            if (!pl.Aktiv || pl.Index != index || index < 0 || index >= pl.Eintraege.Count || pl.Eintraege[index].Schluessel != schluessel) {
                Log.Schreiben("PLAYLIST katalog-fehler veraltet index=" + index);
                return;
            }
            playlistFehlKette.Add(index);
            Log.Schreiben("PLAYLIST fehlschlag index=" + index + " grund=" + grund
                + " weiter=sofort versucht=" + playlistFehlKette.Count + "/" + pl.Eintraege.Count);
            int naechster = PlaylistBetrieb.NaechsterUnversucht(pl, index, playlistFehlKette, playlistZufall);
            if (naechster < 0) {
                PlaylistAlleFehlgeschlagen(sp, "katalog");
                return;
            }
            // The reason "fehler" keeps playlistFehlKette, so asynchronous failures continue the
            // same round instead of starting over.
            PlaylistZeigen(sp, naechster, "fehler", false);
        }

        /// <summary>
        /// Returns null when the medium started or its start is pending, otherwise a message for
        /// the user; index is -1 when not called from the playlist.
        /// </summary>
        private string PlaylistAbspielen(MainForm.GalerieEintrag g, int index = -1) {
            // While this is true, PlaylistVonHand ignores the changes the playlist makes itself;
            // the finally block resets it on every path.
            playlistSelbst = true;
            try {
                if (g.IstBild) {
                    string herkunft;
                    var darstellung = VideoDarstellungLauf.Anzeigen(g.Schluessel, out herkunft);
                    var hinweis = EigeneMedienApp.Zeigen(g.Bild, darstellung);
                    if (hinweis == null) videoHinweis = "";  // weg mit dem Fehlersatz
                    return hinweis;
                }
                // Stops a shown own image, since a video now takes the desktop.
                EigeneMedienApp.Stoppen("playlist");  // ein Video statt eines Bildes
                if (!g.Katalog) {
                    // Lokaler Eintrag: Nicht aus dem Katalog holen.
                    var cur = SkinZustand.Laden();
                    // A running catalogue video is removed from the stored skin state, and its old
                    // value is passed to VideoLokal as alter.
                    string alter = null;
                    if (!string.IsNullOrEmpty(cur.AktivVideo)) {
                        alter = cur.AktivVideo;
                        cur.AktivVideo = null;
                        cur.VideoFassungId = null;
                        cur.Speichern();
                    }
                    videoLokal = g.Pfad;
                    var vcfg = VideoBetrieb.Laden();
                    // Paths are compared case-insensitively; LokalIndex is saved only when it
                    // really changes.
                    int li = vcfg.Lokal.FindIndex(x => x != null && string.Equals(x.Pfad, g.Pfad, StringComparison.OrdinalIgnoreCase));
                    if (li >= 0 && vcfg.LokalIndex != li) { vcfg.LokalIndex = li; VideoBetrieb.Speichern(vcfg); }
                    videoHinweis = "";
                    string schl = g.Schluessel;
                    // Runs when the local start reports; it repeats the staleness check because
                    // the playlist may have switched meanwhile.
                    VideoLokal(true, (ok, title) => {
                        if (playlistWirdBeendet || index < 0) return;     // längst vorbeigesprungen
                        var sp1 = PlaylistBetrieb.Laden();
                        var pl0 = sp1.Aktuell;
                        if (!pl0.Aktiv || pl0.Index != index
                            || index >= pl0.Eintraege.Count || pl0.Eintraege[index].Schluessel != schl) {
                            Log.Schreiben("PLAYLIST lokal-rueckmeldung veraltet index=" + index);
                            return;
                        }
                        // A failed local start goes the same way as a failed catalogue start: mark
                        // it and try the next entry.
                        if (!ok) { PlaylistKatalogFehler(index, schl, "lokal-start: " + (string.IsNullOrEmpty(title) ? "fehlgeschlagen" : title)); return; }
                        PlaylistBindungMerken(index, schl, true, false);
                        PlaylistUhrNachStart(index, schl);
                    }, alter);
                    // videoHinweis was emptied above, so any text here was set during VideoLokal
                    // and is returned as the failure reason.
                    return string.IsNullOrEmpty(videoHinweis) ? null : videoHinweis;
                }
                // Katalogeintrag: Fassung mitnehmen.
                if (VideoDesktopHost.RolleLebt("desktop")) VideoLauf.LokalStoppen("desktop");
                var id = g.Inst.Id; var fassung = g.Inst.FassungId;
                bool dock = VideoBetrieb.Laden().Andocken;
                // Each catalogue start gets a new number; katalogStartGueltig holds the only
                // number still allowed to report, and playlistArbeit marks work in progress for
                // PlaylistStand.
                int nr = Interlocked.Increment(ref katalogStartNr);
                Volatile.Write(ref katalogStartGueltig, nr);
                Interlocked.Exchange(ref playlistArbeit, nr);
                LetzteKatalogStartNr = nr;
                Log.Schreiben("PLAYLIST katalogstart startNr=" + nr + " index=" + index + " skin=" + id);
                new Thread(() => {
                    Ergebnis res = null;
                    bool dockVorher = VideoLauf.TestDarfDocken;
                    // The start condition lets VideoLauf check during the start whether a newer
                    // start has already replaced this one.
                    VideoLauf.StartBedingungSetzen(() => Volatile.Read(ref katalogStartGueltig) == nr);
                    try {
                        // Artificial delay, only when a test delay is set and diagnosis is on.
                        if (KatalogTestVerzoegerungMs > 0 && Pfade.Diagnose)
                            Thread.Sleep(KatalogTestVerzoegerungMs);
                        // TestDarfDocken is changed only for this start and restored in the
                        // finally block, even after an exception.
                        VideoLauf.TestDarfDocken = dock;
                        res = SkinManager.Anwenden(id, new IconOptionen(), fassung, (x, t) => { });
                    } catch (Exception ex) { Log.Schreiben("PLAYLIST katalog fehler " + ex.GetType().Name + ": " + ex.Message); }
                    finally {
                        VideoLauf.TestDarfDocken = dockVorher;
                        VideoLauf.StartBedingungSetzen(null);
                    }
                    Log.Schreiben("PLAYLIST katalog skin=" + id + " startNr=" + nr + " fassung=" + fassung + " andockenTest=" + (dock ? "ja" : "nein")
                        + " ok=" + (res != null && res.Ok ? "ja" : "nein") + (res != null && !res.Ok ? " fehler=" + string.Join(" ", res.Hinweise) : ""));
                    bool ok = res != null && res.Ok;
                    // With no result an exception occurred; otherwise the notes are joined into
                    // one line for the log and the message.
                    string warum = res == null ? "ausnahme" : string.Join(" ", res.Hinweise).Replace("\n", " ");
                    // The result is handed to the UI thread; if BeginInvoke throws, the catch
                    // releases both markers so nothing is left claiming this start.
                    try { BeginInvoke(new Action(() => {
                        // Clears the work marker only if it still belongs to this start, not to a
                        // newer one.
                        Interlocked.CompareExchange(ref playlistArbeit, 0, nr);
                        // Die Rückmeldung gehört nur dem neuesten Start.
                        bool neu = Interlocked.CompareExchange(ref katalogStartGueltig, 0, nr) == nr;
                        if (!neu) { Log.Schreiben("PLAYLIST katalog-rueckmeldung veraltet startNr=" + nr + " ok=" + (ok ? "ja" : "nein")); KatalogErgebnisMerken(nr, false, "Der Wechsel wurde durch eine neuere Wahl ersetzt."); return; }
                        videoJeGestartet |= ok;
                        // A start not made by the playlist (index < 0) or during shutdown only
                        // records its result.
                        if (playlistWirdBeendet || index < 0) { KatalogErgebnisMerken(nr, ok, ok ? "gestartet" : warum); if (seite == "video") Zeigen(seite); return; }
                        var sp1 = PlaylistBetrieb.Laden();
                        var pl0 = sp1.Aktuell;
                        // The playlist may have moved to another entry while the skin was being
                        // applied.
                        if (!pl0.Aktiv || pl0.Index != index || index >= pl0.Eintraege.Count || pl0.Eintraege[index].Schluessel != g.Schluessel) { Log.Schreiben("PLAYLIST katalog-rueckmeldung veraltet index=" + index + " startNr=" + nr); KatalogErgebnisMerken(nr, false, "Die Playlist hat inzwischen gewechselt."); return; }
                        if (!ok) {
                            KatalogErgebnisMerken(nr, false, "„" + g.Titel + "“ ließ sich nicht starten" + (warum.Length > 0 ? ": " + warum : "") + ". Die Playlist versucht den nächsten Eintrag.");
                            PlaylistKatalogFehler(index, g.Schluessel, "katalog-start: " + (warum.Length > 0 ? warum : "fehlgeschlagen")); return;
                        }
                        // On success the entry is bound and its interval clock resumes, just as
                        // for images and local videos.
                        KatalogErgebnisMerken(nr, true, "index=" + index + " titel=" + g.Titel);
                        EinzelMerken("katalog");
                        PlaylistBindungMerken(index, g.Schluessel, true, true);
                        PlaylistUhrNachStart(index, g.Schluessel);
                        if (seite == "video") Zeigen(seite);
                    })); } catch (Exception) {
                        Interlocked.CompareExchange(ref playlistArbeit, 0, nr);
                        Interlocked.CompareExchange(ref katalogStartGueltig, 0, nr);
                    }
                }) { IsBackground = true, Name = "PlaylistKatalog" }.Start();
                // A catalogue start always counts as pending here; its failure arrives through
                // PlaylistKatalogFehler.
                videoHinweis = ""; return null;
            } finally { playlistSelbst = false; }
        }

        // ─── Hand dazwischen hält an ──────────────────────────────────────
        private void PlaylistVonHand(string was, bool startVerwerfen = true) {
            // Changes made by PlaylistAbspielen itself must not stop the playlist.
            if (playlistSelbst) return;
            // A pending catalogue start is discarded even when no playlist is active.
            if (startVerwerfen) KatalogStartVerwerfen("hand-" + was);
            if (!PlaylistBetrieb.Laden().Aktuell.Aktiv) return;
            PlaylistStoppen("hand-" + was);
            videoHinweis = "Playlist angehalten, weil du selbst etwas gewählt hast.";
        }

        // Eine aktive Playliste am gemerkten Eintrag fortsetzen, eine angehaltene
        // mit ihrer Restzeit.
        private bool PlaylistFortsetzen(string weg) {
            var sp = PlaylistBetrieb.Laden();
            var pl = sp.Aktuell;
            // Returns false so the caller can take another start path when there is nothing to
            // continue.
            if (!pl.Aktiv || pl.Eintraege.Count == 0) return false;
            // An unset index (-1) starts from the first entry.
            int index = pl.Index >= 0 ? pl.Index : 0;
            Log.Schreiben("START " + weg + " playlist=ja index=" + index + " n=" + pl.Eintraege.Count);
            AlteUhrAus();
            // A halted clock means a paused remainder exists; passing it as restBehalten keeps it
            // instead of a full new interval.
            bool angehalten = PlaylistBetrieb.Angehalten(pl);
            if (angehalten)
                Log.Schreiben("START " + weg + " playlist restSek="
                    + PlaylistBetrieb.RestSekunden(pl, DateTime.Now).ToString("0.0", CultureInfo.InvariantCulture) + " weiter=restzeit");
            PlaylistZeigen(sp, index, weg, angehalten);
            return true;
        }

        // ─── Steuerung — für die Analyse ──────────────────────────────────
        internal string PlaylistStand() {
            var sp = PlaylistBetrieb.Laden();
            var pl = sp.Aktuell;
            // Falls back to "kein" when the index is outside the list, e.g. -1 after "leer".
            string schl = pl.Index >= 0 && pl.Index < pl.Eintraege.Count ? pl.Eintraege[pl.Index].Schluessel : "kein";
            return "PLAYLISTSTAND aktiv=" + (pl.Aktiv ? "ja" : "nein")
                + " n=" + pl.Eintraege.Count
                + " index=" + pl.Index
                + " schluessel=" + schl
                + " zufall=" + (pl.Zufall ? "ja" : "nein")
                + " minuten=" + pl.Minuten
                + " testSek=" + pl.TestSekunden
                + " restSek=" + PlaylistBetrieb.RestSekunden(pl, DateTime.Now).ToString("0", CultureInfo.InvariantCulture)
                + " angehalten=" + (PlaylistBetrieb.Angehalten(pl) ? "ja" : "nein")
                + " pausiert=" + (VideoLauf.Pausiert ? "ja" : "nein")
                + " faellig=" + (pl.NaechsterTicks > 0 ? new DateTime(pl.NaechsterTicks).ToString("HH:mm:ss") : "-")
                + " name=" + pl.Name
                + " gespeichert=" + string.Join(",", sp.Gespeichert.Select(x => x.Name))
                + " laufend=" + VideoDarstellung.Laufend
                + " arbeit=" + Volatile.Read(ref playlistArbeit)
                + " status=" + (leisteStatus == null ? "" : leisteStatus.Text);
        }

        /// <summary>
        /// The first word is the command and the rest its argument: "zeit 2 06:00-12:00" gives
        /// befehl "zeit" and rest "2 06:00-12:00".
        /// </summary>
        internal string SteuerPlaylist(string arg) {
            string text = (arg ?? "").Trim();
            int leer = text.IndexOf(' ');
            string befehl = leer < 0 ? text : text.Substring(0, leer);
            string rest = leer < 0 ? "" : text.Substring(leer + 1).Trim();
            var sp = PlaylistBetrieb.Laden();
            var pl = sp.Aktuell;
            int zahl;
            switch (befehl) {
                case "leer":
                    pl.Eintraege.Clear();
                    pl.Index = -1;
                    pl.Aktiv = false;
                    pl.Rest.Clear();
                    PlaylistBetrieb.Speichern(sp);
                    return "leer";
                case "zeit": {
                    // Splits into at most two parts, so the time range after the index stays in
                    // one piece.
                    var teile = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (teile.Length < 1 || !int.TryParse(teile[0], out zahl)) return "FEHLT index";
                    string antwort = PlaylistZeitSetzen(zahl, teile.Length > 1 ? teile[1] : "", "steuerung");
                    if (antwort == null)
                        antwort = "zeit " + zahl + "=" + (PlaylistBetrieb.Laden().Aktuell.Eintraege[zahl].Zeit ?? "immer");
                    return antwort;
                }
                case "hinzu": {
                    // An exact key match wins; otherwise the first candidate whose title or path
                    // contains the text, ignoring case.
                    var g = PlaylistKandidaten().FirstOrDefault(x => x.Schluessel == rest)
                        ?? PlaylistKandidaten().FirstOrDefault(x =>
                            (x.Titel ?? "").IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0
                            || (x.Pfad ?? "").IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (g == null) return "FEHLT " + rest;
                    return PlaylistHinzu(g) ?? "ok " + g.Schluessel;
                }
                case "start":
                    // A missing or non-numeric argument becomes -1 for PlaylistStarten.
                    if (!int.TryParse(rest, out zahl)) zahl = -1;
                    PlaylistStarten(zahl, "steuerung");
                    return "start";
                case "stopp":
                    PlaylistStoppen("steuerung");
                    return "stopp";
                case "laden": {
                    // The loaded list replaces the current one only if Holen succeeds; only then
                    // is it saved.
                    bool geladen = PlaylistBetrieb.Holen(sp, rest);
                    if (geladen) PlaylistBetrieb.Speichern(sp);
                    if (!geladen) return "FEHLT " + rest;
                    return "geladen " + rest + " n=" + sp.Aktuell.Eintraege.Count;
                }
                case "zufall":
                    pl.Zufall = rest == "an";
                    // The remaining order list is cleared whenever shuffle is switched on or off.
                    pl.Rest.Clear();
                    PlaylistBetrieb.Speichern(sp);
                    return "zufall=" + rest;
                case "weiter":
                    PlaylistWeiter("steuerung");
                    return "weiter";
                case "minuten":
                    // A failed parse leaves zahl at 0, which MinutenPruefen then checks.
                    int.TryParse(rest, out zahl);
                    pl.Minuten = PlaylistBetrieb.MinutenPruefen(zahl);
                    // Test seconds are reset and the interval replanned from now.
                    pl.TestSekunden = 0;
                    PlaylistBetrieb.Planen(pl, DateTime.Now);
                    PlaylistBetrieb.Speichern(sp);
                    return "minuten=" + pl.Minuten;
                case "testsek":
                    int.TryParse(rest, out zahl);
                    // Clamped to 0..3600: 5000 becomes 3600, -3 becomes 0.
                    pl.TestSekunden = Math.Max(0, Math.Min(3600, zahl));
                    PlaylistBetrieb.Planen(pl, DateTime.Now);
                    PlaylistBetrieb.Speichern(sp);
                    return "testsek=" + pl.TestSekunden;
                case "sichern": {
                    bool gesichert = PlaylistBetrieb.Sichern(sp, rest);
                    if (gesichert) PlaylistBetrieb.Speichern(sp);
                    if (!gesichert) return "abgelehnt";
                    return "gesichert " + rest;
                }
                case "uhr": {
                    if (rest == "echt") {
                        // -1 returns PlaylistBetrieb to the real clock.
                        PlaylistBetrieb.TestMinute = -1;
                        return "uhr=echt";
                    }
                    // A single time is checked as the range "t-t"; if ZeitPruefen yields
                    // "07:30-07:30", TestMinute becomes 7*60+30 = 450.
                    string zeit = PlaylistBetrieb.ZeitPruefen(rest + "-" + rest);
                    if (string.IsNullOrEmpty(zeit)) return "FEHLT uhr";
                    PlaylistBetrieb.TestMinute = int.Parse(zeit.Substring(0, 2)) * 60 + int.Parse(zeit.Substring(3, 2));
                    return "uhr=" + zeit.Substring(0, 5) + " passend=" + string.Join(",", PlaylistBetrieb.Passend(pl, DateTime.Now));
                }
                case "loeschen": {
                    bool geloescht = PlaylistBetrieb.Loeschen(sp, rest);
                    if (geloescht) PlaylistBetrieb.Speichern(sp);
                    if (!geloescht) return "FEHLT " + rest;
                    return "geloescht " + rest;
                }
                default:
                    return "unbekannt " + befehl;
            }
        }

        // Kurzbeschreibung für eine Zeile der Übersichtsplaylist.
        private static string PlaylistArtText(string art) {
            // Any kind other than "bild" and "katalog" counts as an own video.
            switch (art) { case "bild": return "Eigenes Bild"; case "katalog": return "Katalogvideo"; default: return "Eigenes Video"; }
        }

        // ─── Auswahl: Dialog mit den Kandidaten ───────────────────────────
        private void PlaylistAuswahl() {
            // Keys already in the playlist are passed to the dialog along with the candidates.
            var vorhanden = new HashSet<string>(PlaylistBetrieb.Laden().Aktuell.Eintraege.Select(x => x.Schluessel));
            var dlg = new PlaylistWahlDialog(PlaylistKandidaten()
                .Select(g => Tuple.Create(g.Schluessel, g.Titel, PlaylistArtText(PlaylistBetrieb.Art(g.Schluessel)))).ToList(), vorhanden);
            dlg.ShowDialog(this);
            if (dlg.Gewaehlt.Count == 0) return;
            // Candidates are fetched again to map each chosen key back to its entry; keys not
            // found are skipped.
            var galerie = PlaylistKandidaten();
            foreach (var schl in dlg.Gewaehlt) {
                var g = galerie.FirstOrDefault(x => x.Schluessel == schl);
                if (g != null) PlaylistHinzu(g);
            }
            Zeigen("info");
        }

        /// <summary>
        /// Loads, changes and saves the whole store; neu controls whether the info page is redrawn.
        /// </summary>
        private void PlaylistAendern(Action<PlaylistSpeicher> tue, bool neu = true) {
            var cfg = PlaylistBetrieb.Laden();
            tue(cfg);
            PlaylistBetrieb.Speichern(cfg);
            if (neu) Zeigen("info");
        }

        // Uhrzeit setzen — gemeinsame Prüflogik Leiste/Steuerung.
        internal string PlaylistZeitSetzen(int i, string zeit, string quelle) {
            // null means the input is invalid; an empty result means no time limit and is stored
            // as null, shown as "immer".
            string n = PlaylistBetrieb.ZeitPruefen(zeit);
            if (n == null) return "Uhrzeit ungültig. Beispiel: 06:00-12:00";
            var cfg = PlaylistBetrieb.Laden();
            var pl = cfg.Aktuell;
            if (i < 0 || i >= pl.Eintraege.Count) return "Eintrag fehlt";
            pl.Eintraege[i].Zeit = n.Length == 0 ? null : n;
            PlaylistBetrieb.Speichern(cfg);
            Log.Schreiben("PLAYLIST zeit index=" + i + " zeit=" + (n.Length == 0 ? "immer" : n) + " quelle=" + quelle);
            return null;
        }
    }
}
