/*
 * Repairs gallery entries whose media file is missing: own videos, own images and installed
 * catalog skins. It does this either by copying a given, original or user-chosen file back into
 * place or by reloading the catalog version, in both cases on a background thread. Reparieren
 * claims a single repair flag with Interlocked. The worker hands its result to the UI thread with
 * BeginInvoke, and the code that runs there, or the catalog worker itself, releases the flag
 * again. After a video repair, NachReparaturStarten decides whether playback should be restarted,
 * based on a remembered restart marker, on what is still playing, on the playlist and on the
 * manual stop setting. Around this sit layout helpers that scale logical units with P and S, and
 * GalerieListe, which builds the ordered entry list used by repair, by the text command
 * SteuerReparieren and by the video page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    internal sealed partial class MainForm : NtFenster
    {
        /// <summary>
        /// A restart happens only if this repair is tied to desktop playback: the restart marker
        /// matches the skin id or the old path, or the desktop role is still alive on the old path.
        /// The shown callers pass either neuPfad or skinId, never both: local repair passes (ziel,
        /// neuerPfad, null) and catalog repair passes (g.Pfad, null, s.Id).
        /// </summary>
        private void NachReparaturStarten(string altPfad, string neuPfad, string skinId)
        {
            // Reads the marker once into a local. Every path past the first check clears the
            // field, while the early "lief-nicht" return leaves it in place.
            var merker = reparaturNeustart;
            int epoche; string datei; int stempel; bool lebt, beendet;
            // True when the desktop role lives and plays the old path, compared
            // case-insensitively. A null altPfad short-circuits before RolleInfo is called, so
            // catalog restarts without a path rely on the marker alone.
            bool kopieLaeuft = altPfad != null
                && VideoDesktopHost.RolleInfo("desktop", out epoche, out datei, out stempel, out lebt, out beendet)
                && lebt
                && string.Equals(datei, altPfad, StringComparison.OrdinalIgnoreCase);
            bool wurdeGestoppt = (merker != null && ((skinId != null && string.Equals(merker.SkinId, skinId, StringComparison.OrdinalIgnoreCase))
                                  || (altPfad != null && string.Equals(merker.Pfad, altPfad, StringComparison.OrdinalIgnoreCase))))
                || kopieLaeuft;
            if (!wurdeGestoppt)
            {
                ReparaturNeustartLetzter = "nein grund=lief-nicht";
                Log.Schreiben("REPARATUR neustart=nein grund=lief-nicht-auf-dem-desktop");
                return;
            }
            // A restart is blocked by a local start in progress, by a nonzero playlist work
            // counter, or by other desktop output. Live desktop or unnamed roles and an open scene
            // window showing the own image count as other output only when the running copy is not
            // the old file itself.
            bool anderesLaeuft = LokalStartLaeuft || Volatile.Read(ref playlistArbeit) != 0
                || (!kopieLaeuft && (VideoDesktopHost.RolleLebt("desktop") || VideoDesktopHost.RolleLebt("")
                    || (SzeneFensterHost.Offen && SzeneLauf.Id == "eigenes-bild"))); // eigenes Hintergrundbild zählt auch
            var playlist = PlaylistBetrieb.Laden();
            bool playlistAn = playlist.Aktuell.Aktiv;
            var einstellungen = VideoBetrieb.Laden();
            // Einzel "aus" records that single playback was stopped by hand, so the repair does
            // not override it.
            bool vonHandGestoppt = einstellungen.Einzel == "aus";
            if (anderesLaeuft || playlistAn || vonHandGestoppt)
            {
                // The reason names the first cause in the order other playback, playlist, manual
                // stop: with both a playlist active and Einzel "aus" it says "playlist".
                // Substring(5) drops the leading "nein " so the log reads "neustart=nein grund=…".
                ReparaturNeustartLetzter = "nein grund=" + (anderesLaeuft ? "anderes-laeuft" : playlistAn ? "playlist" : "von-hand-gestoppt");
                Log.Schreiben("REPARATUR neustart=nein " + ReparaturNeustartLetzter.Substring(5));
                reparaturNeustart = null;
                return;
            }
            reparaturNeustart = null;
            // The counter is raised before the catalog entry is checked, so it also counts
            // attempts that end as "katalog-nicht-spielbar".
            ReparaturNeustarts++;
            if (skinId != null)
            {
                // Looks up the catalog gallery entry whose installed skin id equals skinId.
                // PlaylistAbspielen returns null on success and a reason string otherwise; that
                // reason is stored after "nein ".
                var eintrag = GalerieListe().FirstOrDefault(x => x.Katalog && x.Inst != null && string.Equals(x.Inst.Id, skinId, StringComparison.OrdinalIgnoreCase));
                if (eintrag == null || !PlaylistTauglich(eintrag))
                {
                    ReparaturNeustartLetzter = "nein grund=katalog-nicht-spielbar";
                    Log.Schreiben("REPARATUR neustart=nein grund=katalog-nicht-spielbar");
                    return;
                }
                var ergebnis = PlaylistAbspielen(eintrag, -1);
                ReparaturNeustartLetzter = ergebnis == null ? "ja art=katalog startNr=" + LetzteKatalogStartNr.ToString() : "nein " + ergebnis;
                Log.Schreiben("REPARATUR neustart art=katalog skin=" + skinId + " ergebnis=" + (ergebnis ?? "startet"));
                this.videoHinweis = "Repariert und wieder gestartet.";
                return;
            }
            // Points the current local video at the repaired path before VideoLokal starts it. The
            // callback records "ja" or "fehler" and, on failure, puts the reason text t into the
            // user hint.
            videoLokal = neuPfad;
            this.VideoLokal(true,
                (bool ok, string t) =>
                {
                    ReparaturNeustartLetzter = (ok ? "ja" : "fehler") + " art=lokal datei=" + Path.GetFileName(neuPfad);
                    Log.Schreiben("REPARATUR neustart art=lokal ok=" + (ok ? "ja" : "nein") + " datei=" + Path.GetFileName(neuPfad));
                    this.videoHinweis = ok ? "Repariert und wieder gestartet." : "Repariert, aber nicht gestartet: " + t;
                }, null);
            ReparaturNeustartLetzter = "startet art=lokal";
            Log.Schreiben("REPARATUR neustart art=lokal startNr=" + LetzteKatalogStartNr.ToString() + " laufendeKopie=" + (kopieLaeuft ? "ja" : "nein"));
        }

        /// <summary>
        /// True when an installed video skin cannot be played from its folder: video_lokal.json is
        /// missing, its file entry is null or empty, the named file is gone, or the file length
        /// differs from the recorded version size. Example: Fassung.Bytes 1,000,000 and a file of
        /// 400,000 bytes gives true, while Bytes 0 skips the size check. Null input, non-video
        /// types or an empty folder give false. Any exception while reading gives true.
        /// </summary>
        internal static bool KatalogDateiFehlt(InstSkin i)
        {
            if (i == null || i.Typ != "video" || string.IsNullOrEmpty(i.Ordner)) return false;
            try
            {
                if (!File.Exists(Path.Combine(i.Ordner, "video_lokal.json"))) return true;
                var vl = VideoCache.LokalLesen(i.Ordner);
                if (vl == null || string.IsNullOrEmpty(vl.Datei)) return true;
                if (!File.Exists(vl.Datei)) return true;
                // Halbe Kopier-Spur (Bytes passen nicht zur Fassung) ist dasselbe Problem: "—" und Reparatur-Knopf.
                return vl.Fassung != null && vl.Fassung.Bytes > 0 && new FileInfo(vl.Datei).Length != vl.Fassung.Bytes;
            }
            catch { return true; }
        }

        /// <summary>
        /// An own entry needs a local-video record or must be an image, because Reparieren reads
        /// Original, Id and Sha256 from one of them.
        /// </summary>
        private static bool ReparierbarEigen(GalerieEintrag g)
        {
            return g != null && g.Fehlt && (g.Lokal != null || g.IstBild);
        }

        /// <summary>
        /// Catalog entries flagged KatalogBild are excluded; every other missing catalog entry is
        /// repaired by reloading.
        /// </summary>
        private static bool ReparierbarKatalog(GalerieEintrag g)
        {
            return g != null && g.Fehlt && g.Katalog && g.Inst != null && !g.KatalogBild;
        }

        /// <summary>
        /// Returns a short status token. The CompareExchange turns reparaturLaeuft from 0 to 1 so
        /// that only one repair runs at a time. merkerOk marks that ownership of the flag has
        /// passed to running work; the finally releases the flag only when it has not, which covers
        /// the early returns, a cancelled dialog and exceptions.
        /// </summary>
        private string Reparieren(GalerieEintrag g, string vorgabe)
        {
            if (g == null) return "fehlt";
            if (!ReparierbarEigen(g) && !ReparierbarKatalog(g)) return "nichts-zu-tun";
            if (Interlocked.CompareExchange(ref reparaturLaeuft, 1, 0) != 0)
            {
                videoHinweis = "Eine Reparatur läuft schon.";
                return "laeuft-schon";
            }
            bool merkerOk = false;
            try
            {
                // KatalogReparieren's thread releases the flag itself when it finishes, so
                // merkerOk follows its return value. A false return (no catalog loaded) lets the
                // finally release the flag at once.
                if (ReparierbarKatalog(g)) { merkerOk = KatalogReparieren(g); return merkerOk ? "gestartet katalog" : "kein-katalog"; }
                string original = g.IstBild ? g.Bild.Original : g.Lokal.Original;
                string quellDatei = vorgabe;
                string art = vorgabe != null ? "vorgabe" : "original";
                // The source is chosen in this order: the explicit vorgabe, then the recorded
                // original if Netzpfad.Grund reports nothing (null) and the file exists, then a
                // file dialog.
                if (quellDatei == null && !string.IsNullOrEmpty(original) && Netzpfad.Grund(original) == null && File.Exists(original))
                    quellDatei = original;
                if (quellDatei == null)
                {
                    art = "gewaehlt";
                    // The dialog filter depends on whether an image or a video is repaired.
                    // Cancelling returns "abgebrochen" before any flag ownership is handed over.
                    using (var dlg = new OpenFileDialog { Title = "Datei für „" + g.Titel + "“ wählen" })
                    {
                        dlg.Filter = g.IstBild ? "Bilder|*.jpg;*.jpeg;*.png;*.webp" : "Videos|*.mp4;*.m4v;*.mov;*.webm;*.mkv;*.wmv";
                        dlg.CheckFileExists = true;
                        if (dlg.ShowDialog(this) != DialogResult.OK)
                        {
                            Log.Schreiben("REPARATUR abgebrochen grund=keine-datei titel=" + g.Titel);
                            return "abgebrochen";
                        }
                        quellDatei = dlg.FileName;
                    }
                }
                // The worker and ReparaturEintragen receive these captured values instead of g
                // itself.
                string ziel = g.Pfad;
                string schluessel = g.Schluessel;
                bool bild = g.IstBild;
                string id = bild ? g.Bild.Id : g.Lokal.Id;
                string altSha = bild ? g.Bild.Sha256 : g.Lokal.Sha256;
                int epoche, stempel; string laufend; bool lebt, beendet;
                // If the video being repaired is the one the desktop role is playing right now, a
                // restart marker with source "laeuft-bei-start" is recorded, which
                // NachReparaturStarten checks later.
                if (!bild
                    && VideoDesktopHost.RolleInfo("desktop", out epoche, out laufend, out stempel, out lebt, out beendet)
                    && lebt
                    && string.Equals(laufend, ziel, StringComparison.OrdinalIgnoreCase))
                    ReparaturMerken(ziel, null, "laeuft-bei-start");
                videoHinweis = "„" + g.Titel + "“ wird repariert …";
                Log.Schreiben("REPARATUR start art=" + (bild ? "bild" : "video") + " quelle=" + art + " datei=" + Path.GetFileName(quellDatei) + " ziel=" + Path.GetFileName(ziel));
                var t = new Thread(() =>
                {
                    MedienVorbereitung v = null;
                    Exception fehler = null;
                    try
                    {
                        // MedienVorbereiten gets a no-op progress callback and a cancel check that
                        // always answers false. The prepared copy is placed at ziel only if
                        // preparation succeeded, the copy is not already ziel, the hash matches
                        // the old one (or none was recorded) and ziel is still missing.
                        v = MedienVorbereiten(quellDatei, (pz, text) => { }, () => false);
                        if (v != null && v.Ok && !string.Equals(v.Kopie, ziel, StringComparison.OrdinalIgnoreCase)
                            && (string.IsNullOrEmpty(altSha) || string.Equals(altSha, v.Sha, StringComparison.OrdinalIgnoreCase))
                            && !File.Exists(ziel))
                        {
                            // The copy goes to ziel.teil first and is then moved, so ziel never
                            // shows a half-written file. A failed move deletes the partial file
                            // and rethrows into fehler.
                            string teil = ziel + ".teil";
                            Directory.CreateDirectory(Path.GetDirectoryName(ziel));
                            File.Copy(v.Kopie, teil, true);
                            try { File.Move(teil, ziel); }
                            catch
                            {
                                try { File.Delete(teil); } catch { }
                                throw;
                            }
                        }
                    }
                    catch (Exception ex) { fehler = ex; }
                    try
                    {
                        // The result, including a null v or an exception, is handed to the UI
                        // thread. If BeginInvoke itself throws, ReparaturEintragen never runs, so
                        // the flag is released here instead.
                        this.BeginInvoke((System.Action)(() => ReparaturEintragen(v, fehler, bild, id, ziel, schluessel, altSha, art)));
                    }
                    catch { Interlocked.Exchange(ref reparaturLaeuft, 0); }
                });
                // As a background thread it does not keep the process alive; it runs in a
                // single-threaded apartment.
                t.IsBackground = true;
                t.Name = "DalveVikReparatur";
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                // From here on the worker and ReparaturEintragen own the flag. Neu redraws the
                // page so the "wird repariert" hint appears.
                merkerOk = true;
                Neu();
                return "gestartet " + art;
            }
            finally
            {
                if (!merkerOk) Interlocked.Exchange(ref reparaturLaeuft, 0);
            }
        }

        /// <summary>
        /// Runs on the UI thread, and its finally releases the repair flag on every path. On
        /// failure the reason is the exception type name, otherwise the first non-null of
        /// Abgelehnt, KopierFehler and Kurz, or "leer" when there is no result.
        /// </summary>
        private void ReparaturEintragen(MedienVorbereitung v, Exception fehler, bool bild, string id,
                                        string ziel, string schluessel, string altSha, string art)
        {
            try
            {
                if (fehler != null || v == null || !v.Ok)
                {
                    string grund = fehler != null ? fehler.GetType().Name : (v != null ? (v.Abgelehnt ?? v.KopierFehler ?? v.Kurz) : "leer");
                    LetzteReparatur = "fehler " + grund;
                    Log.Schreiben("REPARATUR fehler grund=" + grund);
                    videoHinweis = "Nicht repariert: " + grund;
                    Neu();
                    return;
                }
                // The record must still exist with the same id and path. Otherwise it changed
                // during the repair and the throw is reported through the catch.
                bool vorhanden = bild
                    ? EigeneMedien.Laden().Bilder.Any(x => x != null && x.Id == id && string.Equals(x.Pfad, ziel, StringComparison.OrdinalIgnoreCase))
                    : VideoBetrieb.Laden().Lokal.Any(x => x != null && x.Id == id && string.Equals(x.Pfad, ziel, StringComparison.OrdinalIgnoreCase));
                if (!vorhanden) throw new InvalidOperationException("Der Eintrag wurde inzwischen entfernt oder geändert.");
                // If the prepared copy is ziel itself, the path stays. Otherwise, when the hash
                // differs from the old one or ziel is still missing, the record moves to the copy:
                // old hash "A" and new hash "B" give neuerPfad = v.Kopie. In the remaining case
                // ziel was restored with the same content, and the extra copy is deleted unless
                // some record uses it.
                bool kopieBleibt = string.Equals(v.Kopie, ziel, StringComparison.OrdinalIgnoreCase);
                string neuerPfad = ziel;
                if (!kopieBleibt)
                {
                    if ((!string.IsNullOrEmpty(altSha) && !string.Equals(altSha, v.Sha, StringComparison.OrdinalIgnoreCase)) || !File.Exists(ziel))
                        neuerPfad = v.Kopie;
                    else if (!KopieBenutzt(v.Kopie))
                    {
                        // Gleicher Inhalt am gleichen Pfad entsteht immer dieselbe Kopie. Ohne Eintrag wird
                        // deshalb nicht angesammelt, und die unveränderte Datei bleibt ohne Speicherschreiben erhalten.
                        try { File.Delete(v.Kopie); } catch { }
                    }
                }
                // Size is read from disk and the hash from the prepared result. Width and height
                // change only when a width is known. Original becomes the file actually used as
                // the source.
                if (bild)
                {
                    var d = EigeneMedien.Laden();
                    var e = d.Bilder.FirstOrDefault(x => x.Id == id);
                    if (e != null)
                    {
                        e.Pfad = neuerPfad; e.Bytes = new FileInfo(neuerPfad).Length; e.Sha256 = v.Sha;
                        if (v.Breite > 0) { e.Breite = v.Breite; e.Hoehe = v.Hoehe; }
                        e.Original = v.Quelle;
                    }
                    EigeneMedien.Speichern(d);
                    // Drops the thumbnail cached under the old path.
                    bildMinis.Remove(ziel);
                }
                else
                {
                    var s = VideoBetrieb.Laden();
                    var l = s.Lokal.FirstOrDefault(x => x != null && x.Id == id);
                    if (l != null)
                    {
                        l.Pfad = neuerPfad; l.Bytes = new FileInfo(neuerPfad).Length; l.Sha256 = v.Sha;
                        if (v.Breite > 0) { l.Breite = v.Breite; l.Hoehe = v.Hoehe; }
                        l.Original = v.Quelle;
                    }
                    // The single-playback setting and the in-memory current video follow the new
                    // path only if they pointed at the old one.
                    if (string.Equals(s.Einzel, "lokal:" + ziel, StringComparison.OrdinalIgnoreCase)) s.Einzel = "lokal:" + neuerPfad;
                    VideoBetrieb.Speichern(s);
                    if (string.Equals(videoLokal, ziel, StringComparison.OrdinalIgnoreCase)) videoLokal = neuerPfad;
                }
                // The key is derived from the path, so a new path gives a new key, and the
                // playlist and display references are moved over to it.
                string neuSchluessel = bild ? EigeneMedien.BildSchluessel(neuerPfad) : VideoDarstellung.Lokal(neuerPfad);
                if (neuSchluessel != schluessel) SchluesselUmziehen(schluessel, neuSchluessel);
                LetzteReparatur = "ok art=" + art + " pfad=" + (neuerPfad == ziel ? "gleich" : "neu");
                Log.Schreiben("REPARATUR fertig art=" + (bild ? "bild" : "video") + " quelle=" + art + " sha256=" + v.Sha + " pfad=" + (neuerPfad == ziel ? "gleich" : "neu " + Path.GetFileName(neuerPfad)) + " original=unveraendert");
                videoHinweis = "Repariert: " + Path.GetFileName(v.Quelle) + ". Das Original bleibt unverändert.";
                // Keeps the open detail view on the repaired entry under its new key, and falls
                // back to the old object if the key is not found.
                if (detail != null && detail.Schluessel == schluessel)
                    detail = GalerieListe().FirstOrDefault(x => x.Schluessel == neuSchluessel) ?? detail;
                // Only video repairs go on to the restart decision.
                if (!bild) NachReparaturStarten(ziel, neuerPfad, null);
                Neu();
            }
            catch (Exception ex)
            {
                LetzteReparatur = "fehler " + ex.GetType().Name;
                Log.Schreiben("REPARATUR fehler " + ex.GetType().Name + ": " + ex.Message);
                videoHinweis = "Nicht repariert: " + ex.Message;
            }
            finally
            {
                Interlocked.Exchange(ref reparaturLaeuft, 0);
            }
        }

        /// <summary>
        /// True if any local-video or image record names this path, compared case-insensitively;
        /// used to keep a shared copy from being deleted.
        /// </summary>
        private static bool KopieBenutzt(string pfad)
        {
            return VideoBetrieb.Laden().Lokal.Any(x => x != null && string.Equals(x.Pfad, pfad, StringComparison.OrdinalIgnoreCase))
                || EigeneMedien.Laden().Bilder.Any(x => x != null && string.Equals(x.Pfad, pfad, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// In every playlist (the current one plus the saved ones), old keys are renamed to the new
        /// key. If the new key is already present, old-key entries are removed instead so nothing
        /// is listed twice, Index is clamped and Rest is cleared. Example: [alt, neu, x] with Index
        /// 2 becomes [neu, x] with Index 1. An emptied list gets Index -1.
        /// </summary>
        private static void SchluesselUmziehen(string alt, string neu)
        {
            var speicher = PlaylistBetrieb.Laden();
            int umgezogen = 0;
            foreach (var liste in new[] { speicher.Aktuell }.Concat(speicher.Gespeichert))
            {
                if (liste.Eintraege.Any(e => e.Schluessel == neu))
                {
                    int vor = liste.Eintraege.Count;
                    liste.Eintraege.RemoveAll(e => e.Schluessel == alt);
                    umgezogen += vor - liste.Eintraege.Count;
                    if (liste.Index >= liste.Eintraege.Count) liste.Index = liste.Eintraege.Count - 1;
                    liste.Rest.Clear();
                    continue;
                }
                foreach (var e in liste.Eintraege)
                    if (e.Schluessel == alt) { e.Schluessel = neu; umgezogen++; }
            }
            if (umgezogen > 0) PlaylistBetrieb.Speichern(speicher);
            var darstellung = VideoDarstellung.Laden();
            int vonKarten = 0;
            // vonKarten turns negative when duplicates are removed and positive when keys are
            // renamed, so any change makes it nonzero and triggers the save.
            if (darstellung.Videos.Any(d => d.Schluessel == neu))
                vonKarten = -darstellung.Videos.RemoveAll(d => d.Schluessel == alt);
            else
                foreach (var d in darstellung.Videos)
                    if (d.Schluessel == alt) { d.Schluessel = neu; vonKarten++; }
            if (vonKarten != 0) VideoDarstellung.Speichern(darstellung);
            Log.Schreiben("REPARATUR verweise playlist=" + umgezogen + " voreinstellungen=" + vonKarten);
        }

        /// <summary>
        /// Needs both the catalog skin and the loaded catalog. The worker's finally releases the
        /// repair flag whether the reload succeeded or failed, possibly before the UI callback has
        /// run.
        /// </summary>
        private bool KatalogReparieren(GalerieEintrag g)
        {
            var s = g.Skin;
            var k = katalog;
            var fid = g.Inst.FassungId;
            if (s == null || k == null)
            {
                videoHinweis = "Reparieren braucht den Katalog. Bitte erneut versuchen, wenn er geladen ist.";
                Log.Schreiben("REPARATUR katalog grund=kein-katalog skin=" + g.Inst.Id);
                Neu();
                return false;
            }
            videoHinweis = "„" + g.Titel + "“ wird neu geladen …";
            Log.Schreiben("REPARATUR start art=katalog skin=" + s.Id + " fassung=" + (fid ?? "-"));
            var t = new Thread(() =>
            {
                try
                {
                    // Reloads the selected version with a no-op progress callback. A failed result
                    // becomes an exception whose message joins the returned hints.
                    var erg = SkinManager.VideoLaden(k, s, fid, (n, text) => { });
                    if (!erg.Ok) throw new InvalidOperationException(string.Join(" ", erg.Hinweise));
                    var frisch = SkinZustand.Laden().Finde(s.Id);
                    bool geladen = false;
                    // The skin counts as playable when its folder names a local file. If not, the
                    // cache check runs and the fallback lookup decides. A failure of both makes
                    // the repair fail with "nach-dem-laden-nicht-spielbereit".
                    try { geladen = !string.IsNullOrEmpty(VideoCache.LokalLesen(frisch.Ordner)?.Datei); }
                    catch (Exception e) { Log.Schreiben("REPARATUR katalog quelle=unlesbar ersatz=jetzt-prüfen grund=" + e.GetType().Name); }
                    if (!geladen)
                    {
                        // Standardrücklauf statt Sonderartikel: unvollständiger Satz wird aussortiert,
                        // vorhandener Satz von MedienPaketErsatz ersetzt — ohne Einzelfallcode.
                        VideoCache.Pruefen(frisch.Ordner, true);
                        try { geladen = !string.IsNullOrEmpty(VideoCache.LokalFallback(frisch.Ordner)); } catch { }
                    }
                    if (!geladen) throw new InvalidOperationException("nach-dem-laden-nicht-spielbereit");
                    this.BeginInvoke((System.Action)(() =>
                    {
                        // On the UI thread: logs when the installed skin id differs from the
                        // entry's id, updates the video settings for the catalog skin, restarts if
                        // appropriate and switches to the start page.
                        var landet = SkinZustand.Laden().Finde(s.Id);
                        if (landet?.Id != g.Inst.Id) Log.Schreiben("REPARATUR katalog skin=" + s.Id + " wurde-nicht-zum-laufenden-skin" + " laufend=" + (landet?.Id ?? "-"));
                        var platz = VideoBetrieb.Laden();
                        var lokal = platz.Lokal.FirstOrDefault(x => x != null && x.Id == s.Id);
                        if (lokal != null) VideoBetrieb.NachReparaturKatalog(lokal.Id);
                        VideoBetrieb.KatalogPlatzIm(s.Id);
                        Log.Schreiben("REPARATUR fertig art=katalog skin=" + landet?.Id + " version=" + frisch.Version + " fassung=" + (frisch.FassungId ?? "-") + " inhalt-frisch");
                        NachReparaturStarten(g.Pfad, null, s.Id);
                        this.videoHinweis = "Repariert. Die frische Fassung läuft.";
                        this.seite = "start";
                        Neu();
                    }));
                }
                catch (Exception ex)
                {
                    string grund = ex.GetType().Name;
                    Log.Schreiben("REPARATUR fehler grund=" + grund + " art=katalog");
                    // BeginInvoke can throw InvalidOperationException when the form has no usable
                    // handle. The failure is then already logged and only the hint is lost.
                    try { this.BeginInvoke((System.Action)(() => { this.videoHinweis = "Nicht repariert: " + grund; Neu(); })); }
                    catch (InvalidOperationException) { }
                }
                finally { Interlocked.Exchange(ref reparaturLaeuft, 0); }
            });
            t.IsBackground = true;
            t.Name = "DalveVikReparaturKatalog";
            t.Start();
            return true;
        }

        /// <summary>
        /// arg has the form "search|file" and is split only at the first '|'; for example
        /// "Strand|D:\a.mp4" gives the search "Strand" and the file "D:\a.mp4". The first missing
        /// entry whose title or path contains the search text, or whose key equals it, is repaired.
        /// An empty search matches the first missing entry, since IndexOf("") returns 0.
        /// </summary>
        internal string SteuerReparieren(string arg)
        {
            var teile = (arg ?? "").Split(new[] { '|' }, 2);
            var such = teile[0].Trim();
            var vorgabe = teile.Length > 1 ? teile[1].Trim() : null;
            var g = GalerieListe().FirstOrDefault(x => x.Fehlt &&
                ((x.Titel ?? "").IndexOf(such, StringComparison.OrdinalIgnoreCase) >= 0
                 || (x.Pfad ?? "").IndexOf(such, StringComparison.OrdinalIgnoreCase) >= 0
                 || x.Schluessel == such));
            if (g == null) return "FEHLT kein-fehlender-eintrag " + such;
            return Reparieren(g, string.IsNullOrEmpty(vorgabe) ? null : vorgabe);
        }

        internal string ReparaturStand()
        {
            // Reports the repair state as one line. The marker shows the skin id, or the file name
            // when there is none, followed by its source.
            return "REPARATURSTAND letzte=" + LetzteReparatur + " neustarts=" + ReparaturNeustarts
                + " neustart=" + ReparaturNeustartLetzter
                + " merker=" + (reparaturNeustart == null ? "kein" : (reparaturNeustart.SkinId ?? Path.GetFileName(reparaturNeustart.Pfad)) + "@" + reparaturNeustart.Quelle)
                + " hinweis=" + videoHinweis;
        }

        // Auflösungsunabhängige Bausteine
        private Label Absatz(Control ort, string text, float x, float y, float w, float size, bool fett, Color farbe)
        {
            // The height is measured with word wrap at the scaled width, plus 2, and is never
            // below the font height plus 2, so even empty text keeps one line.
            var f = Draw.Schrift(size, fett);
            int h = TextRenderer.MeasureText(text ?? "", f,
                new Size(P(w), 10000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + 2;
            var l = new Label
            {
                Text = text ?? "",
                Bounds = new Rectangle(P(x), P(y), P(w), Math.Max(h, f.Height + 2)),
                Font = f, ForeColor = farbe, BackColor = Color.Transparent,
                UseMnemonic = false, AutoEllipsis = false, AccessibleName = text,
            };
            ort.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Converts the pixel height back to logical units by dividing by the scale S.
        /// </summary>
        private float Hoch(Label l) { return l.Height / S; }

        private NtButton Knopf(Control ort, string text, float x, float y, float minW, bool primaer,
                               Action klick, float h = 34, string beschreibung = null)
        {
            using (var f = Draw.Schrift(10, true))
            {
                // The width is minW or the measured text width in logical units plus 34, whichever
                // is larger: 120 pixels of text at S = 1.5 gives 80 + 34 = 114. The font is only
                // used for measuring and is disposed after this block.
                float breiteAuto = Math.Max(minW, TextRenderer.MeasureText(text, f).Width / S + 34);
                var b = new NtButton
                {
                    Text = text, Primary = primaer,
                    Bounds = new Rectangle(P(x), P(y), P(breiteAuto), P(h)),
                    AccessibleName = text, AccessibleDescription = beschreibung,
                };
                b.Click += (s, e) => klick();
                ort.Controls.Add(b);
                return b;
            }
        }

        // Tatsächliche Breite in Logikpixeln 'passt der Text wirklich?' ohne Kopplung an den Aufrufer.
        private float BreiteVon(Control c) { return c.Width / S; }

        private NtRegler Regler(Control ort, string titel, float x, float y, float w,
                                int min, int max, int schritt, int standard, int wert,
                                Func<int, string> format)
        {
            // The slider has a fixed height of 46; its range is set before Still applies the
            // current value.
            var r = new NtRegler { Titel = titel, Bounds = new Rectangle(P(x), P(y), P(w), P(46)), Format = format, AccessibleName = titel };
            r.Bereich(min, max, schritt, standard);
            r.Still(wert);
            ort.Controls.Add(r);
            return r;
        }

        private NtWahl Wahl(Control ort, float x, float y, float w, IEnumerable<string> texte, int index, string name)
        {
            // Items are filled before Still selects the index.
            var wahl = new NtWahl { Bounds = new Rectangle(P(x), P(y), P(w), P(32)), AccessibleName = name };
            wahl.Items.AddRange(texte);
            wahl.Still(index);
            ort.Controls.Add(wahl);
            return wahl;
        }

        private NtSchalter Schalter(Control ort, string name, float x, float y, float w, bool wert)
        {
            var s = new NtSchalter { Text = name, Bounds = new Rectangle(P(x), P(y), P(w), P(30)), Checked = wert, AccessibleName = name };
            ort.Controls.Add(s);
            return s;
        }

        private Panel Karte(Control ort, float x, float y, float w, float h)
        {
            var k = new KartenPanel { Bounds = new Rectangle(P(x), P(y), P(w), P(h)) };
            ort.Controls.Add(k);
            return k;
        }

        private Panel Rollflaeche(float x, float y, float w, float h, Color farbe)
        {
            // Styling failures for dark scrollbars are ignored, so the panel is still added and
            // returned.
            var p = new Panel { Bounds = R(x, y, w, h), AutoScroll = true, BackColor = farbe };
            Add(p);
            try { Fenstermass.DunkleLeisten(p); } catch { }
            return p;
        }

        private void Trennlinie(float x, float y, float w)
        {
            // At least one pixel high even when P(1) would round to zero.
            Add(new Panel { Bounds = new Rectangle(P(x), P(y), P(w), Math.Max(1, P(1))), BackColor = Farben.Rand });
        }

        private void Neu()
        {
            // Rebuilds whichever page is current, which is how repair results and hints become
            // visible.
            Zeigen(seite);
        }

        /// <summary>
        /// Built anew on each call from the catalog, the installed state, the video settings and
        /// the own images. Geladen and Fehlt are only true for catalog entries whose installed
        /// version equals the catalog version. Installed video and wallpaper skins missing from the
        /// catalog are listed afterwards, then local videos, the current local video if unlisted,
        /// and the images.
        /// </summary>
        private List<GalerieEintrag> GalerieListe()
        {
            var liste = new List<GalerieEintrag>();
            var zustand = SkinZustand.Laden();
            var gesehen = new HashSet<string>();
            if (katalog != null)
                foreach (var s in katalog.Skins.Where(k => k.Typ == "video").Concat(katalog.Skins.Where(k => k.Typ == "wallpaper" && !k.Platzhalter)))
                {
                    var inst = zustand.Finde(s.Id);
                    gesehen.Add(s.Id);
                    liste.Add(new GalerieEintrag
                    {
                        Schluessel = VideoDarstellung.Katalog(s.Id), Titel = s.Titel, Katalog = true,
                        Skin = s, Inst = inst,
                        Geladen = inst != null && inst.Version == s.Version,
                        Fehlt = inst != null && inst.Version == s.Version && KatalogDateiFehlt(inst),
                        Herkunft = (s.Typ == "wallpaper" ? "Katalog-Hintergrund" : "Katalog"),
                    });
                }
            // Nur geladene Skins ohne Katalogeintrag (Platzhalter und zurückgezogene) laufen offline weiter
            foreach (var inst in zustand.Installiert.Where(i => (i.Typ == "video" || i.Typ == "wallpaper") && !gesehen.Contains(i.Id)))
                liste.Add(new GalerieEintrag
                {
                    Schluessel = VideoDarstellung.Katalog(inst.Id), Titel = inst.Titel, Katalog = true,
                    Inst = inst, Geladen = true, Fehlt = KatalogDateiFehlt(inst), Herkunft = "Katalog (geladen, offline)",
                });
            // Eigene Videos: alle bekannten, nicht nur die aktuelle Einzel-Zeile
            var platz = VideoBetrieb.Laden();
            // The case-insensitive set keeps the current local video from appearing a second time
            // under different casing.
            var eigenePfade = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var lv in platz.Lokal.Where(x => x != null && !string.IsNullOrEmpty(x.Pfad)))
            {
                eigenePfade.Add(lv.Pfad);
                bool kopie = EigeneMedien.IstKopie(lv.Pfad);
                liste.Add(new GalerieEintrag
                {
                    Schluessel = VideoDarstellung.Lokal(lv.Pfad),
                    Titel = string.IsNullOrEmpty(lv.Name) ? Path.GetFileName(lv.Pfad) : lv.Name,
                    Pfad = lv.Pfad, Lokal = lv, Geladen = true, Fehlt = VideoLokalBibliothek.Lage(lv) == "fehlt",
                    Herkunft = kopie ? "Eigenes Video (Kopie in Skins)" : "Eigenes Video (Verweis auf Datei)",
                });
            }
            if (!string.IsNullOrEmpty(videoLokal) && !eigenePfade.Contains(videoLokal))
                liste.Add(new GalerieEintrag
                {
                    Schluessel = VideoDarstellung.Lokal(videoLokal), Titel = Path.GetFileName(videoLokal),
                    Pfad = videoLokal, Geladen = true, Fehlt = !File.Exists(videoLokal),
                    Herkunft = "Eigenes Video, nicht in der Liste",
                });
            // Eigene Bilder: alle bekannten, nicht nur die einzelne aktuelle Zeile
            foreach (var bb in EigeneMedien.Laden().Bilder)
                liste.Add(new GalerieEintrag
                {
                    Schluessel = EigeneMedien.BildSchluessel(bb.Pfad),
                    Titel = bb.Name ?? Path.GetFileName(bb.Pfad),
                    Pfad = bb.Pfad, Bild = bb, Geladen = true, Fehlt = !File.Exists(bb.Pfad),
                    Herkunft = "Eigenes Bild (Kopie in Skins)",
                });
            // Eigene Medien vor dem Katalog, Katalogbilder zuletzt; innen bleibt die Listenfolge (stabil)
            return liste.Select((g, i) => new { g, i })
                .OrderBy(x => x.g.Katalog ? (x.g.KatalogBild ? 2 : 1) : 0)
                .ThenBy(x => x.i)
                .Select(x => x.g)
                .ToList();
        }

        private void SeiteVideo()
        {
            // Clears the tiles and panel state before one of the three views rebuilds them.
            kacheln.Clear();
            panelSchluessel = null; panelD = null;
            if (detail != null) DetailAnsicht();
            else if (communityDetail != null && galerieFilter == "community") CommunityDetailAnsicht();
            else GalerieAnsicht();
            Leiste();
            // The one-second timer is created once and reused on every rebuild. An immediate
            // update fills the values without waiting for the first tick.
            if (videoTakt == null)
            {
                videoTakt = new System.Windows.Forms.Timer { Interval = 1000 };
                videoTakt.Tick += (s, e) => VideoMessAktualisieren();
            }
            videoTakt.Start();
            VideoMessAktualisieren();
        }

    }
}
