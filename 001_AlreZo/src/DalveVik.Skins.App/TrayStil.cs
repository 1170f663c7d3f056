/*
 * Gives the tray context menu its look. Anwenden installs TrayRenderer, sets colours, font and
 * spacing, and hooks the Opened and SizeChanged events so the corners are rounded whenever the
 * menu is shown. Eintrag and Trenner style single items, and Eintrag takes its icons from Symbol,
 * which draws each icon once and caches it by name. Every size goes through R, so the menu follows
 * one scale factor. That factor is read lazily from the system on first use and kept. The corner
 * radius is shared by the window shape and the painted border, so both bend the same way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    /// <summary>
    /// Aussehen des Tray-Menüs: Karten-Ton wie die Oberfläche, Akzent-Leisten
    /// links, weiche Gruppen mit Symbolen — und RUNDE Ecken (per DWM, sonst
    /// echte Fensterform per Region; gemalter Rand passend mitgerundet).
    /// </summary>
    internal static class TrayStil
    {
        /// <summary>Skala des Menüs: das Oberflächenmaß des Systems, mindestens 1.</summary>
        internal static float Skala
        {
            get
            {
                // A value of zero or below means the scale has not been read yet. The first read
                // stores at least 1, so a system factor below 1 still gives 1. If the read throws,
                // the scale falls back to 1. The field is assigned only here, so the value stays
                // fixed once it is set.
                if (skala <= 0f)
                {
                    try { skala = Math.Max(1f, Fenstermass.SystemSkala()); }
                    catch { skala = 1f; }
                }
                return skala;
            }
        }
        /// <summary>
        /// Converts a design size in unscaled pixels to device pixels. Math.Round rounds halves to
        /// even: at scale 1.5, R(16) gives 24, R(3) gives 4.5 and rounds to 4, and R(1.5f) gives 2.
        /// </summary>
        internal static int R(float v) { return (int)Math.Round(v * Skala); }
        /// <summary>
        /// The corner radius in device pixels, for example 12 at scale 1.5. The window region and
        /// TrayRenderer's border both use it.
        /// </summary>
        internal static int Radius { get { return R(TrayRadius); } }
        private static float skala = -1f;

        // DWM Fenster-Ecken (Windows 11).
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int wert, int groesse);
        /// <summary>
        /// The value passed to the DWM corner attribute to ask for rounded corners.
        /// </summary>
        private const int DWMWCP_ROUND = 2;

        // GDI-Region: Rundung, wo DWM nicht rundet.
        [DllImport("gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr h);

        internal const float TrayRadius = 8f;

        /// <summary>
        /// Holds one bitmap per symbol name for the life of the process. Entries are never removed,
        /// so all items that use the same name share one Bitmap instance.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> symbole = new Dictionary<string, Bitmap>();

        /// <summary>Setzt Renderer, Farben, Schrift und Abstände des Menüs;
        /// die Ecken werden beim Aufklappen gerundet.</summary>
        public static void Anwenden(ContextMenuStrip m)
        {
            m.Renderer = new TrayRenderer();
            // The image column is kept so icons have room. The check column is dropped, and
            // TrayRenderer paints nothing in the image margin, so the column blends into the
            // background.
            m.ShowImageMargin = true;
            m.ShowCheckMargin = false;
            m.BackColor = Farben.Karte;
            m.ForeColor = Farben.Text;
            m.Font = new Font("Segoe UI", 9.75f);
            // Matches the R(16) square bitmaps that Symbol draws, so SizeToFit does not rescale
            // them.
            m.ImageScalingSize = new Size(R(16), R(16));
            m.Padding = new Padding(R(4), R(6), R(4), R(6));
            m.DropShadowEnabled = true;
            // Die Ecken hängen am Aufklappen.
            m.Opened += delegate(object s, EventArgs e) { Ecken(m); };
            // Größenänderung bei sichtbarem Menü: Ecken nachziehen.
            m.SizeChanged += delegate(object s, EventArgs e) { if (m.Visible) Ecken(m); };
        }

        /// <summary>
        /// Styles only ToolStripMenuItem instances; any other item type comes back unchanged.
        /// Returning the same typed item lets calls be nested where an item is created. A null
        /// symbol leaves the existing image as it is. A header (kopf) gets the light accent colour
        /// and a semibold font, and each call creates a new Font.
        /// </summary>
        public static T Eintrag<T>(T i, string symbol, bool kopf = false) where T : ToolStripItem
        {
            var a = i as ToolStripMenuItem;
            if (a != null)
            {
                if (symbol != null) a.Image = Symbol(symbol);
                a.ImageScaling = ToolStripItemImageScaling.SizeToFit;
                a.Padding = new Padding(R(2), R(5), R(14), R(5));
                a.ForeColor = kopf ? Farben.AkzentHell : Farben.Text;
                if (kopf) a.Font = new Font("Segoe UI Semibold", 9.75f);
            }
            return i;
        }

        /// <summary>
        /// Only adds vertical space around the separator. The short inset line itself is drawn by
        /// OnRenderSeparator.
        /// </summary>
        public static ToolStripSeparator Trenner()
        {
            // Weich, mittig inset — statt eines Balkens quer durch das Menü.
            return new ToolStripSeparator { Margin = new Padding(0, R(3), 0, R(3)) };
        }

        /// <summary>Gezeichnetes Symbol in der Akzentfarbe, je Name einmal
        /// erzeugt und gemerkt.</summary>
        internal static Bitmap Symbol(string name)
        {
            Bitmap b;
            // A cache hit returns the same Bitmap that earlier calls received.
            if (symbole.TryGetValue(name, out b)) return b;
            // All shapes are laid out on a 16-unit grid and multiplied by px/16. That factor
            // follows the rounded pixel size rather than Skala itself: at Skala 1.1, px is
            // round(17.6) = 18, so shapes scale by 1.125 and fill the bitmap.
            int px = R(16);
            // Premultiplied ARGB, cleared to transparent, so only the drawn strokes and fills are
            // visible against the menu.
            b = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                float skala = px / 16f;
                using (Pen p = new Pen(Farben.Akzent, 1.6f * skala))
                using (SolidBrush soli = new SolidBrush(Farben.Akzent))
                {
                    p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                    Func<float, float, PointF> P = delegate(float x, float y) { return new PointF(x * skala, y * skala); };
                    // Any name not listed, including a misspelt one, falls through to the info
                    // sign.
                    switch (name)
                    {
                        case "oeffnen":
                            g.DrawRectangle(p, 2 * skala, 3 * skala, 12 * skala, 10 * skala);
                            g.DrawLine(p, P(2, 6), P(14, 6));
                            break;
                        case "pause":
                            g.FillRectangle(soli, 4 * skala, 3 * skala, 3 * skala, 10 * skala);
                            g.FillRectangle(soli, 9 * skala, 3 * skala, 3 * skala, 10 * skala);
                            break;
                        case "weiter":
                            g.FillPolygon(soli, new[] { P(5, 3), P(13, 8), P(5, 13) });
                            break;
                        case "tonan":
                        case "tonaus":
                            // Both sound states share this speaker body; only the marks to its
                            // right differ.
                            g.FillPolygon(soli, new[] { P(2, 6), P(5, 6), P(9, 3), P(9, 13), P(5, 10), P(2, 10) });
                            if (name == "tonan")
                            {
                                // A start of -55° and a sweep of 110° keep each arc on the right
                                // side of its ellipse, giving two nested sound waves.
                                g.DrawArc(p, 7 * skala, 5 * skala, 5 * skala, 6 * skala, -55, 110);
                                g.DrawArc(p, 7 * skala, 2.5f * skala, 8 * skala, 11 * skala, -55, 110);
                            }
                            else
                            {
                                // Kreuz für stumm
                                g.DrawLine(p, P(11, 6), P(15, 10));
                                g.DrawLine(p, P(15, 6), P(11, 10));
                            }
                            break;
                        case "naechstes":
                            g.FillPolygon(soli, new[] { P(3, 3), P(10, 8), P(3, 13) });
                            g.FillRectangle(soli, 11 * skala, 3 * skala, 2.4f * skala, 10 * skala);
                            break;
                        case "symbole":
                            // vier kleine zusammengehörige Quadrate
                            foreach (float dx in new[] { 2.5f, 9f })
                                foreach (float dy in new[] { 2.5f, 9f })
                                    g.DrawRectangle(p, dx * skala, dy * skala, 4.5f * skala, 4.5f * skala);
                            break;
                        case "stopp":
                            using (GraphicsPath path = Draw.Round(new RectangleF(3.5f * skala, 3.5f * skala, 9 * skala, 9 * skala), 1.8f * skala))
                                g.FillPath(soli, path);
                            break;
                        case "beenden":
                            // GDI+ measures angles clockwise from the x-axis. Starting at -60° and
                            // sweeping 300° ends at 240°, the same as -120°. That leaves a 60° gap
                            // centred on -90°, the top, and the vertical line below runs through
                            // that gap.
                            g.DrawArc(p, 2.5f * skala, 3 * skala, 11 * skala, 11 * skala, -60, 300);
                            g.DrawLine(p, P(8, 1.8f), P(8, 7.5f));
                            break;
                        default: // sonstige: Info-Zeichen (Kreis, Punkt, Strich)
                            g.DrawEllipse(p, 2 * skala, 2 * skala, 12 * skala, 12 * skala);
                            g.FillEllipse(soli, 7.1f * skala, 4.2f * skala, 1.8f * skala, 1.8f * skala);
                            g.DrawLine(p, P(8, 7.5f), P(8, 11.5f));
                            break;
                    }
                }
            }
            // Only a finished bitmap is stored, so later calls never see a partly drawn one.
            symbole[name] = b;
            return b;
        }

        /// <summary>
        /// Tries DWM corner rounding first. If that fails, it clips the window to a rounded GDI
        /// region. The outcome is recorded in LetzteEcken, and any exception is caught and recorded
        /// there as well.
        /// </summary>
        private static void Ecken(ContextMenuStrip m)
        {
            try
            {
                // The window handle is needed for both paths. Without one, the method returns and
                // leaves LetzteEcken unchanged.
                if (!m.IsHandleCreated) return;
                // Zuerst DWM (Attribut 33: Ecken-Wunsch) versuchen.
                int wert = DWMWCP_ROUND;
                int hr = -1;
                // Passes 4 bytes, the size of an int. A failed DLL load or entry-point lookup
                // throws, and the catch turns that into the region fallback.
                try { hr = DwmSetWindowAttribute(m.Handle, 33, ref wert, 4); }
                catch { hr = -1; }
                // A non-negative HRESULT means success.
                if (hr >= 0)
                {
                    // eine Region würde die DWM-Ecken verdecken
                    m.Region = null;
                    LetzteEcken = "dwm-rund";
                    return;
                }
                // The previous region is kept so it can be disposed once the new one is in place.
                Region vorher = m.Region;
                // CreateRoundRectRgn takes the corner ellipse's width and height, so the diameter
                // is twice the radius: 24 for a radius of 12.
                IntPtr h = RundRegion(m.Width, m.Height, Radius * 2);
                if (h == IntPtr.Zero)
                {
                    LetzteEcken = "eckig (keine region)";
                    return;
                }
                // The GDI handle is deleted in every case after FromHrgn, even if assigning the
                // region throws.
                try { m.Region = Region.FromHrgn(h); }
                finally { DeleteObject(h); }
                if (vorher != null) vorher.Dispose();
                LetzteEcken = "region-rund";
            }
            catch (Exception ex)
            {
                LetzteEcken = "fehler " + ex.GetType().Name;
            }
        }
        /// <summary>
        /// The text of the last corner outcome: empty before the first attempt, then "dwm-rund",
        /// "region-rund", "eckig (keine region)" or "fehler" followed by the exception type name.
        /// </summary>
        internal static string LetzteEcken = "";

        /// <summary>
        /// The region spans from the origin to w+1 and h+1 because GDI treats the right and bottom
        /// edges of a region as exclusive.
        /// </summary>
        private static IntPtr RundRegion(int w, int h, int d) { return CreateRoundRectRgn(0, 0, w + 1, h + 1, d, d); }
    }

    internal sealed class TrayRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Turns off the base renderer's own rounded edges so they do not clash with the custom
        /// border and window shape.
        /// </summary>
        public TrayRenderer() { RoundedEdges = false; }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // One vertical gradient over the whole strip, from Karte2 at the top to Nacht at the
            // bottom.
            Rectangle b = new Rectangle(Point.Empty, e.ToolStrip.Size);
            using (LinearGradientBrush br = new LinearGradientBrush(b, Farben.Karte2, Farben.Nacht, LinearGradientMode.Vertical))
                e.Graphics.FillRectangle(br, b);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset puts the 1-pixel pen on pixel centres, and the width and
            // height minus 1.5 keep the right and bottom strokes inside the window. The shared
            // Radius makes the line follow the region's rounded clip.
            using (GraphicsPath path = Draw.Round(new RectangleF(0.5f, 0.5f, e.ToolStrip.Width - 1.5f, e.ToolStrip.Height - 1.5f), TrayStil.Radius))
            using (Pen p = new Pen(Color.FromArgb(150, Farben.Akzent), 1f))
                g.DrawPath(p, path);
        }

        /// <summary>
        /// Left empty on purpose, which suppresses the base renderer's image-margin gradient.
        /// </summary>
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            // keine getrennte Bildspalte -> ruhiger Kartengrund
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Unselected items paint no background and show the strip gradient.
            if (!e.Item.Selected) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Auswahl innerhalb einer Kante links und rechts.
            int kante = TrayStil.R(3);
            // The highlight leaves kante pixels free on both sides and 1 pixel at top and bottom.
            // At scale 1, a 200×30 item gets a highlight at x 3, y 1, size 194×28.
            RectangleF r = new RectangleF(kante, 1, e.Item.Width - 2 * kante, e.Item.Height - 2);
            // A selected but disabled item gets only a faint outline, alpha 90, with no fill and
            // no bar.
            if (!e.Item.Enabled)
            {
                // Eintrag inaktiv: nur ein gedämpfter Rand.
                using (GraphicsPath path = Draw.Round(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f), TrayStil.R(5)))
                using (Pen p = new Pen(Color.FromArgb(90, Farben.Akzent), 1f))
                    g.DrawPath(p, path);
                return;
            }
            // Eintrag aktiv: volle Fläche
            using (GraphicsPath path = Draw.Round(r, TrayStil.R(5)))
            using (SolidBrush soli = new SolidBrush(Farben.Tief))
                g.FillPath(soli, path);
            // Akzent-Leiste links breit, am Rand weich beendet.
            using (SolidBrush br = new SolidBrush(Farben.Akzent))
            using (GraphicsPath leiste = Draw.Round(new RectangleF(r.X + TrayStil.R(2), r.Y + TrayStil.R(5), TrayStil.R(3), r.Height - TrayStil.R(10)), TrayStil.R(1.5f)))
                g.FillPath(br, leiste);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled text uses Leise, selected text is white, and all other text keeps the
            // item's own colour, which is the accent colour for headers.
            Color c = !e.Item.Enabled ? Farben.Leise : (e.Item.Selected ? Color.White : e.Item.ForeColor);
            // Text senkrecht mittig, einzeilig, sichtbar gekürzt mit …
            Rectangle r = e.TextRectangle;
            // The text box starts where the base layout put the text and spans the full item
            // height. It ends R(6) before the item's right edge and is at least 1 pixel wide. For
            // example, text at x 30 in a 200-wide item at scale 1 gets width 164.
            Rectangle z = new Rectangle(r.X, 0, Math.Max(1, e.Item.Width - r.X - TrayStil.R(6)), e.Item.Height);
            // The Bottom flag is removed so VerticalCenter takes effect. SingleLine and
            // EndEllipsis cut overlong labels with "…".
            TextFormatFlags fmt = (e.TextFormat & ~TextFormatFlags.Bottom)
                | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, z, c, fmt);
        }

        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
        {
            if (e.Image == null) return;
            Graphics g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // senkrecht zur Zeilenmitte legen
            Rectangle r = e.ImageRectangle;
            // Re-centres the image vertically within the item, whatever y the base layout chose.
            r.Y = (e.Item.Height - r.Height) / 2;
            if (e.Item.Enabled) g.DrawImage(e.Image, r);
            else
            {
                // Matrix33 scales alpha, so disabled icons are drawn at 40% opacity.
                ColorMatrix cm = new ColorMatrix { Matrix33 = 0.4f };
                using (ImageAttributes ia = new ImageAttributes())
                {
                    ia.SetColorMatrix(cm);
                    g.DrawImage(e.Image, r, 0, 0, e.Image.Width, e.Image.Height, GraphicsUnit.Pixel, ia);
                }
            }
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // zart, mittig inset
            int y = e.Item.Height / 2;
            // The separator line stops R(12) short of both edges.
            int inset = TrayStil.R(12);
            using (Pen p = new Pen(Color.FromArgb(160, Farben.Rand)))
                e.Graphics.DrawLine(p, inset, y, e.Item.Width - inset, y);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // Sets the submenu arrow colour before the base class draws the arrow.
            e.ArrowColor = Farben.Akzent;
            base.OnRenderArrow(e);
        }
    }
}
