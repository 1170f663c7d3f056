/*
 * Builds the gallery page of the main form, the detail page for one entry, and the control strip
 * along the bottom edge. The filter tabs decide which GalerieListe entries become tiles: catalog
 * videos, catalog backgrounds, own images and own videos. Adding own media runs a check, then a
 * copy with hash, then an entry into the video library or the image list. State kept on the form
 * (galerieFilter, detail, videoHinweis, videoLokal, kacheln) carries choices from one rebuild to
 * the next. Click handlers change that state and then call Zeigen("video") to redraw. Thumbnails
 * for own videos come later from the system image cache, and a callback updates the tiles already
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    internal sealed partial class MainForm : NtFenster
    {
        /// <summary>
        /// Draws the gallery overview: the filter tabs, the add button, and then either the
        /// community view or the local tiles for the current filter.
        /// </summary>
        private void GalerieAnsicht()
        {
            Lbl("Galerie", X0, 108, 140, 36, 17, true);

            // A stored community filter is reset to "alle" when community is switched off, because
            // the community tab is not built in that case.
            if (VideoBetrieb.Laden().CommunityAus && galerieFilter == "community") galerieFilter = "alle";
            // Each pair holds the id stored in galerieFilter and the tab caption.
            var filterReihe = new List<string[]> { new[] { "alle", "Alle" }, new[] { "katalog", "Katalog" }, new[] { "eigene", "Meine" } };
            if (!VideoBetrieb.Laden().CommunityAus) filterReihe.Add(new[] { "community", "Community" });
            // Tabs start at x 414 and step 110 (104 wide plus 6 gap), so a fourth tab starts at
            // 744.
            float fx = 414;
            foreach (var f in filterReihe)
            {
                string id = f[0];
                var ftab = new ReiterKnopf
                {
                    Text = f[1],
                    Aktiv = galerieFilter == id,
                    Bounds = R(fx, 110, 104, 36),
                    AccessibleName = "Filter " + f[1],
                    Font = Draw.Schrift(10f, true),
                };
                // Switching the filter clears the community detail. The community error is cleared
                // only while no list is loaded, so the community view tries to load again. The
                // page is then rebuilt.
                ftab.Click += (s, e) => { galerieFilter = id; communityDetail = null; if (id == "community" && communityListe == null) communityFehler = null; Zeigen("video"); };
                Add(ftab);
                fx += 110;
            }

            var hinzu = Btn("Hinzufügen", 1088, 110, 160, true,
                (s, e) => MedienHinzufuegen());
            hinzu.AccessibleDescription = "Eigenes Bild oder Video in die Galerie übernehmen. Es wird eine Kopie angelegt, das Original bleibt unverändert.";

            // The community filter takes its own path and returns before any local tiles are
            // built. Refresh drops the cached list, the error and the images, so the next rebuild
            // loads everything again.
            if (galerieFilter == "community")
            {
                var aktualisieren = Btn("Aktualisieren", 938, 110, 140, false, (s, e) => { communityListe = null; communityFehler = null; communityBilder.Clear(); Zeigen("video"); });
                aktualisieren.AccessibleDescription = "Lädt die freigegebenen Beiträge der Community neu.";
                var gFlaeche = Liste(158);
                gFlaeche.Height = P(488);
                seiteVideoFlaeche = gFlaeche;
                CommunityGalerie(gFlaeche);
                return;
            }

            // "alle" keeps every entry, "katalog" keeps only catalog entries, and any other filter
            // keeps only non-catalog entries.
            var sichtbar = GalerieListe().Where(g => galerieFilter == "alle" ||
                (galerieFilter == "katalog" ? g.Katalog : !g.Katalog)).ToList();

            var flaeche = Liste(158);
            flaeche.Height = P(488);
            seiteVideoFlaeche = flaeche;
            if (sichtbar.Count == 0)
            {
                // Under the catalog filter, a null katalog is shown as still loading or
                // unreachable; an empty catalog gets its own message. All other filters show the
                // hint for adding own files.
                string hinweis = galerieFilter == "katalog"
                    ? (katalog == null ? "Der Katalog wird geladen oder ist nicht erreichbar." : "Im Katalog sind noch keine Videos.")
                    : "Noch keine eigenen Bilder oder Videos. Mit „Hinzufügen“ eine Datei wählen (MP4, WebM, JPG, PNG, WebP).";
                flaeche.Controls.Add(new System.Windows.Forms.Label
                {
                    Text = hinweis,
                    AutoSize = false,
                    Size = new Size(P(900), P(60)),
                    ForeColor = Farben.Text2, BackColor = Color.Transparent,
                    Font = Draw.Schrift(11f),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(P(8), P(20), 0, 0),
                });
                Log.Schreiben("GALERIE filter=" + galerieFilter + " kacheln=0");
                return;
            }

            // Tile size in the same unscaled units that the other coordinates pass through P.
            const float kb = 230, kh = 187.375f;
            // Skin state is read once and shared by all tiles; only catalog backgrounds use it to
            // mark the active one.
            var skinZustand = SkinZustand.Laden();
            foreach (var g in sichtbar)
            {
                var k = new VideoKachel
                {
                    Titel = g.Titel ?? "",
                    Size = new Size(P(kb), P(kh)),
                    Margin = new Padding(0, 0, P(14), P(14)),
                    Daten = g,
                    Katalog = g.Katalog,
                };
                KachelText(k, g, skinZustand);
                // Waehlen sets detail and rebuilds into the detail page. Spielen sets detail and
                // starts playback without a rebuild.
                k.Waehlen += (s, e) => { detail = g; Log.Schreiben("GALERIE detail video=" + g.Schluessel); Zeigen("video"); };
                k.Spielen += (s, e) => { detail = g; Abspielen(); };
                flaeche.Controls.Add(k);
                kacheln.Add(k);
            }

            // Bilder aus dem System-Bildcache holen
            var offen = sichtbar.Where(g => !g.Katalog && !g.IstBild).Select(g => g.Pfad);
            // When the callback runs, it skips entries of the other kinds and any tile already
            // disposed by a newer rebuild. It passes null skin state, which matters only in the
            // catalog branch that is skipped here.
            ShellVideo.Holen(offen, this, () =>
            {
                foreach (var k in kacheln)
                {
                    var g = k.Daten as GalerieEintrag;
                    if (g == null || g.Katalog || g.IstBild || k.IsDisposed) continue;
                    KachelText(k, g, null);
                    k.Invalidate();
                }
            });
            Log.Schreiben("GALERIE filter=" + galerieFilter + " kacheln=" + sichtbar.Count
                + " katalog=" + sichtbar.Count(g => g.Katalog) + " eigene=" + sichtbar.Count(g => !g.Katalog));
        }

        /// <summary>
        /// Sets a tile's image, subtitle (Unter) and badge (Schild). The branches are checked in
        /// order: catalog background, catalog video, own image, own video, and the first matching
        /// flag wins. With z null, no background is marked active.
        /// </summary>
        private void KachelText(VideoKachel k, GalerieEintrag g, SkinZustand z)
        {
            if (g.KatalogBild)
            {
                Image bild = null;
                // The preview is read under the lock on vorschauen. When no preview is stored, the
                // tile has no image.
                if (g.Skin != null) lock (vorschauen) vorschauen.TryGetValue(g.Skin.Id, out bild);
                k.Bild = bild;
                bool aktiv = z != null && g.Inst != null && z.IstAktiv(g.Inst.Id);
                int bw, bh;
                // A height of 2160 or more shows as 4K; 1080 gives " · 1080p". An unreadable
                // resolution adds nothing.
                string aufl = g.Skin != null && g.Skin.AufloesungLesen(out bw, out bh) ? (bh >= 2160 ? " · 4K" : " · " + bh + "p") : "";
                // "aktiv" takes precedence over "geladen"; an entry that is neither gets no
                // suffix.
                k.Unter = "Katalog · Hintergrund" + aufl + (aktiv ? " · aktiv" : g.Geladen ? " · geladen" : "");
                k.Schild = g.Geladen ? "Bild" : "Download";
            }
            else if (g.Katalog)
            {
                Image bild = null;
                if (g.Skin != null) lock (vorschauen) vorschauen.TryGetValue(g.Skin.Id, out bild);
                k.Bild = bild;
                var wahlfrei = g.Skin != null ? VideoKatalog.Waehlbare(g.Skin) : new List<VideoFassungKatalog>();
                // Uses the highest selectable version. Versions at 720 and 2160 give " · bis 4K";
                // with no versions there is no suffix.
                var hoch = wahlfrei.Count == 0 ? 0 : wahlfrei.Max(x => x.Hoehe);
                k.Unter = "Katalog" + (hoch > 0 ? " · bis " + (hoch >= 2160 ? "4K" : hoch + "p") : "")
                    + (g.Geladen ? " · geladen" : "");
                k.Schild = g.Geladen ? "" : "Download";
            }
            else if (g.IstBild)
            {
                k.Bild = BildMiniatur(g.Bild);
                // A missing file replaces the size text. A null Art becomes an empty type.
                k.Unter = g.Fehlt ? "Datei fehlt" : "Eigenes Bild · " + g.Bild.Breite + "×" + g.Bild.Hoehe + " · " + (g.Bild.Art ?? "").ToUpperInvariant();
                k.Fehlt = g.Fehlt;
                k.Schild = g.Fehlt ? "Fehlt" : "Bild";
            }
            else
            {
                // Reads only from the cache. Until ShellVideo.Holen has finished, image and
                // dimensions may be absent, and the subtitle is then just "Eigenes Video".
                k.Bild = ShellVideo.BildAusCache(g.Pfad);
                var a = ShellVideo.AngabenAusCache(g.Pfad);
                k.Unter = g.Fehlt ? "Datei fehlt"
                    : "Eigenes Video" + (a != null && a.Hoehe > 0 ? " · " + a.Breite + "×" + a.Hoehe : "")
                      + (a != null && a.DauerMs > 0 ? " · " + DetailText.Dauer(a.DauerMs) : "");
                k.Fehlt = g.Fehlt;
                // A missing file takes precedence; an entry with no Lokal record is marked as not
                // in the list.
                k.Schild = g.Fehlt ? "Fehlt" : (g.Lokal == null ? "Nicht in der Liste" : "");
            }
            // Runs last so the accessible name contains the final subtitle.
            KachelLaeuft(k, g);
        }

        private void KachelLaeuft(VideoKachel k, GalerieEintrag g)
        {
            // An own image counts as running when EigeneMedienApp reports its id. Any other entry
            // counts only when its key is the running key and the desktop role is alive.
            bool laeuft = g.IstBild ? EigeneMedienApp.Laeuft(g.Bild.Id) : VideoDarstellung.Laufend == g.Schluessel && VideoDesktopHost.RolleLebt("desktop");
            // Repaints only when the state really changes.
            if (k.Laeuft != laeuft)
            {
                k.Laeuft = laeuft;
                k.Invalidate();
            }
            k.AccessibleName = g.Titel + ", " + k.Unter + (laeuft ? ", läuft" : "");
        }

        /// <summary>Miniatur für eine eigene Bilddatei, auf 640 Pixel verkleinert. Wird einmal erzeugt und gehalten.</summary>
        private Image BildMiniatur(EigenesBild b)
        {
            // A missing file returns null and caches nothing, so a later call tries again.
            if (b == null || !File.Exists(b.Pfad)) return null;
            Image m;
            if (bildMinis.TryGetValue(b.Pfad, out m)) return m;
            string fehler;
            using (var voll = EigeneMedienApp.Lesen(b.Pfad, out fehler))
            {
                if (voll == null) return null;
                // Caps the longer side at 640 and never enlarges. For 1920×1080 the factor is
                // 640/1920, which gives 640×360; 300×200 keeps factor 1.
                double f = Math.Min(1.0, 640.0 / Math.Max(voll.Width, voll.Height));
                // Math.Max keeps a very thin image at least 1 pixel on each side.
                m = new Bitmap(voll, Math.Max(1, (int)(voll.Width * f)), Math.Max(1, (int)(voll.Height * f)));
            }
            // The full image is disposed by the using block, while the thumbnail stays in
            // bildMinis, keyed by path.
            bildMinis[b.Pfad] = m;
            return m;
        }

        /// <summary>Datei wählen, prüfen, kopieren, in den Bestand eintragen. Das Original bleibt unberührt.</summary>
        private void MedienHinzufuegen()
        {
            string pfad;
            using (var dlg = new OpenFileDialog
            {
                Filter = EigeneMedien.Filter,
                CheckFileExists = true,
                Title = "Eigenes Bild oder Video hinzufügen",
                ReadOnlyChecked = true,
            })
            {
                // Cancelling the dialog leaves everything unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                pfad = dlg.FileName;
            }
            // The interactive path shows rejections in a dialog and the copy in a work dialog.
            MedienUebernehmen(pfad, false);
        }

        /// <summary>
        /// Prüft, kopiert und trägt ein.
        /// </summary>
        internal string MedienUebernehmen(string quelle, bool still)
        {
            // Silent mode does all checks and the copy in one go, with no progress and no way to
            // cancel, and then enters the result without dialogs.
            if (still)
            {
                var v = MedienVorbereiten(quelle, (p, n) => { }, () => false);
                return MedienEintragen(v, true);
            }
            // Interactive mode runs the same checks as MedienVorbereiten, but every rejection goes
            // through MedienAbgelehnt.
            var pruefung = EigeneMedien.Pruefen(quelle);
            Log.Schreiben("EIGENE pruefung datei=" + Path.GetFileName(quelle) + " " + pruefung.Kurz);
            if (!pruefung.Ok) { MedienAbgelehnt(pruefung.Grund, still); return "abgelehnt " + pruefung.Kurz; }
            int breite = 0, hoehe = 0;
            string fehler = null;
            if (pruefung.Video)
            {
                // Video dimensions stay 0 if the shell cannot report them, and they reach
                // AufloesungPruefen that way.
                var a = ShellVideo.AngabenSofort(quelle);
                if (a != null) { breite = a.Breite; hoehe = a.Hoehe; }
            }
            else if (!EigeneMedienApp.Groesse(quelle, out breite, out hoehe, out fehler))
            {
                MedienAbgelehnt(fehler, still);
                Log.Schreiben("EIGENE abgelehnt grund=bild-lesen");
                return "abgelehnt bild-lesen";
            }
            string aufloesungFehler = EigeneMedien.AufloesungPruefen(pruefung.Video, breite, hoehe);
            if (aufloesungFehler != null)
            {
                MedienAbgelehnt(aufloesungFehler, still);
                Log.Schreiben("EIGENE abgelehnt grund=aufloesung " + breite + "x" + hoehe);
                return "abgelehnt aufloesung";
            }

            // Kopieren und Hashen dauert bei großen Dateien, deshalb im Arbeitsdialog.
            string kopie = null, sha = null, kfehler = null;
            // The work closure writes kopie, sha and kfehler into captured locals, which are read
            // after ShowDialog returns. Cancellation is polled through VideoAbbruch.Gebeten.
            var arbeit = new Func<Action<int, string>, Ergebnis>(fort =>
            {
                VideoAbbruch.Anfang();
                fort(2, "Datei prüfen");
                kopie = EigeneMedien.Kopieren(quelle, fort, () => VideoAbbruch.Gebeten, out sha, out kfehler);
                // The error "abgebrochen" yields a cancelled result instead of a failure message.
                if (kopie == null)
                    return kfehler == "abgebrochen"
                        ? new Ergebnis { Ok = false, Abgebrochen = true }
                        : Ergebnis.Fehler(kfehler ?? "Kopieren fehlgeschlagen.");
                fort(100, "Fertig");
                return new Ergebnis { Erledigt = { "Als Kopie übernommen. Das Original bleibt unverändert." } };
            });
            new ArbeitDialog(Path.GetFileName(quelle) + " übernehmen", arbeit).ShowDialog(this);
            // Runs whatever the copy outcome. When kopie is null, Ok is false, and MedienEintragen
            // takes its copy-failure branch.
            return MedienEintragen(new MedienVorbereitung
            {
                Quelle = quelle, Pruefung = pruefung, Breite = breite, Hoehe = hoehe,
                Kopie = kopie, Sha = sha, KopierFehler = kfehler, Ok = kopie != null,
                Kurz = kopie != null ? "ok" : "kopie",
            }, false);
        }

        /// <summary>
        /// Prueft und kopiert eine Datei, ohne ein Fenster dafuer zu brauchen.
        /// </summary>
        internal static MedienVorbereitung MedienVorbereiten(string quelle, Action<int, string> fort, Func<bool> abbrechen)
        {
            // Needs no window, so it can run away from the main thread; the log records the thread
            // id. Rejections come back in Abgelehnt and Kurz rather than as dialogs, and the
            // caller hands the result to MedienEintragen.
            var v = new MedienVorbereitung { Quelle = quelle };
            var pruefung = EigeneMedien.Pruefen(quelle);
            v.Pruefung = pruefung;
            Log.Schreiben("EIGENE pruefung datei=" + Path.GetFileName(quelle) + " " + pruefung.Kurz
                + " faden=" + System.Threading.Thread.CurrentThread.ManagedThreadId);
            if (!pruefung.Ok) { v.Abgelehnt = pruefung.Grund; v.Kurz = "abgelehnt " + pruefung.Kurz; return v; }
            int breite = 0, hoehe = 0;
            string fehler = null;
            if (pruefung.Video)
            {
                var a = ShellVideo.AngabenSofort(quelle);
                if (a != null) { breite = a.Breite; hoehe = a.Hoehe; }
            }
            else if (!EigeneMedienApp.Groesse(quelle, out breite, out hoehe, out fehler))
            {
                v.Abgelehnt = fehler;
                v.Kurz = "abgelehnt bild-lesen";
                Log.Schreiben("EIGENE abgelehnt grund=bild-lesen");
                return v;
            }
            v.Breite = breite;
            v.Hoehe = hoehe;
            string aufloesungFehler = EigeneMedien.AufloesungPruefen(pruefung.Video, breite, hoehe);
            if (aufloesungFehler != null)
            {
                v.Abgelehnt = aufloesungFehler;
                v.Kurz = "abgelehnt aufloesung";
                Log.Schreiben("EIGENE abgelehnt grund=aufloesung " + breite + "x" + hoehe);
                return v;
            }
            // Progress reports 2 before the copy starts and 100 only after a successful copy.
            fort(2, "Datei prüfen");
            string kfehler;
            v.Kopie = EigeneMedien.Kopieren(quelle, fort, abbrechen, out string sha, out kfehler);
            v.Sha = sha;
            v.KopierFehler = kfehler;
            v.Ok = v.Kopie != null;
            // For example, "fehler abgebrochen", or "fehler ?" when there is no message.
            v.Kurz = v.Ok ? "ok" : "fehler " + (kfehler ?? "?");
            if (v.Ok) fort(100, "Fertig");
            return v;
        }

        /// <summary>Traegt eine vorbereitete Datei in den Bestand ein und zeigt sie an. Laeuft auf dem Hauptfaden.</summary>
        internal string MedienEintragen(MedienVorbereitung v, bool still)
        {
            // Returns "ok " plus the copy path on success, "fehler …" on a copy failure, or the
            // rejection's Kurz.
            if (v == null) return "fehler leer";
            if (v.Abgelehnt != null) { MedienAbgelehnt(v.Abgelehnt, still); return v.Kurz; }
            if (v.Kopie == null)
            {
                Log.Schreiben("EIGENE kopie fehler=" + (v.KopierFehler ?? "?"));
                // In silent mode a failure goes into videoHinweis unless it was a cancel. Neu then
                // redraws.
                if (still && v.KopierFehler != "abgebrochen")
                    videoHinweis = "Nicht übernommen: " + (v.KopierFehler ?? "Kopieren fehlgeschlagen.");
                Neu();
                return "fehler " + (v.KopierFehler ?? "?");
            }
            var pruefung = v.Pruefung;
            string pfad = v.Quelle;
            string kopie = v.Kopie;
            int breite = v.Breite, hoehe = v.Hoehe;
            string schluessel;
            // A video is recorded in the video library with its name, origin, original path and
            // any known size. An image goes into the own-media list together with its hash. Both
            // lists are saved right away.
            if (pruefung.Video)
            {
                var e = VideoBetrieb.Laden();
                var eintrag = VideoLokalBibliothek.Merken(e, kopie);
                if (eintrag != null)
                {
                    eintrag.Name = Path.GetFileName(pfad);
                    eintrag.Herkunft = "eigene-kopie";
                    eintrag.Original = pfad;
                    // Dimensions are written only when they are known, so 0×0 never replaces
                    // stored values.
                    if (breite > 0) { eintrag.Breite = breite; eintrag.Hoehe = hoehe; }
                }
                VideoBetrieb.Speichern(e);
                videoLokal = kopie;
                schluessel = VideoDarstellung.Lokal(kopie);
            }
            else
            {
                var liste = EigeneMedien.Laden();
                EigeneMedien.BildMerken(liste, kopie, pfad, pruefung.Art, breite, hoehe, v.Sha);
                EigeneMedien.Speichern(liste);
                schluessel = EigeneMedien.BildSchluessel(kopie);
            }
            Log.Schreiben("EIGENE uebernommen art=" + pruefung.Art + " codec=" + (pruefung.Codec == "" ? "-" : pruefung.Codec)
                + " " + breite + "x" + hoehe + " sha256=" + v.Sha + " kopie=" + kopie + " original=unveraendert upload=nein");
            videoHinweis = "Übernommen: " + Path.GetFileName(pfad) + ". Das Original bleibt unverändert.";
            // The catalog filter would hide the new entry, so it switches to "eigene"; any other
            // filter stays.
            galerieFilter = galerieFilter == "katalog" ? "eigene" : galerieFilter;
            seite = "video";
            // Looks the new entry up by key in a freshly read list. If none matches, detail is
            // null.
            detail = GalerieListe().FirstOrDefault(x => x.Schluessel == schluessel);
            Zeigen("video");
            return "ok " + kopie;
        }

        /// <summary>
        /// Always sets the note and redraws. The explanation dialog appears only when not silent.
        /// </summary>
        private void MedienAbgelehnt(string grund, bool still)
        {
            videoHinweis = "Nicht übernommen: " + grund;
            if (!still)
                using (var p = new FrageDialog("Datei nicht übernommen", grund +
                    "\n\nErlaubt sind Videos als MP4 (H.264, auch HEVC) oder WebM bis 2 GB und 8K sowie Bilder als JPG, PNG oder WebP bis 50 MB, mindestens 320 Pixel je Seite.",
                    "OK", "Abbrechen")) p.ShowDialog(this);
            Neu();
        }

        // ------------------------- Leiste --------------------------------

        /// <summary>
        /// Steuerleiste über die ganze Breite: was läuft, Pause, Stopp, Nächstes.
        /// </summary>
        private void Leiste()
        {
            // Buttons are placed right to left from x 1248; each one takes its width, then a 10
            // gap. Nächstes starts at 1118, Stopp at 998 and Pause at 868.
            Trennlinie(264, H - 66, 984);
            leisteStatus = Lbl("", 264, H - 56, 470, 40, 9.5f, false, Farben.Text2);
            leisteStatus.AutoEllipsis = true;
            leisteStatus.TextAlign = ContentAlignment.MiddleLeft;
            float bx = 1248;
            NtButton leiste(string text, float breite, bool primaer, Action tun, string hilfe)
            {
                bx -= breite;
                var b = Knopf(this, text, bx, H - 56, breite, primaer, tun, 40, hilfe);
                Add(b);
                bx -= 10;
                return b;
            }
            leisteNaechstes = leiste("Nächstes", 130, false, () =>
            {
                // After stepping on, the log depends on whether a local video is now set.
                LokalNaechstes();
                string schluessel = string.IsNullOrEmpty(videoLokal) ? null : VideoDarstellung.Lokal(videoLokal);
                if (schluessel != null)
                    Harness.Protokoll("ABSPIELEN opfer=" + schluessel + " versuch=" + (VideoLauf.VorigeVersuche + 1));
                else
                    Log.Schreiben("ABSPIELEN grund=nichts-geladen");
            }, "Nächstes Video der Liste.");
            // Records "stopp", stops both video outputs, then stops the own-image display.
            leisteStopp = leiste("Stopp", 110, false, () => { VideoDarstellungLauf.LaufendMerken("stopp"); BeideStoppen(); EigeneMedienApp.Stoppen("nutzer"); }, "Stoppt Hintergrundvideo, eigenes Bild und Vorschau. Die App bleibt.");
            // The caption reflects the pause state at build time. A click toggles the user pause.
            leistePause = leiste(VideoLauf.NutzerPausiert ? "Weiter" : "Pause", 120, false, () =>
            {
                bool pause = !VideoLauf.NutzerPausiert;
                VideoDarstellungLauf.LaufendMerken("pause");
                VideoLauf.NutzerPause(pause);
            }, "Pausiert oder setzt fort. Automatische Pausen bleiben.");
            // Hints and status share the one label.
            videoHinweisLbl = leisteStatus;
        }

        // ------------------------- Detail -------------------------------------

        private void DetailAnsicht()
        {
            // Expects detail to be set; its title is read directly.
            var g = detail;
            Btn("‹ Galerie", X0, 110, 120, false, (s, e) => { videoHinweis = null; detail = null; Zeigen("video"); }, 34f).AccessibleDescription = "Zurück zur Übersicht.";
            Lbl(g.Titel ?? "", 398, 108, 440, 40, 15, true).AutoEllipsis = true;

            // Vorschau oben links
            detailBild = new PictureBox
            {
                Bounds = R(X0, 154, 512, 288),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Farben.Karte,
                AccessibleName = "Vorschau",
            };
            Add(detailBild);
            // Fills the preview and returns the caption shown beneath it.
            var bildText = VorschauSetzen(g);
            Lbl(bildText, 264, 446, 560, 20, 8.5f, false, Farben.Leise).AutoEllipsis = true;

            // Zwei Spalten: mehr Angaben, weniger Bildschirmscrollen
            var zeilen = Angaben(g);
            float oy = 470;
            for (int i = 0; i < zeilen.Count; i++)
            {
                // Even indices go in the left column and odd ones 284 further right, with a row
                // height of 24.
                float px = X0 + (i % 2 == 0 ? 0 : 284);
                float py = oy + (i / 2) * 24;
                Lbl(zeilen[i][0], px, py, 100, 22, 9f, false, Farben.Text2);
                var wert = Lbl(zeilen[i][1], px + 100, py, 178, 22, 9.5f, true, Farben.Text);
                wert.AutoEllipsis = true;
                wert.AccessibleName = zeilen[i][0] + " " + zeilen[i][1];
            }
            // Rounds the row count up. For 5 rows there are 3 lines, so oy grows by 76 to 546.
            oy += ((zeilen.Count + 1) / 2) * 24 + 4;

            // Every button is created at y 604. KnoepfeSetzen later gives each one its final
            // place.
            float ly = 604;
            var knoepfe = new List<NtButton>();
            if (ReparierbarEigen(g) || ReparierbarKatalog(g))
            {
                knoepfe.Add(Knopf(this, reparaturLaeuft != 0 ? "Wird repariert …" : "Reparieren", X0, ly, 150, true, () =>
                {
                    // For a catalog entry, the return target with the repair query is set before
                    // repairing. The entry is looked up again by key, falling back to g.
                    if (g.Schluessel == null) return;
                    if (g.Katalog) { VideoKatalogFeld.RueckkehrSetzen(g.Schluessel + "?aktion=reparieren&reparieren=1"); Harness.Protokoll("NACH reparieren=1 rueckkehr-gesetzt opfer=" + g.Schluessel); }
                    var z = GalerieListe().FirstOrDefault(x => x.Schluessel == g.Schluessel) ?? g;
                    Reparieren(z, null);
                }, 38, g.Katalog ? "Lädt dieselbe Fassung neu aus dem Katalog." : "Holt die Datei aus dem Original zurück. Fehlt es, wählst du eine Datei."));
            }
            // A catalog background that is not loaded offers download, disabled for a missing
            // skin, Bald or BrauchtUpdate. Once loaded, it offers apply (disabled while active)
            // and remove.
            if (g.KatalogBild)
            {
                bool aktiv = g.Inst != null && SkinZustand.Laden().IstAktiv(g.Inst.Id);
                if (!g.Geladen)
                {
                    // Handlers read detail at click time rather than the captured g.
                    var dl = Knopf(this, "Herunterladen", X0, ly, 170, true, () => KatalogBildLaden(detail), 38, "Lädt den Hintergrund aus dem Katalog. Mit Fortschritt und Abbruch.");
                    dl.Enabled = g.Skin != null && !g.Skin.Bald && !g.Skin.BrauchtUpdate;
                    knoepfe.Add(dl);
                }
                else
                {
                    var an = Knopf(this, aktiv ? "Ist aktiv" : "Als Windows-Hintergrund anwenden", X0, ly, 250, true,
                        () => Anwenden(detail.Inst.Id), 38, "Setzt das Bild als Windows-Hintergrund. Rückgängig über „Zurück zum Original“.");
                    an.Enabled = !aktiv;
                    knoepfe.Add(an);
                    knoepfe.Add(Knopf(this, "Vom PC entfernen", X0, ly, 150, false, () =>
                    {
                        SkinZustand.Laden().Entfernen(detail.Inst); Zeigen("video");
                    }, 38, "Löscht den geladenen Hintergrund von diesem PC."));
                }
            }
            else if (g.Katalog && !g.Geladen)
            {
                // Download needs at least one selectable version and no pending update.
                bool machbar = g.Skin != null && VideoKatalog.Waehlbare(g.Skin).Count > 0 && !g.Skin.BrauchtUpdate;
                var dl = Knopf(this, "Herunterladen", X0, ly, 170, true, () => VideoWaehlen(detail.Skin), 38, "Auflösung wählen und das komplette Video laden. Mit Fortschritt und Abbruch.");
                dl.Enabled = machbar;
                knoepfe.Add(dl);
            }
            else if (g.IstBild)
            {
                bool laeuft = EigeneMedienApp.Laeuft(g.Bild.Id);
                var abs = Knopf(this, laeuft ? "Neu anzeigen" : "Als Hintergrund zeigen", X0, ly, 170, true, Abspielen, 38, "Zeigt das Bild auf dem Desktop. Der Windows-Hintergrund bleibt unberührt.");
                abs.Enabled = !g.Fehlt;
                knoepfe.Add(abs);
                if (laeuft) knoepfe.Add(Knopf(this, "Bild beenden", X0, ly, 130, false,
                    () => { EigeneMedienApp.Stoppen("nutzer"); Zeigen("video"); }, 38, "Blendet das Bild aus. Darunter ist wieder der Windows-Hintergrund."));
                knoepfe.Add(Knopf(this, "Entfernen", X0, ly, 110, false,
                    () => EigenesEntfernen(detail), 38, "Löscht die Kopie in Skins. Das Original bleibt."));
            }
            else
            {
                var abs = Knopf(this, "Abspielen", X0, ly, 150, true, Abspielen, 38, "Als Hintergrund auf dem Desktop abspielen.");
                abs.Enabled = !g.Fehlt;
                knoepfe.Add(abs);
                if (!g.Katalog)
                {
                    var probe = Knopf(this, "Im Fenster ansehen", X0, ly, 150, false, () => { videoLokal = g.Pfad; VideoLokal(false); }, 38, "Spielt das Video zur Probe in einem kleinen Fenster. Der Desktop bleibt.");
                    probe.Enabled = !g.Fehlt;
                    knoepfe.Add(probe);
                    if (g.Lokal != null)
                        knoepfe.Add(Knopf(this, "Entfernen", X0, ly, 110, false,
                            () => EigenesEntfernen(detail), 38, EigeneMedien.IstKopie(g.Pfad) ? "Löscht die Kopie in Skins. Das Original bleibt." : "Entfernt nur den Verweis. Die Datei bleibt am Ort."));
                    else
                        knoepfe.Add(Knopf(this, "In die Galerie aufnehmen", X0, ly, 150, false,
                            () => { videoLokal = detail.Pfad; LokalAufnehmen(); }, 38));
                }
                else if (g.Inst != null)
                    knoepfe.Add(Knopf(this, "Vom PC entfernen", X0, ly, 150, false,
                        () => Entfernen(g.Inst.Id, g.Inst.Titel), 38, "Löscht die geladene Videodatei von diesem PC."));
            }
            // Only non-catalog entries can be shared, and not when their file is missing.
            if (!g.Katalog)
            {
                var teilen = Knopf(this, "Teilen", X0, ly, 110, false, () => TeilenStarten(detail), 38, "Teilt die Datei mit der Community. Sie wird geprüft und erst nach der Freigabe sichtbar.");
                teilen.Enabled = !g.Fehlt;
                teilen.AccessibleName = "In der Community teilen";
                knoepfe.Add(teilen);
            }
            // The description fills the gap between the info rows and the first button row. It is
            // shown only when that gap is at least 18 high, and its height is capped at 36.
            float ende = KnoepfeSetzen(knoepfe, oy);
            var beschr = g.Skin?.Beschreibung;
            float frei = ende - oy - 6;
            if (!string.IsNullOrWhiteSpace(beschr) && frei >= 18)
                Lbl(beschr, X0, oy, 560, Math.Min(36, frei), 8.5f, false, Farben.Text2).AutoEllipsis = true;

            EinstellungsPanel(g);
        }

        /// <summary>
        /// Verteilt die Knöpfe auf Zeilen in der Breite der linken Spalte; die letzte
        /// Zeile steht unten. Reicht der Platz über den Angaben nicht, fällt ein
        /// abgeschalteter letzter Knopf weg. Rückgabe ist die Oberkante der ersten Zeile.
        /// </summary>
        private float KnoepfeSetzen(List<NtButton> knoepfe, float frei)
        {
            // Aufteilen returns the number of buttons per row, fitted to DetailSpalte with a gap
            // of 10.
            var zeilen = Knopfzeilen.Aufteilen(knoepfe.Select(BreiteVon).ToList(), DetailSpalte, 10);
            // The last row always sits at 604. One row starts at 604, and three rows start at 512.
            float zy0 = 604 - 46 * (zeilen.Count - 1);
            // If the top row would reach into the info area and the last button is disabled, that
            // button is removed and disposed, and the rows are worked out once more.
            if (zy0 < frei + 2 && knoepfe.Count > 0 && !knoepfe[knoepfe.Count - 1].Enabled)
            {
                var letzter = knoepfe[knoepfe.Count - 1];
                knoepfe.RemoveAt(knoepfe.Count - 1);
                letzter.Dispose();
                zeilen = Knopfzeilen.Aufteilen(knoepfe.Select(BreiteVon).ToList(), DetailSpalte, 10);
                zy0 = 604 - 46 * (zeilen.Count - 1);
            }
            int idx = 0;
            float y = zy0;
            foreach (int n in zeilen)
            {
                float x = X0;
                for (int k = 0; k < n; k++, idx++)
                {
                    var b = knoepfe[idx];
                    // Buttons are placed row by row in list order, each 10 after the previous one,
                    // and rows are 46 apart.
                    b.Location = new Point(P(x), P(y));
                    page.Add(b);
                    x += BreiteVon(b) + 10;
                }
                y += 46;
            }
            // Logs the rightmost edge of the buttons, unscaled, next to the column limit.
            Log.Schreiben("DETAIL knoepfe=" + knoepfe.Count + " zeilen=" + zeilen.Count
                + " rechts=" + (knoepfe.Count == 0 ? 0 : (int)knoepfe.Max(b => b.Right / S))
                + " panel=" + (int)(X0 + DetailSpalte + 10));
            return zy0;
        }

        /// <summary>Dateiname ohne ein vorangestelltes Prüfpräfix aus zwölf Hexziffern und Unterstrich.</summary>
        private static string OhnePruefPrefix(string pfad)
        {
            var n = Path.GetFileName(pfad ?? "");
            // Matches twelve lowercase hex digits, an underscore and at least one more character;
            // Substring(13) removes that prefix. "0123456789ab_foto.jpg" becomes "foto.jpg".
            return System.Text.RegularExpressions.Regex.IsMatch(n, @"^[0-9a-f]{12}_.")
                ? n.Substring(13) : n;
        }

        /// <summary>
        /// Lädt einen Bildhintergrund und zeigt danach seine Detailseite. Wählt man im
        /// Dialog „Jetzt anwenden“, wird er gleich angewendet.
        /// </summary>
        private void KatalogBildLaden(GalerieEintrag g)
        {
            // Does nothing when there is no skin or no catalog.
            if (g.Skin == null || katalog == null) return;
            string erwartet = g.Skin.Id;
            Log.Schreiben("GALERIE laden katalog-bild=" + erwartet);
            // The "Jetzt anwenden" choice is offered only when this background is not already
            // active.
            var dlg = new ArbeitDialog(g.Skin.Titel + " laden", p => SkinManager.Laden(katalog, g.Skin, p),
                SkinZustand.Laden().IstAktiv(erwartet) ? null : "Jetzt anwenden");
            dlg.ShowDialog(this);
            // Refreshes detail after the dialog so the page shows the loaded state.
            detail = GalerieListe().FirstOrDefault(x => x.Schluessel == g.Schluessel) ?? g;
            Zeigen("video");
            // If the user chose to continue, any own image is stopped, the background is applied,
            // and detail is refreshed again.
            if (dlg.Weiter) { EigeneMedienApp.Stoppen("katalog-bild"); Anwenden(erwartet); detail = GalerieListe().FirstOrDefault(x => x.Schluessel == g.Schluessel) ?? g; Zeigen("video"); }
        }
    }
}
