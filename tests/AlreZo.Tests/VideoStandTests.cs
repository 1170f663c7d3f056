using Xunit;

namespace DalveVik.Skins.Tests
{
    // Zustände des Videohosts, wie die Aufrufer sie lesen.
    public class VideoStandTests
    {
        // Der Host meldet einen gelungenen Start nur als Gestartet; LaufAusgang vergleicht den Namen als Text.
        [Fact]
        public void HostStandNenntDieNamenDieLaufAusgangVergleicht()
        {
            // LaufAusgang compares the state name as text, so renaming Gestartet would change
            // these codes (0 and 12).
            Assert.Equal(0, LaufAusgang.DesktopCode(false, VideoHostStand.Gestartet.ToString(), true, false));
            Assert.Equal(12, LaufAusgang.DesktopCode(false, VideoHostStand.KeinDesktop.ToString(), true, false));
        }

        [Fact]
        public void NeueEpocheNurNachSauberemStopp()
        {
            // Only an exit code of 0 allows a new epoch. 259 refuses it.
            Assert.True(JoinEntscheidung.DarfNeueEpoche(false, JoinBeleg.Fuer("desktop", 3, true, "thread-ende", true, 0u), "desktop", 3));
            Assert.False(JoinEntscheidung.DarfNeueEpoche(false, JoinBeleg.Fuer("desktop", 3, true, "thread-ende", true, 259u), "desktop", 3));
        }
    }
}
