/*
 * Owner-drawn WinForms controls for the main window: a slider, a navigation entry, a catalogue
 * tile, a row for a loaded skin, and two panels. The four Control subclasses turn on user
 * painting, double buffering and a transparent back colour. They scale their measures either by
 * Fenstermass.SystemSkala() times Draw.Faktor or by the form's S and P, and repaint through
 * Invalidate when hover, focus or state changes. The slider keeps its value inside its range
 * through ReglerWert and separates live changes (WertGeaendert) from committed ones (Uebernommen).
 * The tile and the row forward their buttons' clicks either to events or to MainForm methods.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Steuerelemente des Hauptfensters.
//   • NtRegler: Titel links, Wert rechts, darunter eine Schiene mit Knopf; Ziehen meldet WertGeaendert,
//               Loslassen (oder eine Pfeiltaste, oder ein Doppelklick zurück auf den Standard) Uebernommen.
//   • NavKnopf: Eintrag der linken Navigation, der aktive mit lila Leiste.
//   • SkinKarte: Katalogkachel mit Vorschaubild und dem großen Knopf für die Hauptaktion.
//   • MeineZeile: ein geladener Skin als Zeile mit seinen Knöpfen.
//   • ListePanel: Rollfläche, die den Fenstergrund durchscheinen lässt; KartenPanel: dunkle Karte mit Rand.
namespace DalveVik.Skins.App
{
    /// <summary>
    /// The value state lives in the private fields. Until Bereich is called, the range is 0 to 100
    /// with step 1 and standard 0.
    /// </summary>
    internal sealed class NtRegler : Control
    {
        public string Titel = "";
        /// <summary>
        /// Optional formatter for the value text, used both when painting and for the accessible
        /// Value. When it is null, the control falls back to wert.ToString().
        /// </summary>
        public Func<int, string> Format;
        /// <summary>
        /// WertGeaendert fires for every change made through Setzen, including each step of a drag.
        /// Uebernommen fires only at commit points: mouse up after a net change, a double click, or
        /// a key press.
        /// </summary>
        public event EventHandler WertGeaendert, Uebernommen;
        /// <summary>
        /// wertBeimDruck remembers the value at mouse down, so that mouse up can tell whether the
        /// drag changed anything overall.
        /// </summary>
        private int min, max = 100, schritt = 1, standard, wert, wertBeimDruck;
        /// <summary>
        /// zieht is true from left mouse down to mouse up. hover follows enter and leave. Either
        /// one enlarges the knob.
        /// </summary>
        private bool zieht, hover;

        public NtRegler()
        {
            // Selectable together with TabStop lets the slider take keyboard focus.
            // SupportsTransparentBackColor must be set before BackColor becomes Transparent;
            // WinForms rejects a transparent back colour without it.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            TabStop = true;
            Cursor = Cursors.Hand;
        }

        public int Wert => wert;

        /// <summary>
        /// Stores the new range and re-fits the current value through ReglerWert.Rasten, so a value
        /// from an old range is adjusted silently, without raising any event.
        /// </summary>
        public void Bereich(int min, int max, int schritt, int standard)
        {
            this.min = min; this.max = max; this.schritt = schritt; this.standard = standard;
            wert = ReglerWert.Rasten(wert, min, max, schritt);
            Invalidate();
        }

        /// <summary>Setzt den Wert, ohne ein Ereignis auszulösen.</summary>
        public void Still(int v) { wert = ReglerWert.Rasten(v, min, max, schritt); Invalidate(); }

        /// <summary>
        /// The track keeps a 10*S margin on each side. For example, with S = 1.5 and Width = 300,
        /// Links is 15 and Breite is 270, so the track spans x = 15 to 285.
        /// </summary>
        private float S => Fenstermass.SystemSkala() * Draw.Faktor;
        private float Links => 10 * S;
        private float Breite => Width - 20 * S;

        /// <summary>
        /// This is the only place that raises WertGeaendert. It returns early when the fitted value
        /// equals the current one, so mouse moves within the same step raise nothing. Accessibility
        /// clients are told about each real change.
        /// </summary>
        private void Setzen(int v)
        {
            v = ReglerWert.Rasten(v, min, max, schritt);
            if (v == wert) return;
            wert = v;
            Invalidate();
            AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            if (WertGeaendert != null) WertGeaendert(this, EventArgs.Empty);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        /// <summary>
        /// Only a left press while enabled starts a drag. The value jumps straight to the clicked
        /// position, and Links and Breite are truncated to int for AusPosition.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (Enabled && e.Button == MouseButtons.Left)
            {
                Focus();
                zieht = true;
                wertBeimDruck = wert;
                Setzen(ReglerWert.AusPosition(e.X, (int)Links, (int)Breite, min, max, schritt));
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Mouse moves change the value only while a drag is running.
            if (zieht) Setzen(ReglerWert.AusPosition(e.X, (int)Links, (int)Breite, min, max, schritt));
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Commits only a net change. A drag that returns to its starting value raises no
            // Uebernommen, although WertGeaendert fired along the way.
            if (zieht)
            {
                zieht = false;
                if (wert != wertBeimDruck && Uebernommen != null) Uebernommen(this, EventArgs.Empty);
            }
            base.OnMouseUp(e);
        }

        // Doppelklick setzt den Regler auf seinen Standard zurück.
        protected override void OnDoubleClick(EventArgs e)
        {
            // Nothing happens when the control is disabled or already at the standard. Otherwise
            // the standard is set and committed at once.
            if (Enabled && wert != standard)
            {
                Setzen(standard);
                if (Uebernommen != null) Uebernommen(this, EventArgs.Empty);
            }
            base.OnDoubleClick(e);
        }

        /// <summary>
        /// WinForms normally uses arrow keys for focus navigation. Declaring them input keys makes
        /// them reach OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys k)
        {
            return k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Builds a candidate from the key: the arrows move by one step, and Home and End jump
            // to min and max. Any other key leaves v equal to wert, so nothing happens. For
            // example, with wert 40 and schritt 5, Right gives 45.
            int v = wert;
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down) v -= schritt;
            else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Up) v += schritt;
            else if (e.KeyCode == Keys.Home) v = min;
            else if (e.KeyCode == Keys.End) v = max;
            if (Enabled && v != wert)
            {
                // Compares against the value before Setzen, so Uebernommen is skipped when fitting
                // leaves the value unchanged.
                int vorher = wert;
                Setzen(v);
                if (wert != vorher && Uebernommen != null) Uebernommen(this, EventArgs.Empty);
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = S;
            // The same text rule as the accessible Value: Format when it is set, otherwise
            // ToString.
            string text = Format != null ? Format(wert) : wert.ToString();
            using (Font t = Draw.Schrift(9.5f))
            using (Font w = Draw.Schrift(9.5f, true))
            {
                // The top row is 22*s high. The title fills the left half from Links, and the
                // value is right-aligned in the right half, ending Links before the right edge.
                TextRenderer.DrawText(g, Titel, t, new Rectangle((int)Links, 0, Width / 2, (int)(22 * s)),
                    Enabled ? Farben.Text2 : Farben.Leise, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, text, w, new Rectangle(Width / 2, 0, Width / 2 - (int)Links, (int)(22 * s)),
                    Enabled ? Farben.Text : Farben.Leise, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.Right);
            }
            // Die Schiene ist ab dem Anker gefüllt: ab 0, wenn der Bereich die 0 umschließt.
            float y = 32 * s, dicke = 6 * s;
            // The track is centred at y = 32*s and is 6*s thick. A corner radius of half its
            // thickness gives it round ends.
            RectangleF schiene = new RectangleF(Links, y - dicke / 2, Breite, dicke);
            using (GraphicsPath p = Draw.Round(schiene, dicke / 2))
            using (SolidBrush b = new SolidBrush(Farben.Karte2))
            using (Pen r = new Pen(Farben.Rand, 1f))
            {
                g.FillPath(b, p);
                g.DrawPath(r, p);
            }
            // xa is the x of the anchor and xw the x of the value. Math.Min and Math.Abs let the
            // accent fill run in either direction from the anchor.
            float xa = Links + Breite * (float)ReglerWert.Anteil(ReglerWert.Anker(min, max, standard), min, max);
            float xw = Links + Breite * (float)ReglerWert.Anteil(wert, min, max);
            using (SolidBrush b = new SolidBrush(Enabled ? Farben.Akzent : Farben.Rand))
            {
                g.FillRectangle(b, Math.Min(xa, xw), y - dicke / 2, Math.Abs(xw - xa), dicke);
                // The knob diameter is 18*s while hovered, dragged or focused, and 16*s otherwise.
                // Focus also adds a 20*s ring in the text colour.
                float d = (hover || zieht || Focused ? 18 : 16) * s;
                g.FillEllipse(b, xw - d / 2, y - d / 2, d, d);
            }
            if (Focused)
                using (Pen p = new Pen(Farben.Text, 1.6f))
                    g.DrawEllipse(p, xw - 10 * s, y - 10 * s, 20 * s, 20 * s);
        }

        /// <summary>
        /// The accessibility object reports the Slider role and the formatted value. Writes to
        /// Value are ignored.
        /// </summary>
        protected override AccessibleObject CreateAccessibilityInstance() { return new NtRegler.Zugang(this); }
        private sealed class Zugang : ControlAccessibleObject
        {
            private readonly NtRegler r;
            public Zugang(NtRegler r) : base(r) { this.r = r; }
            public override AccessibleRole Role { get { return AccessibleRole.Slider; } }
            public override string Value { get { return r.Format != null ? r.Format(r.Wert) : r.Wert.ToString(); } set { } }
        }
    }

    internal sealed class NavKnopf : Control
    {
        /// <summary>
        /// A plain field: changing Aktiv does not repaint the control, so callers must Invalidate
        /// it themselves.
        /// </summary>
        public bool Aktiv;
        private bool hover;

        public NavKnopf()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            TabStop = true;
            Cursor = Cursors.Hand;
            Font = Draw.Schrift(10.5f, true);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter and Space call OnClick directly, so keyboard activation raises Click just like
            // the mouse does.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = Fenstermass.SystemSkala() * Draw.Faktor;
            RectangleF r = new RectangleF(1, 1, Width - 3, Height - 3);
            // The active entry gets the Tief fill. Hover alone adds only a faint accent at alpha
            // 28.
            if (Aktiv || hover)
                using (GraphicsPath p = Draw.Round(r, 8 * s))
                using (SolidBrush b = new SolidBrush(Aktiv ? Farben.Tief : Color.FromArgb(28, Farben.Akzent)))
                    g.FillPath(b, p);
            // The active bar is 3*s wide and sits 4*s from the left edge, inset 9*s at the top and
            // bottom.
            if (Aktiv)
                using (GraphicsPath p = Draw.Round(new RectangleF(r.X + 4 * s, r.Y + 9 * s, 3 * s, r.Height - 18 * s), 1.5f * s))
                using (SolidBrush b = new SolidBrush(Farben.Akzent))
                    g.FillPath(b, p);
            if (Focused)
                using (GraphicsPath p = Draw.Round(r, 8 * s))
                using (Pen pn = new Pen(Farben.Text, 1f))
                    g.DrawPath(pn, p);
            // The text starts at 18*s, which leaves room for the active bar.
            TextRenderer.DrawText(g, Text, Font, new Rectangle((int)(18 * s), 0, Width - (int)(22 * s), Height),
                Aktiv ? Farben.Text : Farben.Text2,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// All status is decided once in the constructor; only the preview image can change later.
    /// Haupt and Aus are raised by the two buttons.
    /// </summary>
    internal sealed class SkinKarte : Control
    {
        public event Action Haupt, Aus;
        public readonly string SkinId;
        private readonly MainForm f;
        private readonly KatalogSkin skin;
        private readonly bool aktiv, update;
        private readonly string stand;
        private readonly NtButton haupt, aus;
        private Image bild;

        public SkinKarte(MainForm f, KatalogSkin s, InstSkin inst, bool aktiv, Image bild)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            this.f = f; skin = s; this.aktiv = aktiv; this.bild = bild;
            SkinId = s.Id;
            // Any difference between the installed version and the catalogue version counts as an
            // update, not only a higher one.
            update = inst != null && inst.Version != s.Version;
            // Order matters here: an active skin shows "Aktiv" even when its version differs.
            stand = aktiv ? "Aktiv" : update ? "Update verfügbar" : inst != null ? "Geladen" : "Noch nicht geladen";
            // Button text precedence: Bald, then BrauchtUpdate, then the Video type, then not
            // installed, then update, else Anwenden. The button is disabled only for Bald or
            // BrauchtUpdate, and it is primary unless the card is active.
            string text = s.Bald ? "Bald verfügbar" : s.BrauchtUpdate ? "Neues Programm nötig"
                : s.Typ == SkinTyp.Video ? "Fassung wählen" : inst == null ? "Laden" : update ? "Aktualisieren" : "Anwenden";
            haupt = new NtButton { Text = text, Primary = !aktiv, Enabled = !s.Bald && !s.BrauchtUpdate, AccessibleName = text + " " + s.Titel };
            haupt.Click += delegate { if (Haupt != null) Haupt(); };
            Controls.Add(haupt);
            // Only the active card gets the Aus button.
            if (aktiv)
            {
                aus = new NtButton { Text = "Aus", AccessibleName = s.Titel + " ausschalten" };
                aus.Click += delegate { if (Aus != null) Aus(); };
                Controls.Add(aus);
            }
        }

        public bool HatBild => bild != null;
        public void BildSetzen(Image b) { bild = b; Invalidate(); }

        /// <summary>
        /// The buttons share one bottom row, P(10) from the edges and P(34) high. When Aus is
        /// present it takes P(64) at the right, and the main button shrinks by P(72), so the
        /// difference between those two becomes the gap.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            int rand = f.P(10), h = f.P(34), y = Height - rand - h;
            int breite = Width - 2 * rand;
            if (aus != null)
            {
                aus.Bounds = new Rectangle(Width - rand - f.P(64), y, f.P(64), h);
                breite -= f.P(72);
            }
            haupt.Bounds = new Rectangle(rand, y, breite, h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            float s = f.S;
            RectangleF r = new RectangleF(1.5f, 1.5f, Width - 4, Height - 4);
            // The preview area is the full inner width at a 16:9 height. Clipping to the rounded
            // path intersected with this area keeps the image inside the card's corners.
            RectangleF flaeche = new RectangleF(r.X, r.Y, r.Width, r.Width * 9f / 16f);
            using (GraphicsPath p = Draw.Round(r, 10 * s))
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(235, Farben.Karte)))
                    g.FillPath(b, p);
                g.SetClip(p);
                g.SetClip(flaeche, CombineMode.Intersect);
                if (bild != null)
                {
                    // ausfüllen, ohne zu verziehen
                    float z = Math.Max(flaeche.Width / bild.Width, flaeche.Height / bild.Height);
                    g.DrawImage(bild, flaeche.X + (flaeche.Width - bild.Width * z) / 2, flaeche.Y + (flaeche.Height - bild.Height * z) / 2,
                        bild.Width * z, bild.Height * z);
                }
                else
                    using (LinearGradientBrush b = new LinearGradientBrush(flaeche, Farben.Tief, Farben.Nacht, 60f))
                        g.FillRectangle(b, flaeche);
                // The clip is reset before the border is drawn, so the border is not cut off. An
                // active card gets a thicker border in the accent colour.
                g.ResetClip();
                using (Pen pn = new Pen(aktiv ? Farben.Akzent : Farben.Rand, aktiv ? 2f * s : 1f))
                    g.DrawPath(pn, p);
            }
            // Three text lines sit under the preview at offsets 0, 18*s and 42*s: the type, the
            // title and the status. An update status is drawn in a fixed yellow.
            float x = 12 * s, y = flaeche.Bottom + 6 * s;
            int w = Width - (int)(2 * x);
            TextFormatFlags einzeilig = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            using (Font klein = Draw.Schrift(8.5f))
            using (Font titel = Draw.Schrift(10.5f, true))
            {
                TextRenderer.DrawText(g, SkinTyp.NameEinzahl(skin.Typ), klein, new Rectangle((int)x, (int)y, w, (int)(18 * s)), Farben.Akzent2, einzeilig);
                TextRenderer.DrawText(g, skin.Titel, titel, new Rectangle((int)x, (int)(y + 18 * s), w, (int)(24 * s)), Farben.Text, einzeilig);
                TextRenderer.DrawText(g, stand, klein, new Rectangle((int)x, (int)(y + 42 * s), w, (int)(18 * s)),
                    aktiv ? Farben.Akzent : update ? Color.FromArgb(255, 214, 120) : Farben.Text2, einzeilig);
            }
            // The badge in the top-left corner says "Aktiv" in preference to "Neu". Its width is
            // the measured text width plus 10*s.
            if (aktiv || skin.Neu)
                using (Font fb = Draw.Schrift(8f, true))
                {
                    string t = aktiv ? "Aktiv" : "Neu";
                    Size m = TextRenderer.MeasureText(t, fb);
                    RectangleF schild = new RectangleF(8 * s, 8 * s, m.Width + 10 * s, 20 * s);
                    using (GraphicsPath p = Draw.Round(schild, 10 * s))
                    using (SolidBrush b = new SolidBrush(aktiv ? Farben.Akzent : Farben.Akzent2))
                        g.FillPath(b, p);
                    TextRenderer.DrawText(g, t, fb, Rectangle.Round(schild), Farben.Nacht,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
        }
    }

    /// <summary>
    /// The button set is fixed in the constructor. The click delegates capture the skin and the
    /// newer catalogue entry and call MainForm directly.
    /// </summary>
    internal sealed class MeineZeile : Control
    {
        private readonly MainForm f;
        private readonly InstSkin skin;
        private readonly bool aktiv;
        private readonly string unter;
        private readonly NtButton[] knoepfe;

        public MeineZeile(MainForm f, InstSkin s, bool aktiv, KatalogSkin neuer)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            this.f = f; skin = s; this.aktiv = aktiv;
            unter = SkinTyp.NameEinzahl(s.Typ) + " · Version " + s.Version + (aktiv ? " · aktiv" : "")
                  + (neuer != null ? " · Version " + neuer.Version + " verfügbar" : "");
            var liste = new System.Collections.Generic.List<NtButton>();
            // Button order from left to right: Aktualisieren (only when a newer version exists),
            // Anwenden, Ausschalten (only when active), Entfernen. Anwenden is primary only when
            // the skin is neither active nor has a newer version.
            if (neuer != null) liste.Add(Knopf("Aktualisieren", true, delegate { f.Hauptaktion(neuer); }));
            liste.Add(Knopf("Anwenden", !aktiv && neuer == null, delegate { f.Anwenden(s.Id); }));
            if (aktiv) liste.Add(Knopf("Ausschalten", false, delegate { f.Ausschalten(s.Id, s.Titel); }));
            liste.Add(Knopf("Entfernen", false, delegate { f.Entfernen(s.Id, s.Titel); }));
            knoepfe = liste.ToArray();
        }

        private NtButton Knopf(string text, bool primaer, Action klick)
        {
            var b = new NtButton { Text = text, Primary = primaer, AccessibleName = text + " " + skin.Titel };
            b.Click += delegate { klick(); };
            Controls.Add(b);
            return b;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Lays the buttons out from the right edge, starting P(18) in. Each is P(130) wide
            // with a P(10) gap, and all are centred vertically. Walking the array backwards keeps
            // its order from left to right.
            int x = Width - f.P(18), h = f.P(36);
            for (int i = knoepfe.Length - 1; i >= 0; i--)
            {
                x -= f.P(130);
                knoepfe[i].Bounds = new Rectangle(x, (Height - h) / 2, f.P(130), h);
                x -= f.P(10);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = f.S;
            RectangleF r = new RectangleF(1.5f, 1.5f, Width - 4, Height - 4);
            using (GraphicsPath p = Draw.Round(r, 10 * s))
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(235, Farben.Karte)))
                    g.FillPath(b, p);
                using (Pen pn = new Pen(aktiv ? Farben.Akzent : Farben.Rand, aktiv ? 2f * s : 1f))
                    g.DrawPath(pn, p);
            }
            if (aktiv)
                using (GraphicsPath p = Draw.Round(new RectangleF(r.X + 6 * s, r.Y + 14 * s, 3 * s, r.Height - 28 * s), 1.5f * s))
                using (SolidBrush b = new SolidBrush(Farben.Akzent))
                    g.FillPath(b, p);
            // The text width ends 12*s before the leftmost button, so it depends on the Bounds set
            // in OnResize.
            int x = (int)(20 * s), w = (knoepfe.Length > 0 ? knoepfe[0].Left : Width) - x - (int)(12 * s);
            TextFormatFlags einzeilig = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            using (Font titel = Draw.Schrift(11f, true))
            using (Font klein = Draw.Schrift(9f))
            {
                TextRenderer.DrawText(g, skin.Titel, titel, new Rectangle(x, (int)(14 * s), w, (int)(26 * s)), Farben.Text, einzeilig);
                TextRenderer.DrawText(g, unter, klein, new Rectangle(x, (int)(42 * s), w, (int)(20 * s)), aktiv ? Farben.Akzent : Farben.Text2, einzeilig);
            }
        }
    }

    internal sealed class ListePanel : FlowLayoutPanel
    {
        private readonly MainForm f;

        public ListePanel(MainForm f)
        {
            this.f = f;
            DoubleBuffered = true;
        }

        // Der Fenstergrund scheint unverschoben durch, auch beim Rollen.
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Without a background image, the default painting is used.
            Bitmap hg = f.HintergrundBild();
            if (hg == null) { base.OnPaintBackground(e); return; }
            // o is this panel's origin in the form's client coordinates. Shifting the source
            // rectangle by o copies the part of the form background that lies behind the clipped
            // area.
            Point o = f.PointToClient(PointToScreen(Point.Empty));
            Rectangle z = e.ClipRectangle;
            e.Graphics.DrawImage(hg, z, new Rectangle(z.X + o.X, z.Y + o.Y, z.Width, z.Height), GraphicsUnit.Pixel);
        }

        protected override void OnScroll(ScrollEventArgs se)
        {
            base.OnScroll(se);
            // The painted background depends on the panel's position, so the whole panel is
            // repainted after a scroll.
            Invalidate();
        }
    }

    internal sealed class KartenPanel : Panel
    {
        public KartenPanel()
        {
            BackColor = Farben.Karte;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen rand = new Pen(Farben.Rand, 1f))
                e.Graphics.DrawRectangle(rand, 0, 0, Width - 1, Height - 1);
        }
    }
}
