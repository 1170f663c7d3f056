/*
 * Custom-painted WinForms controls that share one scale, the system scale multiplied by
 * Draw.Faktor, so every length is written in base units and multiplied by s. NtWahl keeps a string
 * list and a clamped index. It draws the current entry next to a down arrow, and a click or key
 * opens a ContextMenuStrip built fresh from the list and drawn by DunklesMenue. Picking an entry
 * writes back through SelectedIndex, which repaints, notifies accessibility clients and raises
 * SelectedIndexChanged. NtSchalter paints its Checked state as a pill with a sliding knob and an
 * An/Aus label, and ReiterKnopf paints a tab caption that is underlined while Aktiv.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Berechnung und Aussehen der App-Steuerelemente.
//   • Wahl: eine ruhige Auswahlbox mit eigenem Aufklappmenü; mit den Pfeiltasten wird gewählt,
//           Leertaste, Eingabe oder Alt+Unten klappen die Liste auf.
//   • Schalter: eine Reihe mit kleinem Kreis, „An“ in Lila, „Aus“ in Grau.
//   • ReiterKnopf: kleiner Text ohne Kasten, mit einem dünnen lila Strich als Zeiger.
namespace DalveVik.Skins.App
{
    internal sealed class NtWahl : Control
    {
        private readonly List<string> items = new List<string>();
        /// <summary>
        /// The index starts at -1, meaning no selection. SelectedIndex and Still clamp it into
        /// 0..Count-1, but the list can change directly through Items, so Auswahl still
        /// range-checks it.
        /// </summary>
        private int index = -1;
        private bool hover;
        public event EventHandler SelectedIndexChanged;

        public NtWahl()
        {
            // UserPaint with double buffering lets OnPaint draw the whole face without flicker.
            // Selectable plus TabStop let the box take keyboard focus, which OnKeyDown relies on.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            TabStop = true;
            Cursor = Cursors.Hand;
            Font = Draw.Schrift(9.5f, false);
        }

        public List<string> Items => items;

        public int SelectedIndex
        {
            get { return index; }
            set
            {
                // Out-of-range values are clamped rather than rejected: with 3 items, 7 becomes 2
                // and -5 becomes 0, and with no items every value becomes -1.
                int v = items.Count == 0 ? -1 : Math.Max(0, Math.Min(items.Count - 1, value));
                // The early return on an unchanged index keeps repeated arrow presses at either
                // end from raising SelectedIndexChanged again.
                if (v == index) return;
                index = v;
                Invalidate();
                // Tells screen readers that the Value reported by Zugang has changed.
                AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>Setzt die Auswahl, ohne SelectedIndexChanged auszulösen.</summary>
        public void Still(int v) { index = items.Count == 0 ? -1 : Math.Max(0, Math.Min(items.Count - 1, v)); Invalidate(); }
        /// <summary>
        /// Yields an empty string when nothing is selected, so painting and the accessible Value
        /// never get null.
        /// </summary>
        public string Auswahl => index < 0 || index >= items.Count ? "" : items[index];

        /// <summary>
        /// Scale for every drawing length. For example, a system scale of 1.25 with Faktor 1 makes
        /// the 22-unit arrow area (int)27.5 = 27 pixels wide.
        /// </summary>
        private float S => Fenstermass.SystemSkala() * Draw.Faktor;

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        /// <summary>
        /// WinForms would otherwise treat Up and Down as navigation keys; claiming them here
        /// delivers them to OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys k)
        {
            return k == Keys.Up || k == Keys.Down || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!Enabled) return;
            // Down without Alt steps forward and relies on the SelectedIndex clamp to stop at the
            // last item. Up is clamped to 0 here, so from -1 either key lands on the first item.
            // Alt+Down skips the first branch and opens the list.
            if (e.KeyCode == Keys.Down && !e.Alt) SelectedIndex = index + 1;
            else if (e.KeyCode == Keys.Up) SelectedIndex = Math.Max(0, index - 1);
            else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || (e.Alt && e.KeyCode == Keys.Down)) Oeffnen();
            base.OnKeyDown(e);
        }

        protected override void OnClick(EventArgs e)
        {
            // Focus is taken first so the box shows its focus border while the menu is open.
            if (Enabled) { Focus(); Oeffnen(); }
            base.OnClick(e);
        }

        /// <summary>
        /// Builds a new menu on every call from the current Items and checks the selected entry.
        /// The menu is shown directly below the box and is at least as wide as the box.
        /// </summary>
        public void Oeffnen()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.ShowImageMargin = false; m.ShowCheckMargin = true;
            m.Renderer = new DunklesMenue();
            m.Font = Font;
            m.MinimumSize = new Size(Width, 0);
            for (int i = 0; i < items.Count; i++)
            {
                // The click handler captures this copy of i, so each entry sets its own index
                // rather than the loop's final value.
                int k = i;
                ToolStripMenuItem it = new ToolStripMenuItem(items[i]);
                it.Checked = i == index;
                it.ForeColor = Farben.Text;
                it.AutoSize = true;
                it.Click += delegate { SelectedIndex = k; };
                m.Items.Add(it);
            }
            // Erst später entsorgen: der Klick auf einen Eintrag wird nach dem Schließen noch verarbeitet.
            m.Closed += delegate { BeginInvoke(new Action(delegate { m.Dispose(); })); };
            m.Show(this, new Point(0, Height));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = S;
            // The path starts one pixel in and is three pixels smaller than the client size, so
            // the border pen of up to 1.8 wide stays inside the control.
            using (GraphicsPath p = Draw.Round(new RectangleF(1, 1, Width - 3, Height - 3), 6 * s))
            {
                using (SolidBrush f = new SolidBrush(Enabled ? Farben.Karte2 : Color.FromArgb(120, Farben.Karte2)))
                    g.FillPath(f, p);
                // Border priority: focus wins, then hover on an enabled box, otherwise the plain
                // edge. Focus also uses a thicker pen.
                using (Pen r = new Pen(Focused ? Farben.Text : (hover && Enabled ? Farben.Akzent : Farben.Rand),
                                       Focused ? 1.8f : 1.2f))
                    g.DrawPath(r, p);
            }
            int w = (int)(22 * s);
            // The text starts 10 units in and ends 12 units before the arrow area of width w; an
            // overlong entry is cut with an ellipsis.
            TextRenderer.DrawText(g, Auswahl, Font, new Rectangle((int)(10 * s), 0, Width - w - (int)(12 * s), Height),
                Enabled ? Farben.Text : Farben.Leise,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            // Ein kleiner Pfeil nach unten, lila solange die Wahl bedienbar ist.
            float x = Width - w / 2f - 4 * s, y = Height / 2f;
            // The V is centred 4 units left of the middle of the arrow area. Its tip is 2.5 units
            // below the vertical centre and its arms are 2 units above it.
            using (Pen c = new Pen(Enabled ? Farben.Akzent : Farben.Leise, 1.8f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(c, new[] { new PointF(x - 4 * s, y - 2 * s), new PointF(x, y + 2.5f * s), new PointF(x + 4 * s, y - 2 * s) });
        }

        protected override AccessibleObject CreateAccessibilityInstance() { return new NtWahl.Zugang(this); }
        /// <summary>
        /// Reports the control as a combo box whose value is the shown entry; setting Value does
        /// nothing.
        /// </summary>
        private sealed class Zugang : ControlAccessibleObject
        {
            private readonly NtWahl w;
            public Zugang(NtWahl w) : base(w) { this.w = w; }
            public override AccessibleRole Role { get { return AccessibleRole.ComboBox; } }
            public override string Value { get { return w.Auswahl; } set { } }
        }
    }

    /// <summary>Dunkles Menü mit lila Rand, dunkelvioletter Markierung und lila Häkchen.</summary>
    internal sealed class DunklesMenue : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// RoundedEdges off gives the menu square corners; all colours come from Farbtafel.
        /// </summary>
        public DunklesMenue() : base(new Farbtafel()) { RoundedEdges = false; }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled entries get the muted colour before the base class draws the text.
            e.TextColor = e.Item.Enabled ? Farben.Text : Farben.Leise;
            base.OnRenderItemText(e);
        }
        /// <summary>
        /// Replaces the default check image with a tick whose points are fractions of the image
        /// rectangle, so the tick scales with the margin size.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = e.ImageRectangle;
            using (Pen p = new Pen(Farben.Akzent, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLines(p, new[] {
                    new PointF(r.Left + r.Width * 0.2f, r.Top + r.Height * 0.55f),
                    new PointF(r.Left + r.Width * 0.42f, r.Top + r.Height * 0.78f),
                    new PointF(r.Left + r.Width * 0.82f, r.Top + r.Height * 0.25f) });
        }
        /// <summary>
        /// Both selection gradient stops and the check backgrounds use the same colour, so
        /// highlights are flat rather than shaded.
        /// </summary>
        private sealed class Farbtafel : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Farben.Karte; } }
            public override Color MenuBorder { get { return Farben.Akzent; } }
            public override Color MenuItemBorder { get { return Farben.Akzent; } }
            public override Color MenuItemSelected { get { return Farben.Tief; } }
            public override Color MenuItemSelectedGradientBegin { get { return Farben.Tief; } }
            public override Color MenuItemSelectedGradientEnd { get { return Farben.Tief; } }
            public override Color ImageMarginGradientBegin { get { return Farben.Karte; } }
            public override Color ImageMarginGradientMiddle { get { return Farben.Karte; } }
            public override Color ImageMarginGradientEnd { get { return Farben.Karte; } }
            public override Color CheckBackground { get { return Farben.Karte; } }
            public override Color CheckSelectedBackground { get { return Farben.Tief; } }
            public override Color CheckPressedBackground { get { return Farben.Tief; } }
            public override Color SeparatorDark { get { return Farben.Rand; } }
        }
    }

    /// <summary>
    /// Switch look for the check control: the track is pinned to the right edge, and the label
    /// fills the space to its left.
    /// </summary>
    internal sealed class NtSchalter : NtCheck
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = Fenstermass.SystemSkala() * Draw.Faktor;
            float w = 40 * s, hgt = 22 * s;
            float y = (Height - hgt) / 2f;
            // Track of 40 by 22 units, 2 units from the right edge and centred vertically.
            RectangleF r = new RectangleF(Width - w - 2 * s, y, w, hgt);
            bool an = Checked;
            // A corner radius of half the height makes both ends fully round.
            using (GraphicsPath p = Draw.Round(r, hgt / 2f))
            {
                // The disabled fill takes priority over the on and off fills.
                using (SolidBrush f = new SolidBrush(!Enabled ? Color.FromArgb(80, Farben.Rand)
                                                   : an ? Farben.Akzent : Farben.Karte2))
                    g.FillPath(f, p);
                using (Pen pn = new Pen(Focused ? Farben.Text : (an ? Farben.Akzent : Farben.Rand), Focused ? 2f : 1.3f))
                    g.DrawPath(pn, p);
            }
            // The knob diameter is the track height minus 6 units, leaving a 3-unit gap. At s = 1
            // the knob is 16 px wide and sits 3 px into the track when off and 40 − 16 − 3 = 21 px
            // in when on.
            float d = hgt - 6 * s;
            float tx = an ? r.Right - d - 3 * s : r.Left + 3 * s;
            using (SolidBrush k = new SolidBrush(an ? Farben.Nacht : Farben.Text2))
                g.FillEllipse(k, tx, y + 3 * s, d, d);
            // The label is right-aligned in a box that ends 6 units before the track.
            TextRenderer.DrawText(g, an ? "An" : "Aus", Draw.Schrift(9f, true),
                new Rectangle(0, 0, (int)(r.Left - 6 * s), Height),
                Enabled ? (an ? Farben.Akzent : Farben.Text2) : Farben.Leise,
                TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    internal sealed class ReiterKnopf : NtButton
    {
        /// <summary>
        /// Aktiv is a plain field, so changing it does not repaint the button by itself.
        /// </summary>
        public bool Aktiv;
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float s = Fenstermass.SystemSkala() * Draw.Faktor;
            // Inactive tabs get the hover tint, which covers everything above the bottom 3-unit
            // strip kept for the underline.
            if (hover && !Aktiv)
                using (SolidBrush b = new SolidBrush(Color.FromArgb(28, Farben.Akzent)))
                    g.FillRectangle(b, 0, 0, Width, Height - 3 * s);
            TextRenderer.DrawText(g, Text, Font,
                new Rectangle(0, 0, Width, Height - (int)(3 * s)),
                Aktiv ? Farben.Text : Farben.Text2,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            // The underline is 3 units tall and inset 6 units on each side.
            if (Aktiv)
                using (SolidBrush o = new SolidBrush(Farben.Akzent))
                    g.FillRectangle(o, 6 * s, Height - 3 * s, Width - 12 * s, 3 * s);
            // The focus frame stops above the underline strip.
            if (Focused)
                using (Pen p = new Pen(Farben.Text, 1f))
                    g.DrawRectangle(p, 1, 1, Width - 3, Height - (int)(5 * s));
        }
    }
}
