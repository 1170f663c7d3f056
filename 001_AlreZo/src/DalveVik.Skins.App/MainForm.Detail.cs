/*
 * Handles the detail view of one gallery entry in the main form: removing the user's own images
 * and videos, setting the preview picture with its hint text, building the metadata rows, and
 * playing or applying the entry. These methods share the form's fields `detail`, `detailBild`,
 * `videoLokal` and `videoHinweis`. Most of them end in `Zeigen("video")`, which rebuilds the page
 * from those fields. Results that arrive later, from shell-thumbnail callbacks or the clip-loading
 * thread, touch the UI only if `detail` still refers to the same entry. This stops a late answer
 * from overwriting a different entry that was selected in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    internal sealed partial class MainForm : NtFenster
    {



        // Jedes Anklicken zeigt eine Frage; nur wer sie annimmt, verliert etwas.
        private void EigenesEntfernen(GalerieEintrag g)
        {
            // Whether the path is a copy made by the app decides the warning text. A copy is
            // deleted later, while a reference only loses its gallery entry.
            bool kopie = EigeneMedien.IstKopie(g.Pfad);
            var frage = new FrageDialog("„" + g.Titel + "“ entfernen",
                kopie ? "Die Kopie in DalveVik Skins wird gelöscht. Deine Originaldatei bleibt unverändert."
                      : "Der Verweis wird aus der Galerie entfernt. Die Datei bleibt am Ort.",
                "Entfernen", "Abbrechen");
            // The dialog is modal, so execution continues only after the user answers; any answer
            // other than Ja leaves everything unchanged.
            frage.ShowDialog(this);
            if (!frage.Ja) return;
            // The actual removal is shared with multi-selection, which asks a single question and
            // then calls the second half for each entry.
            EigenesEntfernenOhneFrage(g);
        }

        /// <summary>Die zweite Hälfte des Entfernens (Mehrfachauswahl reicht eine Frage).</summary>
        private void EigenesEntfernenOhneFrage(GalerieEintrag g)
        {
            // This is checked again here because multi-selection enters without going through the
            // question. It decides at the end whether the file on disk is deleted.
            bool kopie = EigeneMedien.IstKopie(g.Pfad);
            if (g.IstBild)
            {
                // A running display of this image is stopped first, so nothing keeps showing an
                // entry that is about to disappear from the saved list.
                if (EigeneMedienApp.Laeuft(g.Bild.Id)) EigeneMedienApp.Stoppen("entfernen");
                var list = EigeneMedien.Laden();
                // RemoveAll drops every stored image with this Id, not just the first match.
                list.Bilder.RemoveAll(x => x.Id == g.Bild.Id);
                // The active marker is cleared so the saved list never points at an image that no
                // longer exists.
                if (list.Aktiv == g.Bild.Id) list.Aktiv = null;
                EigeneMedien.Speichern(list);
                // The cached thumbnail is keyed by path and would otherwise stay in memory after
                // the entry is gone.
                bildMinis.Remove(g.Pfad);
            }
            else if (g.Lokal != null)
            {
                // Local playback is stopped only when the running key equals this entry's key.
                if (VideoDarstellung.Laufend == g.Schluessel) VideoLauf.LokalStoppen(null);
                var liste = VideoBetrieb.Laden();
                VideoLokalBibliothek.Entfernen(liste, g.Lokal.Id);
                VideoBetrieb.Speichern(liste);
                // The remembered local video is compared case-insensitively, as Windows paths are,
                // and is forgotten if it was this file.
                if (string.Equals(videoLokal, g.Pfad, StringComparison.OrdinalIgnoreCase)) videoLokal = null;
            }
            // Die Kopie ist unsere – ihr Original bleibt immer unberührt.
            if (kopie) { try { File.Delete(g.Pfad); } catch (Exception ie) { Log.Schreiben("EIGENE loeschen fehler " + ie.GetType().Name); } }
            // The log records only the kind of entry and whether a copy was deleted, not the title
            // or path.
            Log.Schreiben("EIGENE entfernt art=" + (g.IstBild ? "bild" : "video") + " kopieGeloescht=" + (kopie ? "ja" : "nein") + " original=unveraendert");
            // The hint is set before `detail` is cleared, so the gallery page shown next can
            // display it.
            videoHinweis = "„" + g.Titel + "“ entfernt." + (kopie ? " Das Original bleibt." : "");
            detail = null; Zeigen("video");
        }



        // Miniatur des gewählten Eintrags: Katalogvorschau, Windows-Miniatur oder eigenes Bild
        private string VorschauSetzen(GalerieEintrag g)
        {
            // `vorschauen` is read under a lock on itself; for catalog entries whose Id is not
            // present, `vorschau` stays null.
            Image vorschau = null;
            if (g.Katalog && g.Skin != null) lock (vorschauen) vorschauen.TryGetValue(g.Skin.Id, out vorschau);
            // Own images return early with their thumbnail; none of the video or clip logic below
            // applies to them.
            if (g.IstBild)
            {
                detailBild.Image = BildMiniatur(g.Bild);
                return "Dein Bild. Die Einstellungen rechts wirken beim Anzeigen auf dem Desktop.";
            }
            // Own videos ignore catalog previews and use the Windows thumbnail cache instead.
            if (!g.Katalog) vorschau = ShellVideo.BildAusCache(g.Pfad);
            detailBild.Image = vorschau;
            // On a cache miss the thumbnail is requested asynchronously. The callback sets it only
            // if the control still exists and the same entry is still shown, compared by
            // reference.
            if (!g.Katalog && vorschau == null) ShellVideo.Holen(new[] { g.Pfad }, this, () =>
            {
                if (detailBild != null && !detailBild.IsDisposed && (object)detail == (object)g)
                    detailBild.Image = ShellVideo.BildAusCache(g.Pfad);
            });
            // Katalogvideo mit Vorschau-Clip (GIF-Loop); eigenes Video zeigt die Windows-Miniatur.
            if (g.Katalog && g.Skin != null && !string.IsNullOrEmpty(g.Skin.VorschauClip))
            {
                // nur GIF wird aus dem Katalog gezeigt; anderes bleibt Standbild
                if (!g.Skin.VorschauClip.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                { Log.Schreiben("CLIP format-nicht-unterstuetzt " + g.Skin.Id); return "Standbild. Der Vorschau-Clip ist kein GIF und wird nicht gezeigt."; }
                // The skin and catalog are captured in locals, so the thread works with the values
                // from when it started even if the fields change later.
                var skin = g.Skin; var cat = katalog;
                var clipLader = new Thread(() =>
                {
                    // `grund` holds the failure reason for the log; it stays null on success.
                    byte[] daten = null; string grund = null;
                    try
                    {
                        // Cache-Versuch zuerst – sonst Netz.
                        var cachedClip = Path.Combine(Pfade.KatalogCache, "clip", skin.Id + "-" + skin.Version + ".gif");
                        // The cached file name contains the skin's Id and Version, so a new
                        // version never reuses an old clip.
                        daten = File.Exists(cachedClip) ? File.ReadAllBytes(cachedClip) : null;
                        // A cached clip is downloaded again if it is missing or fails the
                        // checksum. When no checksum is given, any cached file is accepted.
                        if (daten == null || (skin.VorschauClipSha256 != null && Pakete.Sha(daten) != skin.VorschauClipSha256))
                        {
                            // The second argument passed to `Quellen.Holen` is 4 * 1048576, i.e.
                            // 4,194,304.
                            daten = Quellen.Holen(cat.Aufloesen(skin.VorschauClip), 4 * 1048576);
                            // A download that fails the checksum is discarded and not written to
                            // the cache; a valid one is saved after creating the clip folder.
                            if (skin.VorschauClipSha256 != null && Pakete.Sha(daten) != skin.VorschauClipSha256)
                            { grund = "pruefsumme"; daten = null; }
                            else { Directory.CreateDirectory(Path.GetDirectoryName(cachedClip)); File.WriteAllBytes(cachedClip, daten); }
                        }
                        // This is a magic-byte check: the data must start with 'G','I','F' and be
                        // longer than 6 bytes. A 6-byte file, or one starting with other bytes, is
                        // rejected as kein-gif even when it came from the cache.
                        if (daten != null && (daten.Length <= 6 || daten[0] != 'G' || daten[1] != 'I' || daten[2] != 'F'))
                        { grund = "kein-gif"; daten = null; }
                    }
                    catch (Exception ke) { grund = ke.GetType().Name; daten = null; }
                    // Every attempt is logged once, either with the byte count or with the reason
                    // for failure.
                    Log.Schreiben("CLIP " + skin.Id + " " + (daten != null ? "ok bytes=" + daten.Length : "fehlt grund=" + grund));
                    // On failure nothing is posted to the UI, and the still image set earlier
                    // stays.
                    if (daten == null) return;
                    try
                    {
                        // The image must be set on the UI thread. The outer empty catch swallows
                        // any error from BeginInvoke itself, for example when the form is already
                        // gone.
                        BeginInvoke(new Action(() =>
                        {
                            // If the user has moved on to another skin, or the view has closed,
                            // the clip is dropped.
                            if (detailBild == null || detailBild.IsDisposed || detail == null || (object)detail.Skin != (object)skin) return;
                            // The stream is kept in a field because Image.FromStream needs its
                            // stream open for the image's lifetime. Only the previous stream is
                            // disposed.
                            if (clipStrom != null) clipStrom.Dispose();
                            clipStrom = new MemoryStream(daten);
                            try { detailBild.Image = Image.FromStream(clipStrom); }
                            catch (Exception be) { Log.Schreiben("CLIP " + skin.Id + " dekodieren fehler " + be.GetType().Name); }
                        }));
                    }
                    catch { }
                });
                // As a background thread it cannot keep the process alive when the app exits.
                clipLader.IsBackground = true;
                clipLader.Start();
                // This returns at once; the animated clip replaces the still image later, if
                // loading succeeds.
                return "Kurze Vorschau aus dem Katalog (Loop).";
            }
            // Catalog images never reach the clip branch above with a GIF, so they only report
            // whether a preview exists.
            if (g.KatalogBild)
            {
                if (vorschau == null) return "Kein Vorschaubild im Katalog.";
                return "Vorschaubild aus dem Katalog. Geladen wird das Bild in voller Größe.";
            }
            // Catalog videos without a clip get a still image, and the text explains why nothing
            // moves.
            if (g.Katalog)
            {
                // kein Vorschau-Clip im Katalog → sagen, warum nichts läuft
                if (vorschau == null) return "Kein Vorschaubild im Katalog.";
                return "Standbild. Für dieses Video hat der Katalog noch keinen Vorschau-Clip.";
            }
            // Own videos point to the window preview as the way to check playback.
            if (vorschau == null) return "Windows hat noch keine Miniatur. „Im Fenster ansehen“ spielt das Video zur Probe.";
            return "Miniatur von Windows. „Im Fenster ansehen“ spielt das Video zur Probe.";
        }

        // Rechte Seite des Details: nur Metadaten
        private List<string[]> Angaben(GalerieEintrag g)
        {
            // Each row is a label and value pair, in the order shown on the right-hand side.
            var angaben = new List<string[]>();
            if (g.KatalogBild)
            {
                var skin = g.Skin; var inst = g.Inst;
                // The active state is read fresh from the saved skin state; without an
                // installation the entry counts as not active.
                bool aktiv = inst != null && SkinZustand.Laden().IstAktiv(inst.Id);
                angaben.Add(new[] { "Ersteller", DetailText.Oder(skin?.Ersteller) });
                angaben.Add(new[] { "Erstellt am", DetailText.Datum(skin?.ErstelltAm) });
                angaben.Add(new[] { "Version", DetailText.Oder(skin?.Version ?? inst?.Version) });
                int bw, bh;
                angaben.Add(new[] { "Auflösung", skin != null && skin.AufloesungLesen(out bw, out bh) ? DetailText.Aufloesung(bw, bh) : "unbekannt" });
                angaben.Add(new[] { "Art", "Hintergrundbild" });
                angaben.Add(new[] { "Größe", skin?.Paket != null && skin.Paket.Bytes > 0 ? DetailText.Groesse(skin.Paket.Bytes) : "unbekannt" });
                angaben.Add(new[] { "Herkunft", "DalveVik Katalog" });
                // Status precedence: active, then loaded, then installed but not loaded ("Update
                // verfügbar"), otherwise not loaded.
                angaben.Add(new[] { "Status", aktiv ? "Aktiv" : g.Geladen ? "Geladen, nicht aktiv" : inst != null ? "Update verfügbar" : "Noch nicht geladen" });
                return angaben;
            }
            if (g.Katalog)
            {
                var waehlbare = g.Skin != null ? VideoKatalog.Waehlbare(g.Skin) : new List<VideoFassungKatalog>();
                // The displayed variant is the installed one if its Id matches a selectable
                // variant, else the tallest one. The size then gets "(größte)" only when it is
                // that fallback and more than one variant exists.
                var groesste = waehlbare.OrderByDescending(x => x.Hoehe).FirstOrDefault();
                var inst = g.Inst;
                var fassungInstall = inst != null ? waehlbare.FirstOrDefault(x => x.Id == inst.FassungId) : null;
                var angezeigt = fassungInstall ?? groesste;
                angaben.Add(new[] { "Ersteller", DetailText.Oder(g.Skin?.Ersteller) });
                angaben.Add(new[] { "Erstellt am", DetailText.Datum(g.Skin?.ErstelltAm) });
                angaben.Add(new[] { "Version", DetailText.Oder(g.Skin?.Version ?? inst?.Version) });
                angaben.Add(new[] { "Auflösung", angezeigt == null ? "unbekannt" : DetailText.Aufloesung(angezeigt.Breite, angezeigt.Hoehe) });
                angaben.Add(new[] { "Länge", DetailText.Dauer(angezeigt?.DauerMs ?? 0) });
                angaben.Add(new[] { "Größe", angezeigt == null ? "unbekannt" : DetailText.Groesse(angezeigt.Bytes) + (fassungInstall == null && waehlbare.Count > 1 ? " (größte)" : "") });
                // Heights are listed ascending, with 2160 and above shown as 4K; for example,
                // variants 2160 and 1080 read "1080p, 4K".
                angaben.Add(new[] { "Fassungen", waehlbare.Count == 0 ? "keine" : string.Join(", ", waehlbare.OrderBy(x => x.Hoehe).Select(x => x.Hoehe >= 2160 ? "4K" : x.Hoehe + "p")) });
                angaben.Add(new[] { "Status", g.Geladen ? "Geladen" + (fassungInstall != null ? ", " + (fassungInstall.Hoehe >= 2160 ? "4K" : fassungInstall.Hoehe + "p") : "") : "Noch nicht geladen" });
            }
            else if (g.IstBild)
            {
                var b = g.Bild;
                angaben.Add(new[] { "Ersteller", "Du (eigenes Bild)" });
                angaben.Add(new[] { "Hinzugefügt", DetailText.Oder(b.Am) });
                angaben.Add(new[] { "Version", "–" });
                angaben.Add(new[] { "Auflösung", DetailText.Aufloesung(b.Breite, b.Hoehe) });
                angaben.Add(new[] { "Format", (b.Art ?? "").ToUpperInvariant() });
                angaben.Add(new[] { "Größe", DetailText.Groesse(b.Bytes) });
                angaben.Add(new[] { "Herkunft", "Kopie in Skins" });
                angaben.Add(new[] { "Original", string.IsNullOrEmpty(b.Original) ? "unbekannt" : Path.GetFileName(b.Original) });
            }
            else
            {
                // Metadata for an own video comes from the shell cache. On a miss it is requested,
                // and the page redraws only if the video page still shows this same entry.
                var angaben2 = ShellVideo.AngabenAusCache(g.Pfad);
                if (angaben2 == null) ShellVideo.Holen(new[] { g.Pfad }, this, () => { if (seite == "video" && (object)detail == (object)g) Zeigen("video"); });
                angaben.Add(new[] { "Ersteller", "Du (eigenes Video)" });
                angaben.Add(new[] { "Geändert am", angaben2 != null && angaben2.Geaendert != default(DateTime) ? angaben2.Geaendert.ToString("dd.MM.yyyy") : "unbekannt" });
                angaben.Add(new[] { "Version", "–" });
                angaben.Add(new[] { "Auflösung", angaben2 == null ? "wird gelesen" : DetailText.Aufloesung(angaben2.Breite, angaben2.Hoehe) });
                angaben.Add(new[] { "Länge", angaben2 == null ? "wird gelesen" : DetailText.Dauer(angaben2.DauerMs) });
                // The size falls back from the shell data to the local library entry, then to 0.
                angaben.Add(new[] { "Größe", DetailText.Groesse(angaben2?.Bytes ?? g.Lokal?.Bytes ?? 0) });
                angaben.Add(new[] { "Herkunft", EigeneMedien.IstKopie(g.Pfad) ? "Kopie in Skins" : "Verweis auf Datei" });
                angaben.Add(new[] { "Datei", g.Fehlt ? "fehlt am Ort" : OhnePruefPrefix(g.Pfad) });
            }
            // Community-Stempel für eigene Einträge
            if (!g.Katalog)
            {
                // Only own entries get a community row, and only when a badge text exists.
                var stempel = CommunityBadge(g);
                if (stempel != null) angaben.Add(new[] { "Community", stempel });
            }
            return angaben;
        }



        // Abspielen: Bilder setzen das Bild; Videos die Vollbild-Darstellung
        private void Abspielen()
        {
            // Without a selected entry, playing does nothing.
            var g = detail; if (g == null) return;
            Log.Schreiben("DETAIL abspielen video=" + g.Schluessel);
            // Playback started by hand is reported to the playlist before any branch runs.
            PlaylistVonHand("abspielen", true);
            if (g.IstBild)
            {
                string warum;
                var d = VideoDarstellungLauf.Anzeigen(g.Schluessel, out warum);
                var f = EigeneMedienApp.Zeigen(g.Bild, d);
                // A null result from `Zeigen` means success; otherwise the returned text is shown
                // as the hint.
                videoHinweis = f == null ? "„" + g.Titel + "“ ist jetzt dein Hintergrund. Der Windows-Hintergrund bleibt unberührt." : f;
                Zeigen("video"); return;
            }
            if (g.KatalogBild)
            {
                // A loaded catalog image stops the own-image display and is applied. An image not
                // yet loaded is loaded instead.
                if (g.Geladen && g.Inst != null) { EigeneMedienApp.Stoppen("katalog-bild"); Anwenden(g.Inst.Id); }
                else KatalogBildLaden(g);
                // `detail` is looked up again by key so the view reflects the new loaded or active
                // state; if the entry is no longer listed, the old object is kept.
                detail = GalerieListe().FirstOrDefault(x => x.Schluessel == g.Schluessel) ?? g;
                Zeigen("video"); return;
            }
            // Any own image on the desktop is stopped before a video takes over.
            EigeneMedienApp.Stoppen("video-start");
            if (g.Katalog)
            {
                if (g.Inst != null) Anwenden(g.Inst.Id);
                else if (g.Skin != null) VideoWaehlen(g.Skin);
                detail = GalerieListe().FirstOrDefault(x => x.Schluessel == g.Schluessel) ?? g;
                Zeigen("video");
            }
            else
            {
                videoLokal = g.Pfad;
                // The list position is saved only when it actually changes; a path not found in
                // the list leaves the index as it is.
                var liste = VideoBetrieb.Laden(); int idx = liste.Lokal.FindIndex(x => x != null && string.Equals(x.Pfad, g.Pfad, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0 && liste.LokalIndex != idx) { liste.LokalIndex = idx; VideoBetrieb.Speichern(liste); }
                VideoLokal(true);
                Zeigen("video");
            }
        }


        // Katalogbilder und nicht geladene Katalogvideos sperren das Panel
        private bool PanelGesperrt { get { return detail != null && detail.Katalog && (!detail.Geladen || detail.KatalogBild); } }
    }


}
