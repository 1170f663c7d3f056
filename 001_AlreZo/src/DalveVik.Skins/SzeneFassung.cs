/*
 * Runs a fixed sequence of scene-editor checks and writes evidence files (JSON, PNG, text) for
 * each into a "belege/editor" folder under the test root. Runde wipes the scene store, stores two
 * solid 8×8 images, checks the clock mapping, then calls the steps in a set order. Several steps
 * work on the state the previous step left: SzeneEditor.Arbeit, its undo history and the stored
 * scene file. Every step returns 0 on success, 4 when an editor or storage call returns a non-null
 * error string, and 5 when a check fails. Pixel checks compare exact RGB bytes and hashes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace DalveVik.Skins
{
    /// <summary>
    /// Entry point plus private steps and helpers; holds no fields of its own, so all shared state
    /// lives in SzeneEditor, SzeneSpeicher, SzeneBild and SzeneLauf.
    /// </summary>
    public static class SzeneFassung
    {
        /// <summary>
        /// Returns 3 when not running in the test folder, 4 or 5 from the first failing step, 5 for
        /// any exception, and 0 when all steps pass. The first failing step stops the run, so later
        /// evidence folders are then not written.
        /// </summary>
        public static int Runde()
        {
            // The guard comes before any file access, so a normal run never creates the evidence
            // folder or deletes the scene store.
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-editor nur im Testordner"); return 3; }
            string belege = Path.Combine(Pfade.TestWurzel, "belege", "editor");
            Directory.CreateDirectory(belege);
            try
            {
                // Removing the whole store folder makes the run start without scenes or images
                // left over from an earlier run.
                if (Directory.Exists(SzeneSpeicher.Ordner)) Directory.Delete(SzeneSpeicher.Ordner, true);
                // The background is a solid 8×8 image of colour 10,20,80 and the block a solid
                // 200,30,30 one. The later Farbe checks look for exactly these two colours.
                if (SzeneSpeicher.BildAblegen("grund.png", SzenePng.Fläche(8, 8, 10, 20, 80)) != null) return 4;
                if (SzeneSpeicher.BildAblegen("block.png", Voll(8, 8, 200, 30, 30)) != null) return 4;
                // With a duration of 1000 and a clock of 1200: pendel runs to 1000 and then 200
                // back, giving 800; loop gives 1200 mod 1000 = 200; einmal holds at the end,
                // giving 1000.
                if (SzeneZeit.Abbilden("pendel", 1200, 1000) != 800
                    || SzeneZeit.Abbilden("loop", 1200, 1000) != 200
                    || SzeneZeit.Abbilden("einmal", 1200, 1000) != 1000) { Log.Schreiben("STOP abbilden"); return 5; }
                // Aufbauen must come first. Ungueltig, PunktUndo, GewichtUndo and Paket all edit
                // or read the "Editor" scene it builds. From Interpolation on, each step starts
                // its own scene with SzeneEditor.Neu.
                if (Aufbauen() != 0) return 4;
                if (Ungueltig(belege) != 0) return 5;
                if (PunktUndo(belege) != 0) return 5;
                if (GewichtUndo(belege) != 0) return 5;
                if (Paket(belege) != 0) return 5;
                if (Interpolation(belege) != 0) return 5;
                if (Pose(belege) != 0) return 5;
                if (Struktur(belege) != 0) return 5;
                if (Pendel(belege) != 0) return 5;
                if (Kosten(belege) != 0) return 5;
                // Writes the geometry, blending and clock rules as plain text next to the
                // evidence. The worked numbers in the steps below follow these formulas.
                File.WriteAllText(Path.Combine(belege, "regel.txt"),
                    "Raster 1. Pixel (x,y) an der Mitte (x+0.5,y+0.5). Gespeicherte Knochenschlüssel X und Y sind ganzzahlig."

                    + " f=(zeit-a)/(b-a), PoseX und PoseY und Drehung bleiben double. Seit 1.3.30 keine Rundung dieser Pose vor der Haut. 1.3.29 rundete diese Pose auf int, halbe weg von 0. Aus 12.8 wurde 13, und v159 zeichnete diese 13."

                    + " Die Szenenuhr wird vorher abgebildet. einmal hält am Ende, loop ist uhr mod Dauer, pendel läuft bis zur Dauer und in derselben Schrittweite zurück."

                    + " Pendel ist der zeitliche Vor-und-zurück-Modus. Spiegel ist nur die horizontale Lage und nicht dieser Modus."

                    + " Haut = Summe Gewicht * (Knochenpose + R * (Ruhepunkt - Knochenruhe)), R ist die Knochendrehung. Danach Ebenen-Skala um den lokalen Nullpunkt, dann Ebenen-Drehung in Grad um denselben Punkt. Bildschirm x = sx * (Spiegel ? ZielBreite - (PoseX + Maus*Parallaxe + LokalX) : PoseX + Maus*Parallaxe + LokalX), y = sy * (PoseY + LokalY)."

                    + " Nenner (by-cy)*(ax-cx)+(cx-bx)*(ay-cy). Betrag unter 1e-8: Dreieck aus. u=((by-cy)*(px-cx)+(cx-bx)*(py-cy))/Nenner, v=((cy-ay)*(px-cx)+(ax-cx)*(py-cy))/Nenner, w=1-u-v. Innen bei u,v,w jeweils >= -0.0001. Beide Umläufe, keine Rückseite weg. Eine Kante darf zwei Dreiecken gehören, das spätere liegt oben."

                    + " Textur ist die Ruhelage in Quellpixeln, nicht 0..1 und nicht Breite/(Breite-1). tx=u*RuheAx+v*RuheBx+w*RuheCx, ty analog. ix,iy = runden, halbe weg von 0, dann 0..Maß-1."

                    + " Alpha = Quellalpha * Deckkraft255 / 255, Ganzzahl. Deckkraft255 = runden(Deckkraft*255), halbe weg von 0. Alpha>=255 ersetzt, Alpha<=0 lässt, sonst (Quelle*a + Ziel*(255-a))/255."

                    + " Kasten ist floor(min)..ceil(max), beschnitten auf 0..Breite-1 und 0..Höhe-1, inklusive." + Environment.NewLine, new UTF8Encoding(false));
                // Reached only when every step returned 0.
                Log.Schreiben("SZENE editor ende pendel!=spiegel puppet=offen 3d=offen sicht=nicht-geprueft keine-fps");
                return 0;
            }
            catch (Exception ex) { Log.Schreiben("STOP szene-editor " + ex.GetType().Name + " " + ex.Message); return 5; }
        }

        /// <summary>
        /// Builds the "Editor" scene: 160×90 target, one layer "block" at 4,4 with a mesh whose
        /// points 1 and 2 sit at 6,0 and 0,6, and a bone "hub" at 6,0. It is saved so that later
        /// steps can read it back from SzeneSpeicher.
        /// </summary>
        private static int Aufbauen()
        {
            // The numeric arguments of Neu and Ebene keep the same positional meaning in every
            // step. Layer x and y come right after the image name.
            SzeneEditor.Neu("Editor", 1000, "grund.png");
            SzeneEditor.Arbeit.ZielBreite = 160; SzeneEditor.Arbeit.ZielHoehe = 90;
            SzeneEditor.Arbeit.Zeitlauf = "einmal";
            // The error string is compared against null, so any message counts as failure,
            // whatever its text.
            if (SzeneEditor.Ebene("block", "block.png", 4, 4, 1.0, 0, true, 0, 0, 1000) != null) return 4;
            if (SzeneEditor.NetzBeginnen("block") != null) return 4;
            if (SzeneEditor.PunktSetzen("block", 1, 6, 0) != null) return 4;
            if (SzeneEditor.PunktSetzen("block", 2, 0, 6) != null) return 4;
            // A parent of -1 is also used for every other bone created in this run.
            if (SzeneEditor.KnochenAnlegen("block", "hub", -1, 6, 0) != null) return 4;
            if (SzeneEditor.Sichern() != null) return 4;
            return 0;
        }

        /// <summary>
        /// An invalid weight edit must be refused and must leave the saved model and the rendered
        /// image byte-identical. Both are written before and after, and their hashes are compared.
        /// </summary>
        private static int Ungueltig(string belege)
        {
            string a = Path.Combine(belege, "ungueltig");
            Directory.CreateDirectory(a);
            if (SzeneEditor.Sichern() != null) return 4;
            File.Copy(SzeneSpeicher.Datei, Path.Combine(a, "vorher.json"), true);
            // The same variable s receives the error text from both Lesen and Rgb; neither message
            // is checked here.
            string s; byte[] rgb = SzeneBild.Rgb(SzeneSpeicher.Lesen(out s), 0, 0, out s);
            File.WriteAllBytes(Path.Combine(a, "vorher.png"), SzenePng.Kodieren(rgb, 160, 90));
            // Die Editorgrenze verwirft die Eingabe vor dem Dokument: Modell und Bild bleiben gleich.
            File.WriteAllText(Path.Combine(a, "input.txt"), "punkt=0 knochen=0 wert=0.2 zweites=keins" + Environment.NewLine, new UTF8Encoding(false));
            // Point 0, bone 0, value 0.2, with no second bone (-1). The step expects this call to
            // return a message rather than null.
            string abgelehnt = SzeneEditor.GewichtSetzen("block", 0, 0, 0.2, -1, -1);
            if (abgelehnt == null) { Log.Schreiben("STOP ungueltig angenommen"); return 5; }
            if (SzeneEditor.Sichern() != null) return 4;
            File.Copy(SzeneSpeicher.Datei, Path.Combine(a, "nachher.json"), true);
            byte[] rgb2 = SzeneBild.Rgb(SzeneSpeicher.Lesen(out s), 0, 0, out s);
            File.WriteAllBytes(Path.Combine(a, "nachher.png"), SzenePng.Kodieren(rgb2, 160, 90));
            File.WriteAllText(Path.Combine(a, "abgewiesen.txt"), abgelehnt + Environment.NewLine, new UTF8Encoding(false));
            // The SHA of the whole JSON file is compared, so any change in serialisation, not only
            // in values, would fail this check.
            if (SzeneBild.Sha(File.ReadAllBytes(Path.Combine(a, "vorher.json")))
                != SzeneBild.Sha(File.ReadAllBytes(Path.Combine(a, "nachher.json")))) { Log.Schreiben("STOP ungueltig modell"); return 5; }
            if (SzeneBild.Sha(File.ReadAllBytes(Path.Combine(a, "vorher.png")))
                != SzeneBild.Sha(File.ReadAllBytes(Path.Combine(a, "nachher.png")))) { Log.Schreiben("STOP ungueltig bild"); return 5; }
            // Point 0 must still have exactly one weight, and that weight must be exactly 1.0.
            if (SzeneEditor.Arbeit.Ebenen[0].Netz.Einfluss[0].Gewichte.Count != 1
                || SzeneEditor.Arbeit.Ebenen[0].Netz.Einfluss[0].Gewichte[0].Wert != 1.0) return 5;
            return 0;
        }

        /// <summary>
        /// A point move has to change the image, undo has to restore both files byte for byte, and
        /// redo has to reproduce the moved state exactly.
        /// </summary>
        private static int PunktUndo(string belege)
        {
            string a = Path.Combine(belege, "punkt");
            Directory.CreateDirectory(a);
            if (SzeneEditor.Sichern() != null) return 4;
            string s;

            // The "vorher" files are written at time 0 from the scene read back from disk, not
            // from the in-memory document.
            Ablegen(a, "vorher", SzeneSpeicher.Lesen(out s), 0);
            // Moves point 1 from 6,0 down to 6,4. Its Y is then checked on the in-memory document.
            if (SzeneEditor.PunktSetzen("block", 1, 6, 4) != null || SzeneEditor.Sichern() != null) return 4;
            if (SzeneEditor.Arbeit.Ebenen[0].Netz.Knoten[1].Y != 4) return 5;
            Ablegen(a, "danach", SzeneSpeicher.Lesen(out s), 0);
            if (Gleich(a, "vorher.png", "danach.png")) { Log.Schreiben("STOP punkt bild gleich"); return 5; }

            // Each edit is followed by Sichern, so the stored file always matches
            // SzeneEditor.Arbeit before Ablegen reads it.
            if (SzeneEditor.Rueckgaengig() != null || SzeneEditor.Sichern() != null) return 4;
            Ablegen(a, "undo", SzeneSpeicher.Lesen(out s), 0);
            if (SzeneEditor.Arbeit.Ebenen[0].Netz.Knoten[1].Y != 0) { Log.Schreiben("STOP punkt undo"); return 5; }
            if (!Gleich(a, "vorher.png", "undo.png") || !Gleich(a, "vorher.json", "undo.json")) return 5;

            // Redo must restore the state after the move, not just any moved state. Both its PNG
            // and its JSON are compared with "danach".
            if (SzeneEditor.Wiederholen() != null || SzeneEditor.Sichern() != null) return 4;
            Ablegen(a, "redo", SzeneSpeicher.Lesen(out s), 0);
            if (SzeneEditor.Arbeit.Ebenen[0].Netz.Knoten[1].Y != 4
                || !Gleich(a, "danach.png", "redo.png") || !Gleich(a, "danach.json", "redo.json")) return 5;

            // The last undo puts point 1 back to Y 0. Paket later checks for that value after
            // import.
            if (SzeneEditor.Rueckgaengig() != null || SzeneEditor.Sichern() != null) return 4;
            return 0;
        }

        /// <summary>
        /// Keys bone 1 at 6,0 for 0 ms and at 6,8 for 1000 ms, then splits point 1 half and half
        /// between bones 0 and 1. The images are rendered at 1000 ms, where the keyed pose applies.
        /// </summary>
        private static int GewichtUndo(string belege)
        {
            string a = Path.Combine(belege, "gewicht");
            Directory.CreateDirectory(a);
            // KnochenSetzen takes layer, bone index, time in ms, x, y and rotation. These two keys
            // are not undone by this step.
            if (SzeneEditor.KnochenSetzen("block", 1, 0, 6, 0, 0) != null) return 4;
            if (SzeneEditor.KnochenSetzen("block", 1, 1000, 6, 8, 0) != null) return 4;
            if (SzeneEditor.Sichern() != null) return 4;

            string s;
            Ablegen(a, "vorher", SzeneSpeicher.Lesen(out s), 1000);

            // Weight 0.5 on bone 0 and 0.5 on bone 1 for point 1, which had only one weight
            // before.
            if (SzeneEditor.GewichtSetzen("block", 1, 0, 0.5, 1, 0.5) != null || SzeneEditor.Sichern() != null) return 4;
            SzeneNetz.KnochenLage hub = SzeneNetz.Lage(SzeneEditor.Arbeit.Ebenen[0].Netz.Knochen[1], 1000);
            SzeneNetz.HautPunkt[] nach = SzeneNetz.Haut(SzeneEditor.Arbeit.Ebenen[0].Netz, 1000);
            // Hub is at Y 8 at 1000 ms. The skinned point 1, at rest 6,0, is expected at 0.5*8 +
            // 0.5*0 = 4, so the half on bone 0 must leave it at its rest Y.
            if (Math.Abs(hub.Y - 8) > 1e-9 || Math.Abs(nach[1].Y - 4) > 1e-6)
            { Log.Schreiben("STOP gewicht pose"); return 5; }
            Ablegen(a, "danach", SzeneSpeicher.Lesen(out s), 1000);
            if (Gleich(a, "vorher.png", "danach.png")) { Log.Schreiben("STOP gewicht bild"); return 5; }

            // Undo must bring point 1 back to a single weight and the image back to "vorher".
            if (SzeneEditor.Rueckgaengig() != null || SzeneEditor.Sichern() != null) return 4;
            Ablegen(a, "undo", SzeneSpeicher.Lesen(out s), 1000);
            if (SzeneEditor.Arbeit.Ebenen[0].Netz.Einfluss[1].Gewichte.Count != 1
                || !Gleich(a, "vorher.png", "undo.png")) return 5;

            // Redo must bring back both weights, so the count is 2.
            if (SzeneEditor.Wiederholen() != null || SzeneEditor.Sichern() != null) return 4;
            Ablegen(a, "redo", SzeneSpeicher.Lesen(out s), 1000);
            if (!Gleich(a, "danach.png", "redo.png")
                || SzeneEditor.Arbeit.Ebenen[0].Netz.Einfluss[1].Gewichte.Count != 2) return 5;

            // Leaves point 1 with one weight again for the later steps.
            if (SzeneEditor.Rueckgaengig() != null || SzeneEditor.Sichern() != null) return 4;
            return 0;
        }

        /// <summary>
        /// Checks that the interpolated bone pose stays fractional before skinning. The apex of a
        /// thin triangle at Y 12.8 must leave pixels 18,12 and 21,12 as background. A key at
        /// exactly 13 must colour both.
        /// </summary>
        private static int Interpolation(string belege)
        {
            string a = Path.Combine(belege, "interpolation");
            Directory.CreateDirectory(a);
            // The layer sits at 0,0, so local mesh coordinates equal screen pixels in this step.
            SzeneEditor.Neu("Kante", 1000, "grund.png");
            SzeneEditor.Arbeit.ZielBreite = 160; SzeneEditor.Arbeit.ZielHoehe = 90;
            SzeneEditor.Arbeit.Zeitlauf = "einmal";
            if (SzeneEditor.Ebene("kante", "block.png", 0, 0, 1.0, 0, true, 0, 0, 1000) != null) return 4;
            if (SzeneEditor.NetzBeginnen("kante") != null) return 4;
            // Gerade, rein horizontale Kante zwischen zwei Punkten, der dritte Punkt liegt darüber.
            // Gewicht 1 auf dem Punkt über der Kante, nicht auf ihr, sonst bewegt sich die Kante selbst mit.
            if (SzeneEditor.PunktSetzen("kante", 0, 10, 10) != null) return 4;
            if (SzeneEditor.PunktSetzen("kante", 1, 30, 10) != null) return 4;
            if (SzeneEditor.PunktSetzen("kante", 2, 20, 8) != null) return 4;
            if (SzeneEditor.KnochenAnlegen("kante", "hub", -1, 20, 8) != null) return 4;
            if (SzeneEditor.GewichtSetzen("kante", 2, 1, 1.0, -1, -1) != null) return 4;
            // hub: y 8 bei 0 ms, y 20 bei 500 ms.
            if (SzeneEditor.KnochenSetzen("kante", 1, 0, 20, 8, 0) != null) return 4;
            if (SzeneEditor.KnochenSetzen("kante", 1, 500, 20, 20, 0) != null) return 4;
            if (SzeneEditor.Sichern() != null) return 4;
            string s;
            SzeneDokument dok = SzeneSpeicher.Lesen(out s);
            // The weight must survive the save and read: the first weight of point 2 has to name
            // bone 1.
            if (dok == null || dok.Ebenen[0].Netz.Einfluss[2].Gewichte[0].Knochen != 1) { Log.Schreiben("STOP kante gewicht"); return 5; }
            // f=(zeit-a)/(b-a), y=a*(1-f)+b*f, berechnet mit SzeneNetz.Lage.
            SzeneNetz.KnochenLage pose = SzeneNetz.Lage(dok.Ebenen[0].Netz.Knochen[1], 200);
            // At 200 ms, f = 200/500 = 0.4 and y = 8*0.6 + 20*0.4 = 12.8. A rounded pose would be
            // 13 and would fail this check.
            if (Math.Abs(pose.Y - 12.8) > 1e-9) { Log.Schreiben("STOP kante pose " + pose.Y.ToString(CultureInfo.InvariantCulture)); return 5; }
            byte[] rgb = SzeneBild.Rgb(dok, 200, 0, out s);
            // With the apex at 20,12.8, the left edge at pixel centre x=18.5 reaches y = 10 +
            // 2.8*0.85 = 12.38, below the centre 12.5, so 18,12 is outside. The right edge at 21.5
            // gives the same value. Pixel 20,11, with centre 20.5,11.5, is inside.
            if (rgb == null || !Farbe(rgb, 20, 11, 200, 30, 30)
                || !Farbe(rgb, 18, 12, 10, 20, 80) || !Farbe(rgb, 21, 12, 10, 20, 80)) { Log.Schreiben("STOP kante 12.8"); return 5; }
            Json.Schreiben(Path.Combine(a, "szene.json"), dok);
            File.WriteAllBytes(Path.Combine(a, "t200.png"), SzenePng.Kodieren(rgb, 160, 90));

            // A key at 200 ms with Y 13 gives the same edge at x=18.5 a value of 10 + 3*0.85 =
            // 12.55 ≥ 12.5, so pixels 18,12 and 21,12 turn block red.
            if (SzeneEditor.KnochenSetzen("kante", 1, 200, 20, 13, 0) != null || SzeneEditor.Sichern() != null) return 4;
            SzeneDokument dok2 = SzeneSpeicher.Lesen(out s);
            if (Math.Abs(SzeneNetz.Lage(dok2.Ebenen[0].Netz.Knochen[1], 200).Y - 13) > 1e-9) return 5;
            byte[] rgb2 = SzeneBild.Rgb(dok2, 200, 0, out s);
            // The hash check also requires the 12.8 and 13 images to differ overall.
            if (rgb2 == null || !Farbe(rgb2, 18, 12, 200, 30, 30) || !Farbe(rgb2, 21, 12, 200, 30, 30)
                || SzeneBild.Sha(rgb) == SzeneBild.Sha(rgb2)) { Log.Schreiben("STOP kante 13"); return 5; }
            Json.Schreiben(Path.Combine(a, "szene-y13.json"), dok2);
            File.WriteAllBytes(Path.Combine(a, "y13.png"), SzenePng.Kodieren(rgb2, 160, 90));

            // Kopie des ersten Dokuments mit Zeitlauf loop: Uhr 1200 entspricht Zeit 200.
            SzeneDokument kopie = Json.AusBytes<SzeneDokument>(Json.Bytes(dok));
            // The JSON round trip gives a separate document, so changing Zeitlauf here leaves dok
            // unchanged. At clock 1200 with duration 1000, loop gives 200, so the image must hash
            // like rgb.
            kopie.Zeitlauf = "loop";
            byte[] rgb3 = SzeneBild.Rgb(kopie, 1200, 0, out s);
            if (rgb3 == null || SzeneBild.Sha(rgb3) != SzeneBild.Sha(rgb)) { Log.Schreiben("STOP kante uhr"); return 5; }
            File.WriteAllBytes(Path.Combine(a, "loop-uhr1200.png"), SzenePng.Kodieren(rgb3, 160, 90));

            // The pose value is written with G17, so the manifest shows the exact double and not a
            // rounded string.
            File.WriteAllText(Path.Combine(a, "manifest.txt"),
                "gespeicherte schluessel x und y sind ganzzahlig. interpolation f=(zeit-a)/(b-a) bleibt double, keine rundung vor der haut." + Environment.NewLine
                + "szene.json zeitMs=0 maus=0. knochen hub y 8 bei 0 ms und y 20 bei 500 ms. punkt 2 gewicht 1 auf hub. zeit 200, poseY=" + pose.Y.ToString("G17", CultureInfo.InvariantCulture) + Environment.NewLine
                + "t200.png pixel 18,12 und 21,12 bleiben grund. pixel 20,11 ist 200,30,30." + Environment.NewLine
                + "szene-y13.json hat einen schluessel bei 200 ms mit y=13. y13.png faerbt 18,12 und 21,12 mit 200,30,30. dieselbe zeichenfunktion, anderes dokument." + Environment.NewLine
                + "loop-uhr1200.png ist szene.json mit zeitlauf=loop und uhr 1200, also zeit 200, gleich t200.png." + Environment.NewLine
                + "1.3.29 rundete die interpolierte knochenpose vor der haut auf int, halbe weg von 0. 12.8 wurde 13. das war die ausgabe von v159, nicht eine rundung des nachrenders." + Environment.NewLine,
                new UTF8Encoding(false));
            return 0;
        }

        /// <summary>
        /// Exports the stored "Editor" scene as a zip, deletes the store folder and imports the zip
        /// again. The re-rendered PNG and the stored JSON must match the exported ones byte for
        /// byte.
        /// </summary>
        private static int Paket(string belege)
        {
            string s;
            // At this point the store still holds the "Editor" scene, because Paket runs before
            // Interpolation creates a new one.
            byte[] rgb = SzeneBild.Rgb(SzeneSpeicher.Lesen(out s), 0, 0, out s);
            File.WriteAllBytes(Path.Combine(belege, "export.png"), SzenePng.Kodieren(rgb, 160, 90));
            File.Copy(SzeneSpeicher.Datei, Path.Combine(belege, "quelle.json"), true);
            string zip = Path.Combine(belege, "editor.zip");
            // The third argument is a free-text note that goes into the package.
            if (SzenePaket.Exportieren(zip, "editor", "selbstauskunft: synthetisches netz, kein logo") != null) return 4;
            // Deleting the store means the checks below can only pass if import rebuilt
            // everything, images included.
            Directory.Delete(SzeneSpeicher.Ordner, true);
            if (SzenePaket.Importieren(zip) != null) return 4;
            SzeneDokument ist = SzeneSpeicher.Lesen(out s);
            byte[] rgb2 = SzeneBild.Rgb(ist, 0, 0, out s);
            File.WriteAllBytes(Path.Combine(belege, "import.png"), SzenePng.Kodieren(rgb2, 160, 90));
            File.Copy(SzeneSpeicher.Datei, Path.Combine(belege, "import.json"), true);
            if (SzeneBild.Sha(File.ReadAllBytes(Path.Combine(belege, "export.png")))
                != SzeneBild.Sha(File.ReadAllBytes(Path.Combine(belege, "import.png")))) return 5;
            if (SzeneBild.Sha(File.ReadAllBytes(Path.Combine(belege, "quelle.json")))
                != SzeneBild.Sha(File.ReadAllBytes(Path.Combine(belege, "import.json")))) return 5;
            // Point 1 at Y 0 confirms that the undo at the end of PunktUndo was what got exported.
            if (ist.Ebenen[0].Netz.Knoten[1].Y != 0) return 5;
            return 0;
        }

        /// <summary>
        /// Checks layer scale, key rotation, opacity and parallax through single pixels, each
        /// against the background colour 10,20,80 or the block colour 200,30,30. Every case writes
        /// its JSON next to its PNG.
        /// </summary>
        private static int Pose(string belege)
        {
            string a = Path.Combine(belege, "pose");
            Directory.CreateDirectory(a);
            SzeneEditor.Neu("Pose", 1000, "grund.png");
            SzeneEditor.Arbeit.ZielBreite = 160; SzeneEditor.Arbeit.ZielHoehe = 90;
            if (SzeneEditor.Ebene("block", "block.png", 4, 4, 1, 0, true, 0, 0, 1000) != null) return 4;
            if (SzeneEditor.NetzBeginnen("block") != null) return 4;
            if (SzeneEditor.PunktSetzen("block", 1, 6, 0) != null || SzeneEditor.PunktSetzen("block", 2, 0, 6) != null) return 4;
            if (SzeneEditor.Sichern() != null) return 4;
            string s;
            SzeneDokument skala1 = SzeneSpeicher.Lesen(out s); File.Copy(SzeneSpeicher.Datei, Path.Combine(a, "skala1.json"), true);
            byte[] rgb = SzeneBild.Rgb(skala1, 0, 0, out s);
            // At scale 1 the mesh covers 5,5 but not 12,5.
            if (!Farbe(rgb, 5, 5, 200, 30, 30) || !Farbe(rgb, 12, 5, 10, 20, 80)) { Log.Schreiben("STOP skala ruhe"); return 5; }
            // Only the scale changes to 2. Scaling about the local origin stretches the mesh right
            // far enough to cover 12,5.
            if (SzeneEditor.Ebene("block", "block.png", 4, 4, 2, 0, true, 0, 0, 1000) != null || SzeneEditor.Sichern() != null) return 4;
            File.Copy(SzeneSpeicher.Datei, Path.Combine(a, "skala2.json"), true);
            byte[] rgb2 = SzeneBild.Rgb(SzeneSpeicher.Lesen(out s), 0, 0, out s);
            if (!Farbe(rgb2, 5, 5, 200, 30, 30) || !Farbe(rgb2, 12, 5, 200, 30, 30)) { Log.Schreiben("STOP skala 2"); return 5; }
            File.WriteAllBytes(Path.Combine(a, "skala1.png"), SzenePng.Kodieren(rgb, 160, 90));
            File.WriteAllBytes(Path.Combine(a, "skala2.png"), SzenePng.Kodieren(rgb2, 160, 90));
            // Moves the layer to 20,4 so that rotation about its origin can be seen in pixel 18,5,
            // left of that origin.
            if (SzeneEditor.Ebene("block", "block.png", 20, 4, 1, 0, true, 0, 0, 1000) != null) return 4;
            if (SzeneEditor.SchluesselSetzen("block", 0, 20, 4, 1, 1, 0, "einmal", false) != null || SzeneEditor.Sichern() != null) return 4;
            File.Copy(SzeneSpeicher.Datei, Path.Combine(a, "dreh0.json"), true);
            byte[] r0 = SzeneBild.Rgb(SzeneSpeicher.Lesen(out s), 0, 0, out s);
            // Same key but rotation 90. Pixel 18,5 was background at 0° and has to be block red at
            // 90°.
            if (SzeneEditor.SchluesselSetzen("block", 0, 20, 4, 1, 1, 90, "einmal", false) != null || SzeneEditor.Sichern() != null) return 4;
            File.Copy(SzeneSpeicher.Datei, Path.Combine(a, "dreh90.json"), true);
            byte[] r90 = SzeneBild.Rgb(SzeneSpeicher.Lesen(out s), 0, 0, out s);
            if (!Farbe(r0, 18, 5, 10, 20, 80) || !Farbe(r90, 18, 5, 200, 30, 30)) { Log.Schreiben("STOP drehung"); return 5; }
            File.WriteAllBytes(Path.Combine(a, "dreh0.png"), SzenePng.Kodieren(r0, 160, 90));
            File.WriteAllBytes(Path.Combine(a, "dreh90.png"), SzenePng.Kodieren(r90, 160, 90));
            // Key back at 4,4 with opacity 0.5.
            if (SzeneEditor.SchluesselSetzen("block", 0, 4, 4, 1, 0.5, 0, "einmal", false) != null || SzeneEditor.Sichern() != null) return 4;
            File.Copy(SzeneSpeicher.Datei, Path.Combine(a, "deckung.json"), true);
            byte[] dk = SzeneBild.Rgb(SzeneSpeicher.Lesen(out s), 0, 0, out s);
            // Deckkraft255 = round(127.5) = 128, alpha = 255*128/255 = 128. Red: (200*128 +
            // 10*127)/255 = 26870/255 = 105. Green: 6380/255 = 25. Blue: 14000/255 = 54. Integer
            // division gives 105,25,54.
            if (!Farbe(dk, 5, 5, 105, 25, 54)) { Log.Schreiben("STOP deckkraft"); return 5; }
            File.WriteAllBytes(Path.Combine(a, "deckung.png"), SzenePng.Kodieren(dk, 160, 90));
            // Removes the key so the layer values set next apply without a key overriding them.
            if (SzeneEditor.SchluesselWeg("block", 0) != null) return 4;
            if (SzeneEditor.Ebene("block", "block.png", 4, 4, 1, 0, true, 0.5, 0, 1000) != null || SzeneEditor.Sichern() != null) return 4;
            File.Copy(SzeneSpeicher.Datei, Path.Combine(a, "parallaxe.json"), true);
            SzeneDokument par = SzeneSpeicher.Lesen(out s);
            byte[] p0 = SzeneBild.Rgb(par, 0, 0, out s);
            // Mouse 40 with parallax 0.5 shifts the layer by 20 pixels. The block leaves 5,5 and
            // reaches 25,5.
            byte[] p40 = SzeneBild.Rgb(par, 0, 40, out s);
            if (!Farbe(p0, 5, 5, 200, 30, 30) || !Farbe(p40, 5, 5, 10, 20, 80) || !Farbe(p40, 25, 5, 200, 30, 30)) { Log.Schreiben("STOP parallaxe"); return 5; }
            File.WriteAllBytes(Path.Combine(a, "parallaxe0.png"), SzenePng.Kodieren(p0, 160, 90));
            File.WriteAllBytes(Path.Combine(a, "parallaxe40.png"), SzenePng.Kodieren(p40, 160, 90));
            File.WriteAllText(Path.Combine(a, "manifest.txt"),
                "skala1.png zeitMs=0 maus=0 dokument=skala1.json x=4 y=4 skala=1" + Environment.NewLine
                + "skala2.png zeitMs=0 maus=0 dokument=skala2.json x=4 y=4 skala=2 pixel 12,5 wird 200,30,30" + Environment.NewLine
                + "dreh0.png zeitMs=0 maus=0 dokument=dreh0.json x=20 y=4 skala=1 drehung=0" + Environment.NewLine
                + "dreh90.png zeitMs=0 maus=0 dokument=dreh90.json x=20 y=4 skala=1 drehung=90 pixel 18,5 wird 200,30,30" + Environment.NewLine
                + "deckung.png zeitMs=0 maus=0 dokument=deckung.json deckkraft=0.5 pixel 5,5 ist 105,25,54" + Environment.NewLine
                + "parallaxe0.png zeitMs=0 maus=0 dokument=parallaxe.json x=4 y=4 parallaxe=0.5" + Environment.NewLine
                + "parallaxe40.png zeitMs=0 maus=40 dokument=parallaxe.json verschiebung=20" + Environment.NewLine
                + "spiegel=nein. eingaben stehen in den json, nicht nur im bild." + Environment.NewLine,
                new UTF8Encoding(false));
            return 0;
        }

        /// <summary>
        /// Checks the pendel clock on stored images and on the SzeneLauf runtime, including pause
        /// and resume. Mirroring is off and the layer runs once, so only the scene clock differs.
        /// </summary>
        private static int Pendel(string belege)
        {
            string a = Path.Combine(belege, "pendel");
            Directory.CreateDirectory(a);
            SzeneEditor.Neu("Pendel", 1000, "grund.png");
            SzeneEditor.Arbeit.ZielBreite = 160; SzeneEditor.Arbeit.ZielHoehe = 90;
            // The scene-wide Zeitlauf is pendel, while the layer's own Ablauf is set to einmal
            // below; the two are separate settings.
            SzeneEditor.Arbeit.Zeitlauf = "pendel";
            if (SzeneEditor.Ebene("block", "block.png", 4, 20, 1, 0, true, 0, 0, 1000) != null) return 4;
            if (SzeneEditor.NetzBeginnen("block") != null) return 4;
            if (SzeneEditor.PunktSetzen("block", 1, 6, 0) != null || SzeneEditor.PunktSetzen("block", 2, 0, 6) != null) return 4;
            if (SzeneEditor.KnochenAnlegen("block", "hub", -1, 6, 0) != null) return 4;
            // Point 1 gets full weight on bone 1, whose keys run from Y 0 at 0 ms to Y 10 at 1000
            // ms, so the picture changes over the whole duration.
            if (SzeneEditor.GewichtSetzen("block", 1, 1, 1, -1, -1) != null) return 4;
            if (SzeneEditor.KnochenSetzen("block", 1, 0,    6, 0, 0) != null) return 4;
            if (SzeneEditor.KnochenSetzen("block", 1, 1000, 6, 10, 0) != null) return 4;
            // These two fields are set directly on the document, bypassing the editor calls, and
            // are saved by the Sichern that follows.
            SzeneEditor.Arbeit.Ebenen[0].Spiegeln = false;
            SzeneEditor.Arbeit.Ebenen[0].Ablauf = "einmal";
            if (SzeneEditor.Sichern() != null) return 4;

            string s;
            SzeneDokument dok = SzeneSpeicher.Lesen(out s);
            byte[] t200 = SzeneBild.Rgb(dok, 200, 0, out s);
            byte[] t800 = SzeneBild.Rgb(dok, 800, 0, out s);
            // Clock 1200 maps to 1000 - 200 = 800 under pendel. Loop would map it to 200.
            byte[] uhr1200 = SzeneBild.Rgb(dok, 1200, 0, out s);
            // Pendel: Uhr 1200 entspricht Zeit 800, nicht 200.
            if (SzeneBild.Sha(t800) != SzeneBild.Sha(uhr1200) || SzeneBild.Sha(t200) == SzeneBild.Sha(uhr1200))
            { Log.Schreiben("STOP pendel bild"); return 5; }

            // Round trip copy with Zeitlauf loop. At the same clock it must give a different image
            // than pendel.
            SzeneDokument l = Json.AusBytes<SzeneDokument>(Json.Bytes(dok));
            l.Zeitlauf = "loop";
            byte[] loop1200 = SzeneBild.Rgb(l, 1200, 0, out s);
            if (SzeneBild.Sha(loop1200) == SzeneBild.Sha(uhr1200)) { Log.Schreiben("STOP pendel ist loop"); return 5; }
            File.WriteAllBytes(Path.Combine(a, "t200.png"), SzenePng.Kodieren(t200, 160, 90));
            File.WriteAllBytes(Path.Combine(a, "t800.png"), SzenePng.Kodieren(t800, 160, 90));
            File.WriteAllBytes(Path.Combine(a, "uhr1200.png"), SzenePng.Kodieren(uhr1200, 160, 90));
            File.WriteAllBytes(Path.Combine(a, "loop1200.png"), SzenePng.Kodieren(loop1200, 160, 90));
            Json.Schreiben(Path.Combine(a, "szene.json"), dok);

            // From here on, every failure calls SzeneLauf.Stop before returning, so the runtime is
            // not left running.
            if (!SzeneLauf.Anwenden(dok).Ok) return 5;
            SzeneLauf.Takt(1000);
            // After one 1000 ms tick, clock and scene time are both at the end of the duration.
            if (SzeneLauf.UhrMs != 1000 || SzeneLauf.ZeitMs != 1000) { SzeneLauf.Stop(); Log.Schreiben("STOP pendel ende"); return 5; }
            SzeneLauf.Takt(200);
            // 200 ms more: clock 1200, time 1000 - 200 = 800, so the run is now going back.
            if (SzeneLauf.UhrMs != 1200 || SzeneLauf.ZeitMs != 800) { SzeneLauf.Stop(); Log.Schreiben("STOP pendel zurueck"); return 5; }
            string sha800 = SzeneLauf.RahmenSha;

            // Bei Nutzerpause bleiben Zeit und Rahmen stehen.
            SzeneLauf.NutzerPause(true);
            // While paused, a tick must change neither the time nor the frame hash.
            SzeneLauf.Takt(200);
            if (SzeneLauf.ZeitMs != 800 || SzeneLauf.RahmenSha != sha800) { SzeneLauf.Stop(); Log.Schreiben("STOP pendel pause"); return 5; }
            byte[] pausiert = SzeneLauf.LetztesRgb;
            SzeneLauf.NutzerPause(false);
            SzeneLauf.Takt(200);
            // The clock is 1400, not 1600, so the paused tick did not advance it. Pendel gives
            // 2000 - 1400 = 600.
            if (SzeneLauf.UhrMs != 1400 || SzeneLauf.ZeitMs != 600) { SzeneLauf.Stop(); Log.Schreiben("STOP pendel weiter"); return 5; }
            byte[] weiter = SzeneLauf.LetztesRgb;
            // Stop runs before the PNGs are written, because the two frames are already held in
            // pausiert and weiter.
            SzeneLauf.Stop();
            File.WriteAllBytes(Path.Combine(a, "pause.png"), SzenePng.Kodieren(pausiert, 160, 90));
            File.WriteAllBytes(Path.Combine(a, "weiter.png"), SzenePng.Kodieren(weiter, 160, 90));
            // The runtime frames are compared with direct renders at 800 and 600, so SzeneLauf and
            // SzeneBild must draw identically.
            byte[] t600 = SzeneBild.Rgb(dok, 600, 0, out s);
            // Weiter geht am eingefrorenen Moment, nicht an einer früheren Wende und nicht an einem Sprung: 600, nicht 200.
            if (SzeneBild.Sha(pausiert) != SzeneBild.Sha(t800) || SzeneBild.Sha(weiter) != SzeneBild.Sha(t600))
            { Log.Schreiben("STOP pendel lauf"); return 5; }

            File.WriteAllText(Path.Combine(a, "manifest.txt"),
                "zeitlauf=pendel ablauf=einmal spiegel=nein. uhr 1200 entspricht zeit 800, nicht 200. loop derselben uhr ist ein anderes bild. pause haelt 800, weiter geht auf 600. video und wasserfall bleiben." + Environment.NewLine
                + "pause-rgb8=" + SzeneBild.Sha(pausiert) + Environment.NewLine
                + "weiter-rgb8=" + SzeneBild.Sha(weiter) + Environment.NewLine,
                new UTF8Encoding(false));
            return 0;
        }

        /// <summary>
        /// Times six cold renders of whatever scene was stored last, which is the Pendel scene at
        /// this point. It writes the milliseconds only and checks no time limit.
        /// </summary>
        private static int Kosten(string belege)
        {
            string s;
            SzeneDokument dok = SzeneSpeicher.Lesen(out s);
            StringBuilder sb = new StringBuilder();
            sb.Append("drei kalte proben, Stopwatch in bruchteilen einer millisekunde. kein fps, kein present, nicht v157.")
              .Append(Environment.NewLine);
            // Der Cache ist vor jeder Probe leer.
            for (int i = 0; i < 3; i++)
            {
                // Clearing the cache before each sample keeps a cached result from shortening the
                // measured time.
                SzeneBild.CacheLeeren();
                Stopwatch sw = Stopwatch.StartNew();
                // Even samples render time 0 and odd ones 600 at 160×90. The null check is the
                // only condition that fails the step.
                if (SzeneBild.Rgb(dok, i % 2 == 0 ? 0 : 600, 0, 160, 90, out s) == null) return 5;
                sw.Stop();
                sb.Append("160 i=").Append(i).Append(" ms=")
                  .Append(sw.Elapsed.TotalMilliseconds.ToString("F3", CultureInfo.InvariantCulture))
                  .Append(Environment.NewLine);
            }
            for (int i = 0; i < 3; i++)
            {
                SzeneBild.CacheLeeren();
                Stopwatch sw = Stopwatch.StartNew();
                // Same samples with an 800×600 output. The written line labels the composition as
                // 160×90.
                if (SzeneBild.Rgb(dok, i % 2 == 0 ? 0 : 600, 0, 800, 600, out s) == null) return 5;
                sw.Stop();
                sb.Append("800 i=").Append(i).Append(" ms=")
                  .Append(sw.Elapsed.TotalMilliseconds.ToString("F3", CultureInfo.InvariantCulture))
                  .Append(" komposition=160x90 ausgabe=800x600")
                  .Append(Environment.NewLine);
            }
            File.WriteAllText(Path.Combine(belege, "kosten.txt"), sb.ToString(), new UTF8Encoding(false));
            return 0;
        }

        /// <summary>
        /// Checks the static-image cache hit flag, that adding a point and retargeting a triangle
        /// are two separate undo steps, and that a new bone can be added and undone.
        /// </summary>
        private static int Struktur(string belege)
        {
            string a = Path.Combine(belege, "struktur");
            Directory.CreateDirectory(a);
            SzeneEditor.Neu("Struktur", 1000, "grund.png");
            SzeneEditor.Arbeit.ZielBreite = 160; SzeneEditor.Arbeit.ZielHoehe = 90;
            if (SzeneEditor.Ebene("block", "block.png", 4, 4, 1, 0, true, 0, 0, 1000) != null) return 4;
            if (SzeneEditor.NetzBeginnen("block") != null) return 4;
            if (SzeneEditor.PunktSetzen("block", 1, 6, 0) != null) return 4;
            if (SzeneEditor.PunktSetzen("block", 2, 0, 6) != null) return 4;
            if (SzeneEditor.Sichern() != null) return 4;

            // Gleiche Eingabe zweimal: beim zweiten Mal greift der Cache.
            string s;
            // Starts from an empty cache so that the first render must report no hit.
            SzeneBild.CacheLeeren();
            byte[] eins = SzeneBild.Rgb(SzeneSpeicher.Lesen(out s), 0, 0, out s);
            // LetzterStatikTreffer is read right after each render, because the next Rgb call
            // overwrites it.
            bool einsTreffer = SzeneBild.LetzterStatikTreffer;
            byte[] zwei = SzeneBild.Rgb(SzeneSpeicher.Lesen(out s), 0, 0, out s);
            bool zweiTreffer = SzeneBild.LetzterStatikTreffer;
            if (eins == null || zwei == null || einsTreffer || !zweiTreffer
                || SzeneBild.Sha(eins) != SzeneBild.Sha(zwei))
            { Log.Schreiben("STOP cache treffer"); return 5; }

            // Ein verschobener Punkt verfehlt den Cache und ändert das Bild.
            if (SzeneEditor.PunktSetzen("block", 1, 6, 4) != null || SzeneEditor.Sichern() != null) return 4;
            // Point 1 moved to 6,4 must miss the cache and give a new hash.
            byte[] drei = SzeneBild.Rgb(SzeneSpeicher.Lesen(out s), 0, 0, out s);
            if (drei == null || SzeneBild.LetzterStatikTreffer || SzeneBild.Sha(drei) == SzeneBild.Sha(eins))
            { Log.Schreiben("STOP cache neu"); return 5; }

            File.WriteAllText(Path.Combine(a, "cache.txt"),
                "vorher statik=neu sha256=" + SzeneBild.Sha(eins) + Environment.NewLine
                + "gleiche eingabe statik=treffer sha256=" + SzeneBild.Sha(zwei) + Environment.NewLine
                + "punkt 1 von 6,0 auf 6,4 statik=neu sha256=" + SzeneBild.Sha(drei) + Environment.NewLine
                + "ein treffer ist nicht die bewegung. die punktänderung verfehlt den cache." + Environment.NewLine, new UTF8Encoding(false));

            // Undo returns point 1 to 6,0 before the triangle part starts.
            if (SzeneEditor.Rueckgaengig() != null || SzeneEditor.Sichern() != null) return 4;
            Ablegen(a, "dreieck-vorher", SzeneSpeicher.Lesen(out s), 0);
            // 4. Punkt an freier Stelle anlegen
            if (SzeneEditor.PunktSetzen("block", 3, 2, 2) != null || SzeneEditor.Sichern() != null) return 4;
            // Index 3 did not exist before, so this call adds a fourth point at 2,2.
            Ablegen(a, "dreieck-punkt", SzeneSpeicher.Lesen(out s), 0);
            // The count confirms that index 3 added a point rather than moving one.
            if (SzeneEditor.Arbeit.Ebenen[0].Netz.Knoten.Count != 4) return 5;
            // Dreieck 0 auf die Punkte 0, 1 und 3 setzen
            if (SzeneEditor.DreieckSetzen("block", 0, 0, 1, 3) != null || SzeneEditor.Sichern() != null) return 4;
            Ablegen(a, "dreieck-danach", SzeneSpeicher.Lesen(out s), 0);
            // Triangle 0 now uses corner C = 3 and the image must change.
            if (Gleich(a, "dreieck-vorher.png", "dreieck-danach.png")
                || SzeneEditor.Arbeit.Ebenen[0].Netz.Dreiecke[0].C != 3) { Log.Schreiben("STOP dreieck"); return 5; }

            // The first undo only restores the triangle. The JSON has to equal the "dreieck-punkt"
            // state, which still has four points.
            if (SzeneEditor.Rueckgaengig() != null || SzeneEditor.Sichern() != null) return 4;
            Ablegen(a, "dreieck-undo", SzeneSpeicher.Lesen(out s), 0);
            // Das Dreieck zeigt wieder auf Punkt 2, der Punkt 3 bleibt
            if (SzeneEditor.Arbeit.Ebenen[0].Netz.Knoten.Count != 4
                || SzeneEditor.Arbeit.Ebenen[0].Netz.Dreiecke[0].C != 2
                || !Gleich(a, "dreieck-punkt.json", "dreieck-undo.json")) { Log.Schreiben("STOP dreieck schritt"); return 5; }
            // ein zweites undo nimmt auch den Punkt weg
            if (SzeneEditor.Rueckgaengig() != null || SzeneEditor.Sichern() != null) return 4;
            Ablegen(a, "dreieck-undo2", SzeneSpeicher.Lesen(out s), 0);
            if (SzeneEditor.Arbeit.Ebenen[0].Netz.Knoten.Count != 3 || !Gleich(a, "dreieck-vorher.json", "dreieck-undo2.json"))
            { Log.Schreiben("STOP dreieck zweiter"); return 5; }
            File.WriteAllText(Path.Combine(a, "dreieck-schritte.txt"),
                "ein knopf ist ein schritt. punkt-anlegen und dreieck-setzen sind zwei schritte." + Environment.NewLine
                + "undo1 setzt nur das dreieck zurueck und behaelt den punkt. das ist kein vergessener rest." + Environment.NewLine
                + "undo2 setzt den punkt zurueck und gleicht dreieck-vorher." + Environment.NewLine, new UTF8Encoding(false));

            // The image before is rendered from the in-memory document, and the image after from
            // the stored file.
            int anzahl = SzeneEditor.Arbeit.Ebenen[0].Netz.Knochen.Count;
            // The two hashes are only recorded in glied.txt; a difference does not fail the step.
            string vor = SzeneBild.Sha(SzeneBild.Rgb(SzeneEditor.Arbeit, 0, 0, out s));
            if (SzeneEditor.KnochenAnlegen("block", "arm", -1, 1, 1) != null || SzeneEditor.Sichern() != null) return 4;
            Json.Schreiben(Path.Combine(a, "glied.json"), SzeneSpeicher.Lesen(out s));
            string nachher = SzeneBild.Sha(SzeneBild.Rgb(SzeneSpeicher.Lesen(out s), 0, 0, out s));
            // Adding bone "arm" must raise the bone count by exactly one.
            if (SzeneEditor.Arbeit.Ebenen[0].Netz.Knochen.Count != anzahl + 1) return 5;
            // rueckgaengig nimmt das neue Glied wieder weg
            if (SzeneEditor.Rueckgaengig() != null || SzeneEditor.Sichern() != null) return 4;
            // Undo must remove the new bone again.
            if (SzeneEditor.Arbeit.Ebenen[0].Netz.Knochen.Count != anzahl) { Log.Schreiben("STOP glied undo"); return 5; }
            File.WriteAllText(Path.Combine(a, "glied.txt"),
                "neues glied ohne gewicht ändert das modell, nicht die pixel. vorher=" + vor + " nachher=" + nachher + (vor == nachher ? " gleich" : " verschieden") + Environment.NewLine, new UTF8Encoding(false));
            return 0;
        }

        /// <summary>
        /// Writes name.json and name.png for one document at the given time with mouse 0. The PNG
        /// uses the document's own target size.
        /// </summary>
        private static void Ablegen(string ordner, string name, SzeneDokument dok, int zeit)
        {
            Json.Schreiben(Path.Combine(ordner, name + ".json"), dok);
            string s;
            byte[] rgb = SzeneBild.Rgb(dok, zeit, 0, out s);
            File.WriteAllBytes(Path.Combine(ordner, name + ".png"), SzenePng.Kodieren(rgb, dok.ZielBreite, dok.ZielHoehe));
        }

        /// <summary>
        /// Compares two files in the folder by their SHA. Byte-identical files count as equal.
        /// </summary>
        private static bool Gleich(string ordner, string a, string b)
        {
            return SzeneBild.Sha(File.ReadAllBytes(Path.Combine(ordner, a)))
                == SzeneBild.Sha(File.ReadAllBytes(Path.Combine(ordner, b)));
        }

        /// <summary>
        /// The index assumes a row width of 160 pixels and 3 bytes per pixel. It returns false for
        /// null or out-of-range data instead of throwing.
        /// </summary>
        private static bool Farbe(byte[] rgb, int x, int y, int r, int g, int b)
        {
            int s = (y * 160 + x) * 3;
            return rgb != null && s + 2 < rgb.Length && rgb[s] == r && rgb[s + 1] == g && rgb[s + 2] == b;
        }

        /// <summary>
        /// Fills a w×h RGBA buffer with one colour at alpha 255 and encodes it as PNG. Each pixel
        /// takes 4 bytes.
        /// </summary>
        private static byte[] Voll(int w, int h, int r, int g, int b)
        {
            byte[] rgba = new byte[w * h * 4];
            for (int i = 0; i < rgba.Length; i += 4) { rgba[i] = (byte)r; rgba[i + 1] = (byte)g; rgba[i + 2] = (byte)b; rgba[i + 3] = 255; }
            return SzenePng.KodierenRgba(rgba, w, h);
        }
    }
}
