/*
 * Exercises CommunityKlient end to end against the stub server named by DALVEVIK_COMMUNITY_TEST.
 * Klient gives each test its own emptied folder, and Bild writes a small PNG there to upload. One
 * test takes an upload through gallery, download, own uploads and withdrawal. The other starts
 * from a stale token and expects the share to succeed under a new install id.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DalveVik.Skins.Tests
{
    // Der Community-Klient gegen den Ersatz-Server aus stubs/community: start.sh muss laufen und
    // DALVEVIK_COMMUNITY_TEST auf seine Adresse zeigen (so wie CommunityApp.Klient im Testlauf).
    public class CommunityTests
    {
        static CommunityKlient Klient(string name)
        {
            string basis = Environment.GetEnvironmentVariable("DALVEVIK_COMMUNITY_TEST");
            Assert.False(string.IsNullOrEmpty(basis), "DALVEVIK_COMMUNITY_TEST fehlt: zuerst stubs/community/start.sh starten.");
            string ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveVik-Test", name);
            if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
            Directory.CreateDirectory(ordner);
            // Schuetzen and Entschuetzen return their input unchanged, so nothing is transformed
            // between the client and the files it keeps in Ordner.
            return new CommunityKlient { Basis = basis.Trim(), Ordner = ordner, Schuetzen = b => b, Entschuetzen = b => b };
        }

        static string Bild(string ordner)
        {
            string datei = Path.Combine(ordner, "bild.png");
            using (var b = new Bitmap(64, 36)) b.Save(datei, ImageFormat.Png);
            return datei;
        }

        [Fact]
        public void TeilenZeigenLadenZurueckziehen()
        {
            var k = Klient("community");
            Assert.True(k.Anmelden().Ok);
            string datei = Bild(k.Ordner);
            var t = k.Teilen(datei, "bild", "Testbild", null, "eigen:bild", null);
            Assert.True(t.Ok, t.Anzeige);
            var e = k.Galerie(null, 0).Items.Single(x => x.Id == t.Id);
            string ziel = Path.Combine(k.Ordner, "laden", "bild.png");
            // The downloaded copy must match the uploaded file byte for byte, which checks the
            // full round trip through the server.
            Quellen.StromInDatei(e.Datei, ziel, e.Bytes);
            Assert.Equal(File.ReadAllBytes(datei), File.ReadAllBytes(ziel));
            Assert.Contains(k.MeineUploads().Items, x => x.Id == t.Id);
            // After withdrawal the entry must be gone from the gallery, and no upload may remain
            // on the watch list.
            Assert.True(k.Zurueckziehen(t.Id).Ok);
            Assert.DoesNotContain(k.Galerie(null, 0).Items, x => x.Id == t.Id);
            Assert.Empty(k.MerklisteLaden().Uploads);
        }

        [Fact]
        public void AbgelaufeneAnmeldungWirdEinmalErneuert()
        {
            var k = Klient("community-401");
            // The test expects InstallId to come from this token text. The share below must still
            // succeed and end with a different InstallId, so the client replaces the rejected
            // login instead of failing.
            File.WriteAllBytes(k.TokenDatei, Encoding.UTF8.GetBytes("abgelaufen01.abcdefghijabcdefghijabcdefghij1234"));
            Assert.Equal("abgelaufen01", k.InstallId);
            var t = k.Teilen(Bild(k.Ordner), "bild", "Nach Ablauf", null, null, null);
            Assert.True(t.Ok, t.Anzeige);
            Assert.NotEqual("abgelaufen01", k.InstallId);
            Assert.True(k.Zurueckziehen(t.Id).Ok);
        }
    }
}
