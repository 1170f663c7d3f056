/*
 * Holds shared picture settings and the math that turns them into draw geometry and a color
 * matrix. BildAnpassung stores fit mode and alignment; BildFarbe stores color sliders, mirroring
 * and free zoom/position. Both keep their settings in volatile static fields and raise a Stand
 * counter with Interlocked on every change, so readers can spot new settings by comparing counts.
 * BildAnpassung.Rechnen combines mode, alignment and BildFarbe's zoom and position into a source
 * crop in 0..1 fractions plus a target pixel rectangle. BildFarbe.Matrix builds a 3x4 color
 * matrix, and VordergrundArt judges whether a window fills its monitor.
 */
using System;

namespace DalveVik.Skins
{
    public static class BildAnpassung
    {
        /// <summary>
        /// Modi and ModusText are parallel arrays with the same index; Lagen pairs the same way
        /// with HText and VText.
        /// </summary>
        public static readonly string[] Modi = { "fuellen", "einpassen", "strecken", "original", "frei" };
        public static readonly string[] ModusText = { "Füllen (zuschneiden)", "Einpassen (Ränder)", "Strecken", "Zentriert (Originalgröße)", "Frei (Zoom und Position)" };
        public static readonly string[] Lagen = { "anfang", "mitte", "ende" };
        public static readonly string[] HText = { "Links", "Mitte", "Rechts" };
        public static readonly string[] VText = { "Oben", "Mitte", "Unten" };

        private static volatile string modus = "einpassen";
        private static volatile string lageH = "mitte", lageV = "mitte";

        /// <summary>
        /// Change counter, raised by Setzen here and also by BildFarbe.FreiSetzen, because free
        /// zoom and position change the geometry too.
        /// </summary>
        public static int Stand;
        public static string Modus => modus;
        public static string LageH => lageH;
        public static string LageV => lageV;

        /// <summary>
        /// Unknown or null values fall back to "einpassen" or "mitte" instead of failing.
        /// </summary>
        public static string ModusPruefen(string m) => Array.IndexOf(Modi, m) < 0 ? "einpassen" : m;
        public static string LagePruefen(string l) => Array.IndexOf(Lagen, l) < 0 ? "mitte" : l;

        public const int TempoMin = 25;
        public const int TempoMax = 200;

        /// <summary>
        /// Zero or negative means the default 100; anything else is clamped to 25..200, so 300
        /// gives 200 and 10 gives 25.
        /// </summary>
        public static int TempoPruefen(int p) => p <= 0 ? 100 : Math.Max(TempoMin, Math.Min(TempoMax, p));

        public static void Setzen(string m, string h, string v)
        {
            modus = ModusPruefen(m);
            lageH = LagePruefen(h);
            lageV = LagePruefen(v);
            System.Threading.Interlocked.Increment(ref Stand);
        }

        /// <summary>
        /// The share of free space placed before the image: anfang 0, mitte 0.5, ende 1.
        /// </summary>
        private static float Faktor(string lage) => lage == "anfang" ? 0f : lage == "ende" ? 1f : 0.5f;

        /// <summary>
        /// Takes zoom and position from the current BildFarbe settings.
        /// </summary>
        public static BildRechnung Rechnen(string m, string h, string v, int qb, int qh, int cb, int ch)
            => Rechnen(m, h, v, qb, qh, cb, ch, BildFarbe.Zoom, BildFarbe.PosX, BildFarbe.PosY);

        /// <summary>
        /// Fits a qb×qh image into a cb×ch area. L/T/R/B are the visible part of the image as
        /// fractions and X/Y/W/H the pixel rectangle it is drawn into. Any non-positive size
        /// returns the full-area default without Bekannt.
        /// </summary>
        public static BildRechnung Rechnen(string m, string h, string v, int qb, int qh, int cb, int ch, int zoom, int posX, int posY)
        {
            var sonst = new BildRechnung { L = 0f, T = 0f, R = 1f, B = 1f, X = 0, Y = 0, W = Math.Max(1, cb), H = Math.Max(1, ch), QuelleW = Math.Max(1, cb), QuelleH = Math.Max(1, ch), Voll = true };
            if (qb <= 0 || qh <= 0 || cb <= 0 || ch <= 0) return sonst;
            var a = sonst; a.Bekannt = true;
            var fx = Faktor(LagePruefen(h));
            var fy = Faktor(LagePruefen(v));
            switch (ModusPruefen(m))
            {
                case "fuellen":
                {
                    // Scales by the larger ratio so the image covers the area; uw/uh are the
                    // visible fractions. Example 1600×900 into 800×800: s≈0.889, uw=0.5625, and
                    // with mitte L=0.21875, R=0.78125.
                    var s = Math.Max((double)cb / qb, (double)ch / qh);
                    var uw = Math.Min(1, cb / s / qb);
                    var uh = Math.Min(1, ch / s / qh);
                    a.L = (float)(fx * (1 - uw)); a.R = (float)(a.L + uw);
                    a.T = (float)(fy * (1 - uh)); a.B = (float)(a.T + uh);
                    break;
                }
                case "strecken":
                {
                    // bj is the height that keeps the image aspect at full area width, computed in
                    // long to avoid overflow. Example 1600×900 into 800×800: bj=450≤800, so W=800,
                    // H=450.
                    var bj = (long)cb * qh / qb;
                    if (bj <= ch) { a.QuelleW = cb; a.QuelleH = (int)Math.Max(1, bj); }
                    else { a.QuelleH = ch; a.QuelleW = (int)Math.Max(1, (long)ch * qb / qh); }
                    a.W = a.QuelleW; a.H = a.QuelleH;
                    break;
                }
                case "frei":
                {
                    // The base scale is the same as fuellen, so zoom 100 covers the area exactly;
                    // higher zoom enlarges beyond it.
                    var s = Math.Max((double)cb / qb, (double)ch / qh) * BildFarbe.ZoomPruefen(zoom) / 100.0;
                    var dw = qb * s;                       // gewünschte Größe des Bildes auf dem Monitor
                    var dh = qh * s;
                    // Position -100..100 shifts the image by up to half the size difference, and 0
                    // centers it. Example cb 1000, dw 1500: posX 100 gives px 0 (left edge
                    // aligned), and -100 gives -500 (right edge aligned).
                    var px = (cb - dw) / 2.0 + BildFarbe.PosPruefen(posX) / 100.0 * Math.Abs(cb - dw) / 2.0;
                    var py = (ch - dh) / 2.0 + BildFarbe.PosPruefen(posY) / 100.0 * Math.Abs(ch - dh) / 2.0;
                    // Clips the placed image to the area; the crop fractions below are the clipped
                    // part relative to the image origin and size.
                    var links = Math.Max(0, px);
                    var rechts = Math.Min(cb, px + dw);
                    var oben = Math.Max(0, py);
                    var unten = Math.Min(ch, py + dh);
                    var x = (int)Math.Round(links);
                    var y = (int)Math.Round(oben);
                    var w = Math.Max(1, (int)Math.Round(rechts) - x);
                    var hh = Math.Max(1, (int)Math.Round(unten) - y);
                    a.X = x; a.Y = y;
                    // Math.Min(x, cb-1) keeps W at least 1 even when x rounds to the area edge.
                    a.W = Math.Min(w, cb - Math.Min(x, cb - 1));
                    a.H = Math.Min(hh, ch - Math.Min(y, ch - 1));
                    a.L = (float)Math.Max(0, (links - px) / dw);
                    a.R = (float)Math.Min(1, (rechts - px) / dw);
                    a.T = (float)Math.Max(0, (oben - py) / dh);
                    a.B = (float)Math.Min(1, (unten - py) / dh);
                    // Keeps the crop non-empty when the image lies entirely outside the area.
                    if (a.R <= a.L) a.R = Math.Min(1, a.L + 0.001f);
                    if (a.B <= a.T) a.B = Math.Min(1, a.T + 0.001f);
                    a.Voll = a.X == 0 && a.Y == 0 && a.W == cb && a.H == ch;
                    break;
                }
                case "original":
                {
                    // so groß wie das Bild selbst gezeichnet; ist das Bild größer, wird es beschnitten
                    if (qb > cb)
                    {
                        // Example cb 1000, qb 2000 with ende: u=0.5, so L=0.5 and R=1 and the
                        // right half is shown.
                        var u = (double)cb / qb;
                        a.L = (float)(fx * (1 - u)); a.R = (float)(a.L + u);
                        a.W = cb; a.X = 0;
                    }
                    else { a.W = qb; a.X = (int)Math.Round(fx * (cb - qb)); }
                    if (qh > ch)
                    {
                        var u = (double)ch / qh;
                        a.T = (float)(fy * (1 - u)); a.B = (float)(a.T + u);
                        a.H = ch; a.Y = 0;
                    }
                    else { a.H = qh; a.Y = (int)Math.Round(fy * (ch - qh)); }
                    a.Voll = a.X == 0 && a.Y == 0 && a.W == cb && a.H == ch;
                    break;
                }
                default: // einpassen
                {
                    // The smaller ratio makes the whole image fit, and alignment splits the
                    // leftover space. Example 1600×900 into 800×800: s=0.5, W=800, H=450, and with
                    // mitte Y=175.
                    var s = Math.Min((double)cb / qb, (double)ch / qh);
                    var w = (int)Math.Max(1, Math.Round(qb * s));
                    var hh = (int)Math.Max(1, Math.Round(qh * s));
                    // Guards against rounding past the area size.
                    w = Math.Min(w, cb); hh = Math.Min(hh, ch);
                    a.W = w; a.H = hh;
                    a.X = (int)Math.Round(fx * (cb - w));
                    a.Y = (int)Math.Round(fy * (ch - hh));
                    a.Voll = a.X == 0 && a.Y == 0 && w == cb && hh == ch;
                    break;
                }
            }
            return a;
        }
    }

    public static class VordergrundArt
    {
        /// <summary>
        /// Window classes that Fokus never treats as a foreground application.
        /// </summary>
        private static readonly string[] Shell = { "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
            "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland", "Windows.UI.Core.CoreWindow",
            "XamlExplorerHostIslandWindow", "MultitaskingViewFrame", "ForegroundStaging", "TaskListThumbnailWnd",
            "#32768", "SysShadow" };

        /// <summary>
        /// A window covering the whole monitor and not zoomed is "vollbild"; a zoomed one is
        /// "maximiert" if the monitor has area. Otherwise overlap decides: at least 99% is
        /// vollbild, at least 90% is maximiert. Example 1920×1040 on 1920×1080 is about 96%, so
        /// maximiert.
        /// </summary>
        public static string Rechnen(int l, int t, int r, int b, int ml, int mt, int mr, int mb, bool zoomed)
        {
            if (l <= ml && t <= mt && r >= mr && b >= mb && !zoomed) return "vollbild";
            long monitorflaeche = (long)Math.Max(0, mr - ml) * Math.Max(0, mb - mt);
            if (monitorflaeche <= 0) return "nichts";
            var s = (long)Math.Max(0, Math.Min(r, mr) - Math.Max(l, ml)) * Math.Max(0, Math.Min(b, mb) - Math.Max(t, mt));
            if (zoomed) return "maximiert";
            if (s * 100 >= monitorflaeche * 99) return "vollbild";
            if (s * 10 >= monitorflaeche * 9) return "maximiert";
            return "nichts";
        }

        /// <summary>
        /// True only for a visible, non-minimized, non-tool window that isn't our own, has a
        /// non-empty class outside Shell and not starting with "DalveVik", and is at least 200×120.
        /// </summary>
        public static bool Fokus(string klasse, bool eigen, bool sichtbar, bool minimiert, bool werkzeug, int w, int h)
        {
            if (eigen || !sichtbar || minimiert || werkzeug) return false;
            klasse = klasse ?? "";
            if (klasse.Length == 0 || Array.IndexOf(Shell, klasse) >= 0) return false;
            if (klasse.StartsWith("DalveVik", StringComparison.Ordinal)) return false;
            return w >= 200 && h >= 120;
        }
    }

    public static class BildFarbe
    {
        /// <summary>
        /// Brightness, contrast and saturation use -100..100; hue uses -180..180 degrees.
        /// </summary>
        public const int ReglerMin = -100, ReglerMax = 100, FarbtonMin = -180, FarbtonMax = 180;

        private static volatile int hell, kontrast, saettigung, farbton;
        private static volatile int zoom = 100, posX, posY;
        private static volatile bool spiegelH, spiegelV;
        public static int Stand;

        /// <summary>
        /// Rec. 709 luma weights, used by the saturation step.
        /// </summary>
        private const float Lr = 0.2126f, Lg = 0.7152f, Lb = 0.0722f;

        public static int Helligkeit => hell;
        public static int Kontrast => kontrast;
        public static int Saettigung => saettigung;
        public static int Farbton => farbton;
        public static bool SpiegelH => spiegelH;
        public static bool SpiegelV => spiegelV;

        public static int Regler(int v) => Math.Max(ReglerMin, Math.Min(ReglerMax, v));
        public static int Ton(int v) => Math.Max(FarbtonMin, Math.Min(FarbtonMax, v));

        public static int Zoom => zoom;
        public static int PosX => posX;
        public static int PosY => posY;
        public const int ZoomMin = 25, ZoomMax = 400, PosMin = -100, PosMax = 100;
        public static int ZoomPruefen(int v) => v <= 0 ? 100 : Math.Max(ZoomMin, Math.Min(ZoomMax, v));
        public static int PosPruefen(int v) => Math.Max(PosMin, Math.Min(PosMax, v));
        /// <summary>
        /// Neutral also requires no mirroring; FarbeNeutral checks only the four color values.
        /// </summary>
        public static bool Neutral => hell == 0 && kontrast == 0 && saettigung == 0 && farbton == 0 && !spiegelH && !spiegelV;
        public static bool FarbeNeutral => hell == 0 && kontrast == 0 && saettigung == 0 && farbton == 0;

        public static void Setzen(int h, int k, int s, int t, bool sh, bool sv)
        {
            hell = Regler(h); kontrast = Regler(k); saettigung = Regler(s); farbton = Ton(t);
            spiegelH = sh; spiegelV = sv;
            System.Threading.Interlocked.Increment(ref Stand);
        }

        /// <summary>
        /// Raises both counters because zoom and position feed BildAnpassung.Rechnen.
        /// </summary>
        public static void FreiSetzen(int z, int x, int y)
        {
            zoom = ZoomPruefen(z); posX = PosPruefen(x); posY = PosPruefen(y);
            System.Threading.Interlocked.Increment(ref Stand);
            System.Threading.Interlocked.Increment(ref BildAnpassung.Stand);
        }

        public static string Text() => "hell=" + hell + " kontrast=" + kontrast + " saettigung=" + saettigung +
            " farbton=" + farbton + " spiegelH=" + (spiegelH ? "ja" : "nein") + " spiegelV=" + (spiegelV ? "ja" : "nein");

        /// <summary>
        /// Multiplies two 3x4 affine matrices stored row-major with the offset in column 3, as if
        /// each had a fourth row [0 0 0 1]; the result applies b first, then a.
        /// </summary>
        private static float[] Mal(float[] a, float[] b)
        {
            var r = new float[12];
            for (int k = 0; k < 3; k++)
            {
                for (int i = 0; i < 3; i++)
                    r[k * 4 + i] = a[k * 4] * b[i] + a[k * 4 + 1] * b[4 + i] + a[k * 4 + 2] * b[8 + i];
                r[k * 4 + 3] = a[k * 4] * b[3] + a[k * 4 + 1] * b[7] + a[k * 4 + 2] * b[11] + a[k * 4 + 3];
            }
            return r;
        }

        private static readonly float[] Eins = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };

        /// <summary>
        /// Steps are applied in order: hue rotation by t degrees, then saturation, contrast and
        /// brightness, because each new matrix is multiplied in front of m.
        /// </summary>
        public static float[] Matrix(int h, int k, int s, int t)
        {
            h = Regler(h); k = Regler(k); s = Regler(s); t = Ton(t);
            // Cloned so a caller never gets the shared identity array, even when all inputs are
            // zero.
            float[] m = (float[])Eins.Clone();
            if (t != 0)
            {
                double w = t * Math.PI / 180.0;
                float cs = (float)Math.Cos(w), sn = (float)Math.Sin(w);
                m = Mal(new[] {
                    0.213f + cs * 0.787f - sn * 0.213f, 0.715f - cs * 0.715f - sn * 0.715f, 0.072f - cs * 0.072f + sn * 0.928f, 0,
                    0.213f - cs * 0.213f + sn * 0.143f, 0.715f + cs * 0.28500003f + sn * 0.140f,  0.072f - cs * 0.072f - sn * 0.283f, 0,
                    0.213f - cs * 0.213f - sn * 0.787f, 0.715f - cs * 0.715f + sn * 0.715f,  0.072f + cs * 0.928f + sn * 0.072f, 0 }, m);
            }
            if (s != 0)
            {
                // sa = 1 + s/100, so -100 blends fully to the luma value (gray) and +100 doubles
                // the distance from it.
                float sa = 1f + s / 100f;
                m = Mal(new[] { (1 - sa) * Lr + sa, (1 - sa) * Lg, (1 - sa) * Lb, 0, (1 - sa) * Lr, (1 - sa) * Lg + sa, (1 - sa) * Lb, 0,
                                (1 - sa) * Lr, (1 - sa) * Lg, (1 - sa) * Lb + sa, 0 }, m);
            }
            if (k != 0)
            {
                // Scales around 0.5: k=50 gives c=1.5 and offset -0.25, so 0.5 stays 0.5 and 1
                // becomes 1.25 before Anwenden clamps it.
                float c = 1f + k / 100f, v = 0.5f * (1 - c);
                m = Mal(new[] { c, 0, 0, v, 0, c, 0, v, 0, 0, c, v }, m);
            }
            if (h != 0)
            {
                // Adds h/200 to every channel, so +100 brightens by 0.5.
                float b = h / 200f;
                m = Mal(new[] { 1f, 0, 0, b, 0, 1f, 0, b, 0, 0, 1f, b }, m);
            }
            return m;
        }

        /// <summary>
        /// Applies the matrix to a color with channels in 0..1 and clamps each result to 0..1.
        /// </summary>
        public static float[] Anwenden(float[] m, float r, float g, float b)
        {
            var a = new float[3];
            for (int k = 0; k < 3; k++)
            {
                float v = m[k * 4] * r + m[k * 4 + 1] * g + m[k * 4 + 2] * b + m[k * 4 + 3];
                a[k] = Math.Max(0f, Math.Min(1f, v));
            }
            return a;
        }

        /// <summary>
        /// Per-axis scale and offset [sx, sy, ox, oy]; a mirrored axis maps u to 1 - u.
        /// </summary>
        public static float[] Uv(bool sh, bool sv) => new[] { sh ? -1f : 1f, sv ? -1f : 1f, sh ? 1f : 0f, sv ? 1f : 0f };

        /// <summary>
        /// Mirrors the crop while keeping left below right: L 0.2 and R 0.5 with sh become L 0.5
        /// and R 0.8.
        /// </summary>
        public static void AusschnittSpiegeln(ref float l, ref float t, ref float r, ref float b, bool sh, bool sv)
        {
            if (sh) { float l2 = 1f - r, r2 = 1f - l; l = l2; r = r2; }
            if (sv) { float t2 = 1f - b, b2 = 1f - t; t = t2; b = b2; }
        }
    }
}
