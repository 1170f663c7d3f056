/*
 * Builds the main window's pages and keeps catalog preview images flowing into them. Zeigen resets
 * all per-page state, clears the form and calls the page builder for the chosen id: catalog skins,
 * installed skins, the scene editor, or info as the fallback. VorschauHolen loads a preview from a
 * versioned disk cache or downloads it, checks its checksum and stores a Bitmap in the shared
 * vorschauen dictionary under a lock. VorschauenAuffrischen later copies those bitmaps into cards
 * that are still blank. Timers handle the startup dialog, auto-closing and a delayed screenshot,
 * and ElternSichern re-attaches a list panel whose native parent differs from its WinForms parent.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;

namespace DalveVik.Skins.App
{
    internal sealed partial class MainForm : NtFenster
    {
        /// <summary>
        /// Fills in only tiles and cards that have no picture yet, so it can be called again and
        /// again as more previews arrive. Tiles are skipped unless they carry a catalog gallery
        /// entry with a skin. Cards that already have an image are left alone.
        /// </summary>
        private void VorschauenAuffrischen()
        {
            // Once the form is disposed there is nothing left to update.
            if (IsDisposed) return;
            int neu = 0;
            foreach (VideoKachel k in kacheln)
            {
                GalerieEintrag e = k.Daten as GalerieEintrag;
                if (e == null || !e.Katalog || e.Skin == null || k.IsDisposed || k.Bild != null) continue;
                // vorschauen is written under this same lock by VorschauHolen, so every read takes
                // the lock too.
                Image bild; lock (vorschauen) { vorschauen.TryGetValue(e.Skin.Id, out bild); }
                if (bild != null)
                {
                    k.Bild = bild; k.Invalidate(); neu++;
                }
            }
            foreach (SkinKarte k in skinKarten)
            {
                if (k.IsDisposed || k.HatBild) continue;
                Image bild; lock (vorschauen) { vorschauen.TryGetValue(k.SkinId, out bild); }
                if (bild != null)
                {
                    k.BildSetzen(bild); neu++;
                }
            }
            // Logs only when at least one picture was added, which keeps repeated calls from
            // filling the log.
            if (neu > 0) Log.Schreiben("VORSCHAU aufgefrischt neu=" + neu + " seite=" + seite);
        }

        /// <summary>
        /// Returns "" when the skin has no preview. Otherwise the name joins id, version and the
        /// preview's extension. For example, Id "nacht", Version "2" and a preview "bilder/a.png"
        /// give KatalogCache\vorschau\nacht-2.png, so a new version never reuses an old file.
        /// </summary>
        private string VorschauCachePfad(KatalogSkin s)
        {
            return string.IsNullOrEmpty(s.Vorschau) ? "" : Path.Combine(Pfade.KatalogCache, "vorschau", s.Id + "-" + s.Version + Path.GetExtension(s.Vorschau));
        }

        /// <summary>
        /// Returns true only when a decoded preview ended up in vorschauen. A missing preview, a
        /// video preview, a checksum mismatch or any exception gives false and a log line.
        /// </summary>
        private bool VorschauHolen(Katalog k, KatalogSkin s)
        {
            if (string.IsNullOrEmpty(s.Vorschau)) return false;
            // Video files are refused here because the result must decode as a still image.
            if (VideoKatalog.IstVideoEndung(s.Vorschau)) { Log.Schreiben("Vorschau ist kein Standbild " + s.Id); return false; }
            try
            {
                string pfad = VorschauCachePfad(s);
                byte[] bytes = File.Exists(pfad) ? File.ReadAllBytes(pfad) : null;
                // A cached file is reused only if it exists and, when a checksum is given, still
                // matches it. Otherwise the preview is downloaded again.
                if (bytes == null || (s.VorschauSha256 != null && Pakete.Sha(bytes) != s.VorschauSha256))
                {
                    bytes = Quellen.Holen(k.Aufloesen(s.Vorschau), 3 << 20);
                    // The downloaded bytes are checked before they are written, so a bad download
                    // never replaces the cache file.
                    if (s.VorschauSha256 != null && Pakete.Sha(bytes) != s.VorschauSha256)
                    { Log.Schreiben("Vorschau Prüfsumme falsch " + s.Id); return false; }
                    Directory.CreateDirectory(Path.GetDirectoryName(pfad));
                    File.WriteAllBytes(pfad, bytes);
                }
                // The image is copied into a new Bitmap so the stored picture does not depend on
                // the MemoryStream, which is closed when the using block ends.
                Bitmap bmp;
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Image img = Image.FromStream(ms))
                    bmp = new Bitmap(img);
                lock (vorschauen) { vorschauen[s.Id] = bmp; }
                return true;
            }
            catch (Exception e) { Log.Schreiben("Vorschau " + s.Id + ": " + e.Message); return false; }
        }

        /// <summary>
        /// startDialog holds either "original" or "anwenden:" followed by a skin id. Any other
        /// value shows nothing.
        /// </summary>
        private void StartDialog()
        {
            if (string.IsNullOrEmpty(startDialog)) return;
            if (startDialog == "original")
            {
                FrageDialog fd = new FrageDialog("Zurück zum Original", OriginalText, "Zurück zum Original", "Abbrechen");
                // The close timer is started before ShowDialog, because ShowDialog blocks until
                // the dialog is closed. The timer still ticks during the modal message loop.
                DialogSpaeterSchliessen(fd);
                fd.ShowDialog(this);
            }
            else if (startDialog.StartsWith("anwenden:"))
            {
                SkinZustand z = SkinZustand.Laden();
                // Substring(9) drops the nine-character prefix "anwenden:", so "anwenden:abc"
                // looks up "abc". If no installed skin has that id, no dialog is opened.
                InstSkin s = z.Finde(startDialog.Substring(9));
                if (s != null)
                {
                    AnwendenDialog ad = new AnwendenDialog(s, z);
                    DialogSpaeterSchliessen(ad);
                    ad.ShowDialog(this);
                }
            }
        }

        // Schließt den Dialog nach 20 Sekunden von selbst.
        private void DialogSpaeterSchliessen(Form f)
        {
            Timer t = new Timer { Interval = 20000 };
            // The timer stops itself on the first tick, so Close is called only once.
            t.Tick += (s, e) => { t.Stop(); f.Close(); };
            t.Start();
        }

        // Nimmt das Fenster nach ms Millisekunden vom Bildschirm auf und speichert es als PNG (/bild=).
        private void BildschirmfotoNach(string datei, int ms)
        {
            // An empty file name turns the screenshot off.
            if (string.IsNullOrEmpty(datei)) return;
            Timer t = new Timer { Interval = ms };
            t.Tick += (s, e) =>
            {
                t.Stop();
                try
                {
                    using (Bitmap b = new Bitmap(Width, Height))
                    {
                        // CopyFromScreen copies the screen area under the window, so anything
                        // lying on top of it at that moment is captured as well.
                        using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(Location, Point.Empty, Size);
                        // GetFullPath runs first so that a bare file name still yields a directory
                        // for CreateDirectory.
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(datei)));
                        b.Save(datei, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    Log.Schreiben("BILD gespeichert seite=" + seite + " " + Width + "x" + Height + " datei=" + datei);
                }
                catch (Exception ex) { Log.Schreiben("BILD fehler " + ex.GetType().Name + ": " + ex.Message); }
            };
            t.Start();
        }

        /// <summary>
        /// The depth counter goes back down in finally, so it stays exact even when building the
        /// page throws.
        /// </summary>
        private void Zeigen(string id)
        {
            zeigenTiefe++;
            try { ZeigenInnen(id); }
            finally { zeigenTiefe--; }
        }

        /// <summary>
        /// Runs after a control is added to the form. Only controls whose native handle already
        /// exists can be checked for their parent.
        /// </summary>
        protected override void NachAdd(Control c)
        {
            if (c.IsHandleCreated) ElternSichern(c, true);
        }

        /// <summary>
        /// Compares the control's native parent with the handle of its WinForms parent and
        /// re-parents it natively when they differ. It works only for direct children of this form,
        /// with both handles created, on the UI thread. handleVorher is only logged.
        /// </summary>
        internal void ElternSichern(Control f, bool handleVorher)
        {
            if (f == null || f.IsDisposed || !f.IsHandleCreated || !IsHandleCreated) return;
            if (f.Parent != this || InvokeRequired) return;
            IntPtr ist = W32Eltern(f.Handle);
            if (ist == f.Parent.Handle) return; // schon richtig
            StringBuilder name = new StringBuilder(128);
            // The class name of the wrong parent is read before re-parenting, for the log line.
            W32Klasse(ist, name, 128);
            IntPtr alt = W32ElternSetzen(f.Handle, f.Parent.Handle);
            // A zero return from W32ElternSetzen is the failure case, so the Win32 error is
            // captured right away, before another call can overwrite it.
            int fehler = alt == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
            // Success is judged by reading the parent again, not by the return value.
            bool ok = W32Eltern(f.Handle) == f.Parent.Handle;
            // Reassigning Bounds and hiding and showing the control makes it position and paint
            // again under the corrected parent.
            if (ok && f.Visible) { f.Bounds = f.Bounds; f.Visible = false; f.Visible = true; f.Invalidate(true); }
            Log.Schreiben("LISTE eltern-korrigiert war=" + name + " ok=" + (ok ? "ja" : "nein fehler=" + fehler) + " handleVorher=" + (handleVorher ? "ja" : "nein"));
        }

        /// <summary>
        /// The order matters. Old handlers and references are dropped first, then seite is set,
        /// then the old controls are cleared, and only then is the new page built.
        /// </summary>
        private void ZeigenInnen(string id)
        {
            // The scene page's handler is detached so the old closure stops updating a picture box
            // that is about to be removed.
            if (szeneHinweis != null) { SzeneLauf.Geaendert -= szeneHinweis; szeneHinweis = null; }
            // The video timer keeps running only when the video page is shown again.
            if (id != "video" && videoTakt != null) videoTakt.Stop();
            videoZustand = videoDatei = videoHerkunft = videoRollen = videoGrund = videoUhr = videoZeit = videoJournal = videoHinweisLbl = videoQuelle = videoAusgabe = videoCpu = videoRam = videoTon = videoLoop = videoProfilHinweis = videoDetails = null; videoDetailsKnopf = null;
            // "einstellungen" shows the info page, and the nav button whose Tag is "info" is
            // marked active.
            if (id == "einstellungen") id = "info";
            // kacheln and skinKarten are emptied so that VorschauenAuffrischen only touches
            // controls of the new page.
            panelSchluessel = null; panelD = null; leisteStatus = null; leistePause = null; kacheln.Clear(); skinKarten.Clear(); symbolRegler = null; fokusKasten = null; kuerzelKasten = null; kuerzelText = null; tonFremdWahl = null; autostartKasten = null;
            seite = id;
            Clear();
            foreach (NavKnopf k in nav)
            {
                // Exactly the nav buttons whose Tag equals the page id are shown as active.
                k.Aktiv = (string)k.Tag == id;
                k.Invalidate();
            }
            // Any id not matched here, including unknown ones, builds the info page.
            if (id == "skins") SeiteSkins();
            else if (id == "meine") SeiteMeine();
            else if (id == "video") SeiteVideo();
            else if (id == "szene") SeiteSzene();
            else SeiteInfo();
        }

        /// <summary>
        /// Creates the scrolling list panel for a page, starting at height y. Its height runs to H
        /// - y - 16 before it passes through P, and the panel is added to the form before it is
        /// returned.
        /// </summary>
        private FlowLayoutPanel Liste(float y)
        {
            // Breite feste Spur: Navigation 264 px + 996 px, Schrift läuft mit.
            int innen = Math.Min(P(996f) + SystemInformation.VerticalScrollBarWidth, ClientSize.Width - P(X0) - 2);
            ListePanel p = new ListePanel(this)
            {
                Bounds = new Rectangle(P(X0), P(y), innen, P(H - y - 16f)),
                Padding = new Padding(0), Margin = new Padding(0)
            };
            // Whether the handle existed before Add is captured here and passed on to
            // ElternSichern for its log.
            bool handleVorher = p.IsHandleCreated;
            Add(p);
            // AutoScroll aus und sofort die waagerechte Rolle sperren,
            // erst dann AutoScroll wieder an.
            p.AutoScroll = false;
            p.HorizontalScroll.Maximum = 0;
            p.HorizontalScroll.Enabled = false;
            p.HorizontalScroll.Visible = false;
            p.AutoScroll = true;
            // The native parent check runs after Add, because ElternSichern only handles controls
            // whose Parent is this form.
            ElternSichern(p, handleVorher);
            return p;
        }

        /// <summary>
        /// Builds the catalog page: search box, type filter buttons, then one card per catalog skin
        /// that matches the search text and filter. The search and every filter change rebuild the
        /// whole page through Zeigen.
        /// </summary>
        private void SeiteSkins()
        {
            Lbl("Skins entdecken", X0, 114, 600, 36, 17, true);
            // A null type stands for "all". It matches the initial filter value, so the "Alle"
            // button is active when no filter is set.
            string[][] typen = new string[][]
            {
                new string[] { null, "Alle" },
                new string[] { "icons", "Icons" },
                new string[] { "wallpaper", "Hintergr\u00fcnde" },
                new string[] { "cursor", "Mauszeiger" },
                new string[] { "video", "Video" }
            };
            TextBox feld = new TextBox
            {
                Bounds = R(X0, 196, 280, 24),
                Text = suche,
                Font = Draw.Schrift(10f, false),
                BackColor = Farben.Karte2,
                ForeColor = Farben.Text,
                BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = "Suche im Katalog"
            };
            feld.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // SuppressKeyPress keeps the Enter key from reaching the text box after the
                    // search has started.
                    e.SuppressKeyPress = true;
                    suche = feld.Text ?? "";
                    Zeigen("skins");
                }
            };
            Add(feld);
            Btn("Suchen", 556, 194, 110, false, delegate(object s, EventArgs e)
            {
                suche = feld.Text ?? "";
                Zeigen("skins");
            }, 28f);
            float fx = X0;
            foreach (string[] t in typen)
            {
                // The type is copied into a local so that each button's delegate keeps its own
                // value.
                string typ = t[0];
                // Button width follows the label length. "Icons" gives 5 * 9 + 40 = 85, and fx
                // then moves by 5 * 9 + 52 = 97, which leaves a 12-unit gap.
                Btn(t[1], fx, 158, t[1].Length * 9 + 40, filter == typ, delegate(object s, EventArgs e)
                {
                    filter = typ;
                    Zeigen("skins");
                }, 32f);
                fx += t[1].Length * 9 + 52;
            }
            // Without a catalog, the page shows the loading message, or the load error when
            // katalogFehler is set, and stops before the list is built.
            if (katalog == null)
            {
                Lbl(katalogFehler == null
                    ? "Der Katalog wird geladen und geprüft."
                    : "Der Katalog ist gerade nicht erreichbar.\n\n" + katalogFehler
                      + "\n\nBereits geladene Skins findest du unter Meine Skins.", X0, 216, 700, 160, 10.5f, false, Farben.Text2);
                return;
            }
            FlowLayoutPanel liste = Liste(232f);
            SkinZustand zustand = SkinZustand.Laden();
            foreach (KatalogSkin s in katalog.Skins.Where(s => VideoBetrieb.PasstSuche(s.Titel, s.Id, s.Typ, suche, filter)))
            {
                Image bild;
                // A preview already in vorschauen is passed in now. Otherwise the card starts
                // blank and VorschauenAuffrischen fills it once the preview arrives.
                lock (vorschauen) { vorschauen.TryGetValue(s.Id, out bild); }
                SkinKarte karte = new SkinKarte(this, s, zustand.Finde(s.Id), zustand.IstAktiv(s.Id), bild)
                {
                    Size = new Size(P(236f), P(262f)),
                    Margin = new Padding(0, 0, P(12f), P(16f))
                };
                karte.Haupt += () => Hauptaktion(s);
                karte.Aus += () => Ausschalten(s.Id, s.Titel);
                liste.Controls.Add(karte);
                // Each card is kept in skinKarten so preview refreshes can reach it.
                skinKarten.Add(karte);
            }
            // When the filter leaves no skins, the empty list gets a message naming the chosen
            // type.
            if (liste.Controls.Count == 0)
                Lbl("Hier kommen bald " + SkinTyp.Name(filter) + " dazu.", X0, 216, 700, 30, 10.5f, false, Farben.Text2);
        }

        /// <summary>
        /// Lists installed skins sorted by type and then title. A skin is offered its catalog entry
        /// as an update whenever the catalog has the same id with a different version; otherwise
        /// null is passed.
        /// </summary>
        private void SeiteMeine()
        {
            Lbl("Meine Skins", X0, 114, 600, 36, 17, true);
            SkinZustand zustand = SkinZustand.Laden();
            // With nothing installed, only a hint is shown and no list is created.
            if (zustand.Installiert.Count == 0)
            {
                Lbl("Noch keine Skins geladen. Unter Skins entdecken findest du alle DalveVik Skins.", X0, 162, 800, 30, 10.5f, false, Farben.Text2);
                return;
            }
            Lbl("Geladene Skins bleiben auf diesem PC, auch ohne Internet. Aktiv ist je Art immer einer.", X0, 154, 900, 24, 9.5f, false, Farben.Akzent2);
            FlowLayoutPanel liste = Liste(192f);
            foreach (InstSkin s in zustand.Installiert.OrderBy(x => x.Typ).ThenBy(x => x.Titel))
            {
                // Without a catalog no entry can be found, so no row offers an update.
                KatalogSkin neu = katalog == null ? null : katalog.Skins.FirstOrDefault(k => k.Id == s.Id);
                liste.Controls.Add(new MeineZeile(this, s, zustand.IstAktiv(s.Id), neu != null && neu.Version != s.Version ? neu : null)
                {
                    Size = new Size(P(984f), P(78f)),
                    Margin = new Padding(0, 0, 0, P(12f))
                });
            }
        }

        /// <summary>
        /// Builds the scene editor on a scrolling panel. Every button works on SzeneEditor.Arbeit,
        /// and the page is rebuilt through Zeigen when the layer selection changes. The scene's run
        /// state feeds the preview picture through the Geaendert event, and ZeigenInnen detaches
        /// that handler on the next page change.
        /// </summary>
        private void SeiteSzene()
        {
            // The editor document is loaded only once. It may still be null afterwards, which is
            // why every field below has a default for d == null.
            if (SzeneEditor.Arbeit == null) SzeneEditor.Laden();
            var d = SzeneEditor.Arbeit;
            var flaeche = new Panel { Bounds = R(X0, 98, 976, 620), AutoScroll = true, BackColor = Farben.Nacht };
            Add(flaeche);
            videoFlaeche = flaeche;
            // Any failure while darkening the scroll bars is ignored, so the page is still built.
            try { Fenstermass.DunkleLeisten(flaeche); } catch { }
            flaeche.AutoScrollMinSize = new Size(P(920), P(640));
            // Labels are made with Lbl and then moved onto the scroll panel and brought to the
            // front, so they scroll with the fields.
            Func<string, float, float, float, float, float, bool, Color?, Label> zeile = (t, dx, dy, dw, dh, pt, bold, col) => { var l = Lbl(t, dx, dy, dw, dh, pt, bold, col); l.Parent = flaeche; l.BringToFront(); return l; };
            Action<string, float, float, float> klein = (t, dx, dy, dw) => { var l = Lbl(t, dx, dy, dw, 18, 8, false, Farben.Leise); l.Parent = flaeche; };
            Func<float, float, float, string, TextBox> feld = (dx, dy, dw, text) =>
            {
                var t = new TextBox { Bounds = new Rectangle(P(dx), P(dy), P(dw), P(24f)), Font = Draw.Schrift(10f, false), BackColor = Farben.Karte2, ForeColor = Farben.Text, BorderStyle = BorderStyle.FixedSingle, Text = text };
                flaeche.Controls.Add(t);
                return t;
            };
            // Creates a fixed-choice drop-down and preselects wert. A value that is not among the
            // choices leaves nothing selected, and KopfSchreiben then treats the size as 1920x1080
            // and the rate as invalid.
            Func<float, float, float, string[], string, ComboBox> wahl = (dx, dy, dw, werte, wert) =>
            {
                var c = new ComboBox { Bounds = new Rectangle(P(dx), P(dy), P(dw), P(24f)), DropDownStyle = ComboBoxStyle.DropDownList, Font = Draw.Schrift(10f, false) };
                c.Items.AddRange(werte);
                c.SelectedItem = wert;
                flaeche.Controls.Add(c);
                return c;
            };
            Action<string, float, float, float, bool, EventHandler> knopf = (t, dx, dy, dw, haupt, klick) => { var k = Btn(t, dx, dy, dw, haupt, klick, 28f); k.Parent = flaeche; };
            // Declared here and assigned near the end. It only copies the current run time into
            // the time field.
            Action zeige = null;
            zeile("Szene", 8, 4, 200, 26, 16, true, Farben.Text);
            string kopf = SzeneLauf.An ? "Läuft. Zeit " + SzeneLauf.ZeitMs + " ms. Das Bild ist der Renderer, kein Desktopfoto." : "Dieselbe Datei für Speichern, Laden, Vorschau und Anwenden. Kein Desktopfoto.";
            zeile(kopf, 8, 32, 900, 18, 9, false, Farben.Text2);
            zeile("Stück", 8, 54, 200, 22, 12, true, Farben.Akzent);
            klein("Titel", 8, 72, 70);
            klein("Dauer ms", 176, 72, 70);
            klein("Zeit ms", 256, 72, 70);
            klein("Maus px", 336, 72, 70);
            klein("Ausgabe", 408, 72, 70);
            klein("Takt", 556, 72, 70);
            klein("Ablauf", 636, 72, 70);
            var titel = feld(8, 88, 160, d == null ? "Nacht" : d.Titel);
            var dauer = feld(176, 88, 72, d == null ? "8000" : d.DauerMs.ToString());
            var zeit = feld(256, 88, 72, "0");
            var maus = feld(336, 88, 64, "0");
            string zielText = d == null ? "1920x1080" : d.ZielBreite + "x" + d.ZielHoehe;
            var ziel = wahl(408, 88, 140, new[] { "1920x1080", "1280x720", "2560x1440", "3840x2160" }, zielText);
            var fps = wahl(556, 88, 72, new[] { "1", "2", "4", "8", "24", "30" }, d == null ? "4" : d.TaktFps.ToString());
            var lauf = wahl(636, 88, 110, new[] { "einmal", "loop", "pendel" }, d != null && (d.Zeitlauf == "loop" || d.Zeitlauf == "pendel") ? d.Zeitlauf : "einmal");
            zeile("Pendel läuft vor und zurück. Spiegel weiter unten ist nur die horizontale Lage.", 8, 114, 740, 16, 8, false, Farben.Leise);
            zeile("Ebenen", 8, 136, 200, 22, 12, true, Farben.Akzent);
            var ebenen = new ListBox
            {
                Bounds = new Rectangle(P(8f), P(176f), P(200f), P(150f)),
                Font = Draw.Schrift(10f, false), BackColor = Farben.Karte, ForeColor = Farben.Text,
                BorderStyle = BorderStyle.FixedSingle
            };
            DunkleAuswahl(ebenen, null);
            // Each entry shows the layer name, marked " verborgen" when hidden and " netz" when it
            // has a mesh. This keeps the list index equal to the index in d.Ebenen.
            if (d != null) foreach (var eb in d.Ebenen) ebenen.Items.Add(eb.Name + (eb.Sichtbar ? "" : " verborgen") + (eb.Netz == null ? "" : " netz"));
            // The last selection in szeneWahl is restored and clamped to the last entry, so it
            // survives rebuilds after layers are removed.
            if (ebenen.Items.Count > 0) ebenen.SelectedIndex = Math.Min(szeneWahl, ebenen.Items.Count - 1);
            else zeile("Noch keine Ebene. Zuerst ein Bild, dann Ebene.", 8, 156, 280, 16, 8, false, Farben.Leise);
            flaeche.Controls.Add(ebenen);
            SzeneEbene aus = null;
            // aus is the selected layer, or null. It supplies the field values below, and the
            // defaults apply when it is null.
            if (d != null && ebenen.SelectedIndex >= 0 && ebenen.SelectedIndex < d.Ebenen.Count) aus = d.Ebenen[ebenen.SelectedIndex];
            string teilwahl = aus == null ? "Keine Ebene gewählt." : aus.Name + (aus.Sichtbar ? ", sichtbar" : ", verborgen") + ", " + (aus.Schluessel == null ? 0 : aus.Schluessel.Count) + " Schlüssel" + (aus.Netz == null ? ", ohne Netz" : ", Netz mit " + aus.Netz.Knoten.Count + " Punkten");
            zeile(teilwahl, 220, 136, 280, 32, 8.5f, false, Farben.Text2);
            zeile("Vorschau", 520, 136, 200, 22, 12, true, Farben.Akzent);
            var bild = new PictureBox { Bounds = new Rectangle(P(520f), P(156f), P(400f), P(148f)), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Farben.Karte };
            flaeche.Controls.Add(bild);
            // Clicking the picture saves first. A save error is shown as text; otherwise the
            // preview window opens with the document read back from storage.
            bild.Click += (s, e) => { string f = SzeneEditor.Sichern(); if (f != null) zeile(f, 8, 516, 420, 16, 9, false, Farben.Leise); else SzeneVorschauForm.Oeffnen(this, SzeneSpeicher.Lesen(out f)); };
            klein("Klick aufs Bild: Vorschaufenster", 724, 142, 196);
            if (SzeneLauf.LetztesPng == null) zeile("Noch kein Bild.", 528, 160, 140, 16, 8, false, Farben.Leise);
            zeile("Lage der gewählten Ebene", 220, 174, 280, 16, 9, true, Farben.Text);
            klein("X px", 220, 192, 70);
            klein("Y px", 292, 192, 70);
            klein("Skala", 364, 192, 70);
            var x = feld(220, 208, 64, aus == null ? "20" : aus.X.ToString());
            var y = feld(292, 208, 64, aus == null ? "20" : aus.Y.ToString());
            // Scale and parallax are written with the invariant culture, so they always show a dot
            // as the decimal separator.
            var skala = feld(364, 208, 64, aus == null ? "1" : aus.Skala.ToString(System.Globalization.CultureInfo.InvariantCulture));
            klein("Parallaxe", 220, 234, 70);
            klein("Von ms", 292, 234, 70);
            klein("Bis ms", 364, 234, 70);
            var parallax = feld(220, 250, 64, aus == null ? "0.4" : aus.Parallax.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var von = feld(292, 250, 64, aus == null ? "0" : aus.VonMs.ToString());
            var bis = feld(364, 250, 64, aus == null ? (d == null ? "8000" : d.DauerMs.ToString()) : aus.BisMs.ToString());
            klein("Reihe", 220, 276, 70);
            klein("Deckkraft", 292, 276, 70);
            klein("Drehung °", 364, 276, 70);
            var reihe = feld(220, 292, 64, aus == null ? "0" : aus.Reihenfolge.ToString());
            // Opacity and rotation always start at 1 and 0 and are not read from the selected
            // layer.
            var deck = feld(292, 292, 64, "1");
            var dreh = feld(364, 292, 64, "0");
            zeile("Ablauf", 8, 340, 80, 22, 12, true, Farben.Akzent);
            var ablauf = wahl(8, 360, 110, new[] { "einmal", "loop", "pendel" }, aus != null && (aus.Ablauf == "loop" || aus.Ablauf == "pendel") ? aus.Ablauf : "einmal");
            var spiegel = new CheckBox { Bounds = new Rectangle(P(128f), P(358f), P(200f), P(24f)), Text = "Spiegel horizontal", ForeColor = Farben.Text, BackColor = Farben.Nacht };
            if (aus != null) spiegel.Checked = aus.Spiegeln;
            flaeche.Controls.Add(spiegel);
            // "Schlüssel" and "Weg" pass the same fields and differ only in the last flag.
            knopf("Schlüssel", 340, 356, 100, true, (s, e) => SzeneAktion(() => SchluesselAusFeldern(zeit, maus, x, y, skala, deck, dreh, ablauf, spiegel, lauf, titel, dauer, ziel, fps, false)));
            knopf("Weg", 448, 356, 64, false, (s, e) => SzeneAktion(() => SchluesselAusFeldern(zeit, maus, x, y, skala, deck, dreh, ablauf, spiegel, lauf, titel, dauer, ziel, fps, true)));
            knopf("Undo", 520, 356, 70, false, (s, e) => SzeneAktion(SzeneEditor.Rueckgaengig));
            knopf("Redo", 598, 356, 70, false, (s, e) => SzeneAktion(SzeneEditor.Wiederholen));
            knopf("Bild", 8, 396, 80, false, (s, e) => { var f = new OpenFileDialog { Filter = "Bild|*.png;*.jpg;*.jpeg;*.bmp;*.gif|GIF mit Zeit|*.gif|Alle Dateien|*.*", RestoreDirectory = true }; if (f.ShowDialog() == DialogResult.OK) zeile(SzeneEditor.BildAusDatei(f.FileName) ?? "Bild bereit. Jetzt Ebene oder Hintergrund.", 8, 516, 420, 16, 9, false, Farben.Text); });
            // The image is loaded and then made the background. Each step returns null on success
            // and a message on failure, so the ?? chain stops at the first failure and returns its
            // message.
            knopf("Hintergrund", 96, 396, 120, false, (s, e) => { var f = new OpenFileDialog { Filter = "Bild|*.png;*.jpg;*.jpeg;*.bmp;*.gif|GIF mit Zeit|*.gif|Alle Dateien|*.*", RestoreDirectory = true }; if (f.ShowDialog() == DialogResult.OK) SzeneAktion(() => SzeneEditor.BildAusDatei(f.FileName) ?? SzeneEditor.Hintergrund(SzeneEditor.LetztesBild)); });
            knopf("Ebene", 224, 396, 90, true, (s, e) => SzeneAktion(() =>
            {
                string f = EbeneAusFeldern(titel, dauer, x, y, skala, parallax, von, bis, reihe, true);
                // When the layer was added, the new last layer becomes the one selected on the
                // next rebuild.
                if (f == null) szeneWahl = SzeneEditor.Arbeit.Ebenen.Count - 1;
                return f;
            }));
            knopf("Übernehmen", 322, 396, 120, false, (s, e) =>
            {
                // Changing or toggling a layer requires a selected layer, so no change lands on an
                // arbitrary one.
                if (ebenen.SelectedIndex < 0) { zeile("Zuerst eine Ebene wählen, sonst ist unklar, welche geändert wird.", 8, 516, 420, 16, 9, false, Farben.Leise); return; }
                SzeneAktion(() => EbeneAusFeldern(titel, dauer, x, y, skala, parallax, von, bis, reihe, false));
            });
            knopf("Sichtbar", 450, 396, 100, false, (s, e) =>
            {
                if (ebenen.SelectedIndex < 0) { zeile("Zuerst eine Ebene wählen, sonst ist unklar, welche ein- oder ausgeblendet wird.", 8, 516, 420, 16, 9, false, Farben.Leise); return; }
                SzeneAktion(() => SzeneEditor.SichtbarSchalten(ebenen.SelectedIndex));
            });
            zeile("Partikel", 8, 436, 120, 22, 12, true, Farben.Akzent);
            klein("Anzahl", 8, 454, 70);
            klein("Tempo", 80, 454, 70);
            var anzahl = feld(8, 470, 64, d == null || d.Partikel.Count == 0 ? "4" : d.Partikel[0].Anzahl.ToString());
            var tempo = feld(80, 470, 64, d == null || d.Partikel.Count == 0 ? "8" : d.Partikel[0].Tempo.ToString());
            knopf("Partikel", 156, 466, 100, false, (s, e) => {
                int n, tc;
                // Both values must parse as integers and be greater than zero, or nothing is
                // changed.
                if (!(int.TryParse(anzahl.Text, out n) && int.TryParse(tempo.Text, out tc) && n > 0 && tc > 0)) { zeile("Nur echte Zahlen angeben, z.B. 4 und 8, nicht leer lassen, keine Klammern, keine Kommata.", 8, 516, 420, 16, 9, false, Farben.Leise); return; }
                // The particle image is the last loaded image, or else the asset of the first
                // existing particle group.
                string bildName = SzeneEditor.LetztesBild ?? (SzeneEditor.Arbeit != null && SzeneEditor.Arbeit.Partikel.Count > 0 ? SzeneEditor.Arbeit.Partikel[0].Asset : null);
                if (bildName == null) { zeile("Zuerst ein Bild wählen.", 8, 516, 420, 16, 9, false, Farben.Leise); return; }
                SzeneAktion(() => SzeneEditor.Partikel(bildName, n, tc));
            });
            zeile("Wiedergabe", 520, 310, 160, 22, 12, true, Farben.Akzent);
            knopf("Vorschau", 520, 328, 100, false, (s, e) =>
            {
                // The selection is stored first, so a rebuild keeps the current layer.
                szeneWahl = ebenen.SelectedIndex;
                int zt, m;
                if (!int.TryParse(zeit.Text, out zt) || !int.TryParse(maus.Text, out m)) { zeile("Zeit oder Maus ungültig.", 8, 516, 420, 16, 9, false, Farben.Leise); return; }
                // The header is written before the preview is made. The shown text is the first
                // error in the chain, or a still-image message when both steps succeed.
                zeile(KopfSchreiben(titel, dauer, ziel, fps, lauf) ?? SzeneEditor.Vorschau(zt, m) ?? "Standbild bei " + zt + " ms.", 8, 516, 420, 16, 9, false, Farben.Text);
            });
            knopf("Anwenden", 628, 328, 110, true, (s, e) =>
            {
                try
                {
                    var f = KopfSchreiben(titel, dauer, ziel, fps, lauf);
                    if (f != null) { zeile(f, 8, 516, 420, 16, 9, false, Farben.Leise); return; }
                    // The header must be written without error before Anwenden runs. Exceptions
                    // from applying are shown as text instead of leaving the handler.
                    zeile(SzeneEditor.Anwenden() ?? "Läuft als Hintergrund.", 8, 516, 420, 16, 9, false, Farben.Text);
                }
                catch (Exception fehler) { zeile("Anwenden nicht möglich: " + fehler.Message, 8, 516, 420, 16, 9, false, Farben.Leise); }
            });
            knopf("Pause", 746, 328, 70, false, (s, e) => { SzeneLauf.NutzerPause(true); });
            knopf("Weiter", 822, 328, 70, false, (s, e) => { SzeneLauf.NutzerPause(false); });
            // Stops the preview window, then the window host, then the scene run.
            knopf("Stopp", 746, 362, 70, false, (s, e) => { SzeneVorschauForm.Schliessen(); SzeneFensterHost.Stop(); SzeneLauf.Stop(); });
            knopf("Speichern", 760, 84, 110, true, (s, e) => { var h = KopfSchreiben(titel, dauer, ziel, fps, lauf); if (h != null) { zeile(h, 8, 516, 420, 16, 9, false, Farben.Leise); return; } zeile(SzeneEditor.Sichern() ?? "Gespeichert.", 8, 516, 420, 16, 9, false, Farben.Text); });
            zeile("Netz", 8, 508, 120, 22, 12, true, Farben.Akzent);
            var teil = wahl(8, 528, 120, new[] { "Punkt", "Dreieck", "Gewicht", "Pose", "Glied" }, "Punkt");
            klein("Index", 136, 512, 70);
            klein("A", 200, 512, 70);
            klein("B", 272, 512, 70);
            klein("C", 344, 512, 70);
            var nidx = feld(136, 528, 56, "0");
            var na = feld(200, 528, 64, "0");
            var nb = feld(272, 528, 64, "0");
            var nc = feld(344, 528, 120, "");
            var netzHinweis = zeile("Punkt: Index, X und Y in Bildpixeln. C bleibt leer.", 8, 554, 460, 16, 8, false, Farben.Leise);
            teil.SelectedIndexChanged += (s, e) =>
            {
                string t = teil.SelectedItem as string ?? "Punkt";
                // Field C is used only by the triangle, weight and bone parts, so it is enabled
                // only for them.
                nc.Enabled = t == "Dreieck" || t == "Gewicht" || t == "Glied";
                netzHinweis.Text = t == "Punkt" ? "Punkt: Index, X und Y in Bildpixeln." : t == "Dreieck" ? "Dreieck: Index, A, B und C sind Punktnummern." : t == "Gewicht" ? "Gewicht: Index ist der Punkt, A der Knochen, B ein zweiter oder -1, C das Gewicht auf A." : t == "Pose" ? "Pose: Index ist der Knochen, A und B X und Y zur Zeit oben, Drehung °." : "Glied: C ist der Name, Index das Elternglied oder -1, A und B die Ruhelage.";
            };
            // Returns the name of the selected layer, or null when there is no document or the
            // selection is out of range. Every mesh action then works on that layer.
            Func<string> gewaehlt = () => SzeneEditor.Arbeit == null || ebenen.SelectedIndex < 0 || ebenen.SelectedIndex >= SzeneEditor.Arbeit.Ebenen.Count ? null : SzeneEditor.Arbeit.Ebenen[ebenen.SelectedIndex].Name;
            knopf("Setzen", 480, 524, 90, true, (s, e) =>
            {
                int id, px, py, px2, zt;
                double wert, dr;
                if (!int.TryParse(nidx.Text, out id)) { netzHinweis.Text = "Index ungültig."; return; }
                string eb = gewaehlt();
                var kultur = System.Globalization.CultureInfo.InvariantCulture;
                switch (teil.SelectedItem as string)
                {
                    case "Dreieck":
                        // For triangles and bones, unparsable numbers are not reported. TryParse
                        // leaves them at 0.
                        int.TryParse(na.Text, out px); int.TryParse(nb.Text, out py); int.TryParse(nc.Text, out px2);
                        SzeneAktion(() => SzeneEditor.DreieckSetzen(eb, id, px, py, px2));
                        break;
                    case "Gewicht":
                        if (!int.TryParse(na.Text, out px) || !int.TryParse(nb.Text, out py)) { netzHinweis.Text = "Knochen ungültig."; return; }
                        // The weight on bone A is C and bone B gets the rest. "0.25" gives A 0.25
                        // and B 0.75. Parsing uses the invariant culture, so "0,25" does not parse
                        // and the weight falls back to 1, which leaves B with 0.
                        if (!double.TryParse(nc.Text, System.Globalization.NumberStyles.Float, kultur, out wert)) wert = 1;
                        SzeneAktion(() => SzeneEditor.GewichtSetzen(eb, id, px, wert, py, 1 - wert));
                        break;
                    case "Pose":
                        if (!int.TryParse(na.Text, out px) || !int.TryParse(nb.Text, out py)) { netzHinweis.Text = "X und Y sind ungültig."; return; }
                        // A pose is keyed at the time from the playback field and uses the
                        // rotation field of the layer section.
                        if (!int.TryParse(zeit.Text, out zt) || !double.TryParse(dreh.Text, System.Globalization.NumberStyles.Float, kultur, out dr)) { netzHinweis.Text = "Zeit oder Drehung ungültig."; return; }
                        SzeneAktion(() => SzeneEditor.KnochenSetzen(eb, id, zt, px, py, dr));
                        break;
                    case "Glied":
                        int.TryParse(na.Text, out px); int.TryParse(nb.Text, out py);
                        SzeneAktion(() => SzeneEditor.KnochenAnlegen(eb, nc.Text, id, px, py));
                        break;
                    // Covers "Punkt" and also the case where nothing is selected.
                    default:
                        if (!int.TryParse(na.Text, out px) || !int.TryParse(nb.Text, out py)) { netzHinweis.Text = "X und Y sind ungültig."; return; }
                        SzeneAktion(() => SzeneEditor.PunktSetzen(eb, id, px, py));
                        break;
                }
            });
            knopf("Netz", 578, 524, 80, false, (s, e) => SzeneAktion(() => SzeneEditor.NetzAnlegen(gewaehlt())));
            knopf("Prüfen", 666, 524, 90, false, (s, e) => { netzHinweis.Text = SzeneEditor.NetzMeldung(gewaehlt()) ?? "Netz gültig."; });
            zeile("Paket", 8, 572, 120, 22, 12, true, Farben.Akzent);
            klein("Lizenz, Selbstauskunft", 8, 586, 220);
            var lizenz = feld(8, 600, 220, "selbstauskunft: eigene dateien");
            Func<bool, string> zip = speichern =>
            {
                // Saving asks for a .zip target, while loading lets any file be picked. The helper
                // returns null when the dialog is cancelled, and the buttons then do nothing.
                FileDialog f = speichern ? (FileDialog)new SaveFileDialog { Filter = "Szenenpaket|*.zip", DefaultExt = "zip" } : new OpenFileDialog { Filter = "Szenenpaket|*.zip|Alle Dateien|*.*" };
                f.RestoreDirectory = true;
                return f.ShowDialog() == DialogResult.OK ? f.FileName : null;
            };
            knopf("Laden", 236, 596, 72, false, (s, e) => { var f = new OpenFileDialog { Filter = "Bild|*.png;*.jpg;*.jpeg;*.gif|Alle Dateien|*.*", RestoreDirectory = true }; if (f.ShowDialog() == DialogResult.OK) zeile(SzeneEditor.BildAusDatei(f.FileName) ?? "Bild bereit. Jetzt Ebene oder Hintergrund.", 8, 516, 420, 16, 9, false, Farben.Text); });
            // Writes the header, saves the scene and then exports. A failure stops the chain, and
            // its message is shown instead of "Exportiert.".
            knopf("Export", 316, 596, 80, true, (s, e) => { string z = zip(true); if (z != null) zeile(KopfSchreiben(titel, dauer, ziel, fps, lauf) ?? SzeneEditor.Sichern() ?? SzenePaket.Exportieren(z, "eigene dateien", lizenz.Text) ?? "Exportiert.", 8, 516, 420, 16, 9, false, Farben.Text); });
            // After a successful import the editor document is loaded again from storage.
            knopf("Import", 404, 596, 80, false, (s, e) => { string z = zip(false); if (z != null) SzeneAktion(() => SzenePaket.Importieren(z) ?? SzeneEditor.Laden()); });
            knopf("Sichern", 492, 596, 80, false, (s, e) => { string z = zip(true); if (z != null) zeile(KopfSchreiben(titel, dauer, ziel, fps, lauf) ?? SzeneEditor.Sichern() ?? SzenePaket.Sichern(z, "eigene dateien", lizenz.Text) ?? "Gesichert.", 8, 516, 420, 16, 9, false, Farben.Text); });
            knopf("Holen", 580, 596, 72, false, (s, e) => { string z = zip(false); if (z != null) SzeneAktion(() => SzenePaket.Wiederherstellen(z) ?? SzeneEditor.Laden()); });
            zeige = () => { zeit.Text = SzeneLauf.ZeitMs.ToString(); };
            // Each change of the scene run turns the latest PNG into an independent Bitmap for the
            // preview box. A removed box or a missing frame is skipped.
            szeneHinweis = () =>
            {
                byte[] png = SzeneLauf.LetztesPng;
                if (bild.IsDisposed || png == null) return;
                using (var m = new MemoryStream(png)) using (var g = Image.FromStream(m)) bild.Image = new Bitmap(g);
            };
            SzeneLauf.Geaendert += szeneHinweis;
            // Both are run once now, so the page opens with the current frame and time.
            szeneHinweis.Invoke();
            zeige.Invoke();
            // A pending message is shown once and then cleared.
            if (szeneMeldung != null) { zeile(szeneMeldung, 8, 516, 420, 16, 9, false, Farben.Leise); szeneMeldung = null; }
            ebenen.SelectedIndexChanged += (s, e) =>
            {
                // Selecting the already remembered layer does nothing, which keeps the rebuild
                // from repeating.
                if (ebenen.SelectedIndex < 0 || ebenen.SelectedIndex == szeneWahl) return;
                szeneWahl = ebenen.SelectedIndex;
                // The rebuild is posted with BeginInvoke so that the list box is not removed while
                // its own event is still running. It is skipped if another page has been shown in
                // the meantime.
                BeginInvoke((Action)(() => { if (seite == "szene") Zeigen("szene"); }));
            };
        }

        /// <summary>
        /// Adds a plain text box directly to the form, not to a scroll panel.
        /// </summary>
        private TextBox Feld(float x, float y, string text)
        {
            return Add(new TextBox { Bounds = R(x, y, 64, 24), Font = Draw.Schrift(10f, false), Text = text });
        }

        /// <summary>
        /// Checks the header fields and then writes them into SzeneEditor.Arbeit. It returns an
        /// error text or null. All checks run before the first assignment, so invalid input leaves
        /// the document unchanged.
        /// </summary>
        private string KopfSchreiben(TextBox titel, TextBox dauer, ComboBox ziel, ComboBox fps, ComboBox lauf)
        {
            int dauerWert, taktWert;
            if (!int.TryParse(dauer.Text, out dauerWert)) return "Dauer ungültig";
            if (!int.TryParse(fps.SelectedItem as string, out taktWert)) return "Takt ungültig";
            if (SzeneEditor.Arbeit == null) return "Keine Szene";
            // "2560x1440" splits into 2560 and 1440. With no selection the size defaults to
            // 1920x1080.
            string[] maß = (ziel.SelectedItem as string ?? "1920x1080").Split('x');
            int breite, hoehe; string art;
            if (maß.Length != 2 || !int.TryParse(maß[0], out breite) || !int.TryParse(maß[1], out hoehe)) return "Ausgabegröße ungültig";
            // The size must pass SzeneDokument.ZielOk, and its reported kind must be
            // "komposition".
            if (!SzeneDokument.ZielOk(breite, hoehe, out art) || art != "komposition") return "Ausgabegröße nicht gewählt";
            // A blank title is stored as "Nacht", and other titles are trimmed.
            SzeneEditor.Arbeit.Titel = string.IsNullOrWhiteSpace(titel.Text) ? "Nacht" : titel.Text.Trim();
            SzeneEditor.Arbeit.DauerMs = dauerWert;
            SzeneEditor.Arbeit.ZielBreite = breite;
            SzeneEditor.Arbeit.ZielHoehe = hoehe;
            SzeneEditor.Arbeit.TaktFps = taktWert;
            string lw = lauf.SelectedItem as string;
            // Anything other than "loop" or "pendel" is stored as "einmal".
            SzeneEditor.Arbeit.Zeitlauf = lw == "loop" || lw == "pendel" ? lw : "einmal";
            return null;
        }
    }
}
