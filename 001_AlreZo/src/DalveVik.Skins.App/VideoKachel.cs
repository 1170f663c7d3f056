/*
 * Paints one video tile as a rounded card. The top holds a 16:9 preview: the image scaled to fill
 * and cropped, or a gradient with a play triangle when no image is set. Below it come a title line
 * and a subline, and pill badges sit in the top-left corner. A click, Enter or Space raises
 * Waehlen, and a double click raises Spielen. The owner sets the public fields, which do not
 * repaint on change; only setting Text invalidates. The title and subline fonts are static, so all
 * tiles share them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Das Aussehen der Kachel im Videofinder: ein Vorschaubild im Kasten, darunter Titel und
// Unterzeile, und je nach Lage oben links eine „Läuft“-Marke und ein weiteres Schild.
namespace DalveVik.Skins.App
{
    internal sealed class VideoKachel : Control
    {
        public Image Bild;
        public bool Gewaehlt;
        public bool Laeuft;
        public bool Fehlt;
        public bool Katalog;
        public string Titel = "", Unter = "", Schild = "";
        /// <summary>
        /// The tile carries this payload for its owner and never reads it itself.
        /// </summary>
        public object Daten;
        public event EventHandler Waehlen, Spielen;

        public VideoKachel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                   | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            TabStop = true;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Text is another name for Titel; null becomes an empty string, so DrawText always gets a
        /// string.
        /// </summary>
        public override string Text { get { return Titel; } set { Titel = value ?? ""; Invalidate(); } }
        /// <summary>
        /// Static paint counter shared by all tiles and incremented with Interlocked in OnPaint.
        /// </summary>
        public static int Gemalt;
        private bool hover;
        private float S { get { return Fenstermass.SystemSkala() * Draw.Faktor; } }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        /// <summary>
        /// The first click of a double click already raises Waehlen here, so Spielen always comes
        /// after a selection.
        /// </summary>
        protected override void OnClick(EventArgs e) { Focus(); if (Waehlen != null) Waehlen(this, EventArgs.Empty); base.OnClick(e); }
        protected override void OnDoubleClick(EventArgs e) { if (Spielen != null) Spielen(this, EventArgs.Empty); base.OnDoubleClick(e); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Keys only select; no key raises Spielen.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { if (Waehlen != null) Waehlen(this, EventArgs.Empty); }
            base.OnKeyDown(e);
        }

        private static Font titelSchrift, unterSchrift;
        private static float schriftFaktor;
        /// <summary>
        /// Builds both shared fonts on the first paint, and again only when Draw.Faktor differs
        /// from the factor they were built with.
        /// </summary>
        private static void Schriften()
        {
            if (titelSchrift != null && schriftFaktor == Draw.Faktor) return;
            titelSchrift = Draw.Schrift(10f, true);
            unterSchrift = Draw.Schrift(8.5f, false);
            schriftFaktor = Draw.Faktor;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            System.Threading.Interlocked.Increment(ref Gemalt);
            Schriften();
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            float s = S;
            // The image height comes from the inner width. For example, Width 164 gives 160 × 9 /
            // 16 = 90 px of image.
            RectangleF r = new RectangleF(1.5f, 1.5f, Width - 4, Height - 4);
            float bildHoehe = (Width - 4) * 9f / 16f;   // das Bild füllt die Kachelbreite im Format 16:9, darunter folgen die Zeilen

            using (GraphicsPath p = Draw.Round(r, 10 * s))
            {
                using (SolidBrush f = new SolidBrush(Color.FromArgb(235, Farben.Karte)))
                    g.FillPath(f, p);

                // Clipping to the card path makes the image and hover tint follow the rounded top
                // corners.
                g.SetClip(p);
                RectangleF bild = new RectangleF(r.X, r.Y, r.Width, bildHoehe);
                if (Bild != null)
                {
                    // The card clip is saved and restored, so the image is also cut to the 16:9
                    // area while the hover tint below still uses only the card clip.
                    Region alt = g.Clip;
                    g.SetClip(bild, CombineMode.Intersect);
                    // Cover scaling with centring: a 1000 by 1000 image in a 160 by 90 area gives
                    // f = max(0.16, 0.09) = 0.16. It is drawn 160 by 160, shifted up by 35 px, and
                    // the clip crops it.
                    float f = Math.Max(bild.Width / Bild.Width, bild.Height / Bild.Height);   // ausfüllen, ohne zu verziehen
                    g.DrawImage(Bild, bild.X + (bild.Width - Bild.Width * f) / 2,
                                      bild.Y + (bild.Height - Bild.Height * f) / 2,
                                      Bild.Width * f, Bild.Height * f);
                    g.Clip = alt;
                }
                else
                {
                    // Without an image, a diagonal gradient and a translucent play triangle are
                    // drawn instead.
                    using (LinearGradientBrush b = new LinearGradientBrush(bild, Farben.Tief, Farben.Nacht, 60f))
                        g.FillRectangle(b, bild);
                    // Symbol: ein Dreieck
                    float cx = bild.X + bild.Width / 2, cy = bild.Y + bild.Height / 2;
                    // The triangle is 28 units tall, and its tip sits 14 units right of the
                    // centre.
                    float s2 = 14 * s;
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(160, Farben.Akzent)))
                        g.FillPolygon(b, new[] { new PointF(cx - s2 * 0.6f, cy - s2), new PointF(cx - s2 * 0.6f, cy + s2), new PointF(cx + s2, cy) });
                }
                if (hover)
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(30, Farben.AkzentHell)))
                        g.FillRectangle(b, bild);
                // The clip is reset before the border is drawn, because the border pen straddles
                // the path and would otherwise be cut in half.
                g.ResetClip();

                // Selection overrides hover and focus for the border colour, and it also adds a
                // wide translucent glow beneath the border.
                Color rand = Gewaehlt ? Farben.Akzent : (hover || Focused ? Farben.Akzent2 : Farben.Rand);
                if (Gewaehlt)
                    using (Pen b = new Pen(Color.FromArgb(70, Farben.Akzent), 6f * s))
                        g.DrawPath(b, p);
                using (Pen pn = new Pen(rand, Gewaehlt ? 2.2f * s : 1f))
                    g.DrawPath(pn, p);
            }

            // The title starts 6 units below the image, and the subline sits 21 units below the
            // title.
            float x = 10 * s, y = bildHoehe + 6 * s;
            TextRenderer.DrawText(g, Titel, titelSchrift,
                new Rectangle((int)x, (int)y, Width - (int)(2 * x), (int)(22 * s)),
                Farben.Text, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            // When Fehlt is set, the subline is drawn in a fixed yellow-orange instead of the
            // secondary text colour.
            TextRenderer.DrawText(g, Unter, unterSchrift,
                new Rectangle((int)x, (int)(y + 21 * s), Width - (int)(2 * x), (int)(18 * s)),
                Fehlt ? Color.FromArgb(255, 214, 120) : Farben.Text2,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

            // Marken oben links
            float bx = 8 * s;
            // Badges chain from left to right: each call returns the x of the next one, so Schild
            // sits after the Läuft badge when both are shown.
            if (Laeuft)
                bx = Schildchen(g, "Läuft", bx, Farben.Akzent, s);
            if (!string.IsNullOrEmpty(Schild))
                Schildchen(g, Schild, bx, Fehlt ? Color.FromArgb(255, 214, 120) : Farben.Akzent2, s);
        }

        /// <summary>Ein abgerundetes Schildchen links oben; gibt den Beginn des nächsten zurück.</summary>
        private float Schildchen(Graphics g, string t, float x, Color bg, float s)
        {
            // The badge is as wide as the measured text plus 10 units, 20 units tall and 8 units
            // from the top. At s = 1, text 40 px wide gives a 50 px badge, and the next badge
            // starts at x + 56.
            using (Font f = Draw.Schrift(8f, true))
            {
                Size z = TextRenderer.MeasureText(t, f);
                RectangleF r = new RectangleF(x, 8 * s, z.Width + 10 * s, 20 * s);
                using (GraphicsPath p = Draw.Round(r, 10 * s))
                    using (SolidBrush b = new SolidBrush(bg))
                        g.FillPath(b, p);
                TextRenderer.DrawText(g, t, f, Rectangle.Round(r),
                    Farben.Nacht, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return r.Right + 6 * s;
            }
        }
    }
}
