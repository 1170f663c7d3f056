/*
 * Builds a scene through the same editor calls as the scene page, saves it, renders previews at 0
 * and 1000 ms and writes the inputs and both PNGs as evidence files. It refuses to run outside the
 * test folder and wipes the scene store first. The return value reports the outcome: 0 success, 3
 * not a test run, 4 an editor step failed, 5 a preview failed, both frames were identical, or an
 * exception occurred.
 */
using System;
using System.IO;

namespace DalveVik.Skins
{
    // Rundgang nur im Testordner: eine Szene so aufbauen wie auf der Seite Szene, mit den
    // Bildern der App (Hintergrund und Kopfleiste); fehlen sie, mit zwei Flächen.
    // Danach liegt szene.json bereit, die der Host im Anschluss liest.
    public static class SzeneRunde
    {
        public static int Lauf(byte[] hintergrund, byte[] vorlage)
        {
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-rundgang nur im Testordner"); return 3; }
            string belege = Path.Combine(Pfade.TestWurzel, "belege", "rundgang");
            Directory.CreateDirectory(belege);
            try
            {
                // Starts from an empty scene store so earlier scenes cannot influence the run.
                if (Directory.Exists(SzeneSpeicher.Ordner)) Directory.Delete(SzeneSpeicher.Ordner, true);
                // Bilder wie aus dem Dateidialog der Seite
                string grund = Path.Combine(belege, "grund.png"), kopf = Path.Combine(belege, "kopf.png");
                // Caller images are written as given; null falls back to generated flat images.
                File.WriteAllBytes(grund, hintergrund ?? SzenePng.Fläche(8, 8, 10, 20, 80));
                File.WriteAllBytes(kopf, vorlage ?? SzenePng.Fläche(16, 16, 220, 40, 40));
                if (SzeneEditor.BildAusDatei(grund) != null) return 4;
                // LetztesBild refers to the image just imported, so each import must directly
                // precede its use.
                SzeneEditor.Neu("Rundgang", 4000, SzeneEditor.LetztesBild);
                if (SzeneEditor.BildAusDatei(kopf) != null) return 4;
                if (SzeneEditor.Ebene("kopf", SzeneEditor.LetztesBild, 40, 40, 1, 0, true, 0.2, 0, 4000) != null) return 4;
                if (SzeneEditor.SchluesselSetzen("kopf", 0, 40, 40, 1, 1, 0, "pendel", false) != null) return 4;
                // The two keyframes differ, so the frame at 1000 ms must differ from the one at 0;
                // the hash check after the second preview relies on this.
                if (SzeneEditor.SchluesselSetzen("kopf", 2000, 400, 200, 1, 0.5, 0, "pendel", false) != null) return 4;
                if (SzeneEditor.Partikel(SzeneEditor.LetztesBild, 4, 40) != null) return 4;
                if (SzeneEditor.Sichern() != null) return 4;
                // Standbild der Seite zu zwei Zeiten
                string fehler = SzeneEditor.Vorschau(0, 0);
                if (fehler != null) { Log.Schreiben("STOP rundgang vorschau " + fehler); return 5; }
                string sha0 = SzeneLauf.RahmenSha;
                File.WriteAllBytes(Path.Combine(belege, "t0.png"), SzeneLauf.LetztesPng);
                fehler = SzeneEditor.Vorschau(1000, 0);
                // Identical frame hashes mean the preview ignored the time, which also ends the
                // run with 5.
                if (fehler != null || SzeneLauf.RahmenSha == sha0) { Log.Schreiben("STOP rundgang standbild " + fehler); return 5; }
                File.WriteAllBytes(Path.Combine(belege, "t1000.png"), SzeneLauf.LetztesPng);
                Log.Schreiben("SZENE rundgang vorlage=" + (hintergrund != null && vorlage != null ? "app-bilder" : "flaechen")
                    + " ebenen=1 schluessel=2 partikel=4 standbild=zwei-zeiten gespeichert=ja host=folgt");
                return 0;
            }
            catch (Exception ex) { Log.Schreiben("STOP szene-rundgang " + ex.GetType().Name + " " + ex.Message); return 5; }
        }
    }
}
