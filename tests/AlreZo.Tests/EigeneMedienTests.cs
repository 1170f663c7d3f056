/*
 * Takes a built MP4, a text file and a PNG through MainForm.MedienUebernehmen in an isolated data
 * root. The video must come back as "ok " plus the path of a byte-identical copy, and VideoBetrieb
 * must list that copy with its original path. The text file is rejected without adding a list
 * entry. The PNG either passes or is rejected with "abgelehnt bild-lesen".
 */
using System;
using System.IO;
using System.Text;
using DalveVik.Skins.App;
using Xunit;

namespace DalveVik.Skins.Tests
{
    // Eigene Videos auf der Galerieseite: prüfen, als Kopie übernehmen, in der Liste führen;
    // eine Datei der falschen Art wird abgewiesen und nichts kommt dazu; ein Bild beendet die App nicht.
    public class EigeneMedienTests
    {
        [Fact]
        public void VideoWirdKopiertUndGelistetTextWirdAbgewiesen()
        {
            string wurzel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveVik-Test", "eigene");
            if (Directory.Exists(wurzel)) Directory.Delete(wurzel, true);
            Assert.True(Pfade.Isolieren(wurzel, out string fehler), fehler);
            string quelle = Path.Combine(wurzel, "urlaub.mp4");
            var moov = new byte[2048];
            // The payload is zeros apart from the names of the track boxes down to an avc1 sample
            // entry, written at offset 100.
            Encoding.ASCII.GetBytes("trakmdiaminfstblstsdavc1").CopyTo(moov, 100);
            using (var f = File.Create(quelle))
            {
                // A 16-byte ftyp box (size, type isom, four zero bytes) comes first. It is
                // followed by a moov box whose size 0x0808 = 2056 is its 8-byte header plus the
                // 2048-byte payload.
                f.Write(new byte[] { 0, 0, 0, 16 }, 0, 4); f.Write(Encoding.ASCII.GetBytes("ftypisom"), 0, 8); f.Write(new byte[4], 0, 4);
                f.Write(new byte[] { 0, 0, 8, 8 }, 0, 4); f.Write(Encoding.ASCII.GetBytes("moov"), 0, 4); f.Write(moov, 0, moov.Length);
            }
            string text = Path.Combine(wurzel, "notiz.txt");
            File.WriteAllText(text, new string('x', 2000));
            using (var frm = new MainForm(null, "video", null, null))
            {
                string ok = frm.MedienUebernehmen(quelle, true);
                Assert.StartsWith("ok ", ok);
                string kopie = ok.Substring(3);
                Assert.NotEqual(quelle, kopie);
                Assert.Equal(File.ReadAllBytes(quelle), File.ReadAllBytes(kopie));
                Assert.Contains(VideoBetrieb.Laden().Lokal, x => x.Pfad == kopie && x.Original == quelle);

                string nein = frm.MedienUebernehmen(text, true);
                Assert.StartsWith("abgelehnt", nein);
                // Single proves that the rejected text file left the list as it was, holding only
                // the video.
                Assert.Single(VideoBetrieb.Laden().Lokal);

                // Bilder liest WPF; fehlt es (Mono), wird das Bild abgewiesen, statt dass die App endet.
                string bild = Path.Combine(wurzel, "foto.png");
                using (var b = new System.Drawing.Bitmap(400, 400))
                {
                    for (int i = 0; i < 400; i++) b.SetPixel(i, i, System.Drawing.Color.FromArgb(255, i % 256, 7 * i % 256, 0));
                    b.Save(bild, System.Drawing.Imaging.ImageFormat.Png);
                }
                Assert.Matches("^(ok |abgelehnt bild-lesen)", frm.MedienUebernehmen(bild, true));
            }
        }
    }
}
