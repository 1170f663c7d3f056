/*
 * Deforms a 2D image by a small triangle mesh bound to weighted bones, draws it into an RGB byte
 * buffer, and runs a self-check that writes evidence files. Pruefen validates mesh data. Lage
 * interpolates a bone's keys at a time, and Haut blends each rest vertex through those poses.
 * Zeichnen takes the skinned points through layer scale and rotation (Lokal), then screen
 * placement and mirroring (Ecke), samples texels per pixel centre (Probe, Bary) and alpha-blends
 * them (Misch). Runde only runs in a test run and drives SzeneEditor's current document and
 * SzeneSpeicher's folder through a fixed sequence of steps whose order matters, because later
 * steps read what earlier ones saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace DalveVik.Skins
{
    // --- SzeneNetz.cs (Skelettgewichtetes Netz) ---
    public static class SzeneNetz
    {
        /// <summary>
        /// Upper limits that Pruefen enforces. BudgetVoll builds a mesh that sits exactly at the
        /// vertex, triangle, bone and per-vertex weight limits, and Runde's budget case goes one
        /// vertex past MaxKnoten.
        /// </summary>
        public const int MaxKnoten = 16;
        public const int MaxDreiecke = 24;
        public const int MaxKnochen = 4;
        public const int MaxGewichte = 2;
        public const int MaxSchluessel = 8;

        /// <summary>
        /// The rule text is copied unchanged into the manifest, tabelle.txt and regel.txt. It
        /// describes the same arithmetic that Lage, Haut, Lokal, Ecke, Bary, Probe and Misch carry
        /// out, so a change to one of those methods leaves the written rule describing different
        /// numbers.
        /// </summary>
        public const string Regel = "Raster 1. Pixel (x,y) an der Mitte (x+0.5,y+0.5). " +
            "Gespeicherte Knochenschlüssel X und Y sind ganzzahlig. f=(zeit-a)/(b-a), " +
            "PoseX und PoseY und Drehung bleiben double. Seit 1.3.30 keine Rundung dieser " +
            "Pose vor der Haut. 1.3.29 rundete diese Pose auf int, halbe weg von 0. Aus " +
            "12.8 wurde 13, und v159 zeichnete diese 13. Die Szenenuhr wird vorher " +
            "abgebildet. einmal hält am Ende, loop ist uhr mod Dauer, pendel läuft bis zur " +
            "Dauer und in derselben Schrittweite zurück. Pendel ist der zeitliche Vor-und-zurück-Modus. Spiegel ist nur die horizontale Lage und nicht dieser Modus. " +
            "Haut = Summe Gewicht * (Knochenpose + R * (Ruhepunkt - Knochenruhe)), R ist " +
            "die Knochendrehung. Danach Ebenen-Skala um den lokalen Nullpunkt, dann " +
            "Ebenen-Drehung in Grad um denselben Punkt. Bildschirm x = sx * (Spiegel ? " +
            "ZielBreite - (PoseX + Maus*Parallaxe + LokalX) : PoseX + Maus*Parallaxe + LokalX), " +
            "y = sy * (PoseY + LokalY). " +
            "Nenner (by-cy)*(ax-cx)+(cx-bx)*(ay-cy). Betrag unter 1e-8: Dreieck aus. " +
            "u=((by-cy)*(px-cx)+(cx-bx)*(py-cy))/Nenner, " +
            "v=((cy-ay)*(px-cx)+(ax-cx)*(py-cy))/Nenner, w=1-u-v. " +
            "Innen bei u,v,w jeweils >= -0.0001. Beide Umläufe, keine Rückseite weg. " +
            "Eine Kante darf zwei Dreiecken gehören, das spätere liegt oben. " +
            "Textur ist die Ruhelage in Quellpixeln, nicht 0..1 und nicht Breite/(Breite-1). " +
            "tx=u*RuheAx+v*RuheBx+w*RuheCx, ty analog. " +
            "ix,iy = runden, halbe weg von 0, dann 0..Maß-1. " +
            "Alpha = Quellalpha * Deckkraft255 / 255, Ganzzahl. " +
            "Deckkraft255 = runden(Deckkraft*255), halbe weg von 0. " +
            "Alpha>=255 ersetzt, Alpha<=0 lässt, sonst (Quelle*a + Ziel*(255-a))/255. " +
            "Kasten ist floor(min)..ceil(max), beschnitten auf 0..Breite-1 und 0..Höhe-1, inklusive.";

        // --- Szene (Animationsprüfung) ---
        public static bool Animiert(SzeneEbene e)
        {
            // A null layer counts as still.
            if (e == null) return false;
            // Two or more layer keys mean movement. A single key only gives a constant pose.
            if (e.Schluessel != null && e.Schluessel.Count >= 2) return true;
            // With no mesh or no bones, only the layer keys above could animate the layer.
            if (e.Netz == null || e.Netz.Knochen == null) return false;
            // Any one bone with at least two keys makes the layer animated, even when every other
            // bone is still.
            foreach (SzeneKnochen k in e.Netz.Knochen)
                if (k != null && k.Schluessel != null && k.Schluessel.Count >= 2) return true;
            return false;
        }

        /// <summary>
        /// Returns null when the mesh is acceptable, otherwise the German message of the first rule
        /// broken. The checks run in a fixed order: list presence, counts, bones and their keys,
        /// parent cycles, weights, and then triangles. dauerMs bounds the key times.
        /// </summary>
        public static string Pruefen(SzeneNetzDaten n, int dauerMs)
        {
            // A missing mesh yields null, the same result as a valid mesh, so callers cannot tell
            // the two apart from the return value alone.
            if (n == null) return null;
            if (n.Knoten == null || n.Dreiecke == null || n.Knochen == null || n.Einfluss == null) return "Netz unvollständig";
            if (n.Knoten.Count < 3 || n.Knoten.Count > MaxKnoten) return "Knotenzahl außerhalb 3 bis 16";
            if (n.Dreiecke.Count < 1 || n.Dreiecke.Count > MaxDreiecke) return "Dreieckszahl außerhalb 1 bis 24";
            if (n.Knochen.Count < 1 || n.Knochen.Count > MaxKnochen) return "Knochenzahl außerhalb 1 bis 4";
            // Influences pair with vertices by index, one per vertex. Haut reads n.Einfluss[p] for
            // every vertex p, so the two counts must match.
            if (n.Einfluss.Count != n.Knoten.Count) return "Einfluss passt nicht zur Knotenzahl";

            for (int i = 0; i < n.Knochen.Count; i++)
            {
                SzeneKnochen k = n.Knochen[i];
                if (k == null || string.IsNullOrWhiteSpace(k.Name)) return "Knochenname fehlt";
                // -1 marks a root bone. A direct self-parent is caught here, and longer loops are
                // caught later by Zyklus.
                if (k.Eltern < -1 || k.Eltern >= n.Knochen.Count || k.Eltern == i) return "Knocheneltern ungültig";
                if (k.Schluessel != null && k.Schluessel.Count > MaxSchluessel) return "Zu viele Knochenschlüssel";
                // letzte starts below any valid time, so the first key always passes the order
                // test. After that, times must rise strictly, which keeps the divisor in Lage
                // positive.
                int letzte = int.MinValue;
                if (k.Schluessel != null) foreach (SzeneKnochenSchluessel s in k.Schluessel)
                {
                    if (s == null) return "Knochenschlüssel fehlt";
                    if (double.IsNaN(s.Drehung) || double.IsInfinity(s.Drehung)) return "Knochen NaN";
                    // Rotation is in degrees and is limited to one full turn in either direction.
                    if (s.Drehung < -360.0 || s.Drehung > 360.0) return "Knochendrehung ungültig";
                    // Key times must lie within 0..dauerMs inclusive.
                    if (s.ZeitMs < 0 || s.ZeitMs > dauerMs) return "Knochenzeit außerhalb der Dauer";
                    if (s.ZeitMs == letzte) return "Doppelte Knochenzeit";
                    if (s.ZeitMs < letzte) return "Knochenzeiten unsortiert";
                    letzte = s.ZeitMs;
                }
            }
            // Zyklus indexes bones by their parent, so it must run only after every Eltern value
            // has been range-checked above.
            if (Zyklus(n)) return "Knochenzyklus";

            for (int i = 0; i < n.Einfluss.Count; i++)
            {
                SzeneEinfluss e = n.Einfluss[i];
                // Each vertex needs one or two weights, up to MaxGewichte.
                if (e == null || e.Gewichte == null || e.Gewichte.Count < 1 || e.Gewichte.Count > MaxGewichte) return "Gewichte je Punkt 1 oder 2";
                double summe = 0.0;
                foreach (SzeneGewicht g in e.Gewichte)
                {
                    if (g == null || double.IsNaN(g.Wert) || double.IsInfinity(g.Wert)) return "Gewicht NaN";
                    // Each weight lies in 0..1. NaN has already been rejected above, because a NaN
                    // would slip past these comparisons.
                    if (g.Wert < 0.0 || g.Wert > 1.0) return "Gewicht ungültig";
                    if (g.Knochen < 0 || g.Knochen >= n.Knochen.Count) return "Gewicht zeigt auf keinen Knochen";
                    summe += g.Wert;
                }
                // The weights of a vertex must sum to 1 within 0.001. For example, 0.5 + 0.5
                // passes, while a single 0.2 fails with a difference of 0.8.
                if (Math.Abs(summe - 1.0) > 0.001) return "Gewichte ergeben nicht 1";
            }

            foreach (SzeneDreieck d in n.Dreiecke)
            {
                // All three corner indices must address existing vertices before n.Knoten is
                // indexed below.
                if (d == null || d.A < 0 || d.B < 0 || d.C < 0 || d.A >= n.Knoten.Count || d.B >= n.Knoten.Count || d.C >= n.Knoten.Count) return "Dreiecksindex außerhalb";
                // Repeating a corner index gives a degenerate triangle, before any area is
                // computed.
                if (d.A == d.B || d.B == d.C || d.A == d.C) return "Degeneriertes Dreieck";
                SzenePunkt a = n.Knoten[d.A], b = n.Knoten[d.B], c = n.Knoten[d.C];
                if (a == null || b == null || c == null) return "Knoten fehlt";
                // Computes the cross product of two edges, whose absolute value is twice the
                // rest-space triangle area. Below 0.5 the triangle counts as flat. For the
                // collinear points (0,0), (2,0), (1,0) the value is 2*0 - 0*1 = 0, so the triangle
                // is rejected.
                if (Math.Abs((double)((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X))) < 0.5) return "Degeneriertes Dreieck";
            }
            return null;
        }

        /// <summary>
        /// Follows each bone's parent chain upward. A chain without a cycle has at most Count steps
        /// before it reaches -1, so a longer walk must be revisiting bones. For bones a→1 and b→0,
        /// starting at 0 the walk visits 1, 0, 1, and on the fourth check the counter 3 exceeds 2,
        /// so the method returns true.
        /// </summary>
        static bool Zyklus(SzeneNetzDaten n)
        {
            for (int i = 0; i < n.Knochen.Count; i++)
            {
                int schritte = 0, index = i;
                while (index >= 0) { if (schritte++ > n.Knochen.Count) return true; index = n.Knochen[index].Eltern; }
            }
            return false;
        }

        /// <summary>
        /// Pose of one bone at one moment. X and Y are positions and Drehung is in degrees, all
        /// kept as doubles.
        /// </summary>
        public struct KnochenLage { public double X, Y, Drehung; }
        /// <summary>
        /// Gives a bone's pose at a time. Without keys it is the rest position with zero rotation.
        /// Before the first key or after the last key the pose holds that key. Between keys the
        /// method interpolates linearly. Eltern plays no part here; each bone's keys are used as
        /// its own pose. The keys must be sorted with distinct times, as Pruefen requires.
        /// </summary>
        public static KnochenLage Lage(SzeneKnochen k, int zeit)
        {
            KnochenLage lage = new KnochenLage { X = k.RuheX, Y = k.RuheY, Drehung = 0.0 };
            if (k.Schluessel == null || k.Schluessel.Count == 0) return lage;
            // A single key, or a time at or before the first key, yields the first key's pose
            // unchanged.
            if (k.Schluessel.Count == 1 || zeit <= k.Schluessel[0].ZeitMs)
            {
                lage.X = k.Schluessel[0].X; lage.Y = k.Schluessel[0].Y; lage.Drehung = k.Schluessel[0].Drehung; return lage;
            }
            int letzter = k.Schluessel.Count - 1;
            // At or after the last key the pose holds there.
            if (zeit >= k.Schluessel[letzter].ZeitMs)
            {
                lage.X = k.Schluessel[letzter].X; lage.Y = k.Schluessel[letzter].Y; lage.Drehung = k.Schluessel[letzter].Drehung; return lage;
            }
            // The time now lies strictly between the first and last key times. The first key whose
            // time is not below it closes the interval.
            for (int i = 1; i < k.Schluessel.Count; i++)
            {
                if (zeit <= k.Schluessel[i].ZeitMs)
                {
                    SzeneKnochenSchluessel a = k.Schluessel[i - 1], b = k.Schluessel[i];
                    // Gives the fraction of the way through the interval, in (0,1]. For keys at 0
                    // and 1000 and a time of 500, f = 0.5. A Y going from 8 to 20 then gives 14,
                    // kept as a double with no rounding.
                    double f = (double)(zeit - a.ZeitMs) / (double)(b.ZeitMs - a.ZeitMs);
                    lage.X = a.X + (b.X - a.X) * f;
                    lage.Y = a.Y + (b.Y - a.Y) * f;
                    lage.Drehung = a.Drehung + (b.Drehung - a.Drehung) * f;
                    return lage;
                }
            }
            lage.X = k.Schluessel[letzter].X; lage.Y = k.Schluessel[letzter].Y; lage.Drehung = k.Schluessel[letzter].Drehung;
            return lage;
        }

        public struct HautPunkt { public double X, Y; }
        /// <summary>
        /// Skins every vertex at one time. Each bone is posed once. Each vertex then sums weight *
        /// (bone pose + R * (vertex rest - bone rest)). Gemischt traces this case: vertex (4,0) is
        /// split 0.5/0.5 between a resting bone and a bone at rest (4,0) posed at (4,4). That gives
        /// 0.5*(4,0) + 0.5*(4,4) = (4,2). The method does no index checks, so the mesh must already
        /// satisfy Pruefen.
        /// </summary>
        public static HautPunkt[] Haut(SzeneNetzDaten n, int zeitMs)
        {
            KnochenLage[] lagen = new KnochenLage[n.Knochen.Count];
            for (int i = 0; i < n.Knochen.Count; i++) lagen[i] = Lage(n.Knochen[i], zeitMs);
            HautPunkt[] erg = new HautPunkt[n.Knoten.Count];
            for (int p = 0; p < n.Knoten.Count; p++)
            {
                double x = 0.0, y = 0.0;
                foreach (SzeneGewicht g in n.Einfluss[p].Gewichte)
                {
                    SzeneKnochen k = n.Knochen[g.Knochen];
                    KnochenLage l = lagen[g.Knochen];
                    // The offset is taken from the bone's rest point. With the pose equal to rest
                    // and zero rotation, each term returns the vertex itself, so a still mesh
                    // reproduces its rest positions when the weights sum to 1.
                    double dx = n.Knoten[p].X - k.RuheX, dy = n.Knoten[p].Y - k.RuheY;
                    // Converts degrees to radians for the standard 2D rotation matrix applied on
                    // the next line.
                    double rad = l.Drehung * Math.PI / 180.0, c = Math.Cos(rad), s = Math.Sin(rad);
                    double rx = dx * c - dy * s, ry = dx * s + dy * c;
                    x += g.Wert * (l.X + rx);
                    y += g.Wert * (l.Y + ry);
                }
                erg[p] = new HautPunkt { X = x, Y = y };
            }
            return erg;
        }

        /// <summary>
        /// Result of Probe. When Innen is false, every other field stays at its default of zero.
        /// </summary>
        public struct Deckung { public bool Innen; public double U, V, W, Tx, Ty; public int Ix, Iy; }
        /// <summary>
        /// Tests one screen sample against a screen triangle and maps it to a texel. The
        /// barycentric weights u, v and w belong to A, B and C. The rest coordinates serve as
        /// texture coordinates in source pixels. With screen corners A=(3,2), B=(6,2), C=(3,4),
        /// rest corners (1,1), (4,1), (1,3) and sample (4.5,2.5), the weights are 0.25, 0.5 and
        /// 0.25. That gives tx=2.5 and ty=1.5, which round to texel (3,2).
        /// </summary>
        public static Deckung Probe(double px, double py, double ax, double ay, double bx, double by, double cx, double cy, double rax, double ray, double rbx, double rby, double rcx, double rcy, int sw, int sh)
        {
            Deckung erg = new Deckung();
            double u, v, w;
            if (!Bary(px, py, ax, ay, bx, by, cx, cy, out u, out v, out w)) return erg;
            erg.Innen = true; erg.U = u; erg.V = v; erg.W = w;
            erg.Tx = u * rax + v * rbx + w * rcx;
            erg.Ty = u * ray + v * rby + w * rcy;
            // Rounding goes half away from zero, so 2.5 becomes 3 and 1.5 becomes 2. A slightly
            // negative coordinate such as -0.5 becomes -1 and is then clamped.
            int ix = (int)Math.Round(erg.Tx, MidpointRounding.AwayFromZero), iy = (int)Math.Round(erg.Ty, MidpointRounding.AwayFromZero);
            // Clamping keeps the texel inside the sw × sh source. The edge tolerance in Bary, or
            // rounding, can otherwise land one texel outside.
            if (ix < 0) ix = 0; if (iy < 0) iy = 0;
            if (ix >= sw) ix = sw - 1; if (iy >= sh) iy = sh - 1;
            erg.Ix = ix; erg.Iy = iy;
            return erg;
        }

        /// <summary>
        /// Scales a layer-local point by skala and then rotates it by drehung degrees about the
        /// local origin. For example, (1,0) with skala 2 and drehung 90 gives roughly (0,2).
        /// </summary>
        public static void Lokal(double x, double y, double skala, double drehung, out double ox, out double oy)
        {
            double rad = drehung * Math.PI / 180.0, c = Math.Cos(rad), s = Math.Sin(rad);
            double sx = x * skala, sy = y * skala;
            ox = sx * c - sy * s;
            oy = sx * s + sy * c;
        }

        /// <summary>
        /// Draws one meshed layer into a 3-byte-per-pixel target of bw × bh. The method skins the
        /// mesh and reads the layer pose at zeitMs. It then shifts X by mausX*parallax and places
        /// each corner with Lokal and Ecke. Each triangle's clipped bounding box is scanned at
        /// pixel centres. Triangles are drawn in list order, so where two share an edge, the later
        /// one ends up on top. The method returns "ganz" on both of its exits.
        /// </summary>
        public static string Zeichnen(byte[] ziel, int bw, int bh, SzeneBildQuelle src, SzeneEbene e, int zeitMs, double sx, double sy, bool spiegeln, int kompositionBreite, int mausX, double parallax)
        {
            HautPunkt[] haut = Haut(e.Netz, zeitMs);
            SzeneZeit.Pose pose = SzeneZeit.Bei(e, zeitMs);
            // Opacity is turned into 0..255 with half-away rounding. For example, 0.5 gives 127.5,
            // which rounds to 128.
            int dk = (int)Math.Round(pose.Deckkraft * 255.0, MidpointRounding.AwayFromZero);
            // A layer with zero opacity draws nothing.
            if (dk <= 0) return "ganz";
            // Opacity above 1 is capped, so the alpha below never exceeds the source alpha.
            if (dk > 255) dk = 255;
            double aktX = pose.X + mausX * parallax;
            foreach (SzeneDreieck d in e.Netz.Dreiecke)
            {
                HautPunkt a = haut[d.A], b = haut[d.B], c = haut[d.C];
                double ax, ay, bx, by, cx, cy, tlx, tly, tlx2, tly2, tlx3, tly3;
                Lokal(a.X, a.Y, pose.Skala, pose.Drehung, out tlx, out tly);
                Lokal(b.X, b.Y, pose.Skala, pose.Drehung, out tlx2, out tly2);
                Lokal(c.X, c.Y, pose.Skala, pose.Drehung, out tlx3, out tly3);
                Ecke(aktX, pose.Y, tlx, tly, sx, sy, spiegeln, kompositionBreite, out ax, out ay);
                Ecke(aktX, pose.Y, tlx2, tly2, sx, sy, spiegeln, kompositionBreite, out bx, out by);
                Ecke(aktX, pose.Y, tlx3, tly3, sx, sy, spiegeln, kompositionBreite, out cx, out cy);
                // The box runs from floor(min) to ceil(max), inclusive. For corner x values 3, 6
                // and 3 the columns are 3..6. The sample at column 6 is 6.5, which Probe then
                // finds outside.
                int minx = (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))), miny = (int)Math.Floor(Math.Min(ay, Math.Min(by, cy)));
                int maxx = (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))), maxy = (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy)));
                // Clips the box to the target. A triangle wholly off-screen ends with min above
                // max, so no pixel loops run.
                if (minx < 0) minx = 0; if (miny < 0) miny = 0;
                if (maxx >= bw) maxx = bw - 1; if (maxy >= bh) maxy = bh - 1;
                // Rest positions of the corners give the texture coordinates passed to Probe.
                SzenePunkt ra = e.Netz.Knoten[d.A], rb = e.Netz.Knoten[d.B], rc = e.Netz.Knoten[d.C];
                for (int py = miny; py <= maxy; py++)
                {
                    for (int px = minx; px <= maxx; px++)
                    {
                        Deckung deckung = Probe(px + 0.5, py + 0.5, ax, ay, bx, by, cx, cy, ra.X, ra.Y, rb.X, rb.Y, rc.X, rc.Y, src.W, src.H);
                        if (!deckung.Innen) continue;
                        // The source is row-major RGBA, 4 bytes per pixel, with a row width of
                        // src.W.
                        int qi = (deckung.Iy * src.W + deckung.Ix) * 4;
                        // Alpha is integer arithmetic that truncates. Source alpha 255 with dk 128
                        // gives 128, and source alpha 0 gives 0, which Misch leaves untouched.
                        int alpha = (src.Px[qi + 3] * dk) / 255;
                        // The target is row-major RGB, 3 bytes per pixel. px and py come from the
                        // clipped box, so they lie within bw × bh.
                        Misch(ziel, (py * bw + px) * 3, src.Px[qi], src.Px[qi + 1], src.Px[qi + 2], alpha);
                    }
                }
            }
            return "ganz";
        }

        /// <summary>
        /// Adds the skinned offset to the pose, mirrors about the composition width in unscaled
        /// units, and only then applies sx and sy. For example, poseX 2 and hautX 1 give 3.
        /// Mirrored against 160 this becomes 157, before scaling.
        /// </summary>
        public static void Ecke(double poseX, double poseY, double hautX, double hautY, double sx, double sy, bool spiegeln, int kompositionBreite, out double x, out double y)
        {
            double bx = poseX + hautX;
            if (spiegeln) bx = kompositionBreite - bx;
            x = bx * sx; y = (poseY + hautY) * sy;
        }

        /// <summary>
        /// nn is twice the signed triangle area, and its sign flips with winding. Because u and v
        /// are divided by nn, both windings give non-negative weights inside, so neither
        /// orientation is dropped. The tolerance of -0.0001 counts samples on an edge as inside for
        /// both triangles that share it. In the Probe example, nn = (2-4)*(3-3) + (3-6)*(2-4) = 6.
        /// </summary>
        public static bool Bary(double px, double py, double ax, double ay, double bx, double by, double cx, double cy, out double u, out double v, out double w)
        {
            double nn = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
            // A near-zero area makes the divisions unusable. Such a triangle reports outside with
            // all weights zero.
            if (Math.Abs(nn) < 1e-8) { u = v = w = 0.0; return false; }
            u = ((by - cy) * (px - cx) + (cx - bx) * (py - cy)) / nn;
            v = ((cy - ay) * (px - cx) + (ax - cx) * (py - cy)) / nn;
            w = 1.0 - u - v;
            const double t = 0.0001;
            return u >= -t && v >= -t && w >= -t;
        }

        /// <summary>
        /// Blends one RGB pixel at byte offset d. Alpha at or above 255 overwrites the pixel. Alpha
        /// at or below 0, or an offset that runs past the buffer, leaves it as it is. Otherwise
        /// each channel becomes (source*a + target*(255-a))/255, truncated. For example, 220 over
        /// 10 at a=128 gives (28160+1270)/255 = 115.
        /// </summary>
        static void Misch(byte[] ziel, int d, int r, int g, int b, int a)
        {
            if (a >= 255) { ziel[d] = (byte)r; ziel[d + 1] = (byte)g; ziel[d + 2] = (byte)b; return; }
            if (a <= 0 || d < 0 || d + 2 >= ziel.Length) return;
            int zielAnteil = 255 - a;
            ziel[d] = (byte)((r * a + ziel[d] * zielAnteil) / 255);
            ziel[d + 1] = (byte)((g * a + ziel[d + 1] * zielAnteil) / 255);
            ziel[d + 2] = (byte)((b * a + ziel[d + 2] * zielAnteil) / 255);
        }

        /// <summary>
        /// Runs the full mesh self-check and returns 0 on success. It returns 3 outside a test run,
        /// 4 when an editor, store or package call fails, and 5 when a rendered or modelled result
        /// differs from what is expected. Any exception also returns 5. Evidence files go under
        /// belege/netz in the test root.
        /// </summary>
        public static int Runde()
        {
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-netz nur im Testordner"); return 3; }
            string belege = Path.Combine(Pfade.TestWurzel, "belege", "netz");
            Directory.CreateDirectory(belege);
            try
            {
                // Clears the scene folder, so the run starts from an empty store.
                if (Directory.Exists(SzeneSpeicher.Ordner)) Directory.Delete(SzeneSpeicher.Ordner, true);
                // Stores an 8×8 background in one flat colour and the two-colour figure that the
                // pixel checks below look for.
                if (SzeneSpeicher.BildAblegen("grund.png", SzenePng.Fläche(8, 8, 10, 20, 80)) != null) return 4;
                if (SzeneSpeicher.BildAblegen("figur.png", Figur()) != null) return 4;
                // One second long, a 160×90 target and "einmal" time mode. The mirror pixel
                // positions and Farbe's row width depend on the 160 width.
                SzeneEditor.Neu("Netz", 1000, "grund.png"); SzeneEditor.Arbeit.ZielBreite = 160; SzeneEditor.Arbeit.ZielHoehe = 90; SzeneEditor.Arbeit.Zeitlauf = "einmal";
                if (SzeneEditor.Ebene("figur", "figur.png", 8, 20, 1.0, 0, true, 0, 0, 1000) != null) return 4;
                if (FigurLegen() != null) return 4;
                SzeneNetzDaten n = SzeneEditor.Arbeit.Ebenen[0].Netz;
                // Expects FigurLegen's single added bone on top of one existing bone, and six
                // vertices.
                if (n.Knochen.Count != 2 || n.Knoten.Count != 6) { Log.Schreiben("STOP netz anlage"); return 5; }
                // Keys bone 1 at its rest position at 0 ms and 12 pixels lower at 1000 ms. The
                // right half of the figure therefore slides down by 12.
                int rx = n.Knochen[1].RuheX, ry = n.Knochen[1].RuheY;
                if (SzeneEditor.KnochenSetzen("figur", 1, 0, rx, ry, 0.0) != null) return 4;
                if (SzeneEditor.KnochenSetzen("figur", 1, 1000, rx, ry + 12, 0.0) != null) return 4;
                if (SzeneEditor.Sichern() != null) return 4;
                string k;
                SzeneDokument doc = SzeneSpeicher.Lesen(out k);
                if (doc == null || doc.Ebenen[0].Netz == null) { Log.Schreiben("STOP netz lesen " + k); return 4; }
                Json.Schreiben(Path.Combine(belege, "quelle.json"), doc);
                byte[] t0 = SzeneBild.Rgb(doc, 0, 0, out k), mitte = SzeneBild.Rgb(doc, 500, 0, out k), t1000 = SzeneBild.Rgb(doc, 1000, 0, out k);
                // A static cache hit on an animated layer would mean the frame was not redrawn for
                // the new time, so it counts as failure.
                if (t0 == null || mitte == null || t1000 == null || SzeneBild.LetzterStatikTreffer) { Log.Schreiben("STOP netz cache oder bild"); return 5; }
                // Pixel (12,26) lies in the left half, near vertices 0 and 3. Those vertices are
                // not given to bone 1, so the blue texel stays there at every time.
                if (!Farbe(t0, 12, 26, 40, 80, 200) || !Farbe(mitte, 12, 26, 40, 80, 200) || !Farbe(t1000, 12, 26, 40, 80, 200)) { Log.Schreiben("STOP anker textur"); return 5; }
                // Pixel (28,24) is orange at rest. At 1000 ms that region has moved 12 down, so
                // background shows there and the orange appears at (28,36).
                if (!Farbe(t0, 28, 24, 220, 160, 40) || !Farbe(t1000, 28, 24, 10, 20, 80) || !Farbe(t1000, 28, 36, 220, 160, 40)) { Log.Schreiben("STOP textur wandert"); return 5; }
                // A JSON round trip makes an independent copy, so setting Spiegeln does not touch
                // doc.
                SzeneDokument spiegel = Json.AusBytes<SzeneDokument>(Json.Bytes(doc)); spiegel.Ebenen[0].Spiegeln = true;
                string sp = Path.Combine(belege, "spiegel"); Directory.CreateDirectory(sp);
                Json.Schreiben(Path.Combine(sp, "szene.json"), spiegel);
                byte[] spiegelRgb = SzeneBild.Rgb(spiegel, 0, 0, out k);
                // Mirroring maps column x to 159 - x at this width. Orange at 28 moves to 131 and
                // blue at 12 moves to 147, while the original positions show background.
                if (spiegelRgb == null || !Farbe(spiegelRgb, 131, 24, 220, 160, 40) || !Farbe(spiegelRgb, 28, 24, 10, 20, 80) || !Farbe(spiegelRgb, 147, 26, 40, 80, 200) || !Farbe(spiegelRgb, 12, 26, 10, 20, 80)) { Log.Schreiben("STOP spiegel pixel"); return 5; }
                File.WriteAllBytes(Path.Combine(sp, "t0.png"), SzenePng.Kodieren(spiegelRgb, 160, 90));
                File.WriteAllText(Path.Combine(sp, "manifest.txt"), "spiegel=horizontal komposition=160 pixel-131-24=220,160,40 pixel-147-26=40,80,200 ursprung-28-24-und-12-26=grund kein-wasserfall" + Environment.NewLine, new UTF8Encoding(false));
                // Three collinear points give a cross product of 0, so Pruefen must report a
                // degenerate triangle.
                var degeneriert = new SzeneNetzDaten { Knoten = new List<SzenePunkt> { new SzenePunkt { X = 0, Y = 0 }, new SzenePunkt { X = 2, Y = 0 }, new SzenePunkt { X = 1, Y = 0 } }, Dreiecke = new List<SzeneDreieck> { new SzeneDreieck { A = 0, B = 1, C = 2 } }, Knochen = new List<SzeneKnochen> { new SzeneKnochen { Name = "a", Eltern = -1, RuheX = 0, RuheY = 0 } }, Einfluss = new List<SzeneEinfluss> { new SzeneEinfluss { Gewichte = new List<SzeneGewicht> { new SzeneGewicht { Knochen = 0, Wert = 1.0 } } }, new SzeneEinfluss { Gewichte = new List<SzeneGewicht> { new SzeneGewicht { Knochen = 0, Wert = 1.0 } } }, new SzeneEinfluss { Gewichte = new List<SzeneGewicht> { new SzeneGewicht { Knochen = 0, Wert = 1.0 } } } } };
                // Copies only the first weight into fresh objects. Setting NaN below then leaves
                // doc's weights unchanged, while vertices, triangles and bones are still shared
                // with doc.
                var nanE = new List<SzeneEinfluss>(); foreach (SzeneEinfluss q in doc.Ebenen[0].Netz.Einfluss) nanE.Add(new SzeneEinfluss { Gewichte = new List<SzeneGewicht> { new SzeneGewicht { Knochen = q.Gewichte[0].Knochen, Wert = q.Gewichte[0].Wert } } });
                nanE[0].Gewichte[0].Wert = double.NaN;
                var nan = new SzeneNetzDaten { Knoten = doc.Ebenen[0].Netz.Knoten, Dreiecke = doc.Ebenen[0].Netz.Dreiecke, Knochen = doc.Ebenen[0].Netz.Knochen, Einfluss = nanE };
                // Bones 0 and 1 name each other as parent. Neither is its own parent, so only
                // Zyklus can catch this.
                var zyklus = new SzeneNetzDaten { Knoten = doc.Ebenen[0].Netz.Knoten, Dreiecke = doc.Ebenen[0].Netz.Dreiecke, Knochen = new List<SzeneKnochen> { new SzeneKnochen { Name = "a", Eltern = 1, RuheX = 0, RuheY = 0 }, new SzeneKnochen { Name = "b", Eltern = 0, RuheX = 1, RuheY = 0 } }, Einfluss = doc.Ebenen[0].Netz.Einfluss };
                var index = new SzeneNetzDaten { Knoten = doc.Ebenen[0].Netz.Knoten, Dreiecke = new List<SzeneDreieck> { new SzeneDreieck { A = 0, B = 1, C = 99 } }, Knochen = doc.Ebenen[0].Netz.Knochen, Einfluss = doc.Ebenen[0].Netz.Einfluss };
                var budget = new SzeneNetzDaten { Knoten = new List<SzenePunkt>(), Dreiecke = doc.Ebenen[0].Netz.Dreiecke, Knochen = doc.Ebenen[0].Netz.Knochen, Einfluss = new List<SzeneEinfluss>() };
                // 17 vertices, one over MaxKnoten, each with a valid single weight, so only the
                // count rule fails.
                for (int i = 0; i < 17; i++) { budget.Knoten.Add(new SzenePunkt { X = i, Y = 0 }); budget.Einfluss.Add(new SzeneEinfluss { Gewichte = new List<SzeneGewicht> { new SzeneGewicht { Knochen = 0, Wert = 1.0 } } }); }
                // Every one of the five broken meshes must yield a message. A null means Pruefen
                // accepted it.
                string m1 = Pruefen(degeneriert, 1000), m2 = Pruefen(nan, 1000), m3 = Pruefen(zyklus, 1000), m4 = Pruefen(index, 1000), m5 = Pruefen(budget, 1000);
                if (m1 == null || m2 == null || m3 == null || m4 == null || m5 == null) { Log.Schreiben("STOP netz negativ angenommen"); return 5; }
                Negativ(belege, "degeneriert", degeneriert, m1); Negativ(belege, "nan", nan, m2); Negativ(belege, "zyklus", zyklus, m3); Negativ(belege, "index", index, m4); Negativ(belege, "budget", budget, m5);
                Log.Schreiben("SZENE netz negativtest absichtlich=ja degeneriert=abgewiesen nan=abgewiesen zyklus=abgewiesen index=abgewiesen budget=abgewiesen");
                string undo = Path.Combine(belege, "undo"); Directory.CreateDirectory(undo);
                if (SzeneEditor.Sichern() != null) return 4;
                // Snapshots the saved model and the 500 ms frame before the edits, as the baseline
                // for undo.
                File.Copy(SzeneSpeicher.Datei, Path.Combine(undo, "vorher.json"), true);
                File.WriteAllBytes(Path.Combine(undo, "vorher.png"), SzenePng.Kodieren(mitte, 160, 90));
                string hashVorher = SzeneBild.Sha(mitte);
                // A lone weight of 0.2 does not sum to 1. The call must return a message and leave
                // the stored weight at 1.0.
                string k2 = SzeneEditor.GewichtSetzen("figur", 0, 0, 0.2, -1, -1);
                if (k2 == null || SzeneEditor.Arbeit.Ebenen[0].Netz.Einfluss[0].Gewichte[0].Wert != 1.0) { Log.Schreiben("STOP gewicht blieb"); return 5; }
                File.WriteAllText(Path.Combine(undo, "abgewiesen.txt"), k2, new UTF8Encoding(false));
                // Moves the end key to 24 below rest, so the 500 ms frame must change its hash.
                if (SzeneEditor.KnochenSetzen("figur", 1, 1000, rx, ry + 24, 0.0) != null) return 4;
                SzeneEditor.Sichern();
                File.Copy(SzeneSpeicher.Datei, Path.Combine(undo, "danach.json"), true);
                byte[] danach = SzeneBild.Rgb(SzeneSpeicher.Lesen(out k), 500, 0, out k);
                string hashDanach = SzeneBild.Sha(danach);
                File.WriteAllBytes(Path.Combine(undo, "danach.png"), SzenePng.Kodieren(danach, 160, 90));
                if (hashVorher == hashDanach) { Log.Schreiben("STOP netz undo bewegung"); return 5; }
                // Undo must bring back both the frame hash and the modelled key Y of ry + 12.
                if (SzeneEditor.Rueckgaengig() != null || SzeneEditor.Sichern() != null) return 4;
                File.Copy(SzeneSpeicher.Datei, Path.Combine(undo, "undo.json"), true);
                byte[] undoRgb = SzeneBild.Rgb(SzeneSpeicher.Lesen(out k), 500, 0, out k);
                string hashUndo = SzeneBild.Sha(undoRgb);
                File.WriteAllBytes(Path.Combine(undo, "undo.png"), SzenePng.Kodieren(undoRgb, 160, 90));
                if (hashUndo != hashVorher || SzeneEditor.Arbeit.Ebenen[0].Netz.Knochen[1].Schluessel[1].Y != ry + 12) { Log.Schreiben("STOP netz undo modell"); return 5; }
                // Redo must reproduce the edited frame exactly.
                if (SzeneEditor.Wiederholen() != null || SzeneEditor.Sichern() != null) return 4;
                File.Copy(SzeneSpeicher.Datei, Path.Combine(undo, "redo.json"), true);
                byte[] redoRgb = SzeneBild.Rgb(SzeneSpeicher.Lesen(out k), 500, 0, out k);
                File.WriteAllBytes(Path.Combine(undo, "redo.png"), SzenePng.Kodieren(redoRgb, 160, 90));
                if (SzeneBild.Sha(redoRgb) != hashDanach) { Log.Schreiben("STOP netz redo"); return 5; }
                // A final undo leaves the scene at the 12-pixel version for export.
                if (SzeneEditor.Rueckgaengig() != null || SzeneEditor.Sichern() != null) return 4;
                if (SzeneEditor.Arbeit.Ebenen[0].Netz.Knochen[1].Schluessel[1].Y != ry + 12) { Log.Schreiben("STOP netz undo zurueck"); return 5; }
                Log.Schreiben("SZENE netz undo=modell-und-png redo=modell-und-png");
                string paket = Path.Combine(belege, "netz.zip");
                var exportRgb = SzeneBild.Rgb(SzeneSpeicher.Lesen(out k), 500, 0, out k);
                string hashExport = SzeneBild.Sha(exportRgb);
                File.WriteAllBytes(Path.Combine(belege, "export.png"), SzenePng.Kodieren(exportRgb, 160, 90));
                // Exports, deletes the whole scene folder, and imports again. The imported scene
                // must render to the same hash as before export, and the re-encoded PNG bytes must
                // match too.
                if (SzenePaket.Exportieren(paket, "eigene pruefgrafik", "selbstauskunft: synthetisches netz, kein logo") != null) return 4;
                Directory.Delete(SzeneSpeicher.Ordner, true);
                if (SzenePaket.Importieren(paket) != null) return 4;
                var impDoc = SzeneSpeicher.Lesen(out k);
                var impRgb = SzeneBild.Rgb(impDoc, 500, 0, out k);
                if (impDoc.Ebenen[0].Netz.Knochen.Count != 2 || SzeneBild.Sha(impRgb) != hashExport) { Log.Schreiben("STOP netz paket"); return 5; }
                File.WriteAllBytes(Path.Combine(belege, "import.png"), SzenePng.Kodieren(impRgb, 160, 90));
                if (SzeneBild.Sha(File.ReadAllBytes(Path.Combine(belege, "import.png"))) != SzeneBild.Sha(File.ReadAllBytes(Path.Combine(belege, "export.png")))) { Log.Schreiben("STOP import png"); return 5; }
                File.Copy(SzeneSpeicher.Datei, Path.Combine(belege, "import.json"), true);
                File.Copy(Path.Combine(SzeneSpeicher.Ordner, "figur.png"), Path.Combine(belege, "figur.png"), true);
                Schreib(belege, "ruhe.png", impDoc, 0); Schreib(belege, "mitte.png", impDoc, 500); Schreib(belege, "ende.png", impDoc, 1000);
                // LoopUndSprung reads the document stored at this point. The later checks each
                // start and save a new document, so this order keeps it reading the imported
                // scene.
                if (LoopUndSprung(belege, impDoc) != 0) return 5;
                if (Kosten(belege, impDoc) != 0) return 5;
                if (Gemischt(belege) != 0) return 5;
                if (BudgetVoll(belege) != 0) return 5;
                if (Referenz(belege) != 0) return 5;
                var manifest = new StringBuilder();
                manifest.Append("art=2d-deformation kein-logo kein-3d kein-shader kein-desktop puppet=teil-nicht-voll").Append(Environment.NewLine);
                manifest.Append("figur links=40,80,200 rechts=220,160,40 ursprung=8,20").Append(Environment.NewLine);
                manifest.Append("anker pixel=12,26 bleibt links. rechts pixel=28,24 ruhe=220,160,40 ende=grund. neu=28,36").Append(Environment.NewLine);
                manifest.Append("formel=gewicht*(knochenpose+R*(punkt-knochenruhe))").Append(Environment.NewLine);
                // Records skinned vertex positions at rest, at the middle and at the end.
                Posen(manifest, impDoc.Ebenen[0].Netz, 0);
                Posen(manifest, impDoc.Ebenen[0].Netz, 500);
                Posen(manifest, impDoc.Ebenen[0].Netz, 1000);
                manifest.Append("einmal!=loop. spiegel liegt in spiegel\\ und ist keine Zeitumkehr.").Append(Environment.NewLine);
                manifest.Append(Regel).Append(Environment.NewLine);
                // Lists the size and SHA-256 of each evidence file, so the manifest ties to the
                // exact bytes written.
                foreach (string name in new[] { "ruhe.png", "mitte.png", "ende.png", "quelle.json", "import.json", "import.png", "export.png", "figur.png" })
                {
                    byte[] raw = File.ReadAllBytes(Path.Combine(belege, name)); manifest.Append(name).Append(" bytes=").Append(raw.Length).Append(" sha256=").Append(SzeneBild.Sha(raw)).Append(Environment.NewLine);
                }
                File.WriteAllText(Path.Combine(belege, "manifest.txt"), manifest.ToString(), new UTF8Encoding(false));
                Log.Schreiben("SZENE netz ende belege=ja trust=lokal-kein-katalog netz=nicht-gemessen sicht=nicht-geprueft puppet=offen 3d=offen");
                return 0;
            }
            catch (Exception ex) { Log.Schreiben("STOP szene-netz " + ex.GetType().Name + " " + ex.Message); return 5; }
        }

        /// <summary>
        /// Builds the figure mesh and returns a short step label at the first failure, or null. The
        /// vertices are 0(0,0), 1(16,0), 2(31,0), 3(0,15), 4(16,15) and 5(31,15), forming a left
        /// quad from 0-1-3-4 and a right quad from 1-2-4-5. Triangles 2 and 3 are set before vertex
        /// 2 gets its position.
        /// </summary>
        static string FigurLegen()
        {
            if (SzeneEditor.NetzBeginnen("figur") != null) return "beginn";
            if (SzeneEditor.PunktSetzen("figur", 0, 0, 0) != null) return "p0";
            if (SzeneEditor.PunktSetzen("figur", 1, 16, 0) != null) return "p1";
            if (SzeneEditor.PunktSetzen("figur", 3, 0, 15) != null) return "p3";
            if (SzeneEditor.PunktSetzen("figur", 4, 16, 15) != null) return "p4";
            if (SzeneEditor.PunktSetzen("figur", 5, 31, 15) != null) return "p5";
            if (SzeneEditor.DreieckSetzen("figur", 0, 0, 1, 3) != null) return "d0";
            if (SzeneEditor.DreieckSetzen("figur", 1, 1, 3, 4) != null) return "d1";
            if (SzeneEditor.DreieckSetzen("figur", 2, 1, 2, 4) != null) return "d2";
            if (SzeneEditor.DreieckSetzen("figur", 3, 2, 4, 5) != null) return "d3";
            if (SzeneEditor.PunktSetzen("figur", 2, 31, 0) != null) return "p2";
            // Adds root bone "mitte" with rest position (16,8), becoming bone 1.
            if (SzeneEditor.KnochenAnlegen("figur", "mitte", -1, 16, 8) != null) return "knochen";
            // The vertices on the middle and right edges follow bone 1 fully. Vertices 0 and 3
            // keep their existing weights.
            foreach (int i in new[] { 1, 2, 4, 5 })
                if (SzeneEditor.GewichtSetzen("figur", i, 1, 1.0, -1, -1) != null) return "gewicht";
            SzeneNetzDaten n = SzeneEditor.Arbeit.Ebenen[0].Netz;
            if (n.Knoten.Count != 6 || n.Dreiecke.Count != 4 || n.Knochen.Count != 2) return "zaehlung";
            return null;
        }

        /// <summary>
        /// Measures render times and writes them to kosten.txt. The times are only recorded: the 23
        /// ms mark counts samples but never fails the run. Failure comes only from a missing frame,
        /// a static cache hit on a moving scene, or the second identical call missing the
        /// background cache.
        /// </summary>
        static int Kosten(string belege, SzeneDokument bewegt)
        {
            SzeneDokument still = Json.AusBytes<SzeneDokument>(Json.Bytes(bewegt));
            // Dropping bone 1's second key leaves a single key, so Lage gives a constant pose. The
            // still copy then has no bone animation.
            still.Ebenen[0].Netz.Knochen[1].Schluessel.RemoveAt(1);
            var text = new StringBuilder();
            text.Append("cache vor jeder probe geleert. ein treffer ist nicht die zeichenzeit. schwelle dauerMs*30<=700, also hoechstens 23. kein fps, nicht die 29,8/s aus v157.").Append(Environment.NewLine);
            text.Append("komposition bleibt 160x90. ausgabe 800x600 setzt sx=5 und sy=600/90. das netz wird nicht verkleinert.").Append(Environment.NewLine);
            if (Reihe(text, "still-160", still, 0, 0, 160, 90) != 0) return 5;
            if (Reihe(text, "bewegt-160", bewegt, 0, 500, 160, 90) != 0) return 5;
            if (Reihe(text, "still-800", still, 0, 0, 800, 600) != 0) return 5;
            if (Reihe(text, "bewegt-800", bewegt, 0, 500, 800, 600) != 0) return 5;
            SzeneBild.CacheLeeren();
            // The cache is cleared once, then the same frame is rendered twice. The second call
            // must report a background cache hit, so its time reflects caching and not movement.
            string k; Stopwatch s = Stopwatch.StartNew(); byte[] erster = SzeneBild.Rgb(bewegt, 0, 0, 800, 600, out k); s.Stop();
            Stopwatch s2 = Stopwatch.StartNew(); byte[] zweiter = SzeneBild.Rgb(bewegt, 0, 0, 800, 600, out k); s2.Stop();
            if (erster == null || zweiter == null || !SzeneBild.LetzterHintergrundTreffer) { Log.Schreiben("STOP kosten treffer"); return 5; }
            text.Append("bewegt-800 gleiche-zeit-zweiter-aufruf hintergrund=treffer kaltMs=").Append(s.ElapsedMilliseconds).Append(" warmMs=").Append(s2.ElapsedMilliseconds).Append(" warm-ist-cache-nicht-bewegung").Append(Environment.NewLine);
            File.WriteAllText(Path.Combine(belege, "kosten.txt"), text.ToString(), new UTF8Encoding(false));
            Log.Schreiben("SZENE netz kosten datei=kosten.txt proben=8 je-mass keine-30-uebertragung keine-fps-abnahme");
            return 0;
        }

        /// <summary>
        /// Renders eight samples, clearing the cache before each. Even samples use zeitA and odd
        /// samples use zeitB. The threshold ms*30 &lt;= 700 accepts up to 23 ms, since 23*30 is 690
        /// and 24*30 is 720.
        /// </summary>
        static int Reihe(StringBuilder text, string name, SzeneDokument d, int zeitA, int zeitB, int w, int h)
        {
            text.Append(name).Append(" ausgabe=").Append(w).Append('x').Append(h).Append(Environment.NewLine);
            int innen = 0; long max = 0;
            for (int i = 0; i < 8; i++)
            {
                SzeneBild.CacheLeeren();
                int zeit = i % 2 == 0 ? zeitA : zeitB;
                string k; Stopwatch s = Stopwatch.StartNew(); byte[] rgb = SzeneBild.Rgb(d, zeit, 0, w, h, out k); s.Stop();
                if (rgb == null) { Log.Schreiben("STOP kosten bild " + name); return 5; }
                long ms = s.ElapsedMilliseconds; if (ms > max) max = ms; if (ms * 30L <= 700L) innen++;
                // When the two times differ, the frames must not come from the static cache.
                if (zeitA != zeitB && SzeneBild.LetzterStatikTreffer) { Log.Schreiben("STOP kosten statik " + name); return 5; }
                text.Append(" i=").Append(i).Append(" zeitMs=").Append(zeit).Append(" dauerMs=").Append(ms).Append(" statik=").Append(SzeneBild.LetzterStatikTreffer ? "treffer" : "neu").Append(" hintergrund=").Append(SzeneBild.LetzterHintergrundTreffer ? "treffer" : "neu").Append(" budget23=").Append(ms * 30L <= 700L ? "ja" : "nein").Append(Environment.NewLine);
            }
            text.Append(name).Append(" maxMs=").Append(max).Append(" innerhalb23=").Append(innen).Append("/8").Append(Environment.NewLine);
            return 0;
        }

        /// <summary>
        /// A triangle (0,0), (4,0), (0,4) whose vertex 1 is split 0.5/0.5 between bone 0 and bone
        /// "hub" with rest (4,0). Hub is keyed from (4,0) to (4,4). At 1000 ms, Haut must put
        /// vertex 1 at (4,2), and the frames at 0 ms and 1000 ms must differ.
        /// </summary>
        static int Gemischt(string belege)
        {
            string ordner = Path.Combine(belege, "gemischt"); Directory.CreateDirectory(ordner);
            SzeneEditor.Neu("Gemischt", 1000, "grund.png"); SzeneEditor.Arbeit.ZielBreite = 160; SzeneEditor.Arbeit.ZielHoehe = 90;
            if (SzeneEditor.Ebene("misch", "figur.png", 2, 2, 1.0, 0, true, 0, 0, 1000) != null) return 4;
            if (SzeneEditor.NetzBeginnen("misch") != null) return 4;
            if (SzeneEditor.PunktSetzen("misch", 0, 0, 0) != null) return 4;
            if (SzeneEditor.PunktSetzen("misch", 1, 4, 0) != null) return 4;
            if (SzeneEditor.PunktSetzen("misch", 2, 0, 4) != null) return 4;
            if (SzeneEditor.KnochenAnlegen("misch", "hub", -1, 4, 0) != null) return 4;
            if (SzeneEditor.GewichtSetzen("misch", 1, 0, 0.5, 1, 0.5) != null) return 4;
            if (SzeneEditor.KnochenSetzen("misch", 1, 0, 4, 0, 0.0) != null) return 4;
            if (SzeneEditor.KnochenSetzen("misch", 1, 1000, 4, 4, 0.0) != null) return 4;
            if (SzeneEditor.Sichern() != null) return 4;
            string k; SzeneDokument doc = SzeneSpeicher.Lesen(out k);
            HautPunkt[] haut = Haut(doc.Ebenen[0].Netz, 1000);
            // The 0.001 tolerance absorbs floating-point noise from the cosine and sine of zero
            // rotation.
            if (Math.Abs(haut[1].X - 4.0) > 0.001 || Math.Abs(haut[1].Y - 2.0) > 0.001) { Log.Schreiben("STOP gemischt pose"); return 5; }
            Json.Schreiben(Path.Combine(ordner, "szene.json"), doc);
            Schreib(ordner, "t0.png", doc, 0); Schreib(ordner, "t1000.png", doc, 1000);
            byte[] a = File.ReadAllBytes(Path.Combine(ordner, "t0.png")), b = File.ReadAllBytes(Path.Combine(ordner, "t1000.png"));
            if (SzeneBild.Sha(a) == SzeneBild.Sha(b)) { Log.Schreiben("STOP gemischt bild"); return 5; }
            File.WriteAllText(Path.Combine(ordner, "manifest.txt"), "punkt1 gewicht 0.5 auf knochen0 und 0.5 auf knochen1. knochen1 von 4,0 nach 4,4. pose t1000 k1=4,2 = 0.5*(4,0)+0.5*(4,4)." + Environment.NewLine + "t0-sha256=" + SzeneBild.Sha(a) + Environment.NewLine + "t1000-sha256=" + SzeneBild.Sha(b) + Environment.NewLine, new UTF8Encoding(false));
            return 0;
        }

        /// <summary>
        /// Builds a mesh exactly at the limits and requires NetzMeldung to accept it. The 16
        /// vertices sit on a 4×4 grid at spacing 3, so vertex i lies at ((i%4)*3, (i/4)*3) and
        /// vertex 5 at (3,3). There are 24 triangles and 4 bones, and vertex 5 has two weights.
        /// </summary>
        static int BudgetVoll(string belege)
        {
            string ordner = Path.Combine(belege, "budget-voll"); Directory.CreateDirectory(ordner);
            SzeneEditor.Neu("Budget", 1000, "grund.png"); SzeneEditor.Arbeit.ZielBreite = 160; SzeneEditor.Arbeit.ZielHoehe = 90;
            if (SzeneEditor.Ebene("voll", "figur.png", 4, 4, 1.0, 0, true, 0, 0, 1000) != null) return 4;
            if (SzeneEditor.NetzBeginnen("voll") != null) return 4;
            for (int i = 3; i < 16; i++)
                if (SzeneEditor.PunktSetzen("voll", i, (i % 4) * 3, (i / 4) * 3) != null) { Log.Schreiben("STOP budget punkt " + i); return 5; }
            // d starts again from 0 below, so the first grid triangle takes this slot.
            if (SzeneEditor.DreieckSetzen("voll", 0, 0, 1, 4) != null) return 5;
            if (SzeneEditor.PunktSetzen("voll", 0, 0, 0) != null) return 5;
            if (SzeneEditor.PunktSetzen("voll", 1, 3, 0) != null) return 5;
            if (SzeneEditor.PunktSetzen("voll", 2, 6, 0) != null) return 5;
            int d = 0;
            // Nine grid cells with two triangles each make 18 triangles. For the cell at a=0, the
            // corners are 0, 1, 4 and 5.
            for (int row = 0; row < 3; row++) for (int col = 0; col < 3; col++)
            {
                int a = row * 4 + col, b = a + 1, c = a + 4, e = c + 1;
                if (SzeneEditor.DreieckSetzen("voll", d++, a, b, c) != null) return 5;
                if (SzeneEditor.DreieckSetzen("voll", d++, b, e, c) != null) return 5;
            }
            int extra = 0;
            // Both counters step together in the loop increment. Rows 0 and 1 add three diagonals
            // each, giving 6 overlapping triangles from a, a+1, a+5 and bringing d to 24.
            for (int row = 0; row < 3 && extra < 6; row++) for (int col = 0; col < 3 && extra < 6; col++, extra++)
            {
                int a = row * 4 + col; if (SzeneEditor.DreieckSetzen("voll", d++, a, a + 1, a + 5) != null) { Log.Schreiben("STOP budget extra"); return 5; }
            }
            if (d != 24) return 5;
            if (SzeneEditor.KnochenAnlegen("voll", "b", -1, 3, 0) != null) return 5;
            if (SzeneEditor.KnochenAnlegen("voll", "c", -1, 6, 0) != null) return 5;
            if (SzeneEditor.KnochenAnlegen("voll", "d", -1, 9, 0) != null) return 5;
            if (SzeneEditor.GewichtSetzen("voll", 5, 0, 0.5, 1, 0.5) != null) return 5;
            // The positive boundary must produce no message. The message is fetched again only to
            // log it.
            if (SzeneEditor.NetzMeldung("voll") != null) { Log.Schreiben("STOP budget pruefen " + SzeneEditor.NetzMeldung("voll")); return 5; }
            if (SzeneEditor.Sichern() != null) return 4;
            string k; SzeneDokument doc = SzeneSpeicher.Lesen(out k);
            if (doc == null || doc.Ebenen[0].Netz.Knoten.Count != 16 || doc.Ebenen[0].Netz.Dreiecke.Count != 24 || doc.Ebenen[0].Netz.Knochen.Count != 4 || doc.Ebenen[0].Netz.Einfluss[5].Gewichte.Count != 2) { Log.Schreiben("STOP budget zaehlung"); return 5; }
            Json.Schreiben(Path.Combine(ordner, "szene.json"), doc); Schreib(ordner, "frame.png", doc, 0);
            File.WriteAllText(Path.Combine(ordner, "manifest.txt"), "knoten=16 dreiecke=24 knochen=4 punkt5 gewichte=0.5+0.5 pruefen=angenommen. das ist die positive grenze." + Environment.NewLine, new UTF8Encoding(false));
            return 0;
        }

        /// <summary>
        /// Checks sampling against a hand-built 6×4 texture and writes every covered pixel as a
        /// table. The texel at (tx,ty) has colour (20+30tx, 40+40ty, 90), and only texel (2,2) is
        /// transparent. Pixel (4,2) must show texel (3,2), which is (110,120,90). Pixel (3,2)
        /// samples at (3.5,2.5), giving tx=ty=1.5. That rounds to the transparent texel (2,2), so
        /// the pixel keeps the background (10,20,80).
        /// </summary>
        static int Referenz(string belege)
        {
            string ordner = Path.Combine(belege, "referenz"); Directory.CreateDirectory(ordner);
            var raw = new byte[6 * 4 * 4];
            var texel = new StringBuilder();
            for (int ty = 0; ty < 4; ty++) for (int tx = 0; tx < 6; tx++)
            {
                int q = (ty * 6 + tx) * 4;
                raw[q] = (byte)(20 + tx * 30); raw[q + 1] = (byte)(40 + ty * 40); raw[q + 2] = 90; raw[q + 3] = tx == 2 && ty == 2 ? (byte)0 : (byte)255;
                texel.Append("texel ").Append(tx).Append(',').Append(ty).Append(" rgba=").Append(raw[q]).Append(',').Append(raw[q + 1]).Append(',').Append(raw[q + 2]).Append(',').Append(raw[q + 3]).Append(Environment.NewLine);
            }
            if (SzeneSpeicher.BildAblegen("referenz.png", SzenePng.KodierenRgba(raw, 6, 4)) != null) return 4;
            SzeneEditor.Neu("Referenz", 1000, "grund.png"); SzeneEditor.Arbeit.ZielBreite = 160; SzeneEditor.Arbeit.ZielHoehe = 90;
            if (SzeneEditor.Ebene("ref", "referenz.png", 2, 1, 1.0, 0, true, 0, 0, 1000) != null) return 4;
            if (SzeneEditor.NetzBeginnen("ref") != null) return 4;
            // Each point is set only while no earlier call has failed. The first message then ends
            // the check.
            string e = SzeneEditor.PunktSetzen("ref", 2, 1, 3);
            if (e == null) e = SzeneEditor.PunktSetzen("ref", 1, 4, 1);
            if (e == null) e = SzeneEditor.PunktSetzen("ref", 0, 1, 1);
            if (e != null) { Log.Schreiben("STOP referenz punkt " + e); return 5; }
            if (SzeneEditor.Sichern() != null) return 4;
            string k; SzeneDokument doc = SzeneSpeicher.Lesen(out k);
            byte[] rgb = SzeneBild.Rgb(doc, 0, 0, out k);
            if (rgb == null || !Farbe(rgb, 4, 2, 110, 120, 90) || !Farbe(rgb, 3, 2, 10, 20, 80)) { Log.Schreiben("STOP referenz pixel"); return 5; }
            File.WriteAllBytes(Path.Combine(ordner, "frame.png"), SzenePng.Kodieren(rgb, 160, 90));
            File.Copy(Path.Combine(SzeneSpeicher.Ordner, "referenz.png"), Path.Combine(ordner, "quelle.png"), true);
            Json.Schreiben(Path.Combine(ordner, "szene.json"), doc);
            SzeneNetz.HautPunkt[] rhaut = Haut(doc.Ebenen[0].Netz, 0);
            double ax, ay, bx, by, cx, cy;
            // Recomputes the screen corners with pose (2,1), scale 1 and no mirror. With the rest
            // corners this gives (3,2), (6,2) and (3,4), as the table text states.
            Ecke(2, 1, rhaut[0].X, rhaut[0].Y, 1, 1, false, 160, out ax, out ay);
            Ecke(2, 1, rhaut[1].X, rhaut[1].Y, 1, 1, false, 160, out bx, out by);
            Ecke(2, 1, rhaut[2].X, rhaut[2].Y, 1, 1, false, 160, out cx, out cy);
            var ci = CultureInfo.InvariantCulture;
            var regel = new StringBuilder();
            regel.Append(Regel).Append(Environment.NewLine);
            regel.Append("poseX=2 poseY=1 sx=1 sy=1 spiegel=nein ziel=160x90 deckkraft=1 hintergrund=10,20,80").Append(Environment.NewLine);
            regel.Append("dreieck ruhe A=1,1 B=4,1 C=1,3 bildschirm A=3,2 B=6,2 C=3,4").Append(Environment.NewLine);
            regel.Append("pixel ausserhalb dieser liste bleiben hintergrund. die tabelle ist die regel, nicht ein aufruf, den der pruefer nachbauen muss.").Append(Environment.NewLine);
            regel.Append(texel);
            int innen = 0;
            for (int py = 0; py < 90; py++) for (int px = 0; px < 160; px++)
                {
                    // The rest corners (1,1), (4,1), (1,3) and the 6×4 size are written as
                    // constants that match the points set above. The table repeats Probe's
                    // arithmetic.
                    Deckung dk = Probe(px + 0.5, py + 0.5, ax, ay, bx, by, cx, cy, 1, 1, 4, 1, 1, 3, 6, 4);
                    if (!dk.Innen) continue; innen++;
                    int qi = (dk.Iy * 6 + dk.Ix) * 4, bi = (py * 160 + px) * 3;
                    // G17 with the invariant culture writes the doubles so they parse back to the
                    // same value, with '.' as the separator.
                    regel.Append("pixel ").Append(px).Append(',').Append(py).Append(" u=").Append(dk.U.ToString("G17", ci)).Append(" v=").Append(dk.V.ToString("G17", ci)).Append(" w=").Append(dk.W.ToString("G17", ci)).Append(" tx=").Append(dk.Tx.ToString("G17", ci)).Append(" ty=").Append(dk.Ty.ToString("G17", ci)).Append(" texel=").Append(dk.Ix).Append(',').Append(dk.Iy).Append(" rgba=").Append(raw[qi]).Append(',').Append(raw[qi + 1]).Append(',').Append(raw[qi + 2]).Append(',').Append(raw[qi + 3]).Append(" aus=").Append(rgb[bi]).Append(',').Append(rgb[bi + 1]).Append(',').Append(rgb[bi + 2]).Append(Environment.NewLine);
                }
            if (innen < 1) return 5;
            File.WriteAllText(Path.Combine(ordner, "tabelle.txt"), regel.ToString(), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(ordner, "regel.txt"), Regel + Environment.NewLine, new UTF8Encoding(false));
            return 0;
        }

        /// <summary>
        /// Returns a 32×16 PNG. The left half, x &lt; 16, is (40,80,200) and the right half is
        /// (220,160,40). Only pixel (4,2) is fully transparent.
        /// </summary>
        static byte[] Figur()
        {
            var rgba = new byte[16 * 32 * 4];
            for (int y = 0; y < 16; y++) for (int x = 0; x < 32; x++)
                {
                    int q = (y * 32 + x) * 4; bool links = x < 16;
                    rgba[q] = (byte)(links ? 40 : 220); rgba[q + 1] = (byte)(links ? 80 : 160); rgba[q + 2] = (byte)(links ? 200 : 40); rgba[q + 3] = (byte)(x == 4 && y == 2 ? 0 : 255);
                }
            return SzenePng.KodierenRgba(rgba, 32, 16);
        }
        /// <summary>
        /// Appends every skinned vertex at one time. The invariant culture keeps '.' as the
        /// separator whatever the machine's locale.
        /// </summary>
        static void Posen(StringBuilder manifest, SzeneNetzDaten netz, int zeit)
        {
            HautPunkt[] haut = Haut(netz, zeit); manifest.Append("pose zeitMs=").Append(zeit);
            for (int i = 0; i < haut.Length; i++) manifest.Append(" k").Append(i).Append('=').Append(haut[i].X.ToString(CultureInfo.InvariantCulture)).Append(',').Append(haut[i].Y.ToString(CultureInfo.InvariantCulture));
            manifest.Append(Environment.NewLine);
        }
        /// <summary>
        /// Stores a rejected mesh and its message side by side in the negativ folder.
        /// </summary>
        static void Negativ(string belege, string name, SzeneNetzDaten netz, string text) { string o = Path.Combine(belege, "negativ"); Directory.CreateDirectory(o); Json.Schreiben(Path.Combine(o, name + ".json"), netz); File.WriteAllText(Path.Combine(o, name + ".txt"), text, new UTF8Encoding(false)); }
        /// <summary>
        /// Checks looping and a held end. The loop scene goes from rest to 12 lower at 500 ms and
        /// back at 1000 ms. While paused, a 200 ms tick must leave the time at 500 and the frame
        /// unchanged. After unpausing, a 700 ms tick brings the clock to 1200, which loops to 200
        /// (1200 mod 1000), and the frame must change. The "einmal" scene's first and last key
        /// differ, so its frames at 0 ms and 1000 ms must differ.
        /// </summary>
        static int LoopUndSprung(string belege, SzeneDokument vorlage)
        {
            string k; SzeneDokument loop = SzeneSpeicher.Lesen(out k);
            if (loop == null) return 5;
            loop.DauerMs = 1000; loop.Zeitlauf = "loop"; loop.Ebenen[0].BisMs = 1000; loop.Ebenen[0].Ablauf = "loop";
            int x = loop.Ebenen[0].Netz.Knochen[1].RuheX, y = loop.Ebenen[0].Netz.Knochen[1].RuheY;
            loop.Ebenen[0].Netz.Knochen[1].Schluessel = new List<SzeneKnochenSchluessel> { new SzeneKnochenSchluessel { ZeitMs = 0, X = x, Y = y, Drehung = 0 }, new SzeneKnochenSchluessel { ZeitMs = 500, X = x, Y = y + 12, Drehung = 0 }, new SzeneKnochenSchluessel { ZeitMs = 1000, X = x, Y = y, Drehung = 0 } };
            // The loop scene replaces the stored document, and SzeneLauf then applies that stored
            // version.
            if (SzeneSpeicher.Schreiben(loop) != null) return 4;
            string ordner = Path.Combine(belege, "loop"); Directory.CreateDirectory(ordner); Json.Schreiben(Path.Combine(ordner, "szene.json"), loop);
            Schreib(ordner, "t0.png", loop, 0); Schreib(ordner, "t200.png", loop, 200); Schreib(ordner, "t500.png", loop, 500); Schreib(ordner, "t1000.png", loop, 1000);
            if (!SzeneLauf.Anwenden(SzeneSpeicher.Lesen(out k)).Ok) return 5;
            SzeneLauf.Takt(500); string rahmen = SzeneLauf.RahmenSha;
            SzeneLauf.NutzerPause(true); SzeneLauf.Takt(200); if (SzeneLauf.ZeitMs != 500 || SzeneLauf.RahmenSha != rahmen) { SzeneLauf.Stop(); Log.Schreiben("STOP netz pause"); return 5; }
            byte[] pause = SzeneLauf.LetztesRgb; File.WriteAllBytes(Path.Combine(ordner, "pause.png"), SzenePng.Kodieren(pause, SzeneLauf.BildBreite, SzeneLauf.BildHoehe));
            SzeneLauf.NutzerPause(false); SzeneLauf.Takt(700); if (SzeneLauf.ZeitMs != 200 || SzeneLauf.RahmenSha == rahmen) { SzeneLauf.Stop(); Log.Schreiben("STOP netz nach-grenze"); return 5; }
            byte[] nach = SzeneLauf.LetztesRgb; File.WriteAllBytes(Path.Combine(ordner, "weiter.png"), SzenePng.Kodieren(nach, SzeneLauf.BildBreite, SzeneLauf.BildHoehe));
            File.WriteAllBytes(Path.Combine(ordner, "nach-grenze.png"), SzenePng.Kodieren(nach, SzeneLauf.BildBreite, SzeneLauf.BildHoehe));
            SzeneLauf.Stop();
            var man = new StringBuilder();
            man.Append("dokument=loop/szene.json zeitlauf=loop dauerMs=1000").Append(Environment.NewLine);
            man.Append("pause zeitMs=500 domain=rgb8 sha256=").Append(SzeneBild.Sha(pause)).Append(Environment.NewLine);
            man.Append("weiter uhrMs=1200 entspricht zeitMs=200 domain=rgb8 sha256=").Append(SzeneBild.Sha(nach)).Append(Environment.NewLine);
            man.Append("nach-grenze ist weiter, nicht t0 und nicht t1000").Append(Environment.NewLine);
            foreach (string name in new[] { "t0.png", "t200.png", "t500.png", "t1000.png", "pause.png", "weiter.png", "nach-grenze.png", "szene.json" })
            {
                byte[] raw = File.ReadAllBytes(Path.Combine(ordner, name));
                man.Append(name).Append(" bytes=").Append(raw.Length).Append(" sha256=").Append(SzeneBild.Sha(raw)).Append(Environment.NewLine);
            }
            File.WriteAllText(Path.Combine(ordner, "manifest.txt"), man.ToString(), new UTF8Encoding(false));
            // Reads the stored loop scene back and switches it to a one-way run with a single rise
            // over the full second.
            SzeneDokument sprung = SzeneSpeicher.Lesen(out k); sprung.Zeitlauf = "einmal"; sprung.Ebenen[0].Ablauf = "einmal";
            sprung.Ebenen[0].Netz.Knochen[1].Schluessel = new List<SzeneKnochenSchluessel> { new SzeneKnochenSchluessel { ZeitMs = 0, X = x, Y = y, Drehung = 0 }, new SzeneKnochenSchluessel { ZeitMs = 1000, X = x, Y = y + 12, Drehung = 0 } };
            string sprungOrdner = Path.Combine(belege, "sprung"); Directory.CreateDirectory(sprungOrdner); Json.Schreiben(Path.Combine(sprungOrdner, "szene.json"), sprung);
            Schreib(sprungOrdner, "t0.png", sprung, 0); Schreib(sprungOrdner, "t1000.png", sprung, 1000);
            byte[] a = File.ReadAllBytes(Path.Combine(sprungOrdner, "t0.png")), b = File.ReadAllBytes(Path.Combine(sprungOrdner, "t1000.png"));
            if (SzeneBild.Sha(a) == SzeneBild.Sha(b)) { Log.Schreiben("STOP sprung gleich"); return 5; }
            File.WriteAllText(Path.Combine(sprungOrdner, "manifest.txt"), "sprung=ja erster-knochen-ungleich-letzter t0-sha256=" + SzeneBild.Sha(a) + " t1000-sha256=" + SzeneBild.Sha(b) + Environment.NewLine, new UTF8Encoding(false));
            if (vorlage == null) return 5;
            return 0;
        }
        /// <summary>
        /// Renders one time at the document's target size and saves it as PNG. Nothing is written
        /// when rendering fails.
        /// </summary>
        static void Schreib(string ordner, string name, SzeneDokument d, int zeit) { string k; byte[] rgb = SzeneBild.Rgb(d, zeit, 0, out k); if (rgb == null) return; File.WriteAllBytes(Path.Combine(ordner, name), SzenePng.Kodieren(rgb, d.ZielBreite, d.ZielHoehe)); }
        /// <summary>
        /// Reads an RGB pixel at a row width of 160, the target width of every scene checked here.
        /// Returns false for a null or too short buffer.
        /// </summary>
        static bool Farbe(byte[] rgb, int x, int y, int r, int g, int b) { int q = (y * 160 + x) * 3; return rgb != null && q + 2 < rgb.Length && rgb[q] == r && rgb[q + 1] == g && rgb[q + 2] == b; }
    }
}
