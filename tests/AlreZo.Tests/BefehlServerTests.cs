using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalveVik.Skins.App;
using Xunit;

namespace DalveVik.Skins.Tests
{
    // Der Befehlsserver des Hauptfensters: eine Zeile über die Pipe hin, eine Antwortzeile zurück.
    // Der Klient der App (Program.BefehlUebertragen) bricht unter Mono schon an der Prüfung der
    // Gegenstelle ab; hier spricht ein einfacher Klient mit dem Pipenamen der App.
    public class BefehlServerTests
    {
        static string Senden(string zeile)
        {
            var t = Task.Run(() =>
            {
                using (var c = new NamedPipeClientStream(".", Program.BefehlPipe(), PipeDirection.InOut))
                {
                    // Connect throws TimeoutException if no server accepts within 5000 ms.
                    c.Connect(5000);
                    byte[] b = Encoding.UTF8.GetBytes(zeile + "\n");
                    c.Write(b, 0, b.Length);
                    return Program.AntwortZeile(c);
                }
            });
            // Der Server führt auf dem Fensterfaden aus: der muss dafür Nachrichten abarbeiten.
            while (!t.Wait(10)) Application.DoEvents();
            return t.Result;
        }

        [Fact]
        public void TonWirdGeschaltetUndUnbekanntesAbgewiesen()
        {
            // The root is deleted first so the test starts from fresh settings, which it expects
            // to be muted.
            string wurzel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveVik-Test", "befehl");
            if (Directory.Exists(wurzel)) Directory.Delete(wurzel, true);
            Assert.True(Pfade.Isolieren(wurzel, out string fehler), fehler);
            using (var frm = new MainForm(null, "video", null, null))
            {
                // Reading Handle creates the window, before the server is started.
                Assert.NotEqual(IntPtr.Zero, frm.Handle);
                frm.BefehlServerStarten();
                try
                {
                    Assert.True(VideoBetrieb.Laden().Stumm);
                    // The reply is a code, a tab, then text. Here 0 means success, and "ton" turns
                    // the sound on.
                    Assert.Equal("0\tTon an.", Senden("ton\t"));
                    Assert.False(VideoBetrieb.Laden().Stumm);

                    string nein = Senden("tanzen\t");
                    // Code 2 marks an unknown command, and the reply lists the valid commands.
                    Assert.StartsWith("2\tUnbekannter Befehl.", nein);
                    Assert.Contains("/befehl pause", nein);
                    // A rejected command must leave the setting unchanged.
                    Assert.False(VideoBetrieb.Laden().Stumm);
                }
                finally { frm.BefehlServerStoppen(); }
            }
        }
    }
}
