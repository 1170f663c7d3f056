/*
 * Builds a one-layer scene in the test folder, writes it through SzeneSpeicher and reads it back
 * from disk, then prepares SzeneLauf at 640x360. It checks the first frame's size, that a 500 ms
 * tick changes the frame hash, and that a user pause keeps both hash and time. SzeneLauf keeps
 * shared state (LetztesPng, RahmenSha, ZeitMs), so the calls run in the order Vorbereiten, Takt,
 * NutzerPause, Stop. Every exit after a successful Vorbereiten stops it. Returns 0 on success, 3
 * outside a test run, 4 when setup fails and 5 when a check fails or an exception occurs.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Windows;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace DalveVik.Skins
{
    // Vorschau-Beleg nur im wegwerfbaren Testordner: eine gerenderte Szene, ihre
    // Bewegung und der nutzerseitige Pausenstop werden geprüft und abgelegt.
    public static class SzeneVorschau
    {
        // Szene nur im Testordner.
        public static int Kopf()
        {
            // The guard returns before any directory is created or deleted.
            if (!Pfade.IstTestLauf)
            {
                Log.Schreiben("STOP szene-vorschau nur im Testordner");
                return 3;
            }
            string vorschau = Path.Combine(Pfade.TestWurzel, "belege", "vorschau");
            // CreateDirectory does nothing if the folder already exists, so evidence from earlier
            // runs is overwritten per file.
            Directory.CreateDirectory(vorschau);
            try
            {
                // ein wegwerfbarer Testordner: einheitlich, Bilder zuerst, die Szene darf sie nennen
                if (Directory.Exists(SzeneSpeicher.Ordner)) Directory.Delete(SzeneSpeicher.Ordner, true);
                // minimale PNG-Flächen (8x8 / 16x16)
                if (SzeneSpeicher.BildAblegen("grund.png", SzenePng.Fläche(8, 8, 10, 20, 80)) != null)
                    return 4;
                // Any non-null result from BildAblegen counts as a failure, with the same code as
                // the first image.
                if (SzeneSpeicher.BildAblegen("punkt.png", SzenePng.Fläche(16, 16, 220, 40, 40)) != null)
                    return 4;
                // eine bewegte Ebene (0 -> 2000 ms), alles andere lässt der Kopf weg
                SzeneDokument szene = new SzeneDokument();
                szene.Format = 3; szene.Id = "nacht"; szene.Titel = "Vorschau";
                // The composition target stays 1920x1080 in the stored scene, and only the preview
                // is rendered at 640x360.
                szene.DauerMs = 2000; szene.ZielBreite = 1920; szene.ZielHoehe = 1080; szene.TaktFps = 4;
                szene.Zeitlauf = "einmal"; szene.Hintergrund = "grund.png"; szene.Ebenen = new List<SzeneEbene>();
                SzeneEbene punkt = new SzeneEbene();
                punkt.Name = "punkt"; punkt.Asset = "punkt.png"; punkt.X = 40; punkt.Y = 40;
                punkt.Skala = 4.0; punkt.Sichtbar = true; punkt.Parallax = 0.0; punkt.Reihenfolge = 0;
                punkt.VonMs = 0; punkt.BisMs = 2000; punkt.Ablauf = "einmal";
                punkt.Schluessel = new List<SzeneSchluessel>();
                SzeneSchluessel t0 = new SzeneSchluessel(); t0.ZeitMs = 0; t0.X = 40; t0.Y = 40;
                t0.Skala = 4.0; t0.Deckkraft = 1.0; t0.Drehung = 0.0;
                // The two keys differ only in X, so a tick inside the first second should move the
                // point and change the frame hash.
                SzeneSchluessel t1 = new SzeneSchluessel(); t1.ZeitMs = 1000; t1.X = 400; t1.Y = 40;
                t1.Skala = 4.0; t1.Deckkraft = 1.0; t1.Drehung = 0.0;
                punkt.Schluessel.Add(t0); punkt.Schluessel.Add(t1);
                szene.Ebenen.Add(punkt);
                szene.Partikel = new List<SzenePartikel>();
                if (SzeneSpeicher.Schreiben(szene) != null) return 4;
                string fehler;
                // das Schreiben hat alles angelegt; die Prüfung liest von der Platte
                SzeneDokument gelesen = SzeneSpeicher.Lesen(out fehler);
                // The checks below read the frame that preparation leaves in LetztesPng and
                // RahmenSha.
                Ergebnis vz = SzeneLauf.Vorbereiten(gelesen, 640, 360);
                if (!vz.Ok) { Log.Schreiben("STOP vorschau vorbereiten"); return 4; }
                int pw, ph;
                // The width and height must match the preview size exactly; a read error also ends
                // in code 5.
                if (SzenePng.Lesen(SzeneLauf.LetztesPng, out pw, out ph, out fehler) == null
                    || pw != 640 || ph != 360)
                {
                    Log.Schreiben("STOP vorschau mass " + pw + "x" + ph);
                    SzeneLauf.Stop();
                    return 5;
                }
                string sha0 = SzeneLauf.RahmenSha;
                // The array is cloned so the saved t0 bytes stay fixed after later ticks replace
                // LetztesPng.
                byte[] rahmen0 = (byte[])SzeneLauf.LetztesPng.Clone();
                File.WriteAllBytes(Path.Combine(vorschau, "t0.png"), rahmen0);
                SzeneLauf.Takt(500);
                string sha500 = SzeneLauf.RahmenSha;
                // An unchanged hash after 500 ms means the keyframes produced no visible motion.
                if (sha0 == sha500) { Log.Schreiben("STOP vorschau still"); SzeneLauf.Stop(); return 5; }
                File.WriteAllBytes(Path.Combine(vorschau, "t500.png"), (byte[])SzeneLauf.LetztesPng.Clone());
                SzeneLauf.NutzerPause(true);
                SzeneLauf.Takt(400);
                // A 400 ms tick during the user pause must leave the clock at 500 and the frame
                // unchanged.
                if (SzeneLauf.RahmenSha != sha500 || SzeneLauf.ZeitMs != 500)
                { Log.Schreiben("STOP vorschau pause"); SzeneLauf.Stop(); return 5; }
                File.Copy(SzeneSpeicher.Datei, Path.Combine(vorschau, "szene.json"), true);
                // UTF8Encoding(false) writes the manifest without a byte order mark.
                File.WriteAllText(Path.Combine(vorschau, "manifest.txt"),
                    "rolle=vorschau desktop=nein katalog=nein sicht=nicht-abgenommen" + Environment.NewLine
                    + "komposition=1920x1080 vorschau=640x360 keine-stille-verkleinerung-der-gespeicherten-ausgabe" + Environment.NewLine
                    + "zeitMs=0 sha=" + sha0 + Environment.NewLine
                    + "zeitMs=500 sha=" + sha500 + " pause haelt diese summe" + Environment.NewLine,
                    new UTF8Encoding(false));
                Log.Schreiben("SZENE vorschau rolle=vorschau groesse=640x360 komposition=1920x1080"
                    + " desktop=nein katalog=nein sicht=nicht-abgenommen pause=haelt");
                SzeneLauf.Stop();
                return 0;
            }
            catch (Exception ex)
            {
                Log.Schreiben("STOP szene-vorschau " + ex.GetType().Name + " " + ex.Message);
                // Stop is wrapped in its own try so a second failure cannot replace return code 5.
                try { SzeneLauf.Stop(); } catch { }
                return 5;
            }
        }

    }
}
