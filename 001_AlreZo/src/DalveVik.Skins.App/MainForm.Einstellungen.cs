/*
 * Builds and runs the settings panel for one gallery entry, a video or an image, as a card with a
 * scrolling column of presets, picture options, colour sliders and sound options, filled from
 * VideoDarstellungLauf.Anzeigen for the entry's key. Every control change goes through
 * PanelSetzen. It changes the shared panelD in place, stores it for that key, schedules a delayed
 * redraw when the open image is running, and then calls PanelNachziehen. PanelNachziehen reloads
 * the values and writes them back into the controls while panelSperre is set, so the change events
 * this raises do not write again. The internal setters further down take changes from the main
 * window, save them through VideoBetrieb, apply them, and use NachAltemWeg to record them and
 * refresh the panel when it shows the running video.
 */
namespace DalveVik.Skins.App
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    
    internal sealed partial class MainForm : NtFenster
    {
        /// <summary>
        /// Lays the panel out from top to bottom with a running y in layout units, the same units
        /// as linksR and breiteInnen. Every block adds its own height to y before the next one is
        /// placed, so inserting a row means adding its height here as well. The change handlers are
        /// attached only after all start values are set.
        /// </summary>
        private void EinstellungsPanel(GalerieEintrag g)
        {
            // Die Einstellungen stehen untereinander in einer rollbaren Spalte.
            float links = 844f;
            float breite = 404f;
            // The card has a fixed place and size on the page; BringToFront keeps it above page
            // content added earlier.
            Panel karte = Karte(this, links, 110f, breite, 534f);
            page.Add(karte);
            karte.BringToFront();
            
            // Flaeche auf volle Breite, damit am rechten Rand kein breiter Streifen leer bleibt.
            Panel scroller = new Panel();
            // The scroller is inset by one unit on each side so the card's edge stays visible
            // around it.
            scroller.Bounds = new Rectangle(P(1f), P(1f), karte.Width - P(2f), karte.Height - P(2f));
            scroller.AutoScroll = true;
            scroller.BackColor = Farben.Karte;
            karte.Controls.Add(scroller);
            
            // Auch dieses Fenster bekommt eine dunkle Rollleiste, sonst steht da das helle Windows.
            try { Fenstermass.DunkleLeisten(scroller); } catch { }
            seiteVideoFlaeche = scroller;
            // The column is narrowed by a margin and by the vertical scrollbar so rows do not run
            // under the bar. For example, if the scrollbar width divided by S comes to 17, the
            // width is 404 - 26 - 17 = 361.
            float breiteInnen = breite - 26f - SystemInformation.VerticalScrollBarWidth / S;
            float linksR = 12f;
            float y = 10f;
            
            // Einstellungen, die zu diesem Video gehoeren ODER zu diesem Bild.
            panelSchluessel = g.Schluessel;
            string herkunft;
            panelD = VideoDarstellungLauf.Anzeigen(g.Schluessel, out herkunft);
            
            // Katalog-Hintergrund: Windows macht die Anpassung, darum gibt es hier keine Regler,
            // nur Hinweise.
            if (g.KatalogBild)
            {
                Absatz(scroller, "Einstellungen für diesen Hintergrund", linksR, y, breiteInnen, 11.5f, true, Farben.Text);
                y += 30f;
                Label katHinweis = Absatz(scroller,
                    "Katalog-Hintergründe setzt DalveVik Skins als Windows-Hintergrund. Windows übernimmt dabei die Bildanpassung.",
                    linksR, y, breiteInnen, 9.5f, false, Farben.Text2);
                y += Hoch(katHinweis) + 12f;
                Label katLage = Absatz(scroller,
                    "Bildanpassung, Spiegeln, Farbe und Voreinstellungen gibt es für eigene Bilder und für Videos. Eigene Bilder fügst du in der Galerie mit „Hinzufügen“ hinzu.",
                    linksR, y, breiteInnen, 9.5f, false, Farben.Text2);
                y += Hoch(katLage) + 12f;
                Absatz(scroller, "Zurück zum vorherigen Hintergrund: unter „Meine Skins“ mit „Zurück zum Original“.",
                    linksR, y, breiteInnen, 9.5f, false, Farben.Akzent2);
                // Catalog entries get only text and no controls. panelHerkunft is cleared so
                // PanelNachziehen does not write an origin text into this card.
                panelHerkunft = null;
                Log.Schreiben("PANEL katalog-bild " + g.Schluessel);
                return;
            }
            
            // The lock state is read once, so the origin line and the disabling loop at the end
            // agree. A locked panel shows the download hint in a warning colour instead of the
            // origin.
            bool gesperrt = PanelGesperrt;
            Absatz(scroller, g.IstBild ? "Einstellungen für dieses Bild" : "Einstellungen für dieses Video", linksR, y, breiteInnen, 11.5f, true, Farben.Text);
            y += 26f;
            panelHerkunft = Absatz(scroller,
                gesperrt ? "Erst herunterladen, dann anpassen." : HerkunftText(herkunft), linksR, y, breiteInnen, 8.5f, false, gesperrt ? Color.FromArgb(0xFF, 0xD6, 0x78) : Farben.Akzent2);
            y += Hoch(panelHerkunft) + 10f;
            
            // Voreinstellungen: gespeicherte Namen als Tabelle, darunter ein Feld fuer einen
            // neuen Namen und das Knopfpaar Speichern und Auf Standard zuruecksetzen.
            Absatz(scroller, "Voreinstellungen", linksR, y, breiteInnen, 9.5f, true, Farben.Text2);
            y += 24f;
            List<string> namenVor = VideoDarstellung.Namen(VideoDarstellung.Laden());
            // Index 0 is always a placeholder entry, so stored names start at index 1. When the
            // placeholder is chosen, the load and delete handlers rely on VorLaden and VorLoeschen
            // rejecting it, and then show the hint.
            List<string> eintraegeVor = new List<string>(new string[] { namenVor.Count == 0 ? "Noch keine" : "Voreinstellung wählen" });
            eintraegeVor.AddRange(namenVor);
            // The delegates read voreinWahl only when clicked, so it does not matter that the
            // field is assigned a few lines later. Both buttons are created at x = 0 and then
            // right-aligned, Löschen at the column edge and Laden 8 units to its left.
            NtButton loeschVor = Knopf(scroller, "Löschen", 0f, y - 1f, 84f, false, delegate { VoreinLoeschen(voreinWahl.Auswahl); }, 34f, "Löscht die gewählte Voreinstellung.");
            NtButton nutzeVor = Knopf(scroller, "Laden", 0f, y - 1f, 76f, false, delegate { VoreinLaden(voreinWahl.Auswahl); }, 34f, "Übernimmt die gewählte Voreinstellung.");
            loeschVor.Left = P(linksR + breiteInnen) - loeschVor.Width;
            nutzeVor.Left = loeschVor.Left - P(8f) - nutzeVor.Width;
            // The dropdown fills the space from the left margin up to 8 units before Laden; the
            // pixel position is divided by S to get back to layout units.
            voreinWahl = Wahl(scroller, linksR, y,
                (nutzeVor.Left - P(8f)) / S - linksR, eintraegeVor, 0, "Gespeicherte Voreinstellungen");
            y += 40f;
            NtButton speichern = Knopf(scroller, "Speichern", 0f, y, 100f, false, delegate { VoreinSpeichern(voreinName.Text); }, 34f, "Speichert die Werte unter dem Namen. Gleicher Name überschreibt.");
            speichern.Left = P(linksR + breiteInnen) - speichern.Width;
            voreinName = new TextBox();
            // The name box stretches from the left margin to 8 units before the right-aligned
            // Speichern button and is offset by 4 to line up with it vertically.
            voreinName.Bounds = new Rectangle(P(linksR), P(y + 4f), speichern.Left - P(linksR) - P(8f), P(28f));
            voreinName.Font = Draw.Schrift(10f, false);
            voreinName.BackColor = Farben.Karte2;
            voreinName.ForeColor = Farben.Text;
            voreinName.BorderStyle = BorderStyle.FixedSingle;
            voreinName.AccessibleName = "Name der Voreinstellung";
            // The box limits input to the same maximum name length that VideoDarstellung uses.
            voreinName.MaxLength = VideoDarstellung.NameMax;
            scroller.Controls.Add(voreinName);
            y += 42f;
            Knopf(scroller, "Auf Standard zurücksetzen", linksR, y, breiteInnen, false, delegate
            {
                // Volume and mute are carried over from the current values before copying, so a
                // reset never changes the sound. The standard values are copied into d, not
                // assigned to it, because PanelSetzen works on panelD itself and a new object
                // would be lost.
                PanelSetzen(delegate(Darstellung d)
                {
                    Darstellung s = g.IstBild ? Darstellung.StandardBild() : Darstellung.Standard();
                    s.Stumm = d.Stumm;
                    s.Lautstaerke = d.Lautstaerke;
                    CopyInto(s, d);
                }, "standard");
            }, 34f, g.IstBild ? "Füllen, mittig, kein Spiegeln, keine Farbe." : "Einpassen, mittig, 100 %, kein Spiegeln, keine Farbe. Ton bleibt.");

            // -- Bild --
            y += 46f;
            Absatz(scroller, "Bild", linksR, y, breiteInnen, 9.5f, true, Farben.Text2);
            y += 24f;
            anpassungWahl = Wahl(scroller, linksR, y, breiteInnen, BildAnpassung.ModusText,
                Array.IndexOf(BildAnpassung.Modi, panelD.Anpassung), "Bildanpassung");
            y += 40f;
            Absatz(scroller, "Ausrichtung", linksR, y + 6f, 92f, 9f, false, Farben.Text2);
            // The two alignment dropdowns share the width left after a 100-unit label column, each
            // 4 units narrower to leave an 8-unit gap. With breiteInnen 361 that gives (361 - 100)
            // / 2 = 130.5, so each dropdown is 126.5 wide.
            float halbeBreite = (breiteInnen - 100f) / 2f;
            lageHWahl = Wahl(scroller, linksR + 100f, y, halbeBreite - 4f, BildAnpassung.HText,
                Array.IndexOf(BildAnpassung.Lagen, panelD.AusrichtungH), "Ausrichtung waagrecht");
            lageVWahl = Wahl(scroller, linksR + 100f + halbeBreite + 4f, y, halbeBreite - 4f, BildAnpassung.VText,
                Array.IndexOf(BildAnpassung.Lagen, panelD.AusrichtungV), "Ausrichtung senkrecht");
            y += 42f;
            zoomZahl = Regler(scroller, "Zoom (Frei)", linksR, y, breiteInnen, BildFarbe.ZoomMin, BildFarbe.ZoomMax, 5, 100, panelD.Zoom, ReglerText.Prozent);
            y += 50f;
            posXZahl = Regler(scroller, "Position waagrecht (Frei)", linksR, y, breiteInnen, BildFarbe.PosMin, BildFarbe.PosMax, 5, 0, panelD.PosX, ReglerText.Vorzeichen);
            y += 50f;
            posYZahl = Regler(scroller, "Position senkrecht (Frei)", linksR, y, breiteInnen, BildFarbe.PosMin, BildFarbe.PosMax, 5, 0, panelD.PosY, ReglerText.Vorzeichen);
            y += 52f;
            spiegelHKasten = Schalter(scroller, "Waagrecht spiegeln", linksR + breiteInnen - 110f, y, 110f, panelD.SpiegelH);
            Absatz(scroller, "Waagrecht spiegeln", linksR, y + 5f, breiteInnen - 120f, 10f, false, Farben.Text);
            y += 34f;
            spiegelVKasten = Schalter(scroller, "Senkrecht spiegeln", linksR + breiteInnen - 110f, y, 110f, panelD.SpiegelV);
            Absatz(scroller, "Senkrecht spiegeln", linksR, y + 5f, breiteInnen - 120f, 10f, false, Farben.Text);
            y += 42f;
            // Speed exists only for videos. For images the field is set to null so the null checks
            // in handler wiring and PanelNachziehen skip it.
            if (!g.IstBild)
            {
                Absatz(scroller, "Wiedergabe", linksR, y, breiteInnen, 9.5f, true, Farben.Text2);
                y += 24f;
                tempoZahl = Regler(scroller, "Geschwindigkeit", linksR, y, breiteInnen, BildAnpassung.TempoMin, BildAnpassung.TempoMax, 5, 100, panelD.Tempo, ReglerText.Prozent);
                y += 54f;
            }
            else
            {
                tempoZahl = null;
            }
            Absatz(scroller, "Farbe", linksR, y, breiteInnen, 9.5f, true, Farben.Text2);
            y += 24f;
            hellZahl = Regler(scroller, "Helligkeit", linksR, y, breiteInnen, BildFarbe.ReglerMin, BildFarbe.ReglerMax, 1, 0, panelD.Helligkeit, ReglerText.Vorzeichen);
            y += 50f;
            kontrastZahl = Regler(scroller, "Kontrast", linksR, y, breiteInnen, BildFarbe.ReglerMin, BildFarbe.ReglerMax, 1, 0, panelD.Kontrast, ReglerText.Vorzeichen);
            y += 50f;
            saettZahl = Regler(scroller, "Sättigung", linksR, y, breiteInnen, BildFarbe.ReglerMin, BildFarbe.ReglerMax, 1, 0, panelD.Saettigung, ReglerText.Vorzeichen);
            y += 50f;
            tonZahl = Regler(scroller, "Farbton", linksR, y, breiteInnen, BildFarbe.FarbtonMin, BildFarbe.FarbtonMax, 1, 0, panelD.Farbton, ReglerText.Grad);
            y += 52f;
            Knopf(scroller, "Farbe zurücksetzen", linksR, y, breiteInnen, false, delegate
            {
                PanelSetzen(delegate(Darstellung d) { d.Helligkeit = d.Kontrast = d.Saettigung = d.Farbton = 0; }, "farbe-zurueck");
            }, 34f, null);

            y += 48f;
            // The sound block is built only for videos. For images both fields are null, and the
            // later code tests for that.
            if (!g.IstBild)
            {
                Absatz(scroller, "Ton", linksR, y, breiteInnen, 9.5f, true, Farben.Text2);
                y += 24f;
                lautRegler = Regler(scroller, "Lautstärke", linksR, y, breiteInnen, 0, 100, 5, 25, panelD.Lautstaerke, ReglerText.Prozent);
                y += 52f;
                stummKasten = Schalter(scroller, "Stumm", linksR + breiteInnen - 110f, y, 110f, panelD.Stumm);
                Absatz(scroller, "Stumm", linksR, y + 5f, breiteInnen - 120f, 10f, false, Farben.Text);
                y += 40f;
            }
            else
            {
                lautRegler = null;
                stummKasten = null;
            }
            Label hinweis = Absatz(scroller, g.IstBild
                ? "Wird für dieses Bild gemerkt. Läuft es gerade, wird es nach jeder Änderung neu gezeichnet. Doppelklick auf einen Regler setzt ihn zurück."
                : "Alles wird für dieses Video automatisch gemerkt und beim nächsten Start wieder geladen. Doppelklick auf einen Regler setzt ihn zurück. Die Windows-Lautstärke bleibt unberührt.", linksR, y, breiteInnen, 8.5f, false, Farben.Leise);
            y += Hoch(hinweis) + 12f;
            // The scroll height is the final y, so the last hint can be scrolled fully into view;
            // width 0 means no horizontal scrolling.
            scroller.AutoScrollMinSize = new Size(0, P(y));

            // Auswahl sofort anwenden, Regler erst, wenn ihr Wert uebernommen ist.
            anpassungWahl.SelectedIndexChanged += delegate
            {
                // Math.Max turns an index of -1 (no selection) into the first mode instead of
                // reading outside the array.
                PanelSetzen(delegate(Darstellung d)
                {
                    d.Anpassung = BildAnpassung.Modi[Math.Max(0, anpassungWahl.SelectedIndex)];
                }, "anpassung");
                // Switching the mode changes whether zoom and position have any effect, so their
                // enabled state is updated straight away.
                FreiFreigeben();
            };
            lageHWahl.SelectedIndexChanged += delegate
            {
                PanelSetzen(delegate(Darstellung d)
                {
                    d.AusrichtungH = BildAnpassung.Lagen[Math.Max(0, lageHWahl.SelectedIndex)];
                }, "ausrichtung");
            };
            lageVWahl.SelectedIndexChanged += delegate
            {
                PanelSetzen(delegate(Darstellung d)
                {
                    d.AusrichtungV = BildAnpassung.Lagen[Math.Max(0, lageVWahl.SelectedIndex)];
                }, "ausrichtung");
            };
            // Sliders report through Uebernommen rather than on every change, so a value is stored
            // only once it has been taken over.
            zoomZahl.Uebernommen += delegate { PanelSetzen(delegate(Darstellung d) { d.Zoom = zoomZahl.Wert; }, "zoom"); };
            posXZahl.Uebernommen += delegate { PanelSetzen(delegate(Darstellung d) { d.PosX = posXZahl.Wert; }, "position"); };
            posYZahl.Uebernommen += delegate { PanelSetzen(delegate(Darstellung d) { d.PosY = posYZahl.Wert; }, "position"); };
            spiegelHKasten.CheckedChanged += delegate { PanelSetzen(delegate(Darstellung d) { d.SpiegelH = spiegelHKasten.Checked; }, "spiegeln"); };
            spiegelVKasten.CheckedChanged += delegate { PanelSetzen(delegate(Darstellung d) { d.SpiegelV = spiegelVKasten.Checked; }, "spiegeln"); };
            if (tempoZahl != null)
            {
                tempoZahl.Uebernommen += delegate { PanelSetzen(delegate(Darstellung d) { d.Tempo = tempoZahl.Wert; }, "tempo"); };
            }
            hellZahl.Uebernommen += delegate { PanelSetzen(delegate(Darstellung d) { d.Helligkeit = hellZahl.Wert; }, "farbe"); };
            kontrastZahl.Uebernommen += delegate { PanelSetzen(delegate(Darstellung d) { d.Kontrast = kontrastZahl.Wert; }, "farbe"); };
            saettZahl.Uebernommen += delegate { PanelSetzen(delegate(Darstellung d) { d.Saettigung = saettZahl.Wert; }, "farbe"); };
            tonZahl.Uebernommen += delegate { PanelSetzen(delegate(Darstellung d) { d.Farbton = tonZahl.Wert; }, "farbe"); };
            if (lautRegler != null)
            {
                lautRegler.Uebernommen += delegate { PanelSetzen(delegate(Darstellung d) { d.Lautstaerke = lautRegler.Wert; }, "lautstaerke"); };
            }
            if (stummKasten != null)
            {
                stummKasten.CheckedChanged += delegate { PanelSetzen(delegate(Darstellung d) { d.Stumm = stummKasten.Checked; }, "stumm"); };
            }
            // Sets the starting enabled state of the free zoom and position sliders to match the
            // loaded mode.
            FreiFreigeben();
            
            // Noch nicht heruntergeladen: alle Bedienelemente sperren.
            if (gesperrt)
            {
                // Only direct children of scroller are checked; every control of this panel is
                // added there. Labels stay enabled so the text remains readable. FreiFreigeben
                // also checks PanelGesperrt, so it does not turn zoom back on.
                foreach (Control c in scroller.Controls)
                {
                    if (c is NtRegler || c is NtWahl || c is NtSchalter || c is TextBox || c is NtButton)
                    {
                        c.Enabled = false;
                    }
                }
            }
        }
        
        // Alle Werte einer Darstellung in eine andere uebernehmen.
        private static void CopyInto(Darstellung von, Darstellung nach)
        {
            // Copies all fifteen values, including tempo, volume and mute. Callers that want to
            // keep the sound must save those first and restore them afterwards, as the reset and
            // VoreinLaden do.
            nach.Anpassung = von.Anpassung;
            nach.AusrichtungH = von.AusrichtungH;
            nach.AusrichtungV = von.AusrichtungV;
            nach.Zoom = von.Zoom;
            nach.PosX = von.PosX;
            nach.PosY = von.PosY;
            nach.SpiegelH = von.SpiegelH;
            nach.SpiegelV = von.SpiegelV;
            nach.Tempo = von.Tempo;
            nach.Helligkeit = von.Helligkeit;
            nach.Kontrast = von.Kontrast;
            nach.Saettigung = von.Saettigung;
            nach.Farbton = von.Farbton;
            nach.Lautstaerke = von.Lautstaerke;
            nach.Stumm = von.Stumm;
        }
        
        // Woher die gezeigten Werte kommen, fuer den Hinweis am Einstellungsfenster.
        private static string HerkunftText(string herkunft)
        {
            // Exact string comparison: any other value, including null, falls through to the text
            // for "nothing remembered yet".
            if (herkunft == "laeuft")
            {
                return "Läuft gerade. Änderungen wirken sofort und werden für dieses Video gemerkt.";
            }
            if (herkunft == "gemerkt")
            {
                return "Gemerkt. Gilt beim nächsten Abspielen oder Anzeigen.";
            }
            if (herkunft == "standard")
            {
                return "Standardwerte. Änderungen werden für dieses Bild gemerkt.";
            }
            return "Noch nichts gemerkt. Beim ersten Abspielen gelten die bisherigen Werte.";
        }
        
        // Freier Zoom nur, wenn die Anpassung "Frei" gewaehlt ist. Sonst ist er ohne Wirkung,
        // und ein totes Feld sagt dem Nutzer nichts.
        private void FreiFreigeben()
        {
            // Returns when no full panel has been built yet or its controls are already disposed.
            if (zoomZahl == null || zoomZahl.IsDisposed || panelD == null)
            {
                return;
            }
            // The sliders are enabled only when the mode is exactly "frei" and the panel is not
            // locked; for example, "fuellen" or a locked panel disables all three.
            bool frei = panelD.Anpassung == "frei" && !PanelGesperrt;
            zoomZahl.Enabled = posXZahl.Enabled = posYZahl.Enabled = frei;
        }
        
        // Eine Aenderung aus dem Einstellungsfenster anwenden, fuer dieses Video oder Bild merken
        // und die Anzeigen nachziehen.
        private void PanelSetzen(Action<Darstellung> aendern, string anlass)
        {
            // panelSperre is set while PanelNachziehen pushes values into the controls. This guard
            // stops the resulting change events from writing the same values back, and it also
            // ignores changes when nothing is open or the panel is locked.
            if (panelSperre || panelD == null || string.IsNullOrEmpty(panelSchluessel) || PanelGesperrt)
            {
                return;
            }
            // The change is applied to panelD in place and then stored under the entry's key, with
            // anlass naming the cause.
            aendern(panelD);
            VideoDarstellungLauf.FuerVideo(panelSchluessel, panelD, anlass);
            // The redraw is scheduled only when the open detail is an image that is currently
            // shown; a running video picks up the stored values by other means.
            if (detail != null && detail.IstBild && EigeneMedienApp.Laeuft(detail.Bild.Id))
            {
                BildSpaeterNeu();
            }
            // Reloads from storage, so the controls show what was actually kept and not only what
            // was set.
            PanelNachziehen();
        }
        
        // Ein laufendes Bild kurz verzoegert neu zeichnen, damit schnelle Aenderungen
        // hintereinander nur einmal gezeichnet werden.
        private void BildSpaeterNeu()
        {
            // The timer is created once and reused; its tick handler is attached only on that
            // first call.
            if (bildTakt == null)
            {
                bildTakt = new Timer();
                bildTakt.Interval = 350;
                bildTakt.Tick += delegate
                {
                    // The timer stops itself, so each burst of changes leads to exactly one
                    // redraw.
                    bildTakt.Stop();
                    // The detail may have switched to a video or closed during the wait, so the
                    // redraw is dropped then.
                    if (detail == null || !detail.IstBild)
                    {
                        return;
                    }
                    string h;
                    // The values are read fresh for the current detail rather than taken from
                    // panelD, which may belong to another entry by now.
                    Darstellung d = VideoDarstellungLauf.Anzeigen(detail.Schluessel, out h);
                    string fehler = EigeneMedienApp.Zeigen(detail.Bild, d);
                    if (fehler != null)
                    {
                        videoHinweis = fehler;
                        VideoMessAktualisieren();
                    }
                };
            }
            // Stop and then Start restarts the 350 ms countdown. Changes closer together than that
            // keep pushing the redraw back until they pause.
            bildTakt.Stop();
            bildTakt.Start();
        }
        
        // Wird ein Wert von woanders geaendert, stimmen die Anzeigen sonst nicht mehr.
        private void PanelNachziehen()
        {
            // hellZahl exists only after a full panel was built, so its absence or disposal means
            // there are no controls to update.
            if (panelSchluessel == null || hellZahl == null || hellZahl.IsDisposed)
            {
                return;
            }
            string h;
            panelD = VideoDarstellungLauf.Anzeigen(panelSchluessel, out h);
            // Assigning Checked raises CheckedChanged. The lock makes PanelSetzen ignore these
            // events until the finally block releases it, even if an update throws.
            panelSperre = true;
            try
            {
                anpassungWahl.Still(Array.IndexOf(BildAnpassung.Modi, panelD.Anpassung));
                lageHWahl.Still(Array.IndexOf(BildAnpassung.Lagen, panelD.AusrichtungH));
                lageVWahl.Still(Array.IndexOf(BildAnpassung.Lagen, panelD.AusrichtungV));
                zoomZahl.Still(panelD.Zoom);
                posXZahl.Still(panelD.PosX);
                posYZahl.Still(panelD.PosY);
                spiegelHKasten.Checked = panelD.SpiegelH;
                spiegelVKasten.Checked = panelD.SpiegelV;
                if (tempoZahl != null) { tempoZahl.Still(panelD.Tempo); }
                hellZahl.Still(panelD.Helligkeit);
                kontrastZahl.Still(panelD.Kontrast);
                saettZahl.Still(panelD.Saettigung);
                tonZahl.Still(panelD.Farbton);
                if (lautRegler != null) { lautRegler.Still(panelD.Lautstaerke); }
                if (stummKasten != null) { stummKasten.Checked = panelD.Stumm; }
                // While locked, the label keeps the download hint instead of being replaced by the
                // origin text.
                if (panelHerkunft != null && !panelHerkunft.IsDisposed && !PanelGesperrt)
                {
                    panelHerkunft.Text = HerkunftText(h);
                }
            }
            finally
            {
                panelSperre = false;
            }
            // Runs after the lock is released, because the reloaded mode may have changed the zoom
            // state.
            FreiFreigeben();
        }
        
        // Aktuelle Werte als Voreinstellung speichern. Gleicher Name ueberschreibt.
        private void VoreinSpeichern(string name)
        {
            if (panelD == null)
            {
                return;
            }
            DarstellungSpeicher speicher = VideoDarstellung.Laden();
            // The name is checked and normalised first; VorSpeichern refusing it, for example
            // because it is empty, leads to the hint and nothing is written.
            string n = VideoDarstellung.NamePruefen(name);
            if (!VideoDarstellung.VorSpeichern(speicher, n, panelD))
            {
                videoHinweis = "Bitte einen Namen für die Voreinstellung eingeben.";
                VideoMessAktualisieren();
                return;
            }
            VideoDarstellung.Speichern(speicher);
            videoHinweis = "Voreinstellung „" + n + "“ gespeichert.";
            Log.Schreiben("VOREINSTELLUNG gespeichert name=" + n + " " + panelD.Text());
            
            // Das Fenster neu bauen, damit der neue Name in der Tabelle erscheint.
            Zeigen("video");
            if (voreinWahl != null)
            {
                voreinWahl.Still(voreinWahl.Items.IndexOf(n));
            }
        }
        
        // Eine Voreinstellung auf das gerade offene Video oder Bild uebernehmen.
        private void VoreinLaden(string name)
        {
            // A null result (the placeholder, an unknown name) and a panel without values get the
            // same hint.
            Darstellung v = VideoDarstellung.VorLaden(VideoDarstellung.Laden(), name);
            if (v == null || panelD == null)
            {
                videoHinweis = "Erst eine gespeicherte Voreinstellung wählen.";
                VideoMessAktualisieren();
                return;
            }
            PanelSetzen(delegate(Darstellung d)
            {
                // Volume and mute are saved before the copy and put back only when the open detail
                // is an image.
                bool stumm = d.Stumm;
                int laut = d.Lautstaerke;
                CopyInto(v, d);
                if (detail != null && detail.IstBild)
                {
                    // Bei Bildern bleiben Ton und Stumm unveraendert.
                    d.Stumm = stumm;
                    d.Lautstaerke = laut;
                }
            }, "voreinstellung");
            // The message and log use the checked name, the same form that VoreinSpeichern stores.
            videoHinweis = "Voreinstellung „" + VideoDarstellung.NamePruefen(name) + "“ geladen.";
            Log.Schreiben("VOREINSTELLUNG geladen name=" + VideoDarstellung.NamePruefen(name) + " video=" + panelSchluessel + " " + panelD.Text());
            VideoMessAktualisieren();
        }
        
        private void VoreinLoeschen(string name)
        {
            // The store is reloaded from disk, the name removed, and the store written back only
            // when VorLoeschen reports success.
            DarstellungSpeicher speicher = VideoDarstellung.Laden();
            if (!VideoDarstellung.VorLoeschen(speicher, name))
            {
                videoHinweis = "Erst eine gespeicherte Voreinstellung wählen.";
                VideoMessAktualisieren();
                return;
            }
            VideoDarstellung.Speichern(speicher);
            videoHinweis = "Voreinstellung „" + VideoDarstellung.NamePruefen(name) + "“ gelöscht.";
            Log.Schreiben("VOREINSTELLUNG geloescht name=" + VideoDarstellung.NamePruefen(name));
            // Rebuilds the panel so the deleted name disappears from the dropdown.
            Zeigen("video");
        }
        
        // Bildwechsel vom Hauptfenster her umstellen, ohne es neu aufzubauen.
        internal void FpsWahl(int fps)
        {
            // The requested rate is reduced to one of the allowed steps and mapped to its index in
            // FpsStufe.Werte.
            int stufe = Array.IndexOf(FpsStufe.Werte, FpsStufe.Pruefen(fps));
            // If the dropdown exists and shows another step, only its selection is changed and the
            // method returns without calling VideoLauf.FpsWahl. The direct call happens only when
            // there is no dropdown or it already shows that step.
            if (fpsWahl != null && !fpsWahl.IsDisposed && fpsWahl.SelectedIndex != stufe)
            {
                fpsWahl.SelectedIndex = stufe;
                return;
            }
            VideoLauf.FpsWahl(fps);
        }
        
        // Nach einer Aenderung auf dem bisherigen Weg: fuer das laufende Video merken und,
        // ist es gerade im Einstellungsfenster offen, die Anzeigen nachziehen.
        private void NachAltemWeg(string anlass)
        {
            // The change is recorded for the running video first. The panel is refreshed only when
            // it shows exactly that video, so a panel open for another entry keeps its own values.
            VideoDarstellungLauf.LaufendMerken(anlass);
            if (panelSchluessel != null && panelSchluessel == VideoDarstellung.Laufend)
            {
                PanelNachziehen();
            }
        }
        
        // Farbe vom Hauptfenster her umstellen (Regler Helligkeit, Kontrast, Farbton).
        internal void FarbeSetzen(int h, int k, int sa, int t, bool sh, bool sv)
        {
            // Follows the same order as the other setters below: load the settings, clamp each
            // value, save, apply the saved values, log, then sync the panel through NachAltemWeg.
            VideoEinstellungen s = VideoBetrieb.Laden();
            s.Helligkeit = BildFarbe.Regler(h);
            s.Kontrast = BildFarbe.Regler(k);
            s.Saettigung = BildFarbe.Regler(sa);
            s.Farbton = BildFarbe.Ton(t);
            s.SpiegelH = sh;
            s.SpiegelV = sv;
            VideoBetrieb.Speichern(s);
            BildFarbe.Setzen(s.Helligkeit, s.Kontrast, s.Saettigung, s.Farbton, s.SpiegelH, s.SpiegelV);
            Log.Schreiben("FARBE gewaehlt " + BildFarbe.Text() + " gespeichert=ja");
            NachAltemWeg("farbe");
        }
        
        internal void FreiSetzen(int z, int x, int y)
        {
            VideoEinstellungen s = VideoBetrieb.Laden();
            // Zoom and both positions are clamped before saving, so out-of-range input from the
            // main window is stored already limited.
            s.Zoom = BildFarbe.ZoomPruefen(z);
            s.PosX = BildFarbe.PosPruefen(x);
            s.PosY = BildFarbe.PosPruefen(y);
            VideoBetrieb.Speichern(s);
            BildFarbe.FreiSetzen(s.Zoom, s.PosX, s.PosY);
            Log.Schreiben("BILD frei gewaehlt zoom=" + s.Zoom + " posX=" + s.PosX + " posY=" + s.PosY + " modus=" + BildAnpassung.Modus + " gespeichert=ja");
            NachAltemWeg("frei");
        }
        
        internal void BildAnpassungSetzen(string modus, string h, string v)
        {
            VideoEinstellungen s = VideoBetrieb.Laden();
            // The mode and both alignments are checked before saving, so only known values are
            // stored and applied.
            s.Anpassung = BildAnpassung.ModusPruefen(modus);
            s.AusrichtungH = BildAnpassung.LagePruefen(h);
            s.AusrichtungV = BildAnpassung.LagePruefen(v);
            VideoBetrieb.Speichern(s);
            BildAnpassung.Setzen(s.Anpassung, s.AusrichtungH, s.AusrichtungV);
            Log.Schreiben("BILD anpassung gewaehlt modus=" + s.Anpassung + " h=" + s.AusrichtungH + " v=" + s.AusrichtungV + " gespeichert=ja");
            NachAltemWeg("anpassung");
        }
        
        // Geschwindigkeit des abspielenden Videos: speichern und direkt am laufenden
        // Video setzen.
        internal void TempoSetzen(int prozent)
        {
            VideoEinstellungen s = VideoBetrieb.Laden();
            // The clamped percentage is saved and then applied directly to the playing video's
            // host.
            s.Geschwindigkeit = BildAnpassung.TempoPruefen(prozent);
            VideoBetrieb.Speichern(s);
            VideoDesktopHost.TempoSetzen(s.Geschwindigkeit);
            Log.Schreiben("TEMPO gewaehlt prozent=" + s.Geschwindigkeit + " gespeichert=ja");
            NachAltemWeg("tempo");
        }
        
        /// <summary>
        /// Packs its four arguments into a tuple in the given order; the last one defaults to null.
        /// </summary>
        private static Tuple<string, bool, Action, string> K(string t, bool p, Action a, string b = null)
        {
            return Tuple.Create(t, p, a, b);
        }
    }
}
