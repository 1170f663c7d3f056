/*
 * Three owner-drawn controls for the dark look, each turning on user painting with double
 * buffering and drawing antialiased rounded paths from Draw.Round in OnPaint. Sizes are in points
 * multiplied by a scale read from Fenstermass and Draw.Faktor on each paint. NtButton and NtCheck
 * keep a hover flag and repaint on hover, focus and enabled changes so their colors follow those
 * states, while NtProgress repaints whenever Value is set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Gemalte Grundsteuerelemente für App und Setup.
//   • NtButton: runder Knopf; Primary in Akzentfarbe mit dunkler Schrift, sonst dunkel mit Rand.
//   • NtCheck: Kästchen (oder Kreis, wenn Rund) mit Text, darunter eine leise Unterzeile.
//   • NtProgress: schmale runde Leiste, gefüllt bis Value Prozent.
namespace DalveVik.Skins
{
    internal class NtButton : Button
    {
        /// <summary>
        /// A plain field, so changing it on a shown button does not repaint by itself.
        /// </summary>
        public bool Primary;
        protected bool hover;

        public NtButton()
        {
            // SupportsTransparentBackColor is what allows the transparent BackColor set below.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
            ForeColor = Farben.Text;
            Font = Draw.Schrift(10f, true);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Recomputed each time it is read, so every paint uses the current scale.
        /// </summary>
        private static float S => Fenstermass.SystemSkala() * Draw.Faktor;

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Hover only counts while the button is enabled.
            bool an = Enabled && hover;
            Color fond = Primary ? (an ? Farben.AkzentHell : Farben.Akzent) : (an ? Farben.Tief : Farben.Karte2);
            // A disabled button keeps its hue at alpha 110 of 255.
            if (!Enabled) fond = Color.FromArgb(110, fond);
            // Inset by 1 pixel and 3 pixels narrower, so a border pen up to 1.8 wide stays inside
            // the control; the corner radius is 8 points.
            using (GraphicsPath p = Draw.Round(new RectangleF(1, 1, Width - 3, Height - 3), 8 * S))
            {
                using (SolidBrush f = new SolidBrush(fond))
                    g.FillPath(f, p);
                // Focus wins with a 1.8-wide text-colored border; otherwise primary or hovered
                // buttons get the accent and the rest get the plain frame color.
                using (Pen r = new Pen(Focused ? Farben.Text : (Primary || an ? Farben.Akzent : Farben.Rand), Focused ? 1.8f : 1.2f))
                    g.DrawPath(r, p);
            }
            // Dark text on the accent fill for Primary, muted text when disabled; NoPrefix shows
            // an ampersand as itself.
            TextRenderer.DrawText(g, Text, Font, ClientRectangle,
                !Enabled ? Farben.Leise : (Primary ? Farben.Nacht : Farben.Text),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    internal class NtCheck : CheckBox
    {
        /// <summary>
        /// Null or empty means no second line, and the box and text are then centered in the full
        /// height.
        /// </summary>
        public string Sub;
        public bool Rund;
        private bool hover;

        public NtCheck()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = Farben.Text;
            Font = Draw.Schrift(10f);
            Cursor = Cursors.Hand;
        }

        private static float S => Fenstermass.SystemSkala() * Draw.Faktor;

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // k is the box side of 18 points, for example 27 pixels at scale 1.5.
            float s = S, k = 18 * s;
            bool unter = !string.IsNullOrEmpty(Sub);
            // Ohne Unterzeile steht alles mittig, mit ihr oben.
            float zeile = unter ? 24 * s : Height;
            // The box is centered in the first line: with a sub line zeile is 24 points and the
            // box top lands at (24 - 18) / 2 = 3 points.
            RectangleF box = new RectangleF(2 * s, (zeile - k) / 2, k, k);
            Color rand = !Enabled ? Farben.Rand : (Checked || hover || Focused ? Farben.Akzent : Farben.Rand);
            using (GraphicsPath p = Draw.Round(box, Rund ? k / 2 : 4 * s))
            {
                // Only a checked, enabled square box is filled with the accent; a round box stays
                // dark and gets a dot instead.
                using (SolidBrush f = new SolidBrush(Checked && !Rund && Enabled ? Farben.Akzent : Farben.Karte2))
                    g.FillPath(f, p);
                using (Pen r = new Pen(Focused ? Farben.Text : rand, Focused ? 1.8f : 1.3f))
                    g.DrawPath(r, p);
            }
            // The dot is inset 5 points on each side, giving a diameter of 18 - 10 = 8 points.
            if (Checked && Rund)
                using (SolidBrush b = new SolidBrush(Enabled ? Farben.Akzent : Farben.Leise))
                    g.FillEllipse(b, box.X + 5 * s, box.Y + 5 * s, k - 10 * s, k - 10 * s);
            else if (Checked)
                using (Pen h = new Pen(Enabled ? Farben.Nacht : Farben.Leise, 2f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(h, new[] { new PointF(box.X + k * 0.22f, box.Y + k * 0.52f),
                                           new PointF(box.X + k * 0.42f, box.Y + k * 0.72f),
                                           new PointF(box.X + k * 0.78f, box.Y + k * 0.3f) });
            // Text starts 10 points right of the box and is cut with an ellipsis at the right
            // edge.
            int x = (int)(box.Right + 10 * s);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x, (int)zeile),
                Enabled ? Farben.Text : Farben.Leise,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // The sub line wraps in an 8.5-point font in the area below zeile, and that font is
            // disposed after drawing.
            if (unter)
                using (Font f = Draw.Schrift(8.5f))
                    TextRenderer.DrawText(g, Sub, f, new Rectangle(x, (int)zeile, Width - x, Height - (int)zeile),
                        Enabled ? Farben.Leise : Farben.Rand,
                        TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        }
    }

    internal sealed class NtProgress : Control
    {
        private int wert;

        public NtProgress()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        public int Value
        {
            get { return wert; }
            // Clamped to 0 to 100, so 130 becomes 100 and -5 becomes 0; each set repaints, even
            // with an unchanged value.
            set { wert = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF r = new RectangleF(0, 0, Width - 1, Height - 1);
            // A radius of half the height gives a pill-shaped track.
            using (GraphicsPath p = Draw.Round(r, r.Height / 2))
            using (SolidBrush b = new SolidBrush(Farben.Karte2))
            using (Pen rand = new Pen(Farben.Rand, 1f))
            {
                g.FillPath(b, p);
                g.DrawPath(rand, p);
            }
            // At 0 only the empty track is drawn.
            if (wert <= 0) return;
            // The fill is at least as wide as it is high so its rounded ends stay whole: width 201
            // and height 9 at 2 percent give about 4 pixels, widened to 8.
            using (GraphicsPath p = Draw.Round(new RectangleF(0, 0, Math.Max(r.Height, r.Width * wert / 100f), r.Height), r.Height / 2))
            using (SolidBrush b = new SolidBrush(Farben.Akzent))
                g.FillPath(b, p);
        }
    }
}
