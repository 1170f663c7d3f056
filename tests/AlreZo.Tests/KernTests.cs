/*
 * Checks the /befehl command line and the pipe wire format of Befehlszeile. Also checks small
 * validators: the catalog signature, .cur headers and test-folder isolation. The assembly
 * attribute turns off parallel runs for the whole test assembly, so tests that change static scale
 * or shared folders never overlap.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalveVik.Skins.Tests
{
    // Befehlszeile und Leitungsprotokoll des /befehl-Klienten (root/Kern.cs).
    public class KernTests
    {
        [Fact]
        public void BefehlMitDateiGehtHinUndZurueck()
        {
            // /testordner=x is skipped as an option, and the quotes around the path are removed.
            Assert.True(Befehlszeile.Parsen(new[] { "/befehl", "/testordner=x", "oeffnen", "\"C:\\v.mp4\"" }, out var befehl, out var argument, out var fehler));
            Assert.Equal("oeffnen", befehl);
            Assert.Equal("C:\\v.mp4", argument);
            Assert.True(Befehlszeile.AnfrageLesen(Befehlszeile.Anfrage(befehl, argument), out var b2, out var a2));
            Assert.Equal(befehl, b2);
            Assert.Equal(argument, a2);
            Assert.True(Befehlszeile.AntwortLesen(Befehlszeile.Antwort(Befehlszeile.Ok, "Pausiert\r\n"), out var code, out var text));
            Assert.Equal(0, code);
            // CR and LF in the reply text come back as spaces, so a reply cannot break the
            // one-line protocol.
            Assert.Equal("Pausiert  ", text);
        }

        [Fact]
        public void FalscheEingabenWerdenAbgelehnt()
        {
            Assert.False(Befehlszeile.Parsen(new[] { "/befehl", "tanzen" }, out _, out _, out var f1));
            Assert.Contains("Unbekannter Befehl", f1);
            Assert.False(Befehlszeile.Parsen(new[] { "/befehl", "pause", "jetzt" }, out _, out _, out _));
            // A UNC network path is refused with the fixed NetzText message.
            Assert.False(Befehlszeile.Parsen(new[] { "/befehl", "oeffnen", "\\\\server\\frei\\v.mp4" }, out _, out _, out var f2));
            Assert.Equal(Befehlszeile.NetzText, f2);
            // A hilfe request is refused when it arrives over the pipe.
            Assert.False(Befehlszeile.AnfrageLesen("hilfe\t", out _, out _));
            // A reply code outside the known set fails to parse and is reported as Abgelehnt.
            Assert.False(Befehlszeile.AntwortLesen("7\tirgendwas", out var code, out _));
            Assert.Equal(Befehlszeile.Abgelehnt, code);
        }
    }

    public class KatalogTests
    {
        [Fact]
        public void SelbstGemachterKatalogWirdAbgelehnt()
        {
            var json = Encoding.UTF8.GetBytes("{\"format\":1,\"seq\":1,\"skins\":[]}");
            var ex = Assert.Throws<InvalidDataException>(() => KatalogLader.Pruefen(json, new byte[64]));
            Assert.Contains("Die Signatur des Katalogs stimmt nicht", ex.Message);
        }
    }

    public class ZeigerTests
    {
        // Kleinster gültiger .cur: Kopf, ein Verzeichniseintrag und 8 Byte Bilddaten.
        static byte[] Cur(uint laenge)
        {
            var d = new byte[22 + 8];
            // CUR header layout: reserved word 0, type 2 for a cursor, and one image. The 16-byte
            // directory entry at offset 6 holds the image size at +8 and its offset 22 at +12,
            // which is right after the header and the entry.
            BitConverter.GetBytes((ushort)2).CopyTo(d, 2);
            BitConverter.GetBytes((ushort)1).CopyTo(d, 4);
            BitConverter.GetBytes(laenge).CopyTo(d, 6 + 8);
            BitConverter.GetBytes(22u).CopyTo(d, 6 + 12);
            return d;
        }

        [Fact]
        public void CurWirdGeprueft()
        {
            // Cur(8) ends exactly at the 30-byte array. Cur(9) claims one byte too many, and 10
            // bytes cannot hold the 22-byte header and entry.
            Assert.Null(Zeiger.Pruefen("pfeil.cur", Cur(8)));
            Assert.Contains("beschädigt", Zeiger.Pruefen("pfeil.cur", Cur(9)));
            Assert.Contains("zu kurz", Zeiger.Pruefen("pfeil.cur", new byte[10]));
        }
    }

    public class PfadeTests
    {
        [Fact]
        public void TestordnerAusserhalbDerErlaubtenWurzelnWirdAbgelehnt()
        {
            // A folder under the temp path is not one of the allowed test roots.
            Assert.False(Pfade.Isolieren(Path.Combine(Path.GetTempPath(), "irgendwo"), out var fehler));
            Assert.Contains("Testordner liegt nicht unter", fehler);
        }
    }
}
