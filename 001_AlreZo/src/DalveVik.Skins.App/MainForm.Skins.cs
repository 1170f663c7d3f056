/*
 * Registers two global hotkeys for pause and mute, and restores the saved display settings and the
 * last background at startup. It also runs the catalog skin load, apply, switch-off and remove
 * dialogs, and watches running playback for aborts. Each AbbruchWache call scans the live roles,
 * queues file checks on the thread pool and drains the WiedergabeAbbruch queue into
 * AbbruchBehandeln. AbbruchBehandeln hands screen surfaces to FlaecheAbbruch. The playlistBind*
 * fields are set by PlaylistBindungMerken and read by StabilZaehlen and AbbruchBehandeln to tell
 * whether an abort belongs to the playlist entry that is playing now. The hotkeys need a window
 * handle, so they are registered from OnHandleCreated.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;

namespace DalveVik.Skins.App;

internal sealed partial class MainForm : NtFenster
{
/// <summary>
/// Both ids are unregistered first, so every call starts from nothing registered and switching off
/// leaves nothing behind. It returns false without a handle. kuerzelAn is true if either key got
/// through, but the return value needs both.
/// </summary>
bool KuerzelAnwenden(bool an)
{
    if (!IsHandleCreated) return false;
    UnregisterHotKey(Handle, KuerzelPause);
    UnregisterHotKey(Handle, KuerzelStumm);
    kuerzelAn = false;
    // The off path restores the default texts and counts as success.
    if (!an) { KuerzelStand = "aus"; KuerzelPauseText = "Strg+Alt+P"; KuerzelStummText = "Strg+Alt+M"; KuerzelTextZeigen(); Log.Schreiben("KUERZEL aus"); return true; }
    // The modifiers are MOD_NOREPEAT | MOD_CONTROL | MOD_ALT, and 0x50 is the virtual key for P.
    bool p = KuerzelHolen(KuerzelPause, 0x4000 | 0x0002 | 0x0001, 0x50 /*P*/, "P", out string pt, out int pf);
    bool m = KuerzelHolen(KuerzelStumm, 0x4000 | 0x0002 | 0x0001, 0x4D /*M*/, "M", out string mt, out int mf);
    // Example: P registers and M fails both variants. Then kuerzelAn is true, the mute text shows
    // "belegt", the status holds the error code, and the method returns false.
    kuerzelAn = p | m;
    KuerzelPauseText = p ? pt : "belegt"; KuerzelStummText = m ? mt : "belegt";
    KuerzelStand = $"pause={(p ? pt : "belegt-" + pf)} stumm={(m ? mt : "belegt-" + mf)}";
    Log.Schreiben("KUERZEL an pause=" + (p ? pt + " registriert" : "fehler-" + pf) + " stumm=" + (m ? mt + " registriert" : "fehler-" + mf));
    KuerzelTextZeigen();
    return p && m;
}
/// <summary>Strg+Alt+P bzw. M belegt - Ausweichkuerzel Strg+Alt+Umschalt+P bzw. M.</summary>
bool KuerzelHolen(int id, uint mods, uint vk, string taste, out string text, out int fehler)
{
    // text names the combination being tried, so the log line after a failed first attempt shows
    // the original keys. fehler stays 0 only when the first attempt succeeds.
    text = "Strg+Alt+" + taste; fehler = 0;
    if (RegisterHotKey(Handle, id, mods, vk)) return true;
    // The error is read straight after the failed call, before the log write can change the
    // thread's last error.
    fehler = Marshal.GetLastWin32Error();
    Log.Schreiben("KUERZEL " + text.ToLowerInvariant() + " belegt fehler=" + fehler + " ausweich=strg+alt+umschalt+" + taste.ToLowerInvariant());
    text = "Strg+Alt+Umschalt+" + taste;
    // The fallback adds MOD_SHIFT (0x0004) to the same id. fehler then holds the error from this
    // second attempt if it fails too.
    if (RegisterHotKey(Handle, id, mods | 0x0004, vk)) return true;
    fehler = Marshal.GetLastWin32Error();
    return false;
}
protected override void WndProc(ref Message msg)
{
    if (msg.Msg == 0x0312) // WM_HOTKEY
    {
        // WParam carries the id that was passed to RegisterHotKey.
        int id = msg.WParam.ToInt32();
        // The target pause state is the opposite of the current user pause. The handled message is
        // not passed on.
        if (id == KuerzelPause) { bool an = !VideoLauf.NutzerPausiert; Log.Schreiben("KUERZEL " + KuerzelPauseText.ToLowerInvariant() + " pause=" + (an ? "an" : "aus")); TrayPause(an); return; }
        if (id == KuerzelStumm) { Log.Schreiben("KUERZEL " + KuerzelStummText.ToLowerInvariant() + " stumm-umschalten"); TrayTon(); return; }
    }
    // Every other message goes to the base class, including hotkey messages with other ids.
    base.WndProc(ref msg);
}
protected override void OnHandleCreated(EventArgs e)
{
    base.OnHandleCreated(e);
    // Runs each time a handle is created, so a recreated window gets its hotkeys registered again.
    if (VideoBetrieb.Laden().Tastenkuerzel) KuerzelAnwenden(true);
}
/// <summary>Anzeige-Werte beim Programmstart in den Motor heben - sonst liefen Helligkeit und Zoom nach einem Neustart aus.</summary>
static void DarstellungLaden()
{
    // One settings snapshot feeds every engine. Speed and the FPS limit go through their own check
    // functions first; an FPS limit of 0 is logged as unlimited.
    var boot = VideoBetrieb.Laden();
    BildAnpassung.Setzen(boot.Anpassung, boot.AusrichtungH, boot.AusrichtungV);
    VideoDesktopHost.TempoProzent = BildAnpassung.TempoPruefen(boot.Geschwindigkeit);
    VideoDesktopHost.FpsGrenze = FpsStufe.Pruefen(boot.FpsGrenze);
    Log.Schreiben("FPS start grenze=" + (VideoDesktopHost.FpsGrenze == 0 ? "unbegrenzt" : VideoDesktopHost.FpsGrenze.ToString()));
    BildFarbe.Setzen(boot.Helligkeit, boot.Kontrast, boot.Saettigung, boot.Farbton, boot.SpiegelH, boot.SpiegelV);
    BildFarbe.FreiSetzen(boot.Zoom, boot.PosX, boot.PosY);
    // The report callback is set before the exceptions and the mode, so setting the mode can
    // already report.
    TonFremd.Melden = VideoLauf.TonFremdMelden;
    TonFremd.AusnahmenSetzen(boot.TonAusnahmen);
    // "aus" skips Setzen entirely, leaving the foreign-sound handling untouched.
    if (boot.TonAndere != "aus") TonFremd.Setzen(boot.TonAndere);
    Log.Schreiben("FARBE start " + BildFarbe.Text() + " zoom=" + boot.Zoom + " posX=" + boot.PosX + " posY=" + boot.PosY + " fokusPause=" + (boot.FokusPause ? "an" : "aus") + " tonAndere=" + boot.TonAndere + " kuerzel=" + (boot.Tastenkuerzel ? "an" : "aus"));
    Log.Schreiben("BILD start modus=" + boot.Anpassung + " h=" + boot.AusrichtungH + " v=" + boot.AusrichtungV + " tempo=" + boot.Geschwindigkeit + " maximiertPause=" + (boot.MaximiertPause ? "an" : "aus") + " autostart=" + (Autostart.Ist() ? "an" : "aus"));
}

void HintergrundStart()
{
    // A visible start tries the playlist first, then the single video unless the user opted out.
    if (!StartVerborgen)
    {
        if (PlaylistFortsetzen("fenster")) return;
        if (VideoBetrieb.Laden().StartOhneHintergrund) { Log.Schreiben("START einzel=abgewaehlt"); return; }
        EinzelFortsetzen("fenster");
        return;
    }
    var eset = VideoBetrieb.Laden();
    Log.Schreiben("START hintergrund=ja liste=" + eset.Lokal.Count + " fenster=verborgen");
    // BeginInvoke posts Hide to the message loop, so it runs after the current call returns, not
    // inside it.
    BeginInvoke((Action)(() => Hide()));
    if (PlaylistFortsetzen("hintergrund")) return;
    if (eset.StartOhneHintergrund) { Log.Schreiben("START einzel=abgewaehlt wo=hintergrund"); return; }
    EinzelFortsetzen("hintergrund");
}
/// <summary>Das zuletzt gemerkte Einzelvideo wieder anwerfen.</summary>
void EinzelFortsetzen(string wo)
{
    var eset = VideoBetrieb.Laden();
    Log.Schreiben("START einzel wo=" + wo + " gemerkt=" + (eset.Einzel == null ? "unbekannt" : (eset.Einzel.StartsWith("lokal:") ? "lokal" : eset.Einzel)));
    // "aus" marks a manual stop, so nothing starts. A null value falls through to the chain below.
    if (eset.Einzel == "aus") { Log.Schreiben("START einzel=nichts grund=von-hand-gestoppt"); return; }
    if (eset.Einzel != null && eset.Einzel.StartsWith("lokal:"))
    {
        // The "lokal:" prefix is 6 characters. Example: "lokal:D:\v.mp4" gives "D:\v.mp4", matched
        // against the library ignoring case.
        string pfad = eset.Einzel.Substring(6);
        var lokalMerkt = eset.Lokal.FirstOrDefault(x => x != null && string.Equals(x.Pfad, pfad, StringComparison.OrdinalIgnoreCase));
        if (lokalMerkt != null && VideoLokalBibliothek.Lage(lokalMerkt) == "da")
        {
            videoLokal = lokalMerkt.Pfad;
            // The callback logs the real result later, so in the log "startet" comes before the ok
            // or error line.
            VideoLokal(true, (ok, t) => Log.Schreiben("START einzel lokal ergebnis=" + (ok ? "ok" : t)));
            Log.Schreiben("START einzel lokal ergebnis=startet");
            return;
        }
        Log.Schreiben("START einzel lokal datei=fehlt weiter=gemerkte-reihe");
    }
    // die Reihe: erst ein eigenes Bild, das letzte Katalogvideo, dann die Liste
    var eigene = EigeneMedien.Laden();
    // An empty Aktiv means no own image. Otherwise the image with that id is looked up and may
    // still be missing.
    var eigenAktiv = string.IsNullOrEmpty(eigene.Aktiv) ? null : eigene.Bilder.FirstOrDefault(b => b.Id == eigene.Aktiv);
    if (eigenAktiv != null)
    {
        if (System.IO.File.Exists(eigenAktiv.Pfad))
        {
            var darst = VideoDarstellungLauf.Anzeigen(EigeneMedien.BildSchluessel(eigenAktiv.Pfad), out string werte);
            var fehlBild = EigeneMedienApp.Zeigen(eigenAktiv, darst);
            Log.Schreiben("START hintergrund eigenes-bild=" + eigenAktiv.Id + " werte=" + werte + " ergebnis=" + (fehlBild ?? "ok"));
            // A failed own image falls through to the catalog video and then to the list.
            if (fehlBild == null) return;
        }
        else Log.Schreiben("START hintergrund eigenes-bild=" + eigenAktiv.Id + " datei=fehlt weiter=video-liste");
    }
    var zst = SkinZustand.Laden();
    var kat = string.IsNullOrEmpty(zst.AktivVideo) ? null : zst.Finde(zst.AktivVideo);
    // Only video catalog entries count. The gallery must hold a catalog item with the same
    // installed id that passes PlaylistTauglich.
    if (kat != null && kat.Typ == "video")
    {
        var gev = GalerieListe().FirstOrDefault(x => x.Katalog && x.Inst != null && x.Inst.Id == kat.Id);
        if (gev != null && PlaylistTauglich(gev))
        {
            string fehlKat = PlaylistAbspielen(gev, -1);
            Log.Schreiben("START hintergrund katalog-video=" + kat.Id + " ergebnis=" + (fehlKat ?? "ok"));
            if (fehlKat == null) return;
        }
        else Log.Schreiben("START hintergrund katalog-video=" + kat.Id + " datei=fehlt weiter=video-liste");
    }
    if (eset.Lokal.Count == 0) { Log.Schreiben("START hintergrund nichts-zu-spielen"); return; }
    // The saved index is clamped into the list. Example: Count 3 and LokalIndex 7 give 2, and -1
    // gives 0.
    var e = eset.Lokal[Math.Max(0, Math.Min(eset.LokalIndex, eset.Lokal.Count - 1))];
    if (VideoLokalBibliothek.Lage(e) != "da") { Log.Schreiben("START hintergrund datei=fehlt kein-ersatz"); return; }
    videoLokal = e.Pfad;
    VideoLokal(true);
}

/// <summary>Die Hauptaktion hinter dem grossen Knopf ihrer Kachel.</summary>
internal void Hauptaktion(KatalogSkin s)
{
    // Video skins go through the version choice instead of the direct download.
    if (s.Typ == "video") { VideoWaehlen(s); return; }
    var z = SkinZustand.Laden();
    var inst = z.Finde(s.Id);
    // A missing install or a changed version triggers a download. "Jetzt anwenden" is offered only
    // when the skin is not active, and Weiter then applies it.
    if (inst == null || inst.Version != s.Version)
    {
        var lade = new ArbeitDialog(s.Titel + " laden", p => SkinManager.Laden(katalog!, s, p),
            z.IstAktiv(s.Id) ? null : "Jetzt anwenden");
        lade.ShowDialog(this);
        // The page is redrawn after the dialog whatever the outcome.
        Zeigen(seite);
        if (lade.Weiter) Anwenden(s.Id);
        return;
    }
    Anwenden(s.Id);
}
void VideoWaehlen(KatalogSkin s)
{
    var wahl = new VideoWahlDialog(s);
    wahl.ShowDialog(this);
    if (!wahl.Ok || string.IsNullOrEmpty(wahl.FassungId)) return;
    var ss = SkinZustand.Laden();
    // The battery-pause choice goes both to the skin state and to the video settings file.
    ss.VideoAkkuPause = wahl.AkkuPause; ss.Speichern();
    VideoBetrieb.MitDatei(v => v.AkkuPause = wahl.AkkuPause);
    var lade = new ArbeitDialog(s.Titel + " laden",
        p => SkinManager.VideoLaden(katalog!, s, wahl.FassungId!, p), "Jetzt anwenden");
    lade.ShowDialog(this);
    Zeigen(seite);
    if (lade.Weiter) Anwenden(s.Id);
}
/// <summary>Geladenen Skin anwenden - nur jetzt wird etwas am PC veraendert.</summary>
internal void Anwenden(string id)
{
    var z = SkinZustand.Laden();
    var inst = z.Finde(id);
    if (inst == null) return;
    var dlg = new AnwendenDialog(inst, z);
    dlg.ShowDialog(this);
    if (!dlg.Ok) return;
    bool video = inst.Typ == "video";
    // Docking is allowed only during this apply run. The finally block clears it even if the
    // dialog throws.
    VideoLauf.TestDarfDocken = video && VideoBetrieb.Laden().Andocken;
    try
    {
        new ArbeitDialog(inst.Titel + " anwenden", p => SkinManager.Anwenden(id, dlg.Optionen, dlg.BildId, p))
            .ShowDialog(this);
    }
    finally { VideoLauf.TestDarfDocken = false; }
    // The video is remembered as the single start video only if applying actually made it the
    // active video.
    if (video && SkinZustand.Laden().AktivVideo == id) EinzelMerken("katalog");
    Zeigen(seite);
}
internal void Ausschalten(string id, string titel)
{
    new ArbeitDialog(titel + " ausschalten", p => SkinManager.Ausschalten(id, p)).ShowDialog(this);
    Zeigen(seite);
}
internal void Entfernen(string id, string titel)
{
    var frage = new FrageDialog(titel + " entfernen",
        "Der Skin wird von diesem PC gelöscht. Ist er gerade aktiv, kommt vorher der Zustand von vor DalveVik zurück. Du kannst ihn jederzeit neu laden.",
        "Entfernen", "Abbrechen");
    frage.ShowDialog(this);
    if (!frage.Ja) return;
    new ArbeitDialog(titel + " entfernen", p => SkinManager.Entfernen(id, p)).ShowDialog(this);
    Zeigen(seite);
}
void ZurueckZumOriginal()
{
    if (busy) return;
    // The conflict text replaces the normal one when the background changed after it was taken
    // over.
    string text = Hintergrund.KonfliktOffen
        ? "Der Hintergrund wurde seit der Übernahme geändert und ist noch der aktuelle. Diese Bestätigung setzt den gemerkten Stand trotzdem."
        : OriginalText;
    var f = new FrageDialog("Zurück zum Original", text, "Zurück zum Original", "Abbrechen");
    f.ShowDialog(this);
    if (!f.Ja) return;
    new ArbeitDialog("Zurück zum Original", SkinManager.Original).ShowDialog(this);
    // Desktop samt Symbolraster auch zuruecksetzen
    DesktopSymbole.Zuruecksetzen("original", true);
    Zeigen(seite);
}

/// <summary>Zugehoerigkeit des Playlist-Eintrags an die laufende Rolle merken.</summary>
void PlaylistBindungMerken(int index, string schluessel, bool video, bool katalogEintrag = false)
{
    // Each binding restarts the stability count. Non-video entries keep epoch 0, so StabilZaehlen
    // ignores them.
    playlistBindIndex = index; playlistBindSchluessel = schluessel ?? ""; playlistBindRolle = "";
    playlistBindEpoche = 0; playlistStabilSek = 0; playlistStabilStempel = -1;
    if (!video) return;
    // Catalog entries play in the primary role "" and local ones in "desktop". The live role with
    // the highest epoch becomes the binding.
    string[] rollen = katalogEintrag ? new string[]{ "" } : new string[]{ "desktop" };
    foreach (string r in rollen)
    {
        if (VideoDesktopHost.RolleInfo(r, out int epo, out _, out _, out bool da, out _))
            if (da && epo > playlistBindEpoche) { playlistBindEpoche = epo; playlistBindRolle = r; }
    }
    Log.Schreiben("PLAYLIST bindung index=" + index + " rolle=" + (playlistBindEpoche == 0 ? "keine" : (playlistBindRolle.Length == 0 ? "primaer" : playlistBindRolle)) + " epoche=" + playlistBindEpoche);
}
void PlaylistBindungLoesen()
{
    // Index -1 can never equal a valid playlist index, so AbbruchBehandeln no longer sees the
    // playlist as playing.
    playlistBindIndex = -1; playlistBindEpoche = 0; playlistBindSchluessel = ""; playlistBindRolle = "";
    playlistStabilSek = 0; playlistStabilStempel = -1;
}
// Pause irgendeiner Wiedergabe - fuer die Standzeit-Uhr
static bool AbbruchPause() =>
    VideoLauf.Pausiert || VideoLauf.Gruende().Count > 0 || VideoDesktopHost.IrgendeinePause();

void AbbruchWache()
{
    // Nothing is watched while the playlist is shutting down.
    if (playlistWirdBeendet) return;
    bool pause = AbbruchPause();
    long jetzt = VideoDesktopHost.UhrMs;
    // abgebauten Rollen ihren Standzeit-Speicher nehmen
    abbruchWacheTakt++;
    // With the counter at 1, 2, 3, 4 the scan runs on 2 and 4.
    if (abbruchWacheTakt % 2 == 0) // jeden zweiten Takt - die Datei-Pruefung aber nicht am Hauptthread
    {
        var dateien = new List<Tuple<string, int, string>>();
        // The fixed roles plus every running key that is a surface, without duplicates.
        var rollenJetzt = AbbruchRollen.Concat(VideoDesktopHost.LaufendeSchluessel().Where(VideoMonitor.IstFlaeche)).Distinct().ToList();
        // Watchers of vanished roles are dropped. ToList avoids changing the dictionary while it
        // is being enumerated.
        foreach (var r in stillstand.Keys.Where(k => !rollenJetzt.Contains(k)).ToList()) stillstand.Remove(r);
        foreach (var r in rollenJetzt)
        {
            if (!VideoDesktopHost.RolleInfo(r, out int epo, out string datei, out int bilder, out bool da, out bool angehalten))
            { stillstand.Remove(r); continue; }
            // zweite Wache: der Player hat aufgehoert, der Slot ist aber noch da
            if (WiedergabeAbbruch.SchonGemeldet(epo)) continue;
            // A slot whose player is no longer there is reported once for its epoch. The check
            // above skips it after that.
            if (!da) { WiedergabeAbbruch.Melden(r, epo, "player-beendet", "thread=beendet ohne-stopp"); continue; }
            if (!string.IsNullOrEmpty(datei)) dateien.Add(Tuple.Create(r, epo, datei));
            // Stillstand: Zeit, die in einem FADEN ohne Puls vergeht. Wer weiterliest, steht nicht.
            if (!stillstand.TryGetValue(r, out VideoStillstand? wache)){ stillstand[r] = wache = new VideoStillstand(); }
            wache.GrenzeMs = StillstandGrenzeMs;
            // A pulse counts only if it comes from the same epoch; an older pulse belongs to an
            // earlier run.
            if (VideoDesktopHost.RollePuls(r, out int pulsEpo, out long pulsAlter, out long steht, out bool erwartet, out bool lebt) && pulsEpo == epo)
            {
                // Stall time is expected only while playback should run and is not paused.
                string? grund = wache.Pruefen(jetzt, epo, erwartet && !angehalten, steht, pulsAlter, lebt);
                if (grund != null) WiedergabeAbbruch.Melden(r, epo, grund,
                    (grund == "haenger" ? "faden-ohne-puls ms=" + pulsAlter : "keine-medienzeit ms=" + steht) + " bilder=" + bilder);
            }
        }
        // Pruefung in den Pool - nicht am Hauptthread
        if (dateien.Count > 0 && Interlocked.CompareExchange(ref dateiPruefungLaeuft, 1, 0) == 0)
            Task.Run(() =>
            {
                try
                {
                    foreach (var d in dateien)
                        if (!File.Exists(d.Item3)) WiedergabeAbbruch.Melden(d.Item1, d.Item2, "datei-weg", d.Item3);
                }
                catch (Exception e) { Log.Schreiben("ABBRUCH dateipruefung " + e.GetType().Name); }
                finally { Interlocked.Exchange(ref dateiPruefungLaeuft, 0); }
            });
    }
    // Called on every call, not only on scan rounds.
    StabilZaehlen(pause);
    // waehrend Playlist-Arbeit die Meldungen zuruecklegen, ausser denen der Vorschau
    bool playlistArbeitHaelt = Volatile.Read(ref playlistArbeit) != 0;

    var noch = new List<WiedergabeAbbruchMeldung>();
    foreach (var m in WiedergabeAbbruch.Holen())
    {
        // During playlist work every message except preview ones goes back to the queue for a
        // later call.
        if (playlistArbeitHaelt && m.Rolle != "vorschau")
        {
            noch.Add(m);
            continue;
        }
        // Each message has its own try, so one failure does not block the rest.
        try { AbbruchBehandeln(m); }
        catch (Exception e) { Log.Schreiben("ABBRUCH behandeln fehler rolle=" + m.Rolle + " epoche=" + m.Epoche + " " + e.GetType().Name + ": " + e.Message); }
    }
    if (noch.Count > 0) WiedergabeAbbruch.Zuruecklegen(noch);
}

void StabilZaehlen(bool pause)
{
    // Counts calls on which the bound role's frame counter moved. Example: frames 100 then 130
    // while not paused add 1. The first call only sets the stamp.
    if (playlistBindEpoche <= 0) return;
    if (!VideoDesktopHost.RolleInfo(playlistBindRolle, out int epo, out _, out int bilder, out bool da, out _) || epo != playlistBindEpoche || !da) return;
    if (!pause && playlistStabilStempel >= 0 && bilder > playlistStabilStempel) playlistStabilSek++;
    // The stamp moves during pause too, so frames shown while paused never count later.
    playlistStabilStempel = bilder;
    // Once enough stable calls are reached, the failure chain is emptied and a new one begins.
    if (playlistStabilSek >= PlaylistStabilSek && playlistFehlKette.Count > 0)
    {
        // einen Titel geschafft - eine frische Kette beginnt
        Log.Schreiben("PLAYLIST fehlerkette geleert stabilSek=" + playlistStabilSek + " eintraege=" + playlistFehlKette.Count);
        playlistFehlKette.Clear();
    }
}
void AbbruchBehandeln(WiedergabeAbbruchMeldung m)
{
    // Slot lesen, bevor die Rolle abgebaut wird
    bool laeuft = VideoDesktopHost.RolleInfo(m.Rolle, out int slotEpoche, out string datei, out _, out _, out _);
    // Surface roles leave through FlaecheAbbruch with slot epoch 0 when the slot is not running.
    if (VideoMonitor.IstFlaeche(m.Rolle))
    {
        FlaecheAbbruch(m, laeuft ? slotEpoche : 0, datei);
        return;
    }
    var sp = PlaylistBetrieb.Laden(); var pl = sp.Aktuell;
    // The playlist counts as playing only if its current index and key still match the binding and
    // the entry is not an image.
    bool playlistLaeuft = pl.Aktiv && pl.Index >= 0 && pl.Index < pl.Eintraege.Count
        && pl.Index == playlistBindIndex && pl.Eintraege[pl.Index].Schluessel == playlistBindSchluessel
        && pl.Eintraege[pl.Index].Art != "bild";
    var aktion = WiedergabeAbbruch.Entscheiden(m.Epoche, laeuft ? slotEpoche : 0,
        pl.Aktiv, m.Rolle, playlistLaeuft, playlistBindRolle, playlistBindEpoche);
    string rolleText = m.Rolle.Length == 0 ? "primaer" : m.Rolle;
    if (aktion == WiedergabeAbbruchAktion.Ignoriert)
    {
        Log.Schreiben("VIDEO abbruch veraltet rolle=" + rolleText + " epoche=" + m.Epoche + " slotEpoche=" + slotEpoche);
        return;
    }
    var z2 = SkinZustand.Laden();
    // The primary role shows the catalog title or falls back to the id. Other roles show a name
    // derived from the file.
    string? titel = m.Rolle.Length == 0 && z2 != null && !string.IsNullOrEmpty(z2.AktivVideo)
        ? (katalog?.Skins.FirstOrDefault(k => k.Id == z2.AktivVideo)?.Titel ?? z2.AktivVideo)
        : LokalAnzeigeName(datei);
    Log.Schreiben("VIDEO abbruch rolle=" + rolleText + " epoche=" + m.Epoche + " grund=" + m.Grund
        + " text=" + m.Text + " aktion=" + aktion + " titel=" + titel + " seitStart=" + (DateTime.Now - m.Zeit).TotalMilliseconds.ToString("0") + "ms");
    // nur stoppen, wenn DIESE Sendung noch laeuft - sie kann sich inzwischen veraendert haben
    if (!VideoDesktopHost.StoppenWennEpoche(m.Rolle, m.Epoche))
    {
        Log.Schreiben("VIDEO abbruch veraltet rolle=" + rolleText + " epoche=" + m.Epoche + " grund=slot-gewechselt");
        return;
    }
    // Stored as reason|role|action|time.
    AbbruchLetzter = m.Grund + "|" + rolleText + "|" + aktion + "|" + DateTime.Now.ToString("HH:mm:ss.fff");
    // A missing file is kept for repair only when the playlist is not simply moving on.
    if (m.Grund == "datei-weg" && aktion != WiedergabeAbbruchAktion.PlaylistWeiter)
    {
        // die Datei ist weg - zur Reparatur merken
        if (m.Rolle == "desktop" && !string.IsNullOrEmpty(datei)) ReparaturMerken(datei, null, "abbruch-datei-weg");
        else if (m.Rolle.Length == 0 && z2 != null && !string.IsNullOrEmpty(z2.AktivVideo)) ReparaturMerken(null, z2.AktivVideo, "abbruch-datei-weg");
    }
    stillstand.Remove(m.Rolle);
    try
    {
        if (m.Rolle.Length == 0)
        {
            // Clearing AktivVideo after the stop keeps the start chain from trying this video
            // again.
            VideoLauf.Stoppen(z2 == null || string.IsNullOrEmpty(z2.AktivVideo) ? null : z2.AktivVideo);
            // wirklich gestoppt - den gemerkten Zustand leeren
            if (z2 != null && !string.IsNullOrEmpty(z2.AktivVideo)) { z2.AktivVideo = null; z2.VideoFassungId = null; z2.Speichern(); }
        }
        else VideoLauf.LokalStoppen(m.Rolle);
    }
    catch (Exception e) { Log.Schreiben("VIDEO abbruch zustand fehler " + e.GetType().Name + ": " + e.Message); }
    // sofort weiter - eine Playlist spielt den naechsten Eintrag
    if (aktion == WiedergabeAbbruchAktion.PlaylistWeiter)
    {
        int defekt = pl.Index;
        // The chain collects the indices that failed in a row. NaechsterUnversucht skips them and
        // returns a negative value once every entry has been tried.
        playlistFehlKette.Add(defekt); // die Kette - was hier fehlschlaegt, kommt der Reihe nach nicht wieder. Stabile Phase leert sie.
        PlaylistBindungLoesen();
        Log.Schreiben("PLAYLIST abbruch index=" + defekt + " grund=" + m.Grund + " weiter=sofort versucht=" + playlistFehlKette.Count + "/" + pl.Eintraege.Count);
        int statt = PlaylistBetrieb.NaechsterUnversucht(pl, defekt, playlistFehlKette, playlistZufall);
        if (statt < 0) PlaylistAlleFehlgeschlagen(sp, "abbruch");
        else PlaylistZeigen(sp, statt, "fehler", false);
    }
    else
    {
        // Stillstand und Haenger starten still neu
        if ((m.Grund == "stillstand" || m.Grund == "haenger") && m.Rolle == "desktop"
            && !string.IsNullOrEmpty(datei) && File.Exists(datei)
            && stillstandNeustart.Darf(datei, VideoDesktopHost.UhrMs))
        {
            videoLokal = datei; videoHinweis = "";
            StillstandNeustarts++;
            string grundAb = m.Grund;
            VideoLokal(true, (ok, t) =>
            {
                // Success needs both the callback's ok and a desktop role that is still alive.
                bool geklappt = ok && VideoDesktopHost.RolleLebt("desktop");
                videoHinweis = geklappt ? "Das Video stand und wurde neu gestartet." : WiedergabeAbbruch.Statustext(titel, grundAb);
                Log.Schreiben("VIDEO abbruch neustart rolle=" + rolleText + " grund=" + grundAb + " ok=" + (geklappt ? "ja" : "nein") + " datei=" + System.IO.Path.GetFileName(datei));
            });
        }
        else
        {
            videoHinweis = WiedergabeAbbruch.Statustext(titel, m.Grund);
            Log.Schreiben("VIDEO abbruch angehalten rolle=" + rolleText + " playlist=" + (pl.Aktiv ? "andere-rolle" : "nein") + " status=" + videoHinweis);
        }
    }
    // Only the video and info pages show abort state, so only they are redrawn.
    if (seite == "video" || seite == "info") Zeigen(seite);
}
/// <summary>Abbruch auf einer Bildschirm-Flaeche - nur diese wird angehalten oder neu gestartet, die Hauptschicht laeuft weiter.</summary>
void FlaecheAbbruch(WiedergabeAbbruchMeldung m, int slotEpoche, string? datei)
{
    // A slot epoch of 0 (not running) or a newer epoch marks the report as stale.
    if (slotEpoche != m.Epoche) { Log.Schreiben("MONITOR abbruch veraltet schluessel=" + m.Rolle + " epoche=" + m.Epoche); return; }
    if (!VideoDesktopHost.StoppenWennEpoche(m.Rolle, m.Epoche)) return;
    stillstand.Remove(m.Rolle);
    AbbruchLetzter = m.Grund + "|" + m.Rolle + "|flaeche|" + DateTime.Now.ToString("HH:mm:ss.fff");
    // Neustart bei Stillstand oder Haenger, wenn die Datei noch da ist
    bool neu = (m.Grund == "stillstand" || m.Grund == "haenger") && !string.IsNullOrEmpty(datei) && File.Exists(datei)
        && stillstandNeustart.Darf(m.Rolle + "|" + datei, VideoDesktopHost.UhrMs);
    string ergebnis = "angehalten";
    if (neu)
    {
        // The plan is rebuilt for the file. If this surface's screen is no longer in it, the
        // result is "bildschirm-weg".
        var fl = MonitorPlan.Erstellen(datei!).FirstOrDefault(x => x.Schluessel == m.Rolle);
        if (fl != null)
        {
            // nur diese Flaeche neu starten, die Hauptschicht bleibt
            var plan = new List<MonitorFlaeche>
            {
                new MonitorFlaeche { Haupt = true },
                new MonitorFlaeche { Schluessel = fl.Schluessel, Ort = fl.Ort, Datei = datei!, Herkunft = "neustart" }
            };
            StillstandNeustarts++;
            ergebnis = "neustart-im-hintergrund";
            int startStand = Volatile.Read(ref katalogStartNr);
            int stoppStand = Volatile.Read(ref StoppZaehler);
            // Counters are snapshotted now. The restart is dropped if a catalog start or a stop
            // happens before it, or if the desktop role dies.
            Func<bool> gilt = () => Volatile.Read(ref katalogStartNr) == startStand && Volatile.Read(ref StoppZaehler) == stoppStand
                && VideoDesktopHost.RolleLebt("desktop");
            new System.Threading.Thread(() =>
            {
                // The start condition stays set for this thread's start and is cleared in finally
                // even on error.
                VideoLauf.StartBedingungSetzen(gilt);
                // Volume and mute are applied again after the new surface starts.
                try { if (!gilt()) { Log.Schreiben("MONITOR abbruch neustart verworfen schluessel=" + m.Rolle); return; } VideoLauf.FlaechenStarten(plan, "abbruch"); var vset = VideoBetrieb.Laden(); VideoDesktopHost.Ton(vset.Stumm, vset.Lautstaerke); }
                catch (Exception e) { Log.Schreiben("MONITOR abbruch neustart fehler " + e.GetType().Name); }
                finally { VideoLauf.StartBedingungSetzen(null); }
            })
            { IsBackground = true, Name = "DalveVikFlaecheNeu" }.Start();
        }
        else ergebnis = "bildschirm-weg";
    }
    // Logged right away, while any restart is still running in the background.
    Log.Schreiben("MONITOR abbruch schluessel=" + m.Rolle + " grund=" + m.Grund + " epoche=" + m.Epoche + " ergebnis=" + ergebnis + " haupt=unberuehrt");
}
}
