/*
 * Tests window sizing, the NtRegler slider and the icon watchdog. Fenstermass.Anpassen turns a
 * requested logical size into the shared scale Draw.Faktor, so the first test resets it to 1 in
 * finally for later tests. The slider test drives the protected mouse handlers through reflection.
 * The watchdog test writes a symbol state for an ended process and checks what Wache leaves
 * behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DalveVik.Skins.App;
using Xunit;

namespace DalveVik.Skins.Tests
{
    // Fenstergröße (Fenstermass.Anpassen), wie /fenster und das Hauptfenster sie rechnen; der Regler der Bildeinstellungen.
    public class FensterTests
    {
        [Fact]
        public void ZuGrossesFensterWirdAufDieArbeitsflaecheVerkleinert()
        {
            Rectangle a = Fenstermass.Arbeitsflaeche();
            float s = Fenstermass.SystemSkala();
            try
            {
                // Requests 1.5 times the work area width and 1.2 times its height in logical
                // units. With a 1920×1040 area and scale 1.25, that gives w = 2304 and h = 998,
                // which is 2880×1248 pixels at factor 1, so Anpassen has to lower Draw.Faktor.
                int w = (int)(a.Width * 1.5f / s), h = (int)(a.Height * 1.2f / s);
                Fenstermass.Anpassen(w, h);
                float f = s * Draw.Faktor;
                Size g = new Size((int)Math.Round(w * f), (int)Math.Round(h * f));
                Assert.True(g.Width <= a.Width && g.Height <= a.Height, g + " in " + a);
                Assert.True(a.Contains(new Rectangle(Fenstermass.Mitte(g, a), g)));
                // Was passt, bleibt 1:1.
                Fenstermass.Anpassen((int)(a.Width / 2 / s), (int)(a.Height / 2 / s));
                // Half the work area fits unscaled, so Anpassen must put the factor back to 1
                // rather than keep the earlier reduction.
                Assert.Equal(1f, Draw.Faktor);
            }
            finally { Draw.Faktor = 1f; }
        }

        // Ziehen meldet den Wert einmal beim Loslassen; ein Doppelklick setzt ihn auf den Standard zurück
        // (so verspricht es der Hinweis unter den Bildeinstellungen).
        [Fact]
        public void ReglerUebernimmtBeimLoslassenUndDoppelklickSetztZurueck()
        {
            var r = new NtRegler { Width = 220, Height = 46 };
            r.Bereich(-100, 100, 1, 0);
            var werte = new List<int>();
            r.Uebernommen += (o, e) => werte.Add(r.Wert);
            float s = Fenstermass.SystemSkala() * Draw.Faktor;
            // The track runs from 10*s to 220 - 10*s. Going 0.875 of the way along it maps the
            // range -100..100 to 75; for example, s = 1 gives x = 185.
            int x = (int)Math.Round(10 * s + 0.875f * (220 - 20 * s));
            foreach (string m in new[] { "OnMouseDown", "OnMouseMove", "OnMouseUp" })
                Rufen(r, m, new MouseEventArgs(MouseButtons.Left, 1, x, 30, 0));
            Assert.Equal(new[] { 75 }, werte);
            Rufen(r, "OnDoubleClick", EventArgs.Empty);
            Assert.Equal(new[] { 75, 0 }, werte);
        }

        static void Rufen(Control c, string name, EventArgs e)
        {
            // Control declares these handlers protected, so they are looked up as non-public
            // instance methods and invoked directly, without a real mouse.
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }
    }

    // Die Symbolwache (/symbolwache=<pid>:<start>) nach dem Ende der App, wie Program.Main sie in der Testwurzel startet.
    public class SymbolWacheTests
    {
        [Fact]
        public void NachDemEndeDerAppZurueckUndDerWunschBleibt()
        {
            string wurzel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveVik-Test", "symbolwache");
            if (Directory.Exists(wurzel)) Directory.Delete(wurzel, true);
            Assert.True(Pfade.Isolieren(wurzel, out string fehler), fehler);
            int pid;
            // The process has exited before the state file is written, so this pid belongs to no
            // running app.
            using (var app = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { app.WaitForExit(); pid = app.Id; }
            Directory.CreateDirectory(Pfade.SkinsDaten);
            Json.Schreiben(DesktopSymbole.Datei, new SymbolStand
            { Transparenz = 40, Angewendet = true, Hwnd = 77, Verbergen = true, VerstecktAngewendet = true, VerstecktHwnd = 77, Pid = pid, PidStart = 5 });

            // Wache must return 0. It must clear the applied flags and the window handle but keep
            // the transparency and hide wishes.
            Assert.Equal(0, DesktopSymbole.Wache(pid, 5));
            var s = DesktopSymbole.Laden();
            Assert.False(s.Angewendet || s.VerstecktAngewendet);
            Assert.Equal(0, s.Hwnd);
            Assert.Equal(40, s.Transparenz);
            Assert.True(s.Verbergen);
        }
    }
}
