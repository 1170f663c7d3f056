/*
 * Builds one small scene through SzeneEditor and checks it the way the Szene page combines
 * editing, rendering, storage and packaging. The constructor writes three solid-colour 8x8 PNGs
 * and imports them. It then creates scene "Test" with the background grund.png and a 160x90
 * output, adds the layers rot and blau, gives rot two position keys and saves. Each test renders
 * frames from the saved document with SzeneBild.Rgb and checks single pixel colours, so an edit
 * only shows in a frame after another Sichern. Dispose stops SzeneLauf after each test.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace DalveVik.Skins.Tests
{
    // Szenen so, wie die Seite Szene sie verbindet: Editor, Renderer, Speicher und Paket.
    public class SzeneTests : IDisposable
    {
        /// <summary>
        /// A separate subfolder from the other test classes, so cleaning up here leaves their files
        /// alone.
        /// </summary>
        readonly string wurzel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveVik-Test", "szene");

        public SzeneTests()
        {
            if (Directory.Exists(wurzel)) Directory.Delete(wurzel, true);
            string f;
            Assert.True(Pfade.Isolieren(wurzel, out f), f);
            // Bilder wie aus dem Dateidialog der Seite
            foreach (var b in new[] { Tuple.Create("grund.png", (byte)10, (byte)20, (byte)80), Tuple.Create("rot.png", (byte)200, (byte)20, (byte)20), Tuple.Create("blau.png", (byte)20, (byte)40, (byte)200) })
            {
                string pfad = Path.Combine(wurzel, b.Item1);
                // Each image is a single colour: grund (10,20,80), rot (200,20,20), blau
                // (20,40,200). A null return from BildAusDatei means the import succeeded.
                File.WriteAllBytes(pfad, SzenePng.Fläche(8, 8, b.Item2, b.Item3, b.Item4));
                Assert.Null(SzeneEditor.BildAusDatei(pfad));
            }
            SzeneEditor.Neu("Test", 1000, "grund.png");
            // The 160-pixel output width is the row length that Farbe assumes.
            SzeneEditor.Arbeit.ZielBreite = 160; SzeneEditor.Arbeit.ZielHoehe = 90;
            Assert.Null(SzeneEditor.Ebene("rot", "rot.png", 8, 8, 1, 0, true, 0, 0, 1000));
            Assert.Null(SzeneEditor.Ebene("blau", "blau.png", 100, 50, 1, 1, true, 0, 0, 1000));
            // Keys at 0 and 1000 with x 8 and 40 make rot slide to the right between the two
            // times.
            Assert.Null(SzeneEditor.SchluesselSetzen("rot", 0, 8, 8, 1, 1, 0, "einmal", false));
            Assert.Null(SzeneEditor.SchluesselSetzen("rot", 1000, 40, 8, 1, 1, 0, "einmal", false));
            Assert.Null(SzeneEditor.Sichern());
        }

        public void Dispose() { SzeneLauf.Stop(); }

        static bool Farbe(byte[] rgb, int x, int y, int r, int g, int b)
        {
            // Three bytes per pixel and 160 pixels per row; for example, (40,8) gives (8*160+40)*3
            // = 3960.
            int i = (y * 160 + x) * 3;
            return rgb[i] == r && rgb[i + 1] == g && rgb[i + 2] == b;
        }

        static byte[] Bild(int zeit)
        {
            string f;
            // Reads the saved document, not the editor's working copy in SzeneEditor.Arbeit.
            SzeneDokument d = SzeneSpeicher.Lesen(out f);
            Assert.Null(f);
            byte[] rgb = SzeneBild.Rgb(d, zeit, 0, out f);
            Assert.Null(f);
            return rgb;
        }

        [Fact]
        public void ZweiEbenenStehenZurZeitAnIhrerSchluessellage()
        {
            byte[] anfang = Bild(0), ende = Bild(1000);
            // At 0 the red layer covers (8,8) while (40,8) still shows the background; at 1000 the
            // two points have swapped. blau stays at (100,50) at both times.
            Assert.True(Farbe(anfang, 8, 8, 200, 20, 20) && Farbe(anfang, 40, 8, 10, 20, 80));
            Assert.True(Farbe(ende, 40, 8, 200, 20, 20) && Farbe(ende, 8, 8, 10, 20, 80));
            Assert.True(Farbe(anfang, 100, 50, 20, 40, 200) && Farbe(ende, 100, 50, 20, 40, 200));
            // 64 red pixels means the whole 8x8 image is drawn, unscaled and uncovered, at 1000.
            Assert.Equal(64, SzeneBild.Zaehlen(ende, 200, 20, 20));
        }

        [Fact]
        public void RueckgaengigStelltDasVorigeDokumentHer()
        {
            // Undo has to restore JSON that is byte-identical to the snapshot taken before the
            // edit; redo then brings back x = 70 on rot's second key.
            byte[] vorher = Json.Bytes(SzeneEditor.Arbeit);
            Assert.Null(SzeneEditor.SchluesselSetzen("rot", 1000, 70, 8, 1, 1, 0, "einmal", false));
            Assert.Null(SzeneEditor.Rueckgaengig());
            Assert.Equal(vorher, Json.Bytes(SzeneEditor.Arbeit));
            Assert.Null(SzeneEditor.Wiederholen());
            Assert.Equal(70, SzeneEditor.Arbeit.Ebenen[0].Schluessel[1].X);
        }

        [Fact]
        public void KnochenSchluesselBewegtDasNetz()
        {
            // Gives rot a mesh and bone 1 keys at 0 and 1000 (4 → 24), and removes rot's position
            // key at 1000 so that only the bone moves. The scene is saved before any frame is
            // rendered.
            Assert.Null(SzeneEditor.NetzAnlegen("rot"));
            Assert.Null(SzeneEditor.KnochenSetzen("rot", 1, 0, 4, 4, 0));
            Assert.Null(SzeneEditor.KnochenSetzen("rot", 1, 1000, 4, 24, 0));
            Assert.Null(SzeneEditor.SchluesselWeg("rot", 1000));
            Assert.Null(SzeneEditor.Sichern());
            // rechte Hälfte hängt am Knochen "mitte": bei 1000 ms 20 Pixel tiefer
            Assert.True(Farbe(Bild(0), 14, 10, 200, 20, 20) && Farbe(Bild(0), 14, 30, 10, 20, 80));
            Assert.True(Farbe(Bild(1000), 14, 30, 200, 20, 20) && Farbe(Bild(1000), 14, 10, 10, 20, 80));
        }

        [Fact]
        public void StandbildFolgtDerZeitUndDemGespeichertenDokument()
        {
            // Vorschau writes a 640x360 PNG into SzeneLauf.LetztesPng, and the frame hash differs
            // between time 0 and time 1000.
            Assert.Null(SzeneEditor.Vorschau(0, 0));
            string anfang = SzeneLauf.RahmenSha;
            int w, h; string f;
            Assert.NotNull(SzenePng.Lesen(SzeneLauf.LetztesPng, out w, out h, out f));
            Assert.Equal(640, w); Assert.Equal(360, h);
            Assert.Null(SzeneEditor.Vorschau(1000, 0));
            Assert.NotEqual(anfang, SzeneLauf.RahmenSha);
        }

        [Fact]
        public void PaketGehtHinUndZurueck()
        {
            // The frame at 500 is hashed before export. After the store folder is deleted, the
            // import must reproduce the same frame. A second import into the filled store must
            // return a message instead of null.
            string zip = Path.Combine(wurzel, "szene.zip"), sha = SzeneBild.Sha(Bild(500));
            Assert.Null(SzenePaket.Exportieren(zip, "eigene pruefgrafik", "selbstauskunft: test"));
            Directory.Delete(SzeneSpeicher.Ordner, true);
            Assert.Null(SzenePaket.Importieren(zip));
            Assert.Equal(sha, SzeneBild.Sha(Bild(500)));
            Assert.NotNull(SzenePaket.Importieren(zip));
        }

        [Fact]
        public void PaketMitFalscherPruefsummeWirdAbgewiesen()
        {
            string zip = Path.Combine(wurzel, "szene.zip");
            Assert.Null(SzenePaket.Exportieren(zip, "eigene pruefgrafik", "selbstauskunft: test"));
            // Rewrites projekt.json inside the zip so that the listed checksum of szene/rot.png no
            // longer matches; rot.png itself stays unchanged. The old entry is deleted and a new
            // one written in its place.
            using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Update))
            {
                ZipArchiveEntry e = a.GetEntry("projekt.json");
                SzenePaket.Beschreibung b;
                using (var s = new MemoryStream()) { using (Stream q = e.Open()) q.CopyTo(s); b = Json.AusBytes<SzenePaket.Beschreibung>(s.ToArray()); }
                b.Dateien.Find(d => d.Pfad == "szene/rot.png").Sha256 = new string('0', 64);
                e.Delete();
                byte[] neu = Json.Bytes(b);
                using (Stream z = a.CreateEntry("projekt.json").Open()) z.Write(neu, 0, neu.Length);
            }
            Directory.Delete(SzeneSpeicher.Ordner, true);
            // The import must stop with "Prüfsumme abweichend" and write no scene file.
            Assert.StartsWith("Prüfsumme abweichend", SzenePaket.Importieren(zip));
            Assert.False(File.Exists(SzeneSpeicher.Datei));
        }
    }
}
