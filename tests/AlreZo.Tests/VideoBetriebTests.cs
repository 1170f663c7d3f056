/*
 * Sends /quiet commands through VideoKonsole.Versuch against an isolated root and checks the
 * settings that VideoBetrieb.Laden reads back from the settings file. The tests also cover the
 * decision functions that take those settings: playlist switching in Tick, app rules in Signale
 * and Live, the ranking of pause reasons in VideoPause, and the refusal of bad input. Commands
 * return 0 when accepted and 3 when rejected, and a rejected batch leaves the stored values as
 * they were.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DalveVik.Skins.Tests
{
    // Die /quiet-Befehle der VideoKonsole und die Regeln dahinter (VideoBetrieb, VideoPause),
    // alles unter einer Testwurzel; video_betrieb.json ist die Datei, die sie ändern.
    public class VideoBetriebTests
    {
        readonly string wurzel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveVik-Test", "video-betrieb");

        public VideoBetriebTests()
        {
            if (Directory.Exists(wurzel)) Directory.Delete(wurzel, true);
            Assert.True(Pfade.Isolieren(wurzel, out string fehler), fehler);
        }

        /// <summary>
        /// Versuch returns a nullable exit code; these tests expect 0 for accepted input and 3 for
        /// rejected input.
        /// </summary>
        static int? Befehl(params string[] a) { return VideoKonsole.Versuch(a); }

        [Fact]
        public void EinstellungenGehenUeberDieDateiUndFehlendeFelderSindAnfangswerte()
        {
            // Several switches in one call are all applied and all stored in one file.
            Assert.Equal(0, Befehl("/video-laut=40", "/video-andocken=1", "/display-politik=stop"));
            var e = VideoBetrieb.Laden();
            Assert.Equal(40, e.Lautstaerke);
            Assert.False(e.Stumm);
            Assert.True(e.Andocken);
            Assert.Equal("stop", e.DisplayAusPolitik);
            Assert.Equal(0, Befehl("/video-stumm=1"));
            Assert.True(VideoBetrieb.Laden().Stumm);

            // A file that holds only Lautstaerke must load with the defaults for everything else:
            // muted, pause on battery and on fullscreen, repeat on, no time window (-1), policy
            // "pause" and an empty rule list.
            File.WriteAllText(VideoBetrieb.Datei, "{\"Lautstaerke\":5}");
            e = VideoBetrieb.Laden();
            Assert.True(e.Stumm && e.AkkuPause && e.VollbildPause && e.Wiederholen);
            Assert.Equal(-1, e.TageszeitVon);
            Assert.Equal("pause", e.DisplayAusPolitik);
            Assert.Empty(e.Regeln);
        }

        [Fact]
        public void KatalogListeWechseltNurImTagesfensterUndNachDemIntervall()
        {
            // Two playlist entries written as "skin:variant", interval 1 and time window 22-6. The
            // geladen callback reports every variant as present, so only time decides whether a
            // tick switches.
            Assert.Equal(0, Befehl("/playlist-setzen=nacht:4k,tag:hd", "/playlist-intervall=1", "/playlist-tageszeit=22-6"));
            var e = VideoBetrieb.Laden();
            Func<string, string, bool> geladen = (id, fassung) => true;
            var abends = new DateTime(2025, 1, 1, 23, 0, 0);
            // Noon is outside 22-6. At 23:00 and 59 seconds later there is still no switch; at 60
            // seconds the tick moves to the second entry, tag with variant hd.
            Assert.False(VideoBetrieb.Tick(e, new DateTime(2025, 1, 1, 12, 0, 0), false, geladen).Wechsel);
            Assert.False(VideoBetrieb.Tick(e, abends, false, geladen).Wechsel);
            Assert.False(VideoBetrieb.Tick(e, abends.AddSeconds(59), false, geladen).Wechsel);
            var s = VideoBetrieb.Tick(e, abends.AddSeconds(60), false, geladen);
            Assert.True(s.Wechsel);
            Assert.Equal("tag", s.SkinId);
            Assert.Equal("hd", s.FassungId);
        }

        [Fact]
        public void ProfilSpeichernUndLaden()
        {
            // Saving as "Abend" and loading as "abend" must find the same profile and restore
            // volume 30 and the one-entry list; an unknown profile name gives 3.
            Assert.Equal(0, Befehl("/video-laut=30", "/playlist-setzen=nacht:4k", "/profil-speichern=Abend"));
            Assert.Equal(0, Befehl("/video-stumm=1", "/playlist-setzen=tag:hd"));
            Assert.Equal(0, Befehl("/profil-laden=abend"));
            var e = VideoBetrieb.Laden();
            Assert.False(e.Stumm);
            Assert.Equal(30, e.Lautstaerke);
            Assert.Equal("nacht", e.Liste.Single().SkinId);
            Assert.Equal(3, Befehl("/profil-laden=Morgen"));
        }

        [Fact]
        public void MonitorZuordnungFolgtDemGeraet()
        {
            // A monitor key has the form "name|x|y|w|h". When DISPLAY2 reports a new geometry, the
            // content assigned under its old key must move to the new key.
            Assert.Equal(0, Befehl("/monitor-melden=DISPLAY2|1920|0|1920|1080", "/monitor-inhalt=DISPLAY2|1920|0|1920|1080=lokal:film.mp4"));
            Assert.Equal(0, Befehl("/monitor-melden=DISPLAY2|0|0|2560|1440"));
            var z = VideoBetrieb.Laden().Monitore.First(m => m.Schluessel == "DISPLAY2|0|0|2560|1440");
            Assert.Equal("lokal:film.mp4", z.Inhalt);
        }

        [Fact]
        public void AppRegelnWirkenUeberSignale()
        {
            Assert.Equal(0, Befehl("/video-laut=20", "/playlist-setzen=nacht:4k,tag:hd,morgen:hd", "/playlist-intervall=1", "/profil-speichern=Leise"));
            Assert.Equal(0, Befehl("/video-laut=90", "/regeln=spiel.exe:pause,musik:stumm,film:profil:Leise"));
            var e = VideoBetrieb.Laden();
            // Rule matching ignores case ("SPIEL.EXE"), "film" also matches "film.exe", and a
            // "profil:" rule yields the profile name.
            Assert.True(VideoBetrieb.Signale(e, new[] { "SPIEL.EXE" }).AppPause);
            Assert.True(VideoBetrieb.Signale(e, new[] { "musik" }).AppStumm);
            Assert.Equal("Leise", VideoBetrieb.Signale(e, new[] { "film.exe" }).ProfilName);
            Assert.Equal(20, e.Lautstaerke);
            Assert.Equal(3, e.Regeln.Count);

            // Solange die App läuft, geht die Playlist des Profils Tick für Tick weiter.
            var mittag = new DateTime(2025, 1, 1, 12, 0, 0);
            Func<string, string, bool> geladen = (id, fassung) => true;
            // While film.exe runs, the first Live call starts the Leise playlist; each further 60
            // seconds moves on one entry (tag, then morgen). There is no time window in this test,
            // so noon doesn't block the switch.
            VideoBetrieb.Live(e, mittag, false, new[] { "film.exe" }, geladen, true);
            Assert.Equal("tag", VideoBetrieb.Live(e, mittag.AddSeconds(60), false, new[] { "film.exe" }, geladen, true).Playlist.SkinId);
            Assert.Equal("morgen", VideoBetrieb.Live(e, mittag.AddSeconds(120), false, new[] { "film.exe" }, geladen, true).Playlist.SkinId);
        }

        [Fact]
        public void HoechsterPausengrundGewinnt()
        {
            // The first reason stops playback at once. A higher reason (DisplayAus) becomes the
            // main reason without a second stop. Releasing it makes Nutzer the main reason again,
            // and releasing the last reason resumes with no main reason left.
            var p = new VideoPause();
            Assert.True(p.Setzen(VideoGrund.Nutzer).JetztAnhalten);
            var e = p.Setzen(VideoGrund.DisplayAus);
            Assert.False(e.JetztAnhalten);
            Assert.Equal(VideoGrund.DisplayAus, e.Hauptgrund);
            Assert.Equal(VideoGrund.Nutzer, p.Loesen(VideoGrund.DisplayAus).Hauptgrund);
            e = p.Loesen(VideoGrund.Nutzer);
            Assert.True(e.JetztWeiter);
            Assert.Null(e.Hauptgrund);
        }

        [Fact]
        public void VideoPauseUndWeiterSetzenDenNutzergrund()
        {
            VideoLauf.Stoppen(null);   // frische Sitzung, unabhängig von früheren Tests
            // The pause and resume commands switch VideoLauf.NutzerPausiert on and off.
            Assert.Equal(0, Befehl("/video-pause"));
            Assert.True(VideoLauf.NutzerPausiert);
            Assert.Equal(0, Befehl("/video-weiter"));
            Assert.False(VideoLauf.NutzerPausiert);
        }

        [Fact]
        public void FalscheEingabenAendernNichts()
        {
            Assert.Equal(0, Befehl("/display-politik=stop"));
            // One bad value (policy "weiter", volume "laut") rejects the whole batch, so "stop"
            // stays. wachen=99 is also rejected. Policy "irgendwann" is accepted with 0 but stored
            // as "pause".
            Assert.Equal(3, Befehl("/display-politik=weiter", "/video-laut=laut"));
            Assert.Equal("stop", VideoBetrieb.Laden().DisplayAusPolitik);
            Assert.Equal(3, Befehl("/video-wachen=99"));
            Assert.Equal(0, Befehl("/display-politik=irgendwann"));
            Assert.Equal("pause", VideoBetrieb.Laden().DisplayAusPolitik);
        }
    }
}
