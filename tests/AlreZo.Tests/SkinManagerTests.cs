/*
 * Drives SkinManager through loading, applying, switching off, returning to the original and
 * removing wallpaper, icon, cursor and video skins, then checks the registry, the ledger file and
 * SkinZustand after each step. Each test builds its catalog in memory with KatalogAus. Its entries
 * point at zip packages that Paket writes into the test root together with their byte counts and
 * SHA-256 sums, so Laden has real files to fetch and verify. The constructor deletes the root and
 * isolates it again before every test, so each test starts with an empty root. The registry
 * helpers work directly under HKEY_CURRENT_USER, which lets a test seed earlier values and later
 * check that they came back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace DalveVik.Skins.Tests
{
    // Laden, Anwenden, Ausschalten, Zurück zum Original und Entfernen durch den SkinManager,
    // alles unter einer Testwurzel. Der Katalog beginnt hinter der Signaturprüfung:
    // Katalog-JSON über Json.AusBytes und Pruefen, die Pakete macht der Test selbst.
    public class SkinManagerTests
    {
        /// <summary>
        /// Registry paths under HKEY_CURRENT_USER that the tests seed and read back: the desktop
        /// wallpaper settings and the cursor roles.
        /// </summary>
        const string Desktop = @"Control Panel\Desktop", Zeiger = @"Control Panel\Cursors";
        /// <summary>
        /// The default value of this key holds the icon path that icon skins change; the icon test
        /// seeds it with "vorher.dll,1" and expects that value again after Original.
        /// </summary>
        const string DieserPc = @"Software\Microsoft\Windows\CurrentVersion\Explorer\CLSID\{20D04FE0-3AEA-1069-A2D8-08002B30309D}\DefaultIcon";
        /// <summary>
        /// Each test class uses its own subfolder of the shared test folder, so one class's cleanup
        /// never deletes another class's files.
        /// </summary>
        readonly string wurzel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveVik-Test", "skin-kern");
        /// <summary>
        /// Progress callback that ignores every report, passed wherever SkinManager asks for one.
        /// </summary>
        readonly Action<int, string> p = (n, t) => { };

        public SkinManagerTests()
        {
            // Removes leftovers of an earlier run, so Laden finds no installed skin, state or
            // ledger from before.
            if (Directory.Exists(wurzel)) Directory.Delete(wurzel, true);
            // On failure the assertion shows the error text that Isolieren returns.
            Assert.True(Pfade.Isolieren(wurzel, out string fehler), fehler);
        }

        [Fact]
        public void HintergrundLadenAnwendenAusschaltenEntfernen()
        {
            // Seeds the wallpaper that was there before, both in the registry (style "2", path
            // "/vorher.jpg") and as the live wallpaper, so Ausschalten has something to restore.
            RegSetzen(Desktop, "WallpaperStyle", "2");
            RegSetzen(Desktop, "WallPaper", "/vorher.jpg");
            Native.HintergrundSetzen("/vorher.jpg");
            var k = KatalogAus(WandPaket("wand"));

            // Laden unpacks into designs/<id>/<version> under the root and records that folder in
            // SkinZustand.
            Assert.True(SkinManager.Laden(k, k.Skins[0], p).Ok);
            string ordner = Path.Combine(wurzel, "designs", "wand", "1.0");
            Assert.True(File.Exists(Path.Combine(ordner, "bilder", "b2.jpg")));
            Assert.Equal(ordner, SkinZustand.Laden().Finde("wand").Ordner);

            // Applying image "b2" sets the wallpaper file and style "10", makes "wand" the only
            // user of the "wallpaper:HKCU" ledger entry and stores the chosen image id.
            Assert.True(SkinManager.Anwenden("wand", null, "b2", p).Ok);
            Assert.Equal(Path.Combine(ordner, "bilder", "b2.jpg"), Hintergrund.Aktuell());
            Assert.Equal("10", Reg(Desktop, "WallpaperStyle"));
            Assert.Equal("wand", LedgerFile.Load(Pfade.Ledger).Find("wallpaper:HKCU").Users.Single());
            Assert.Equal("b2", SkinZustand.Laden().HintergrundBild);

            // Switching off restores style "2" and "/vorher.jpg"; once the last user is gone, the
            // ledger file is deleted rather than left empty.
            Assert.True(SkinManager.Ausschalten("wand", p).Ok);
            Assert.Equal("/vorher.jpg", Hintergrund.Aktuell());
            Assert.Equal("2", Reg(Desktop, "WallpaperStyle"));
            Assert.False(File.Exists(Pfade.Ledger));

            // Entfernen deletes the whole id folder, not just the version folder, and drops the
            // state entry.
            Assert.True(SkinManager.Entfernen("wand", p).Ok);
            Assert.False(Directory.Exists(Path.Combine(wurzel, "designs", "wand")));
            Assert.Null(SkinZustand.Laden().Finde("wand"));
        }

        [Fact]
        public void EinIconSkinZurZeitEntfernenUndZurueckZumOriginal()
        {
            // Originals for the icon value and the Arrow cursor, which Entfernen and Original must
            // bring back.
            RegSetzen(DieserPc, "", "vorher.dll,1");
            RegSetzen(Zeiger, "Arrow", "vorher.cur");
            var k = KatalogAus(SymbolPaket("blau"), SymbolPaket("rot"), ZeigerPaket("pfeil"));
            // All three packages are installed before any of them is applied.
            foreach (var s in k.Skins) Assert.True(SkinManager.Laden(k, s, p).Ok);

            Assert.True(SkinManager.Anwenden("blau", new IconOptionen(), null, p).Ok);
            Assert.True(SkinManager.Anwenden("pfeil", null, null, p).Ok);
            // Applying "rot" after "blau" replaces it: the icon value now points at rot's dll with
            // ",1", and "blau" no longer uses any ledger entry. The cursor skin applied in between
            // keeps its Arrow value.
            Assert.True(SkinManager.Anwenden("rot", new IconOptionen(), null, p).Ok);
            Assert.Equal(Path.Combine(wurzel, "designs", "rot", "1.0", "icons.dll") + ",1", Reg(DieserPc, ""));
            Assert.DoesNotContain(LedgerFile.Load(Pfade.Ledger).Entries, e => e.Users.Contains("blau"));
            Assert.Equal(Path.Combine(wurzel, "designs", "pfeil", "1.0", "zeiger", "pfeil.cur"), Reg(Zeiger, "Arrow"));

            // Ein aktiver Skin wird vor dem Löschen zurückgenommen.
            Assert.True(SkinManager.Entfernen("pfeil", p).Ok);
            // Removing the active cursor skin put the seeded "vorher.cur" back before deleting it.
            Assert.Equal("vorher.cur", Reg(Zeiger, "Arrow"));

            // Original undoes the remaining icon change, leaves no ledger file and clears
            // AktivIcons in the state.
            Assert.True(SkinManager.Original(p).Ok);
            Assert.Equal("vorher.dll,1", Reg(DieserPc, ""));
            Assert.False(File.Exists(Pfade.Ledger));
            Assert.Null(SkinZustand.Laden().AktivIcons);
        }

        [Fact]
        public void PaketMitFalscherPruefsummeWirdNichtInstalliert()
        {
            // KatalogAus has already recorded the checksum of the intact zip. Flipping the lowest
            // bit of the last byte keeps the length the same, so only the checksum comparison can
            // catch the change.
            var k = KatalogAus(WandPaket("kaputt"));
            string zip = Path.Combine(wurzel, "kaputt.zip");
            byte[] b = File.ReadAllBytes(zip);
            b[b.Length - 1] ^= 1;
            File.WriteAllBytes(zip, b);

            // A failed check must report a note mentioning "Prüfsumme" and leave neither a folder
            // nor a state entry.
            var r = SkinManager.Laden(k, k.Skins[0], p);
            Assert.False(r.Ok);
            Assert.Contains("Prüfsumme", r.Hinweise[0]);
            Assert.False(Directory.Exists(Path.Combine(wurzel, "designs", "kaputt")));
            Assert.Null(SkinZustand.Laden().Finde("kaputt"));
        }

        [Fact]
        public void AbbruchBeimLadenGiltAlsAbgebrochen()
        {
            var k = KatalogAus(WandPaket("halb"));
            // Every progress report calls VideoAbbruch.Bitten, so Laden sees a cancel request. It
            // must then report Abgebrochen and leave no folder or state entry behind.
            var r = SkinManager.Laden(k, k.Skins[0], (n, t) => VideoAbbruch.Bitten());
            VideoAbbruch.Anfang();
            Assert.True(r.Abgebrochen);
            Assert.False(Directory.Exists(Path.Combine(wurzel, "designs", "halb")));
            Assert.Null(SkinZustand.Laden().Finde("halb"));
        }

        [Fact]
        public void VideoLadenHoltNurDieGewaehlteFassung()
        {
            // The two files differ in length (4 and 5 bytes), so comparing the installed contents
            // shows which variant was fetched.
            byte[] klein = { 1, 2, 3, 4 }, gross = { 5, 6, 7, 8, 9 };
            File.WriteAllBytes(Path.Combine(wurzel, "klein.mp4"), klein);
            File.WriteAllBytes(Path.Combine(wurzel, "gross.mp4"), gross);
            // A video entry has no package, only two variants whose URLs are file names next to
            // the catalog source, at widths 1280 and 3840.
            var k = KatalogAus("{\"id\":\"see\",\"typ\":\"video\",\"version\":\"1.0\",\"titel_de\":\"See\",\"video_fassungen\":["
                + Fassung("klein", klein, 1280) + "," + Fassung("gross", gross, 3840) + "]}");

            // An unknown variant id fails. "klein" installs only klein.mp4 into video/klein under
            // the skin folder and records "klein" as FassungId; no "gross" folder may appear.
            Assert.False(SkinManager.VideoLaden(k, k.Skins[0], "fehlt", p).Ok);
            Assert.True(SkinManager.VideoLaden(k, k.Skins[0], "klein", p).Ok);
            var inst = SkinZustand.Laden().Finde("see");
            Assert.Equal("klein", inst.FassungId);
            Assert.Equal(Path.Combine(inst.Ordner, "video", "klein", "klein.mp4"), VideoCache.LokalLesen(inst.Ordner).Datei);
            Assert.Equal(klein, File.ReadAllBytes(VideoCache.LokalLesen(inst.Ordner).Datei));
            Assert.False(Directory.Exists(Path.Combine(inst.Ordner, "video", "gross")));
        }

        /// <summary>
        /// JSON for one video variant. The height is width*9/16 in integer arithmetic, for example
        /// 1280 → 720 and 3840 → 2160.
        /// </summary>
        static string Fassung(string id, byte[] d, int breite)
        {
            return "{\"id\":\"" + id + "\",\"url\":\"" + id + ".mp4\",\"bytes\":" + d.Length + ",\"sha256\":\"" + Pakete.Sha(d)
                + "\",\"breite\":" + breite + ",\"hoehe\":" + breite * 9 / 16 + ",\"codec\":\"h264\",\"profil\":\"high\",\"level\":\"4.1\",\"fps\":30}";
        }

        /// <summary>
        /// Parses and validates the catalog JSON the way the app does after the signature check.
        /// Quelle is set to katalog.json in the root, which is the folder where Paket writes the
        /// zips that the relative URLs name.
        /// </summary>
        Katalog KatalogAus(params string[] skins)
        {
            var k = Json.AusBytes<Katalog>(Encoding.UTF8.GetBytes("{\"format\":1,\"seq\":1,\"skins\":[" + string.Join(",", skins) + "]}"));
            k.Pruefen();
            k.Quelle = Path.Combine(wurzel, "katalog.json");
            return k;
        }

        /// <summary>
        /// Wallpaper package with images b1 and b2, each a 3-byte file under bilder/.
        /// </summary>
        string WandPaket(string id)
        {
            return Paket(id, "wallpaper", "\"bilder\":[" + Bild("b1") + "," + Bild("b2") + "]",
                Tuple.Create("bilder/b1.jpg", new byte[] { 1, 2, 3 }), Tuple.Create("bilder/b2.jpg", new byte[] { 4, 5, 6 }));
        }

        /// <summary>
        /// Image entry with a single 1920x1080 variant at bilder/&lt;id&gt;.jpg.
        /// </summary>
        static string Bild(string id)
        {
            return "{\"id\":\"" + id + "\",\"name_de\":\"" + id + "\",\"fassungen\":[{\"pfad\":\"bilder/" + id + ".jpg\",\"breite\":1920,\"hoehe\":1080}]}";
        }

        // Kleinster gültiger .cur: Kopf, ein Verzeichniseintrag, 8 Byte Bilddaten ab Byte 22.
        string ZeigerPaket(string id)
        {
            var cur = new byte[30];
            cur[2] = 2; cur[4] = 1; cur[14] = 8; cur[18] = 22;
            return Paket(id, "cursor", "\"rollen\":[{\"rolle\":\"Arrow\",\"pfad\":\"zeiger/pfeil.cur\"}]",
                Tuple.Create("zeiger/pfeil.cur", cur));
        }

        string SymbolPaket(string id)
        {
            // motive.tsv has a header row and then five tab-separated rows with indexes 1 to 5,
            // starting with "this_pc\t1\tthis_pc\tdesktop".
            string motive = "id\tindex\tname\tkategorie\n" + string.Join("\n",
                new[] { "this_pc", "recycle_bin_empty", "recycle_bin_full", "folder_network", "folder_user" }.Select((m, i) => m + "\t" + (i + 1) + "\t" + m + "\tdesktop"));
            return Paket(id, "icons", "\"dll\":\"icons.dll\",\"motive\":\"motive.tsv\"",
                Tuple.Create("icons.dll", new byte[] { 77, 90 }), Tuple.Create("motive.tsv", Encoding.UTF8.GetBytes(motive)));
        }

        // Ein Paket wie aus dem Katalog: zip mit pack.json, die jede Datei mit Prüfsumme nennt.
        string Paket(string id, string typ, string mehr, params Tuple<string, byte[]>[] dateien)
        {
            // pack.json lists every file with its length and SHA-256. The type-specific fields in
            // mehr are spliced in before "dateien".
            string pack = "{\"format\":1,\"id\":\"" + id + "\",\"typ\":\"" + typ + "\",\"version\":\"1.0\",\"titel_de\":\"" + id + "\"," + mehr
                + ",\"dateien\":[" + string.Join(",", dateien.Select(d => "{\"pfad\":\"" + d.Item1 + "\",\"bytes\":" + d.Item2.Length + ",\"sha256\":\"" + Pakete.Sha(d.Item2) + "\"}")) + "]}";
            var ms = new MemoryStream();
            // leaveOpen true keeps ms usable after the archive is disposed. The archive has to be
            // disposed before ToArray, so that the finished zip is in the stream. pack.json is
            // added after the listed files.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var d in dateien.Concat(new[] { Tuple.Create("pack.json", Encoding.UTF8.GetBytes(pack)) }))
                    using (var s = zip.CreateEntry(d.Item1).Open()) s.Write(d.Item2, 0, d.Item2.Length);
            byte[] bytes = ms.ToArray();
            File.WriteAllBytes(Path.Combine(wurzel, id + ".zip"), bytes);
            // Catalog entry carrying the size and SHA-256 of exactly the zip bytes that were
            // written to disk.
            return "{\"id\":\"" + id + "\",\"typ\":\"" + typ + "\",\"version\":\"1.0\",\"titel_de\":\"" + id + "\",\"paket\":{\"url\":\"" + id
                + ".zip\",\"bytes\":" + bytes.Length + ",\"sha256\":\"" + Pakete.Sha(bytes) + "\"}}";
        }

        [Fact]
        public void LaufwerkssymboleNimmtDasAusschaltenDerAppZurueck()
        {
            // Drive letter Q under HKEY_LOCAL_MACHINE. Its key is deleted first (false means no
            // error if it is absent), so a value from an earlier run can't satisfy the assertion.
            const string Q = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\Q", Laufwerk = Q + @"\DefaultIcon";
            Registry.LocalMachine.DeleteSubKeyTree(Q, false);
            var k = KatalogAus(SymbolPaket("blau"));
            Assert.True(SkinManager.Laden(k, k.Skins[0], p).Ok);
            string dll = Path.Combine(wurzel, "designs", "blau", "1.0", "icons.dll");

            // Die Zeile, die SkinManager dem Hilfsprozess gibt (IconSkin.DriveMap braucht Windows).
            Assert.Equal(0, IconSkin.HilfsAufruf(new[] { "--laufwerke-setzen", "blau", "1.0", dll, "Q=3" }));
            // The helper is expected to copy the dll into MaschineDesigns and point Q's icon at
            // that copy with index 3, taken from "Q=3".
            string kopie = Path.Combine(Pfade.MaschineDesigns, "blau", "1.0", "icons.dll");
            using (var s = Registry.LocalMachine.OpenSubKey(Laufwerk)) Assert.Equal(kopie + ",3", s?.GetValue("")?.ToString());

            // Ausschalten wie der Nutzer: die App startet den Hilfsprozess, der die Testwurzel braucht.
            var si = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlreZo.exe")
                + "\" /quiet \"/testordner=" + wurzel + "\" /aus=blau") { UseShellExecute = false };
            // Waits up to 60 seconds for the app and expects exit code 0. After /aus=blau, the
            // machine copy must be gone and the machine ledger must have no entries.
            using (var app = Process.Start(si)) { Assert.True(app.WaitForExit(60000)); Assert.Equal(0, app.ExitCode); }
            Assert.False(File.Exists(kopie));
            Assert.Empty(LedgerFile.Load(Pfade.MaschineLedger).Entries);
        }

        static string Reg(string schluessel, string name)
        {
            // Returns null when the key or the value does not exist.
            using (var k = Registry.CurrentUser.OpenSubKey(schluessel)) return k?.GetValue(name)?.ToString();
        }

        static void RegSetzen(string schluessel, string name, string wert)
        {
            // CreateSubKey opens the key, or creates it if it is missing, before the value is
            // written.
            using (var k = Registry.CurrentUser.CreateSubKey(schluessel)) k.SetValue(name, wert);
        }
    }
}
