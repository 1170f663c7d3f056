/*
 * Runs the community side of the main form: a paged gallery of shared entries with preview images,
 * a detail view, download-and-apply, reporting, sharing of the user's own media, and a settings
 * section for listing, withdrawing and deleting their own uploads. Each network call goes through
 * ImHintergrund on a pool thread. Its completion callback then runs through Ui, updates shared
 * fields such as communityListe, communityBilder, communityStand and meineGeteilten, and rebuilds
 * the view with Zeigen or Neu. Building the gallery or the settings bumps communityGen, and
 * callbacks captured by an older build then do nothing. Busy flags allow one list, status or
 * own-uploads request at a time and one image request per entry id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    internal sealed partial class MainForm : NtFenster
    {
        private void CommunityGalerie(FlowLayoutPanel flaeche)
        {
            // Every build gets a new generation number. Tile and button handlers capture gen and
            // act only while no newer build exists, so clicks on controls from a replaced build
            // are ignored.
            int gen = ++communityGen;
            // A null list means nothing is loaded yet or the last first-page load failed. The hint
            // shows the stored error or a loading text. A load starts only if none is running and
            // no error is stored, so a stored error is not retried from here.
            if (communityListe == null)
            {
                Hinweis(flaeche, communityFehler ?? "Die Community wird geladen …");
                if (!communityLaedt && communityFehler == null)
                {
                    CommunityListeLaden(false);
                }
                return;
            }
            if (communityListe.Count == 0)
            {
                Hinweis(flaeche, "In der Community ist noch nichts freigegeben. Teilen kannst du eigene Bilder und Videos in ihrer Detailansicht.");
                return;
            }
            // Tile size in logical units before P scaling: width 230, height 230 × 9 / 16 + 58 =
            // 187.375, which is a 16:9 picture area plus room for the text.
            float br = 230f, hoe = br * 9f / 16f + 58f;
            foreach (CommunityEintrag e in communityListe)
            {
                VideoKachel k = new VideoKachel();
                k.Titel = e.Titel ?? "";
                k.Unter = CommunityUnter(e);
                Image bild;
                // A cached preview is shown at once. Otherwise the tile starts without a picture,
                // and the CommunityBildLaden call below fills it in later.
                if (communityBilder.TryGetValue(e.Id, out bild))
                {
                    k.Bild = bild;
                }
                k.Size = new Size(P(br), P(hoe));
                k.Margin = new Padding(0, 0, P(14), P(14));
                k.AccessibleName = e.Titel + ", " + k.Unter;
                k.Daten = e;
                k.Katalog = true;
                k.Schild = "Community";
                // e is the foreach variable, so each delegate captures its own entry.
                k.Waehlen += delegate { if (gen == communityGen) CommunityDetail(e); };
                k.Spielen += delegate { if (gen == communityGen) HerunterladenUndAnwenden(e); };
                k.ContextMenuStrip = CommunityMenue(e);
                flaeche.Controls.Add(k);
                kacheln.Add(k);
                // The callback runs only after a successful image load. It checks the generation
                // and whether the tile has been disposed, and keeps the current picture if the
                // cache has no entry for this id.
                CommunityBildLaden(e, delegate { if (gen == communityGen && !k.IsDisposed) { k.Bild = communityBilder.ContainsKey(e.Id) ? communityBilder[e.Id] : k.Bild; k.Invalidate(); } });
            }
            // communityWeiter holds the server's cursor for the next page. The button appears only
            // while a cursor exists, and it appends the next page through
            // CommunityListeLaden(true).
            if (communityWeiter.HasValue)
            {
                NtButton mehr = new NtButton();
                mehr.Text = "Mehr laden";
                mehr.Size = new Size(P(160), P(38));
                mehr.Margin = new Padding(0, P(20), 0, 0);
                mehr.AccessibleName = "Mehr laden";
                mehr.Click += delegate { if (gen == communityGen) CommunityListeLaden(true); };
                flaeche.Controls.Add(mehr);
            }
            Log.Schreiben("GALERIE filter=community kacheln=" + communityListe.Count);
        }

        private static string CommunityUnter(CommunityEintrag e)
        {
            // Any type other than "video" is labelled as an image. For a video with format "mp4"
            // and width 1920, this gives "Video · MP4 · 1920×…", and a duration part follows when
            // DauerMs is positive.
            string s = (e.Typ == "video" ? "Video" : "Bild") + " · " + (e.Format ?? "").ToUpperInvariant();
            if (e.Breite > 0)
            {
                // Only Breite is checked. Hoehe is printed as it stands.
                s += " · " + e.Breite + "×" + e.Hoehe;
            }
            if (e.DauerMs > 0)
            {
                s += " · " + DetailText.Dauer(e.DauerMs);
            }
            return s;
        }

        private ContextMenuStrip CommunityMenue(CommunityEintrag e)
        {
            // The context menu offers the same two actions as the detail view's buttons for the
            // same entry.
            ContextMenuStrip m = new ContextMenuStrip();
            m.Renderer = new TrayRenderer();
            m.ShowImageMargin = false;
            m.Font = Draw.Schrift(10f);
            m.ForeColor = Farben.Text;
            m.Items.Add(new ToolStripMenuItem("Herunterladen und anwenden", null, delegate { HerunterladenUndAnwenden(e); }) { ForeColor = Farben.Text });
            m.Items.Add(new ToolStripMenuItem("Melden …", null, delegate { CommunityMelden(e); }) { ForeColor = Farben.Text });
            return m;
        }

        private void CommunityListeLaden(bool mehr)
        {
            // Only one list request runs at a time. A second call while one is running returns
            // without doing anything.
            if (communityLaedt)
            {
                return;
            }
            communityLaedt = true;
            // The first page uses cursor 0. A "more" request without a known cursor also asks from
            // 0, and the merge below then drops ids that are already in the list.
            long vor = mehr && communityWeiter.HasValue ? communityWeiter.Value : 0;
            CommunityListe antwort = null;
            // The first argument to Galerie is passed as null. The response is written by the pool
            // thread and read only in the completion callback.
            ImHintergrund(delegate { antwort = CommunityApp.Klient.Galerie(null, vor); }, delegate
            {
                communityLaedt = false;
                // A null response means the background call threw (ImHintergrund logged it). Any
                // status other than 200 also counts as failure.
                if (antwort == null || antwort.HttpStatus != 200)
                {
                    // Prefers the server's text and falls back to the generic FehlerText(0, …)
                    // message.
                    communityFehler = (antwort != null ? antwort.Text : null) ?? CommunityRegeln.FehlerText(0, null, null);
                    // A failed "more" request keeps the existing list. The gallery shows
                    // communityFehler only while the list is null, so the error stays out of view
                    // in that case.
                    if (!mehr)
                    {
                        communityListe = null;
                    }
                }
                else
                {
                    communityFehler = null;
                    // Appends only entries whose Id is not already present. Each new item is
                    // compared with the whole list, so the cost grows with list length times page
                    // size.
                    if (mehr && communityListe != null)
                    {
                        communityListe.AddRange(antwort.Items.Where(delegate(CommunityEintrag x)
                        {
                            return !communityListe.Any(delegate(CommunityEintrag y) { return y.Id == x.Id; });
                        }));
                    }
                    else
                    {
                        // A first-page load replaces the list. So does a "more" request that
                        // arrives after the list was reset to null in the meantime.
                        communityListe = antwort.Items;
                    }
                    // The cursor changes only on success, so after a failed "more" the same page
                    // can be requested again.
                    communityWeiter = antwort.Weiter;
                }
                Log.Schreiben("COMMUNITY liste status=" + (antwort != null ? antwort.HttpStatus : 0) + " eintraege=" + (communityListe != null ? communityListe.Count : 0));
                // Redraws only if the user is still on the video page with the community filter
                // and no detail view is open. This keeps a late response from pulling them off
                // another view.
                if (seite == "video" && galerieFilter == "community" && detail == null && communityDetail == null)
                {
                    Zeigen("video");
                }
            });
        }

        private void CommunityBildLaden(CommunityEintrag e, Action fertig)
        {
            string url = e.Vorschau;
            // Skips entries without a preview URL, with a cached image, or with a load already
            // running. HashSet.Add returns false when the id is already in the set.
            if (string.IsNullOrEmpty(url) || communityBilder.ContainsKey(e.Id) || !communityBildLaedt.Add(e.Id))
            {
                return;
            }
            Image bild = null;
            ImHintergrund(delegate
            {
                // Only https web addresses are fetched. Otherwise bild stays null, fertig is not
                // called, and the id is removed from the loading set, so a later build will try
                // again.
                if (!Quellen.IstWeb(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // Download cap: 15 MiB when the entry type is "bild", 1025 KiB otherwise.
                using (MemoryStream m = new MemoryStream(Quellen.Holen(url, e.Typ == "bild" ? 15L * 1024 * 1024 : 1025L * 1024, null)))
                using (Image roh = Image.FromStream(m))
                {
                    // Scales the longest side to at most 640 and never enlarges. For 1920×1080, f
                    // = 1/3 and the result is 640×360. For 320×200, f = 1 and the size stays the
                    // same.
                    double f = Math.Min(1.0, 640.0 / Math.Max(roh.Width, roh.Height));
                    // Math.Max(1, …) keeps extreme aspect ratios from producing a zero-sized
                    // bitmap.
                    bild = new Bitmap(roh, Math.Max(1, (int)(roh.Width * f)), Math.Max(1, (int)(roh.Height * f)));
                }
            }, delegate
            {
                // Runs on the UI thread whether or not the load succeeded, so a failed id can be
                // requested again.
                communityBildLaedt.Remove(e.Id);
                if (bild != null)
                {
                    communityBilder[e.Id] = bild;
                    fertig();
                }
            });
        }

        private void CommunityDetailAnsicht()
        {
            // Reads communityDetail, so the caller must have set it to an entry before this view
            // is built.
            CommunityEintrag e = communityDetail;
            // Going back clears communityDetail first, because the video page shows this detail
            // view while that field is set.
            Btn("‹ Community", X0, 110, 140, false, delegate { communityDetail = null; Zeigen("video"); }, 34).AccessibleDescription = "Zurück zur Community-Galerie.";
            Lbl(e.Titel ?? "", X0 + 154, 108, 600, 40, 15, true, null).AutoEllipsis = true;

            PictureBox bild = new PictureBox();
            bild.Bounds = R(264, 154, 512, 288);
            bild.SizeMode = PictureBoxSizeMode.Zoom;
            bild.BackColor = Farben.Karte;
            bild.AccessibleName = "Vorschau";
            Add(bild);
            Image alt;
            if (communityBilder.TryGetValue(e.Id, out alt))
            {
                bild.Image = alt;
            }
            else
            {
                // If the picture box is gone by the time the image arrives, the image stays in the
                // cache only.
                CommunityBildLaden(e, delegate { Image b; if (!bild.IsDisposed && communityBilder.TryGetValue(e.Id, out b)) bild.Image = b; });
            }

            Lbl("Aus der Community. Vor der Veröffentlichung geprüft.", X0, 446, 560, 20, 8.5f, false, Farben.Leise);

            // Each row is a label and value pair. The duration and share-date rows appear only
            // when those values are positive.
            List<string[]> zeilen = new List<string[]>();
            zeilen.Add(new[] { "Art", e.Typ == "video" ? "Video" : "Bild" });
            zeilen.Add(new[] { "Format", (e.Format ?? "").ToUpperInvariant() });
            zeilen.Add(new[] { "Maße", e.Breite > 0 ? e.Breite + "×" + e.Hoehe : "–" });
            zeilen.Add(new[] { "Größe", DetailText.Groesse(e.Bytes) });
            if (e.DauerMs > 0)
            {
                zeilen.Add(new[] { "Dauer", DetailText.Dauer(e.DauerMs) });
            }
            if (e.Freigegeben > 0)
            {
                // Freigegeben is Unix seconds, shown as a local day.
                zeilen.Add(new[] { "Freigegeben", DateTimeOffset.FromUnixTimeSeconds(e.Freigegeben).ToLocalTime().ToString("dd.MM.yyyy") });
            }
            float zy = 470;
            for (int i = 0; i < zeilen.Count; i++)
            {
                // Two-column grid: i % 2 picks a column 284 units apart, and i / 2 picks a row 24
                // units high. Row 4 (the fifth row) lands in the left column at y = 470 + 48 =
                // 518.
                float x = X0 + (i % 2) * 284, zeilenY = zy + (i / 2) * 24;
                Lbl(zeilen[i][0], x, zeilenY, 100, 22, 9f, false, Farben.Text2);
                Label wert = Lbl(zeilen[i][1], x + 100, zeilenY, 178, 22, 9.5f, true, Farben.Text);
                wert.AutoEllipsis = true;
                wert.AccessibleName = zeilen[i][0] + " " + zeilen[i][1];
            }

            List<NtButton> knoepfe = new List<NtButton>();
            knoepfe.Add(Knopf(this, "Herunterladen und anwenden", X0, 604, 250, true, delegate { HerunterladenUndAnwenden(e); }, 38, "Lädt die Datei, prüft sie und übernimmt sie als eigene Kopie. Danach läuft sie als Hintergrund."));
            knoepfe.Add(Knopf(this, "Melden", X0, 604, 110, false, delegate { CommunityMelden(e); }, 38, "Meldet den Eintrag an DalveVik."));
            // Buttons go just below the last grid row. With 5 or 6 rows, (n + 1) / 2 = 3 rows, so
            // y = 470 + 72 + 4 = 546. With 4 rows, y = 522.
            KnoepfeSetzen(knoepfe, zy + ((zeilen.Count + 1) / 2) * 24 + 4);

            Add(Absatz(this, "Inhalte aus der Community stammen von anderen Nutzern. Gefällt dir etwas nicht oder verstößt es gegen die Regeln, melde es bitte.",
                X0 + 580, 154, 402, 9, false, Farben.Text2));
        }

        private void HerunterladenUndAnwenden(CommunityEintrag e)
        {
            // Any type other than "video" is held to the image size limit.
            long maxi = e.Typ == "video" ? CommunityRegeln.VideoMaxBytes : CommunityRegeln.BildMaxBytes;
            // Rejects a missing or oversized size and a download address the client does not
            // allow, all before anything is downloaded. The hint appears after the view rebuilds.
            if (e.Bytes <= 0 || e.Bytes > maxi || !CommunityApp.Klient.AdresseErlaubt(e.Datei))
            {
                videoHinweis = "Dieser Eintrag kann nicht geladen werden.";
                Neu();
                return;
            }
            // Builds a file name from the title. Characters other than letters, digits, '-' and
            // '_' become '_', and outer underscores are trimmed. For example, "Blue Sky!" becomes
            // "Blue_Sky_" and then "Blue_Sky".
            string name = new string((e.Titel ?? "community").Select(delegate(char c)
            {
                return char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_';
            }).ToArray()).Trim('_');
            if (name.Length > 40)
            {
                name = name.Substring(0, 40);
            }
            // An empty name falls back to "community". Appending the id and extension gives each
            // entry its own file name.
            string ziel = Path.Combine(CommunityApp.Arbeitsordner, (name == "" ? "community" : name) + "_" + e.Id + e.Endung);
            Log.Schreiben("COMMUNITY herunterladen id=" + e.Id + " bytes=" + e.Bytes);
            // The work runs inside the dialog. Progress reaches 1 at the start, covers 0–95 during
            // the download and reaches 100 after the check. The second button text offers to take
            // the file over.
            ArbeitDialog dlg = new ArbeitDialog("„" + e.Titel + "“ herunterladen", delegate(Action<int, string> fort)
            {
                fort(1, "Herunterladen");
                // Maps bytes received onto 0–95. Half of a 10 MB file gives 47. Math.Max(1, …)
                // guards the division, although Bytes is already known to be positive here.
                Quellen.StromInDatei(e.Datei, ziel, e.Bytes, delegate(long n) { fort((int)(n * 95 / Math.Max(1L, e.Bytes)), "Herunterladen " + DetailText.Groesse(n) + " von " + DetailText.Groesse(e.Bytes)); });
                // Checks the downloaded file itself. A failed check deletes it and ends the dialog
                // with the reason.
                MedienPruefung pr = EigeneMedien.Pruefen(ziel);
                if (!pr.Ok)
                {
                    CommunityApp.Aufraeumen(ziel);
                    return Ergebnis.Fehler("Die Datei hat die Prüfung nicht bestanden: " + pr.Grund);
                }
                fort(100, "Fertig");
                return new Ergebnis { Erledigt = { "Heruntergeladen und geprüft." } };
            }, "Übernehmen und anwenden");
            dlg.ShowDialog(this);
            // Cancelling, an error, or closing without choosing to continue all delete the
            // download, so no partial or unchecked file stays in the work folder.
            if (dlg.Ergebnis == null || !dlg.Ergebnis.Ok || !dlg.Weiter)
            {
                CommunityApp.Aufraeumen(ziel);
                return;
            }
            // Clears the community detail before the takeover, so the rebuild that follows shows
            // the user's own media rather than the community entry.
            communityDetail = null;
            string erg = MedienUebernehmen(ziel, false);
            // The temporary download is removed whatever MedienUebernehmen returned.
            CommunityApp.Aufraeumen(ziel);
            // Logs only the first word of the result text.
            Log.Schreiben("COMMUNITY uebernommen id=" + e.Id + " ergebnis=" + (erg != null ? erg.Split(' ')[0] : "?"));
            // Playback starts only when the takeover result begins with "ok" and a detail entry is
            // set.
            if (erg != null && erg.StartsWith("ok") && detail != null)
            {
                Abspielen();
            }
        }

        private void CommunityMelden(CommunityEintrag e)
        {
            MeldenDialog dlg = new MeldenDialog(e.Titel);
            // Nothing is sent unless the user confirms the dialog. The reason chosen there goes to
            // the server along with the entry id.
            dlg.ShowDialog(this);
            if (!dlg.Ok)
            {
                return;
            }
            CommunityAntwort erg = null;
            ImHintergrund(delegate { erg = CommunityApp.Klient.Melden(e.Id, dlg.Grund); }, delegate
            {
                // On success, shows the server's text or a default thank-you. On failure, shows
                // the response's display text. With no response at all, shows the generic error.
                videoHinweis = erg != null
                    ? (erg.Ok ? (erg.Text ?? "Danke, wir sehen uns das an.") : erg.Anzeige)
                    : CommunityRegeln.FehlerText(0, null, null);
                Log.Schreiben("COMMUNITY melden id=" + e.Id + " status=" + (erg != null ? erg.HttpStatus : 0));
                Neu();
            });
        }

        private string CommunityBadge(GalerieEintrag g)
        {
            // Reads the saved list of own uploads on every call. LastOrDefault picks the latest
            // record for this file's key. No record means no badge.
            CommunityMerker m = CommunityApp.Klient.MerklisteLaden().Uploads.LastOrDefault(delegate(CommunityMerker x) { return x.Schluessel == g.Schluessel; });
            if (m != null)
            {
                return CommunityRegeln.Badge(m.Status, m.Grund);
            }
            return null;
        }

        /// <summary>Teilt die geprüfte Datei in die Community.</summary>
        private void TeilenStarten(GalerieEintrag g)
        {
            TeilenStarten(g, false);
        }

        private void TeilenStarten(GalerieEintrag g, bool standGeholt)
        {
            // Only the user's own files qualify: not catalog entries, not missing, and with a
            // path.
            if (g == null || g.Katalog || g.Fehlt || string.IsNullOrEmpty(g.Pfad))
            {
                return;
            }
            // A missing status or one five minutes old or older is fetched fresh first. This
            // method then runs again with standGeholt set, so it fetches at most once per click.
            // If a status fetch is already running, CommunityStandHolen returns without calling
            // back, and this click ends here.
            if (!standGeholt && (communityStand == null || DateTime.UtcNow - communityStandZeit >= TimeSpan.FromMinutes(5)))
            {
                CommunityStandHolen(true, delegate { if (!IsDisposed) TeilenStarten(g, true); });
                return;
            }
            // The paused dialog appears only for a status younger than five minutes. A stale or
            // missing status moves on to the local checks.
            if (communityStand != null && !communityStand.Teilen && DateTime.UtcNow - communityStandZeit < TimeSpan.FromMinutes(5))
            {
                using (FrageDialog d = new FrageDialog("Teilen pausiert", Pausiert(communityStand), "OK", "Abbrechen"))
                {
                    d.ShowDialog(this);
                }
                return;
            }
            MedienPruefung pr = EigeneMedien.Pruefen(g.Pfad);
            long mp4Dauer = 0, bytes = 0;
            // Reads the file size and, for MP4 files that passed the check, the duration. Any I/O
            // error leaves both values at 0 for the rule check.
            try
            {
                bytes = new FileInfo(g.Pfad).Length;
                if (pr.Ok && pr.Art == "mp4")
                {
                    using (FileStream f = File.OpenRead(g.Pfad))
                    {
                        mp4Dauer = CommunityRegeln.Mp4DauerMs(f);
                    }
                }
            }
            catch
            {
            }
            // A file that fails the local check carries its own reason and short code into the
            // same result type, so one dialog path covers both cases.
            CommunityRegeln.Vorpruefung vor = pr.Ok
                ? CommunityRegeln.Pruefen(pr.Art, pr.Codec, bytes, mp4Dauer)
                : new CommunityRegeln.Vorpruefung { Grund = pr.Grund, Kurz = pr.Kurz };
            Log.Schreiben("COMMUNITY vorpruefung " + vor.Kurz + " bytes=" + bytes + " dauerMs=" + mp4Dauer);
            if (!vor.Ok)
            {
                using (FrageDialog d = new FrageDialog("Teilen nicht möglich", vor.Grund, "OK", "Abbrechen"))
                {
                    d.ShowDialog(this);
                }
                return;
            }
            // Proposes the file name without its check prefix when the entry has no title.
            string standard = Path.GetFileNameWithoutExtension(OhnePruefPrefix(g.Pfad)) ?? "";
            TeilenDialog dlg = new TeilenDialog(string.IsNullOrWhiteSpace(g.Titel) ? standard : Path.GetFileNameWithoutExtension(g.Titel));
            dlg.ShowDialog(this);
            if (!dlg.Ok)
            {
                return;
            }

            Image daumen = null;
            if (vor.Typ == "video")
            {
                // Videos take their thumbnail from the shell cache. new Bitmap makes a separate
                // copy, which is disposed after the dialog.
                Image v = ShellVideo.BildAusCache(g.Pfad);
                if (v != null)
                {
                    daumen = new Bitmap(v);
                }
            }
            string datei = null, vorschau = null;
            bool pausiert = false;
            // Progress runs through these stages: 2 for the status check, 5 for preparing the
            // file, 5–93 for the upload, 95 for the preview image, 100 when done.
            ArbeitDialog dl = new ArbeitDialog("In der Community teilen", delegate(Action<int, string> fort)
            {
                fort(2, "Verbindung zur Community prüfen");
                CommunityStatus stand = CommunityApp.Klient.Status();
                if (stand == null)
                {
                    return Ergebnis.Fehler(CommunityRegeln.FehlerText(0, null, null));
                }
                // The fresh status goes into the shared fields from the worker, so the paused
                // check after the dialog sees it.
                communityStand = stand;
                communityStandZeit = DateTime.UtcNow;
                if (!stand.Teilen)
                {
                    pausiert = true;
                    return Ergebnis.Fehler(Pausiert(stand));
                }
                fort(5, "Datei vorbereiten");
                string warum;
                // Vorbereiten may return the original path or a new file, which is why cleanup
                // below deletes only a path that differs from g.Pfad.
                datei = CommunityApp.Vorbereiten(g.Pfad, vor, out warum);
                if (datei == null)
                {
                    return Ergebnis.Fehler(warum);
                }
                long bytes2 = new FileInfo(datei).Length;
                // Upload progress is 5 + n × 88 / t. Halfway through, that gives 49, and a
                // finished upload gives 93.
                CommunityAntwort ant = CommunityApp.Klient.Teilen(datei, vor.Typ, dlg.Titel, null, g.Schluessel, delegate(long n, long t) { fort(5 + (int)(n * 88 / Math.Max(1L, t)), "Hochladen " + DetailText.Groesse(n) + " von " + DetailText.Groesse(t)); });
                if (!ant.Ok)
                {
                    // Remembers a server-side pause so the cached status can be marked after the
                    // dialog.
                    pausiert = ant.Fehler == "pausiert";
                    return Ergebnis.Fehler(ant.Anzeige);
                }
                // A failed preview upload is only logged. The share itself still counts as done.
                if (daumen != null)
                {
                    fort(95, "Vorschaubild senden");
                    vorschau = CommunityApp.Vorschau(daumen);
                    if (vorschau != null)
                    {
                        // The preview goes up as type "vorschau" and is linked to the new upload's
                        // id. The own-uploads list hides entries of that type.
                        CommunityAntwort vorschauAntwort = CommunityApp.Klient.Teilen(vorschau, "vorschau", null, ant.Id, null, null);
                        if (!vorschauAntwort.Ok)
                        {
                            Log.Schreiben("COMMUNITY vorschau nicht gesendet status=" + vorschauAntwort.HttpStatus);
                        }
                    }
                }
                fort(100, "Fertig");
                return new Ergebnis { Erledigt = { "Danke! Dein Beitrag wird vor der Veröffentlichung von einem strengen KI-Inhaltsfilter geprüft. Das kann eine Weile dauern, deshalb erscheint er nicht sofort.", "Den Stand siehst du hier in der Detailansicht und unter Einstellungen → Community." } };
            }, null);
            dl.ShowDialog(this);
            // Cleanup runs after the dialog closes, whatever the result.
            if (datei != g.Pfad)
            {
                CommunityApp.Aufraeumen(datei);
            }
            CommunityApp.Aufraeumen(vorschau);
            if (daumen != null)
            {
                daumen.Dispose();
            }
            // A pause reported during the upload marks the cached status too, so the next attempt
            // shows the paused dialog without asking the server.
            if (pausiert && communityStand != null)
            {
                communityStand.Teilen = false;
            }
            // Clears the own-uploads list so the settings page loads it again.
            meineGeteilten = null;
            Neu();
        }

        private void CommunityEinstellungen(Zeilen z, VideoEinstellungen e)
        {
            // A new generation for this settings build. Status and list callbacks from earlier
            // builds no longer touch these controls.
            int gen = ++communityGen;
            z.Gruppe("Community", "Teile eigene Bilder und Videos mit anderen DalveVik-Skins-Nutzern. Das Teilen ist freiwillig: Es wird nur etwas hochgeladen, wenn du in der Detailansicht auf „Teilen“ klickst. Es gibt keine automatische Synchronisation.");
            // Saves the setting at once. Turning it off while the community filter is active
            // switches the gallery back to all entries.
            z.Schalter("Community anzeigen", "Zeigt in der Galerie den Reiter „Community“ mit freigegebenen Beiträgen anderer Nutzer. Standard an.", !e.CommunityAus,
                delegate(bool an) { VideoEinstellungen v = VideoBetrieb.Laden(); v.CommunityAus = !an; VideoBetrieb.Speichern(v); if (!an && galerieFilter == "community") galerieFilter = "alle"; Log.Schreiben("EINSTELLUNG community=" + (an ? "an" : "aus")); });

            // Stand und Regelseiten
            Label stand = z.Wert("Teilen", communityStand == null ? "wird geprüft …" : (communityStand.Teilen ? "möglich" : "gerade pausiert"));
            z.Text("Wird vor der Veröffentlichung von einem strengen KI-Inhaltsfilter geprüft. Das kann eine Weile dauern, deshalb erscheint es nicht sofort.", Farben.Text2, 9f);
            z.Knoepfe(K("Community-Regeln", false, delegate { Oeffnen("https://skins-app.example/skins/community-regeln/"); }),
                      K("Datenschutz", false, delegate { Oeffnen("https://skins-app.example/datenschutz/#skins-community"); }));
            z.Ende();
            // May use a cached status. The label is updated only if this build is still current
            // and the label still exists.
            CommunityStandHolen(false, delegate
            {
                if (gen == communityGen && !stand.IsDisposed)
                {
                    // Shows "gerade pausiert" alone when the pause text equals the default
                    // sentence. Otherwise the server-specific pause text is appended.
                    stand.Text = communityStand == null ? "Server nicht erreichbar" : (communityStand.Teilen ? "möglich" : (Pausiert(communityStand) == "Das Teilen ist gerade pausiert. Bitte versuche es später noch einmal." ? "gerade pausiert" : "gerade pausiert. " + Pausiert(communityStand)));
                }
            });

            // Meine geteilten Inhalte
            z.Gruppe("Meine geteilten Inhalte", "Status je Upload. Zurückziehen löscht die Datei und den Eintrag sofort.");
            ListBox liste = new ListBox();
            liste.Size = new Size(P(z.Innen), P(156));
            liste.BackColor = Farben.Karte2;
            liste.ForeColor = Farben.Text;
            liste.BorderStyle = BorderStyle.FixedSingle;
            liste.Font = Draw.Schrift(9.5f);
            liste.IntegralHeight = false;
            liste.AccessibleName = "Meine geteilten Inhalte";
            liste.DrawMode = DrawMode.OwnerDrawFixed;
            liste.ItemHeight = P(26);
            // Owner-drawn rows: a selected row gets a darker background and a 3-unit accent bar on
            // the left. Text is inset by 10 units, cut with an ellipsis, and drawn with NoPrefix
            // so '&' appears as written.
            liste.DrawItem += delegate(object s, DrawItemEventArgs ev)
            {
                if (ev.Index < 0)
                {
                    return;
                }
                bool aktiv = (ev.State & DrawItemState.Selected) != 0;
                using (SolidBrush hi = new SolidBrush(aktiv ? Farben.Tief : Farben.Karte2))
                {
                    ev.Graphics.FillRectangle(hi, ev.Bounds);
                }
                if (aktiv)
                {
                    using (SolidBrush ak = new SolidBrush(Farben.Akzent))
                    {
                        ev.Graphics.FillRectangle(ak, ev.Bounds.X, ev.Bounds.Y, P(3), ev.Bounds.Height);
                    }
                }
                TextRenderer.DrawText(ev.Graphics, liste.Items[ev.Index].ToString(), liste.Font,
                    new Rectangle(ev.Bounds.X + P(10), ev.Bounds.Y, ev.Bounds.Width - P(12), ev.Bounds.Height),
                    Farben.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            };
            // Fills the list from the shared fields in this order: a stored error, then a loading
            // text while the list is null, then an empty message, then one row per upload. Preview
            // uploads are never listed.
            Action fuellen = delegate
            {
                liste.Items.Clear();
                if (meineGeteiltenFehler != null)
                {
                    liste.Items.Add(meineGeteiltenFehler);
                    return;
                }
                if (meineGeteilten == null)
                {
                    liste.Items.Add("Wird geladen …");
                    return;
                }
                if (meineGeteilten.Count(delegate(CommunityUpload u) { return u.Typ != "vorschau"; }) == 0)
                {
                    // The empty message depends on whether the client is signed in.
                    liste.Items.Add(CommunityApp.Klient.Angemeldet ? "Du hast noch nichts geteilt." : "Noch nichts geteilt. Teilen geht in der Detailansicht eines eigenen Bildes oder Videos.");
                    return;
                }
                foreach (CommunityUpload u in meineGeteilten.Where(delegate(CommunityUpload x) { return x.Typ != "vorschau"; }))
                {
                    liste.Items.Add(new MeinEintrag(u));
                }
            };
            fuellen();
            z.Frei(liste, 156);
            // Refreshing clears both the list and the error first, so "Wird geladen …" shows while
            // the request runs.
            z.Knoepfe(K("Aktualisieren", false, delegate { meineGeteilten = null; meineGeteiltenFehler = null; fuellen(); MeineGeteiltenLaden(gen, fuellen); }),
                      K("Zurückziehen", false, delegate
                      {
                          // Placeholder rows are plain strings, so only a real upload row can be
                          // withdrawn.
                          MeinEintrag aus = liste.SelectedItem as MeinEintrag;
                          if (aus != null)
                          {
                              Zurueckziehen(aus.U, gen, fuellen);
                          }
                      }, "Löscht den gewählten Upload sofort aus der Community."));
            z.Ende();
            // A list kept from an earlier visit is shown without a new request.
            if (meineGeteilten == null)
            {
                MeineGeteiltenLaden(gen, fuellen);
            }

            // Meine Daten
            z.Gruppe("Meine Community-Daten", "Für das Teilen meldet sich Skins einmalig mit einer zufälligen Kennung an. Der Zugangsschlüssel liegt geschützt nur auf diesem PC.");
            z.Wert("Installations-ID", CommunityApp.Klient.InstallId ?? "noch keine (erst beim ersten Teilen)");
            z.Text("Für Auskunft oder Löschung nenne diese ID an info@skins-app.example. Oder lösche hier alles selbst.", Farben.Text2, 9f);
            z.Knoepfe(K("Meine Community-Daten löschen", false, delegate { DatenLoeschen(); }, "Zieht alle deine Uploads zurück, löscht deine Kennung auf dem Server und verwirft den Zugangsschlüssel."));
            z.Ende();
        }

        private void MeineGeteiltenLaden(int gen, Action fuellen)
        {
            // Only one own-uploads request runs at a time, so a second refresh during a load does
            // nothing.
            if (meineGeteiltenLaedt)
            {
                return;
            }
            meineGeteiltenLaedt = true;
            CommunityAntwort ant = null;
            // On success, the saved upload list is synced with the server's list on the background
            // thread. CommunityBadge reads that saved list.
            ImHintergrund(delegate { ant = CommunityApp.Klient.MeineUploads(); if (ant.Ok) CommunityApp.Klient.MerklisteAbgleichen(ant.Items); },
            delegate
            {
                meineGeteiltenLaedt = false;
                if (ant == null || !ant.Ok)
                {
                    meineGeteiltenFehler = ant == null ? CommunityRegeln.FehlerText(0, null, null) : ant.Anzeige;
                    meineGeteilten = null;
                }
                else
                {
                    meineGeteiltenFehler = null;
                    meineGeteilten = ant.Items;
                }
                // The fields are updated for every generation, but the list control is refilled
                // only if it belongs to the current build. A later build picks up the stored
                // result.
                if (gen == communityGen)
                {
                    fuellen();
                }
            });
        }

        private void Zurueckziehen(CommunityUpload u, int gen, Action fuellen)
        {
            using (FrageDialog d = new FrageDialog("„" + u.Titel + "“ zurückziehen", "Der Upload wird sofort aus der Community gelöscht. Deine Datei in Skins bleibt.", "Zurückziehen", "Abbrechen"))
            {
                d.ShowDialog(this);
                // Cancelling the confirmation sends nothing.
                if (!d.Ja)
                {
                    return;
                }
            }
            CommunityAntwort ant = null;
            ImHintergrund(delegate { ant = CommunityApp.Klient.Zurueckziehen(u.Id); }, delegate
            {
                // Shows a success, server or generic message, and the hint appears once the page
                // is rebuilt.
                videoHinweis = ant != null && ant.Ok ? "„" + u.Titel + "“ zurückgezogen und gelöscht." : (ant == null ? CommunityRegeln.FehlerText(0, null, null) : ant.Anzeige);
                Log.Schreiben("COMMUNITY zurueckziehen id=" + u.Id + " status=" + (ant != null ? ant.HttpStatus : 0));
                // Both lists are reset after either outcome, so the own-uploads list and the
                // community gallery reload from the server.
                meineGeteilten = null;
                communityListe = null;
                if (gen == communityGen)
                {
                    // Shows "Wird geladen …" before asking the server again.
                    fuellen();
                    MeineGeteiltenLaden(gen, fuellen);
                }
            });
        }

        private void DatenLoeschen()
        {
            using (FrageDialog d = new FrageDialog("Meine Community-Daten löschen", "Alle deine geteilten Inhalte werden sofort zurückgezogen und gelöscht, deine Kennung auf dem Server wird entfernt und der Zugangsschlüssel auf diesem PC verworfen. Deine Dateien in Skins bleiben.", "Alles löschen", "Abbrechen"))
            {
                d.ShowDialog(this);
                if (!d.Ja)
                {
                    return;
                }
            }
            CommunityAntwort ant = null;
            // The server call runs in the background. The outcome is stored in videoHinweis and
            // also shown in a dialog.
            ImHintergrund(delegate { ant = CommunityApp.Klient.DatenLoeschen(); }, delegate
            {
                videoHinweis = (ant != null && ant.Ok) ? (ant.Text ?? "Deine Community-Daten wurden gelöscht.") : (ant != null ? ant.Anzeige : CommunityRegeln.FehlerText(0, null, null));
                Log.Schreiben("COMMUNITY daten-loeschen ok=" + (ant != null && ant.Ok ? "ja" : "nein"));
                // Both lists are reset so no uploads from before the deletion stay visible.
                meineGeteilten = null;
                communityListe = null;
                // Rebuilds the info page only if it is the current page.
                if (seite == "info")
                {
                    Zeigen("info");
                }
                using (FrageDialog h = new FrageDialog("Meine Community-Daten", videoHinweis, "OK", "Abbrechen"))
                {
                    h.ShowDialog(this);
                }
            });
        }

        private void Oeffnen(string url)
        {
            try
            {
                // UseShellExecute hands the address to the system's default handler. Any failure
                // to start it is swallowed.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// A nonzero lokalStartNr means a local start is running. Volatile.Read lets other threads
        /// see the current value.
        /// </summary>
        internal bool LokalStartLaeuft { get { return Volatile.Read(ref lokalStartNr) != 0; } }

        private void VideoLokal(bool desktop)
        {
            // Forwards with both extra arguments set to null.
            VideoLokal(desktop, null, null);
        }

        private void CommunityDetail(CommunityEintrag e)
        {
            // Setting communityDetail makes the video page rebuild show the community detail view.
            communityDetail = e;
            Log.Schreiben("COMMUNITY detail id=" + e.Id);
            Zeigen("video");
        }

        /// <summary>Holt den Stand des Servers (Teilen möglich oder pausiert). Ein Stand gilt fünf Minuten;
        /// neu holt immer.</summary>
        private void CommunityStandHolen(bool neu, Action fertig)
        {
            // A status younger than five minutes is reused unless neu is set, and fertig then runs
            // at once on the calling thread.
            if (!neu && communityStand != null && DateTime.UtcNow - communityStandZeit < TimeSpan.FromMinutes(5))
            {
                fertig();
                return;
            }
            // If a fetch is already running, this call returns without running its own fertig.
            if (communityStandLaeuft)
            {
                return;
            }
            communityStandLaeuft = true;
            CommunityStatus stand = null;
            ImHintergrund(delegate { stand = CommunityApp.Klient.Status(); }, delegate
            {
                communityStandLaeuft = false;
                // A failed fetch keeps the previous status and its time, so an old status may
                // still be shown.
                if (stand != null)
                {
                    communityStand = stand;
                    communityStandZeit = DateTime.UtcNow;
                }
                Log.Schreiben("COMMUNITY stand teilen=" + (stand == null ? "unbekannt" : (stand.Teilen ? "ja" : "pausiert")));
                // fertig runs even after a failed fetch, so callers must cope with communityStand
                // being null or old.
                fertig();
            });
        }

        /// <summary>Arbeit im Hintergrund, danach fertig auf dem Hauptfaden. Ein Fehler der Arbeit
        /// landet im Protokoll; fertig sieht dann das leere Ergebnis.</summary>
        private void ImHintergrund(Action arbeit, Action fertig)
        {
            // The work runs on a thread-pool thread and must not touch controls. Only fertig is
            // sent back to the UI thread through Ui.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    arbeit();
                }
                catch (Exception ex)
                {
                    // An exception is logged with its type and message and is not rethrown.
                    Log.Schreiben("COMMUNITY hintergrund fehler " + ex.GetType().Name + ": " + ex.Message);
                }
                // fertig always follows the work, including after an exception, and sees whatever
                // variables the work had set by then, often still null.
                Ui(fertig);
            });
        }

        private void Hinweis(FlowLayoutPanel flaeche, string text)
        {
            // A fixed 900×60 label fits one or two lines of hint text in the flow panel.
            flaeche.Controls.Add(new Label
            {
                Text = text,
                AutoSize = false,
                Size = new Size(P(900), P(60)),
                ForeColor = Farben.Text2, BackColor = Color.Transparent,
                Font = Draw.Schrift(11f),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(P(8), P(20), 0, 0),
            });
        }

        private static string Pausiert(CommunityStatus stand)
        {
            // Builds the pause message as error 503 with the code "pausiert", adding the server's
            // status text when there is one.
            return CommunityRegeln.FehlerText(503, "pausiert", stand != null ? stand.Text : null);
        }
    }
}
