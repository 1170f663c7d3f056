using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    internal sealed partial class MainForm : NtFenster
    {
        /// <summary>
        /// Returns the first error text, or the preview result once the key is stored. The steps
        /// run in order and are not rolled back: the header is written before the key fields are
        /// checked, and the key is changed before the mouse field is parsed. So a bad mouse value
        /// reports an error but the key change stays.
        /// </summary>
        private string SchluesselAusFeldern(TextBox zeit, TextBox maus, TextBox x, TextBox y, TextBox skala, TextBox deck, TextBox dreh, ComboBox ablauf, CheckBox spiegel, ComboBox lauf, TextBox titel, TextBox dauer, ComboBox ziel, ComboBox fps, bool weg)
        {
            if (SzeneEditor.Arbeit == null || SzeneEditor.Arbeit.Ebenen.Count == 0) return "Keine Ebene";
            string kopf = KopfSchreiben(titel, dauer, ziel, fps, lauf);
            if (kopf != null) return kopf;
            int zt, px, py;
            // Integers use the current culture. The doubles below use the invariant culture with
            // NumberStyles.Float, so they need a decimal point: "1.5" parses, while "1,5" fails.
            if (!int.TryParse(zeit.Text, out zt) || !int.TryParse(x.Text, out px) || !int.TryParse(y.Text, out py)) return "Zahl ungültig";
            double sk, dk, dr;
            if (!double.TryParse(skala.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out sk) || !double.TryParse(deck.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dk) || !double.TryParse(dreh.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dr)) return "Zahl ungültig";
            double m;
            // Clamps the selected layer into range. With 3 layers, szeneWahl 5 gives 2 and -1
            // gives 0.
            int index = Math.Max(0, Math.Min(szeneWahl, SzeneEditor.Arbeit.Ebenen.Count - 1));
            string ebene = SzeneEditor.Arbeit.Ebenen[index].Name;
            // Only "loop" and "pendel" pass through as the run mode. Any other selection,
            // including none, becomes "einmal".
            string e = weg ? SzeneEditor.SchluesselWeg(ebene, zt) : SzeneEditor.SchluesselSetzen(ebene, zt, px, py, sk, dk, dr, (ablauf.SelectedItem as string) == "loop" || (ablauf.SelectedItem as string) == "pendel" ? ablauf.SelectedItem as string : "einmal", spiegel.Checked);
            if (e != null) return e;
            if (!double.TryParse(maus.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out m)) return "Maus ungültig";
            // The cast truncates toward zero, so a mouse value of 12.9 previews at 12.
            return SzeneEditor.Vorschau(zt, (int)m);
        }

        /// <summary>
        /// Creates a new layer or updates the selected one. Returns an error text, or the result of
        /// SzeneEditor.Ebene.
        /// </summary>
        private string EbeneAusFeldern(TextBox titel, TextBox dauer, TextBox x, TextBox y, TextBox skala, TextBox parallax, TextBox von, TextBox bis, TextBox reihe, bool neu)
        {
            // Without a chosen image, only an existing layer may be edited. This guard is what
            // lets the First call below always find its layer.
            if (string.IsNullOrEmpty(SzeneEditor.LetztesBild) && (neu || SzeneEditor.Arbeit == null || SzeneEditor.Arbeit.Ebenen.Count == 0)) return "Zuerst ein Bild wählen";
            int dz, px, py, vn, bis_, rh;
            if (!int.TryParse(dauer.Text, out dz) || !int.TryParse(x.Text, out px) || !int.TryParse(y.Text, out py) || !int.TryParse(von.Text, out vn) || !int.TryParse(bis.Text, out bis_) || !int.TryParse(reihe.Text, out rh)) return "Zahl ungültig";
            double sk, par;
            if (!double.TryParse(skala.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out sk) || !double.TryParse(parallax.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out par)) return "Skala oder Parallaxe ungültig";
            if (SzeneEditor.Arbeit == null)
            {
                if (string.IsNullOrEmpty(SzeneEditor.LetztesBild)) return "Zuerst ein Bild wählen";
                // The scene is created lazily from the title and duration fields, using the last
                // chosen image.
                SzeneEditor.Neu(titel.Text, dz, SzeneEditor.LetztesBild);
            }
            // A new layer is named from the count plus one, so two existing layers give "ebene3".
            string name = neu || SzeneEditor.Arbeit.Ebenen.Count == 0 ? "ebene" + (SzeneEditor.Arbeit.Ebenen.Count + 1) : SzeneEditor.Arbeit.Ebenen[Math.Max(0, Math.Min(szeneWahl, SzeneEditor.Arbeit.Ebenen.Count - 1))].Name;
            string asset = string.IsNullOrEmpty(SzeneEditor.LetztesBild) ? System.Linq.Enumerable.First(SzeneEditor.Arbeit.Ebenen, (SzeneEbene e) => { return e.Name == name; }).Asset : SzeneEditor.LetztesBild;
            bool sichtbar = true;
            SzeneEbene bestehend = System.Linq.Enumerable.FirstOrDefault(SzeneEditor.Arbeit.Ebenen, (SzeneEbene e) => { return e.Name == name; });
            // An edited layer keeps its visibility. A new layer always starts visible.
            if (!neu && bestehend != null) sichtbar = bestehend.Sichtbar;
            // Without a new image, an edited layer keeps its current asset.
            if (!neu && bestehend != null && string.IsNullOrEmpty(SzeneEditor.LetztesBild)) asset = bestehend.Asset;
            return SzeneEditor.Ebene(name, asset, px, py, sk, rh, sichtbar, par, vn, bis_);
        }

        // Meldung der letzten Szenenaktion, die neu aufgebaute Seite zeigt sie einmal.
        private string szeneMeldung;

        /// <summary>
        /// A null result clears the previous message, and the page is rebuilt in every case.
        /// </summary>
        private void SzeneAktion(Func<string> arbeit)
        {
            string fehler = arbeit();
            if (fehler != null) Log.Schreiben("SZENE fenster " + fehler);
            szeneMeldung = fehler;
            Zeigen("szene");
        }

        /// <summary>
        /// Stores only a reference to the file. The settings are saved only when the library
        /// accepted the entry.
        /// </summary>
        private void LokalAufnehmen()
        {
            if (string.IsNullOrEmpty(videoLokal) || !File.Exists(videoLokal))
            {
                videoHinweis = "Keine Datei zum Aufnehmen.";
                Neu();
                return;
            }
            VideoEinstellungen einst = VideoBetrieb.Laden();
            LokalEintrag e = VideoLokalBibliothek.Merken(einst, videoLokal);
            if (e == null)
            {
                videoHinweis = "Die Datei wurde nicht aufgenommen.";
                Neu();
                return;
            }
            VideoBetrieb.Speichern(einst);
            videoHinweis = "Verweis gespeichert. Die Datei bleibt am Ort. Kein Katalog.";
            Log.Schreiben("LOKAL verweis id=" + e.Id + " bytes=" + e.Bytes + " herkunft=lokal katalog=nein");
            Neu();
        }

        private void LokalWeg(int index)
        {
            VideoEinstellungen einst = VideoBetrieb.Laden();
            if (index < 0 || index >= einst.Lokal.Count)
            {
                videoHinweis = "Kein Verweis gewählt.";
                Neu();
                return;
            }
            // Path and id are read before removal, because the entry is gone afterwards.
            string pfad = einst.Lokal[index].Pfad;
            string id = einst.Lokal[index].Id;
            // Existence is checked before removal so the message can say whether the file was
            // there. The file itself is never touched.
            bool da = !string.IsNullOrEmpty(pfad) && File.Exists(pfad);
            if (!VideoLokalBibliothek.Entfernen(einst, id))
            {
                videoHinweis = "Verweis nicht gefunden.";
                Neu();
                return;
            }
            VideoBetrieb.Speichern(einst);
            videoHinweis = da ? "Verweis entfernt. Die Datei liegt noch am Ort." : "Verweis entfernt. Eine fehlende Datei wurde nicht ersetzt.";
            Log.Schreiben("LOKAL verweis-geloescht id=" + id + " datei-unberuehrt=" + (da ? "ja" : "fehlte") + " katalog=nein");
            Neu();
        }

        /// <summary>
        /// The step is saved and logged before the pause check. That check only decides whether
        /// playback starts.
        /// </summary>
        private void LokalNaechstes()
        {
            VideoEinstellungen einst = VideoBetrieb.Laden();
            LokalSchritt s = VideoLokalBibliothek.Naechstes(einst, VideoLauf.Pausiert);
            VideoBetrieb.Speichern(einst);
            Log.Schreiben("LOKAL naechstes rolle=" + einst.PlaylistRolle + " lage=" + s.Lage + " abspielen=" + (s.Abspielen ? "ja" : "nein") + " " + s.Hinweis);
            if (VideoLauf.Pausiert && !einst.WechselWaehrendPause)
            {
                videoHinweis = "Pause. Die Liste und die Uhr bleiben.";
                Neu();
                return;
            }
            if (!s.Abspielen)
            {
                // A missing file ends the step without falling back to another entry.
                videoHinweis = s.Lage == "fehlt" ? "Datei fehlt. Es wird kein anderes Video gestartet." : "Kein Wechsel. " + s.Hinweis;
                Neu();
                return;
            }
            videoLokal = s.Pfad;
            VideoLokal(einst.PlaylistRolle == "desktop");
            Neu();
        }

        private void RolleWechseln()
        {
            VideoEinstellungen einst = VideoBetrieb.Laden();
            // Any value other than "desktop", including an unknown one, switches to "desktop".
            einst.PlaylistRolle = einst.PlaylistRolle == "desktop" ? "vorschau" : "desktop";
            VideoBetrieb.Speichern(einst);
            videoHinweis = "Der Listenwechsel gilt für " + (einst.PlaylistRolle == "desktop" ? "den Desktop" : "die Vorschau") + ".";
            Log.Schreiben("LOKAL rolle=" + einst.PlaylistRolle + " katalog=nein");
            Neu();
        }

        private void IntervallSetzen(string text)
        {
            int sek;
            // Null is treated as empty and fails. Negative values are rejected here, and
            // IntervallWaehlen enforces the lower limit named in its message.
            if (!int.TryParse((text ?? "").Trim(), out sek) || sek < 0)
            {
                videoHinweis = "Intervall ist keine Zahl. Nichts geändert.";
                Neu();
                return;
            }
            VideoEinstellungen einst = VideoBetrieb.Laden();
            if (!VideoBetrieb.IntervallWaehlen(einst, sek, DateTime.Now))
            {
                videoHinweis = "Mindestens 10 Sekunden, oder 0 für aus. Nichts geändert.";
                Neu();
                return;
            }
            VideoBetrieb.Speichern(einst);
            videoHinweis = sek == 0 ? "Wechsel aus." : "Wechsel alle " + sek + " Sekunden.";
            Log.Schreiben("LOKAL intervallSek=" + sek + " faelligTicks=" + einst.LokalWechselTicks + " katalog=nein");
            Neu();
        }

        /// <summary>
        /// Pushes vertically overlapping controls down, whole rows at a time, then sizes the scroll
        /// area to the lowest control.
        /// </summary>
        private static void KnoepfeFrei(Control flaeche)
        {
            System.Collections.Generic.List<Control> knoepfe = new System.Collections.Generic.List<Control>();
            foreach (Control k in flaeche.Controls) knoepfe.Add(k);
            // At most 24 passes. Stops early once a pass moves nothing.
            for (int lauf = 0; lauf < 24; lauf++)
            {
                bool verschoben = false;
                foreach (Control a in knoepfe)
                {
                    foreach (Control b in knoepfe)
                    {
                        if (ReferenceEquals(a, b)) continue;
                        // Only pairs where a starts above b and reaches more than 1 px into it
                        // count. Horizontal overlap must also exceed 2 px.
                        if (a.Top >= b.Top || a.Bottom <= b.Top + 1) continue;
                        if (a.Right <= b.Left + 2 || b.Right <= a.Left + 2) continue;
                        // Leaves a 6 px gap. If a's bottom is 40 and b's top is 30, every control
                        // in b's row moves down 16, to top 46.
                        int versatz = a.Bottom + 6 - b.Top;
                        if (versatz > 0)
                        {
                            // b's top is captured first because b itself moves in the loop below.
                            // Controls within 2 px of that top count as the same row.
                            int stranggrenze = b.Top;
                            foreach (Control z in knoepfe)
                            {
                                if (Math.Abs(z.Top - stranggrenze) <= 2) z.Top += versatz;
                            }
                            verschoben = true;
                        }
                    }
                }
                if (!verschoben) break;
            }
            int tiefste = 0;
            foreach (Control k in knoepfe) { if (k.Bottom > tiefste) tiefste = k.Bottom; }
            ScrollableControl flaechenPanel = flaeche as ScrollableControl;
            // The width only grows, and the height gets 16 px below the lowest control.
            if (flaechenPanel != null) flaechenPanel.AutoScrollMinSize = new Size(Math.Max(flaechenPanel.AutoScrollMinSize.Width, flaeche.Width), tiefste + 16);
        }

        private void AutoPlayPruefen()
        {
            VideoEinstellungen einst = VideoBetrieb.Laden();
            Log.Schreiben("START autoplay=" + (einst.AutoPlay ? "ja" : "nein") + " liste=" + einst.Lokal.Count + " abgespielt=nein");
            if (!einst.AutoPlay || einst.Lokal.Count == 0) return;
            // A stale LokalIndex is clamped, so index 7 with 3 entries plays entry 2.
            LokalEintrag e = einst.Lokal[Math.Max(0, Math.Min(einst.LokalIndex, einst.Lokal.Count - 1))];
            if (VideoLokalBibliothek.Lage(e) != "da")
            {
                // Eine fehlende Datei wird nicht durch eine andere ersetzt.
                Log.Schreiben("START autoplay datei=fehlt kein-ersatz");
                return;
            }
            videoLokal = e.Pfad;
            VideoLokal(einst.PlaylistRolle == "desktop");
        }

        /// <summary>
        /// Maps the main status to the phase names ProzessFenster measures. Any unknown status
        /// counts as "leerlauf".
        /// </summary>
        private string VideoPhase(string haupt)
        {
            if (haupt == "Läuft") return "aktiv";
            if (haupt == "Pausiert") return "pause";
            if (haupt == "Gestoppt") return "nach-stopp";
            return "leerlauf";
        }

        private void VideoMessAktualisieren()
        {
            bool ui = videoZustand != null && !videoZustand.IsDisposed;
            // Den Rollenstatus einmal holen und in jedes Feld einsetzen, sonst frieren
            // Zustand, Rollen und Quelle zu unterschiedlichen Zeitpunkten ein.
            bool vLebt = VideoDesktopHost.RolleLebt("vorschau");
            bool dLebt = VideoDesktopHost.RolleLebt("desktop");
            bool einLebt = VideoDesktopHost.RolleLebt("") || VideoDesktopHost.Laeuft;
            bool pausiert = VideoLauf.Pausiert;
            // A pending reader teardown overrides whatever state the host last reported.
            bool abbauHaengt = VideoDesktopHost.LeserAbbauOffen != 0 || VideoDesktopHost.LetzterStand == "AbbauHaengt";
            string engineStand = abbauHaengt ? "AbbauHaengt" : VideoDesktopHost.LetzterStand;
            bool bildFrisch = Alltag.BildSichtbar(VideoDesktopHost.BildEpoche, VideoDesktopHost.LetzteEpoche, VideoDesktopHost.StoppEpoche, abbauHaengt, VideoDesktopHost.BildArt);
            string bRolle = VideoDesktopHost.BildRolle ?? "";
            // A role has shown a frame if the fresh frame is its own or, unless teardown hangs,
            // the host reports one for it.
            bool vJe = (bildFrisch && bRolle == "vorschau") || (!abbauHaengt && VideoDesktopHost.RolleHatBild("vorschau"));
            bool dJe = (bildFrisch && bRolle == "desktop") || (!abbauHaengt && VideoDesktopHost.RolleHatBild("desktop"));
            // A fresh frame with an empty role belongs to the role-less instance.
            bool einJe = bildFrisch && bRolle.Length == 0;
            bool jeWelches = (vLebt && vJe) || (dLebt && dJe) || (einLebt && einJe);
            bool poster = VideoLauf.PosterSteht();
            string haupt = Alltag.Haupt(vLebt || dLebt || einLebt, pausiert, engineStand, jeWelches, poster, videoJeGestartet);
            string phase = VideoPhase(haupt);
            // A new measurement window starts whenever the phase changes.
            if (!ProzessFenster.Offen || ProzessFenster.Name != phase) ProzessFenster.Beginn(phase);
            ProzessProbe p = ProzessFenster.Blick();
            VideoEinstellungen einst = VideoBetrieb.Laden();
            SkinZustand z = SkinZustand.Laden();
            bool skinDa = z != null && !string.IsNullOrEmpty(z.AktivVideo);
            // The status bar is updated even when the video page isn't built. Everything after the
            // ui check needs the page controls.
            LeisteAktualisieren(haupt, vLebt, dLebt || einLebt, pausiert, z);
            if (!ui) return;
            videoZustand.Text = haupt;
            string satzQuelle = VideoDesktopHost.LeserSitzungAktiv != null ? "reader" : einLebt || vLebt || dLebt ? "engine" : (poster ? "standbild" : "kein");
            string satz = VideoSeiteText.Nachweis(satzQuelle, jeWelches ? VideoDesktopHost.BildArt : "kein", VideoDesktopHost.EngineDecoder);
            videoZustand.AccessibleName = "Zustand " + videoZustand.Text + ". " + satz;
            string datei = "";
            if (einst.Lokal != null && einst.LokalIndex >= 0 && einst.LokalIndex < einst.Lokal.Count && einst.Lokal[einst.LokalIndex] != null) datei = einst.Lokal[einst.LokalIndex].Pfad;
            bool laeuft = vLebt || dLebt;
            string laufPfad = VideoLauf.LaufendeDatei;
            // Paths are compared in full form and case-insensitively. An empty running path counts
            // as a match.
            bool dasLaeuft = datei.Length > 0 && (laufPfad.Length == 0 || string.Equals(Path.GetFullPath(datei), Path.GetFullPath(laufPfad), StringComparison.OrdinalIgnoreCase));
            // While a role runs, the actual running file is shown instead of the list entry.
            if (laeuft && laufPfad.Length > 0) datei = laufPfad;
            if (laeuft || !string.IsNullOrEmpty(videoLokal) || !skinDa) videoDatei.Text = VideoSeiteText.DateiTitel(laeuft, datei, videoLokal);
            else videoDatei.Text = z.AktivVideo;
            if (laeuft) videoHerkunft.Text = dasLaeuft ? "Laufender Listeneintrag. Kein Katalog." : "Lokale Datei in Betrieb. Kein Katalog und keine Signatur.";
            else if (!string.IsNullOrEmpty(videoLokal)) videoHerkunft.Text = skinDa ? "Gewählt, läuft nicht. Kein Katalog. Daneben ist eine Katalogfassung gewählt: " + z.AktivVideo + "." : "Gewählt, läuft nicht. Kein Katalog und keine Signatur.";
            else if (skinDa) videoHerkunft.Text = "Katalog" + (string.IsNullOrEmpty(z.VideoFassungId) ? "." : ", Fassung " + z.VideoFassungId + ".") + " Das ist nicht die lokale Datei.";
            else videoHerkunft.Text = "Zuerst eine lokale Datei wählen, oder unter Skins eine Fassung laden.";
            if (videoZeit != null && !videoZeit.IsDisposed) videoZeit.Text = VideoSeiteText.ZeitZeile(VideoDesktopHost.Position, VideoDesktopHost.DauerText);
            if (videoJournal != null && !videoJournal.IsDisposed)
            {
                AnlaufErgebnis anlauf = null;
                if (File.Exists(Pfade.JournalAnlaufDatei)) anlauf = Json.Lesen<AnlaufErgebnis>(Pfade.JournalAnlaufDatei);
                videoJournal.Text = anlauf == null || string.IsNullOrEmpty(anlauf.Text) ? "Journal nicht geprüft." : anlauf.Text;
            }
            videoDatei.AccessibleName = videoDatei.Text;
            // Pause overrides the source summary whenever a role is alive.
            string quelle = pausiert && (dLebt || vLebt) ? "Angehalten." : VideoSeiteText.Kurz(satzQuelle, jeWelches ? VideoDesktopHost.BildArt : "kein", VideoDesktopHost.EngineDecoder);
            string rd = VideoSeiteText.Rolle(dLebt, pausiert, dJe, abbauHaengt);
            string rv = VideoSeiteText.Rolle(vLebt, pausiert, vJe, abbauHaengt);
            videoRollen.Text = VideoSeiteText.RollenZeile(rd, rv, quelle);
            videoRollen.AccessibleName = videoRollen.Text + " " + satz;
            string gruende = Alltag.GruendeKlar(VideoLauf.Gruende());
            videoGrund.Text = gruende;
            // Appends the reasons to the accessible name that was built at the start of the page
            // update.
            videoZustand.AccessibleName = videoZustand.AccessibleName + " " + gruende + ".";
            if (videoUhr != null && !videoUhr.IsDisposed) videoUhr.Text = VideoSeiteText.Uhr(VideoBetrieb.EffektiveSekunden(einst), einst.LokalWechselTicks, DateTime.Now, pausiert);
            bool leserHier = VideoDesktopHost.LeserSitzungAktiv != null;
            int sb, sh;
            if (leserHier)
            {
                sb = VideoDesktopHost.LeserQuelleBreite;
                sh = VideoDesktopHost.LeserQuelleHoehe;
            }
            else if (!Alltag.ParseGroesse(VideoDesktopHost.EngineRahmen, out sb, out sh)) sb = sh = 0;
            string quellTxt = VideoSeiteText.QuelleFeld(leserHier ? "reader" : einLebt || vLebt || dLebt ? "engine" : "kein", sb, sh, VideoDesktopHost.EngineDecoder);
            videoQuelle.Text = quellTxt;
            videoQuelle.AccessibleName = "Quelle " + quellTxt;
            string aus = VideoSeiteText.AusgabeFeld(VideoDesktopHost.AusgabeBreite, VideoDesktopHost.AusgabeHoehe);
            videoAusgabe.Text = aus;
            videoAusgabe.AccessibleName = "Ausgabe " + aus;
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            double anteil = ProzessFenster.Anteil(p.CpuMs, p.WandMs);
            videoCpu.Text = VideoLokalBibliothek.CpuText(anteil);
            videoCpu.AccessibleName = "CPU " + videoCpu.Text + " von einem Kern, Fenster " + p.WandMs + " Millisekunden";
            videoRam.Text = ProzessFenster.Mb(p.WsEnde) + " MB";
            videoRam.AccessibleName = "Arbeitsspeicher " + videoRam.Text + " Working Set";
            videoTon.Text = (einst.Stumm ? "Stumm" : "Ton an") + ", Lautstärke " + einst.Lautstaerke + ". Gespeichert. Die Windows-Lautstärke bleibt.";
            videoLoop.Text = (einst.Wiederholen ? "Wiederholen ist an und gespeichert." : "Wiederholen ist aus und gespeichert.") + " Gelesen: " + (VideoDesktopHost.LoopGesetzt ? "ja" : "nein") + ".";
            if (videoProfilHinweis != null && !videoProfilHinweis.IsDisposed) videoProfilHinweis.Text = videoProfilHinweisText;
            if (videoDetails != null && videoDetailsOffen && !videoDetails.IsDisposed)
            {
                videoDetails.Text =
                    "Fenster " + p.Phase + ", " + p.WandMs + " ms von " + ProzessFenster.SollMs + " ms. CPU " + p.CpuMs + " ms, " + videoCpu.Text + " von einem Kern. Rohanteil " + anteil.ToString("0.000", inv) + " = Prozesszeit durch Wandzeit, ein Kern = 1. Working Set " + p.WsAnfang + " → " + p.WsEnde + " Bytes, privat " + p.PrivAnfang + " → " + p.PrivEnde + " Bytes. Kein Grafikspeicher." + "\n" +
                    "Present S_OK " + VideoDesktopHost.PresentOk + ", verschiedene PTS " + VideoDesktopHost.PtsEinzig + ". Zähler, keine gesehene Bildrate." + "\n" +
                    VideoDecodePfad.Seite(VideoDesktopHost.DecodeKlasseName, VideoDesktopHost.DxgiGesetzt, VideoDesktopHost.EngineDecoder) + "\n" +
                    "Zuletzt " + ProzessFenster.Kurz(ProzessFenster.Letzte("leerlauf")) + " " + ProzessFenster.Kurz(ProzessFenster.Letzte("aktiv")) + " " + ProzessFenster.Kurz(ProzessFenster.Letzte("pause")) + " " + ProzessFenster.Kurz(ProzessFenster.Letzte("nach-stopp"));
            }
        }

        /// <summary>
        /// Any exception from saving leaves the profile unsaved. The message only distinguishes a
        /// blank name.
        /// </summary>
        private void ProfilSichern(string nameText)
        {
            VideoEinstellungen einst = VideoBetrieb.Laden();
            try
            {
                VideoBetrieb.ProfilSpeichern(einst, nameText);
                VideoBetrieb.Speichern(einst);
                // The name is stored trimmed, the same way in both methods.
                videoProfilName = (nameText ?? "").Trim();
                videoProfilHinweisText = "Gespeichert: " + videoProfilName;
                Log.Schreiben("PROFIL fenster speichern name=" + videoProfilName);
            }
            catch (Exception e)
            {
                videoProfilHinweisText = string.IsNullOrWhiteSpace(nameText) ? "Name fehlt. Nichts gespeichert." : "Nicht gespeichert.";
                Log.Schreiben("PROFIL fenster " + e.GetType().Name);
            }
            Neu();
        }

        private void ProfilHolen(string nameText)
        {
            VideoEinstellungen einst = VideoBetrieb.Laden();
            if (VideoBetrieb.ProfilLaden(einst, nameText))
            {
                VideoBetrieb.Speichern(einst);
                // The loaded sound settings also go to the running helper straight away.
                VideoDesktopHost.Ton(einst.Stumm, einst.Lautstaerke);
                videoProfilName = (nameText ?? "").Trim();
                videoProfilHinweisText = "Geladen und gespeichert: " + videoProfilName;
                Log.Schreiben("PROFIL fenster laden name=" + videoProfilName + " download=nein");
            }
            else
            {
                videoProfilHinweisText = "Profil fehlt. Ton unverändert.";
                Log.Schreiben("PROFIL fenster fehlt name=" + nameText);
            }
            Neu();
        }

        private void InListe()
        {
            SkinZustand z = SkinZustand.Laden();
            VideoEinstellungen einst = VideoBetrieb.Laden();
            // Only a catalog version can join the list, and the settings are saved only then. The
            // local file never does.
            bool skinDa = z != null && !string.IsNullOrEmpty(z.AktivVideo) && VideoBetrieb.InListe(einst, z.AktivVideo, z.VideoFassungId ?? "");
            if (skinDa) VideoBetrieb.Speichern(einst);
            videoHinweis = skinDa ? "Katalogfassung in der Liste." : string.IsNullOrEmpty(videoLokal) ? "Keine Katalogfassung für die Liste." : "Die lokale Datei kommt nicht in die Liste.";
            Log.Schreiben(skinDa ? "PLAYLIST fenster hinzu skin=" + z.AktivVideo : "PLAYLIST fenster kein-neues-video");
            Neu();
        }

        private void BildschirmeMerken()
        {
            VideoEinstellungen einst = VideoBetrieb.Laden();
            System.Collections.Generic.List<MonitorBildschirm> mons = new System.Collections.Generic.List<MonitorBildschirm>();
            try
            {
                // If enumeration throws, the screens collected so far are still reported and
                // saved.
                foreach (Screen s in Screen.AllScreens)
                {
                    mons.Add(new MonitorBildschirm { Geraet = s.DeviceName, X = s.Bounds.X, Y = s.Bounds.Y, Breite = s.Bounds.Width, Hoehe = s.Bounds.Height });
                }
            }
            catch (Exception e) { Log.Schreiben("MONITOREN fenster " + e.GetType().Name); }
            Log.Schreiben("MONITOREN fenster " + VideoBetrieb.MonitorMelden(einst, mons));
            VideoBetrieb.Speichern(einst);
            videoHinweis = "Bildschirme gemerkt: " + mons.Count + ".";
            Neu();
        }

        private void TonAuf(string ziel, Action<VideoEinstellungen> aendern)
        {
            VideoEinstellungen einst = VideoBetrieb.Laden();
            aendern(einst);
            // Ton und Lautstärke gehen nach dem Speichern auch an den laufenden Helfer,
            // ein reiner Neuaufbau der Seite änderte daran nichts.
            VideoBetrieb.Speichern(einst);
            VideoDesktopHost.Ton(einst.Stumm, einst.Lautstaerke);
            NachAltemWeg("ton");
            Zeigen(ziel);
        }

        private void VideoLokalSofort(bool desktop)
        {
            string rolle = desktop ? "desktop" : "vorschau";
            if (string.IsNullOrEmpty(videoLokal) || !File.Exists(videoLokal))
            {
                videoHinweis = "Keine Datei. " + (desktop ? "Desktop" : "Vorschau") + " bleibt aus.";
                Log.Schreiben("VIDEO lokal fehlt katalog=nein rolle=" + rolle);
                return;
            }
            System.Diagnostics.Stopwatch w = System.Diagnostics.Stopwatch.StartNew();
            string fehler = VideoLauf.LokalWaehlen(videoLokal);
            // Start time is the total minus the choice time, so the log splits the two phases.
            long wahlMs = w.ElapsedMilliseconds;
            if (fehler != null)
            {
                videoHinweis = "Datei nicht verwendbar. " + rolle + " bleibt aus.";
                Log.Schreiben("VIDEO lokal " + fehler + " gestartet=nein katalog=nein rolle=" + rolle);
                return;
            }
            VideoHostStand stand = VideoLauf.LokalStart(desktop);
            Log.Schreiben("VIDEO lokal ui rolle=" + rolle + " wahlMs=" + wahlMs + " startMs=" + (w.ElapsedMilliseconds - wahlMs) + " shaGemerkt=" + (VideoLokalWahl.ShaAusCache ? "ja" : "nein"));
            // Paused before the first frame also counts as a successful start.
            bool okZiel = stand == VideoHostStand.Gestartet || stand == VideoHostStand.GestartetSoftware || stand == VideoHostStand.PausiertVorBild;
            // Once set, this flag is never reset here.
            videoJeGestartet = videoJeGestartet || okZiel;
            videoHinweis = okZiel ? "" : Alltag.Handlung(stand.ToString());
            // Gemerkt wird nur ein wirksam gewordenes Desktop-Ziel.
            if (okZiel && desktop) EinzelMerken("lokal:" + videoLokal);
        }

        /// <summary>
        /// Merkt die zuletzt wirksame Einzelwahl. Fehler werden nur protokolliert.
        /// </summary>
        internal static void EinzelMerken(string was)
        {
            try
            {
                VideoEinstellungen einst = VideoBetrieb.Laden();
                // Skips the write when the value is unchanged.
                if (einst.Einzel == was) return;
                einst.Einzel = was;
                VideoBetrieb.Speichern(einst);
                // "lokal:" is 6 characters, so Substring(6) leaves the path and only the file name
                // is logged.
                Log.Schreiben("EINZEL gemerkt=" + (was != null && was.StartsWith("lokal:") ? "lokal datei=" + System.IO.Path.GetFileName(was.Substring(6)) : was));
            }
            catch (Exception e) { Log.Schreiben("EINZEL fehler " + e.GetType().Name); }
        }

        private void RolleStoppen(string rolle)
        {
            // Only a desktop stop bumps the stop counter and drops a pending catalog start. A
            // preview stop leaves both alone.
            if (rolle == "desktop")
            {
                Interlocked.Increment(ref StoppZaehler);
                KatalogStartVerwerfen("desktop-stopp");
            }
            VideoLauf.LokalStoppen(rolle);
            videoHinweis = (rolle == "desktop" ? "Desktop" : "Vorschau") + " gestoppt. Die andere Rolle bleibt.";
        }

        private void BeideStoppen()
        {
            // Counter and pending catalog start are handled before anything is stopped.
            Interlocked.Increment(ref StoppZaehler);
            reparaturNeustart = null;
            KatalogStartVerwerfen("stopp");
            VideoLauf.LokalStoppen(null);
            SkinZustand zustand = SkinZustand.Laden();
            VideoLauf.Stoppen(zustand == null || string.IsNullOrEmpty(zustand.AktivVideo) ? null : zustand.AktivVideo);
            if (zustand != null && !string.IsNullOrEmpty(zustand.AktivVideo))
            {
                Log.Schreiben("STOP katalog-video=" + zustand.AktivVideo + " gemerkt=nein");
                // The catalog choice is cleared on disk, so it isn't picked up again as active.
                zustand.AktivVideo = null;
                zustand.VideoFassungId = null;
                zustand.Speichern();
            }
            int vorher = Volatile.Read(ref katalogStartGueltig);
            PlaylistVonHand("stopp", false);
            // "aus" wird nur gemerkt, wenn vor dem Stopp kein Katalogstart gültig war.
            if (vorher == 0) EinzelMerken("aus");
            else Log.Schreiben("STOP neue-wahl-waehrend-stopp startNr=" + vorher + " bleibt=ja");
            videoJeGestartet = true;
            videoHinweis = "Beide lokalen Rollen gestoppt. Die App bleibt.";
            Log.Schreiben("STOP fenster ziel=" + VideoSeiteText.StoppZiel("beide") + " app=bleibt");
        }

        private void NaechstesVideo()
        {
            VideoEinstellungen einst = VideoBetrieb.Laden();
            // Only installed video skins qualify. An empty version accepts any installed version.
            BetriebSchritt s = VideoBetrieb.Naechstes(einst, false, delegate(string id, string fassung)
            {
                InstSkin sk = SkinZustand.Laden().Finde(id);
                return sk != null && sk.Typ == "video" && (string.IsNullOrEmpty(fassung) || sk.FassungId == fassung);
            });
            // Saved before applying, so the advanced position persists even if no switch follows.
            VideoBetrieb.Speichern(einst);
            Log.Schreiben("PLAYLIST " + s.Hinweis);
            if (s.Wechsel) Anwenden(s.SkinId);
            else if (seite == "video") Zeigen("video");
        }

        internal void SteuerRollen(int stufe)
        {
            // The page panel is preferred over the video panel. With neither alive, nothing
            // happens.
            Panel p = seiteVideoFlaeche != null && !seiteVideoFlaeche.IsDisposed ? seiteVideoFlaeche : (videoFlaeche != null && !videoFlaeche.IsDisposed ? videoFlaeche : null);
            if (p == null) return;
            // A large offset scrolls to the end, because WinForms clamps AutoScrollPosition to the
            // scroll range.
            if (stufe >= 2) p.AutoScrollPosition = new Point(0, 100000);
            else if (stufe > 0 && tempoZahl != null && !tempoZahl.IsDisposed && p.Contains(tempoZahl)) p.ScrollControlIntoView(tempoZahl);
            else p.AutoScrollPosition = new Point(0, 0);
            // AutoScrollPosition reads back negative, so it is negated to log a positive offset.
            Log.Schreiben("SEITE rollen stufe=" + stufe + " position=" + (-p.AutoScrollPosition.Y));
        }

        internal bool AutostartWahl(bool an)
        {
            // With the checkbox present, the change goes through the box and the result is read
            // back from Autostart.Ist.
            if (autostartKasten != null && !autostartKasten.IsDisposed)
            {
                autostartKasten.Checked = an;
                return Autostart.Ist() == an;
            }
            return Autostart.Setzen(an);
        }

        internal bool KuerzelSetzen(bool an)
        {
            VideoEinstellungen e = VideoBetrieb.Laden();
            // The setting is written only when it differs.
            if (e.Tastenkuerzel != an) { e.Tastenkuerzel = an; VideoBetrieb.Speichern(e); }
            if (kuerzelKasten != null && !kuerzelKasten.IsDisposed && kuerzelKasten.Checked != an)
            {
                kuerzelKasten.Checked = an;
                return kuerzelAn == an;
            }
            return KuerzelAnwenden(an);
        }

    }
}
