/*
 * Checks the video wallpaper decisions that run without Windows: mode choice in VideoKompat,
 * decoder start and release in VideoSitzung, and the startup journal in JournalAnlauf, which puts
 * the old wallpaper back. A last test runs a real start through VideoLauf.Anwenden up to the
 * host's answer. Folder-based tests get a fresh folder from Wurzel.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace DalveVik.Skins.Tests
{
    // Videohintergrund (jobs.md 13): die Entscheidungen ohne Windows und ein Start bis zur Antwort des Wirts.
    public class VideoHostTests
    {
        /// <summary>
        /// Deletes and recreates the named folder under the shared test folder, so each test begins
        /// empty.
        /// </summary>
        static string Wurzel(string name)
        {
            string w = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveVik-Test", name);
            if (Directory.Exists(w)) Directory.Delete(w, true);
            Directory.CreateDirectory(w);
            return w;
        }

        /// <summary>
        /// A variant with id "hd", h264 high, yuv420p and 30 fps, with the given size and level.
        /// </summary>
        static VideoFassungKatalog Fassung(int b, int h, string level)
        {
            return new VideoFassungKatalog { Id = "hd", Codec = "h264", Profil = "high", PixFmt = "yuv420p", Level = level, Breite = b, Hoehe = h, Fps = 30 };
        }

        [Fact]
        public void KatalogfassungOhneDecoderNachweis()
        {
            // Ohne Windows ist der Nachweis Unbekannt: 1080p darf in Software, 4K wird Standbild.
            Assert.Equal(VideoModus.SoftwareKlein, VideoKompat.Modus(VideoKompat.Bewerten(Fassung(1920, 1080, "4.1")), VideoDecoderNachweis.Unbekannt, true));
            Assert.Equal(VideoModus.Poster, VideoKompat.Modus(VideoKompat.Bewerten(Fassung(3840, 2160, "5.1")), VideoDecoderNachweis.Unbekannt, true));
        }

        [Fact]
        public void PauseHaeltBisZumLetztenGrund()
        {
            // On a fresh session, BeiStart with true as its third argument starts no decoder,
            // while false starts one. The first pause reason releases the decoder and a second
            // reason does not. Releasing one of two reasons doesn't restart it; releasing the last
            // one does.
            var s = new VideoSitzung();
            Assert.False(new VideoSitzung().BeiStart(VideoModus.SoftwareKlein, false, true).DecoderStarten);
            Assert.True(s.BeiStart(VideoModus.SoftwareKlein, false, false).DecoderStarten);
            Assert.True(s.BeiPause(s.Pause.Setzen(VideoGrund.Nutzer)).DecoderFreigeben);
            Assert.False(s.BeiPause(s.Pause.Setzen(VideoGrund.Vollbild)).DecoderFreigeben);
            Assert.False(s.BeiPause(s.Pause.Loesen(VideoGrund.Nutzer)).DecoderStarten);
            Assert.True(s.BeiPause(s.Pause.Loesen(VideoGrund.Vollbild)).DecoderStarten);
        }

        /// <summary>
        /// Writes a ledger with one wallpaper entry (registry image C:\alt.jpg, set image
        /// C:\skin\bild.jpg, user s1) and a marker saying s1 changed the background. The desktop is
        /// backed by a file and shows aufDemDesktop. Returns the desktop image after Start and
        /// "marker" if the marker file still exists.
        /// </summary>
        static string[] Journal(string w, string aufDemDesktop, out AnlaufErgebnis erg)
        {
            string journal = Path.Combine(w, "original.json"), marker = Path.Combine(w, "video_marker.json");
            var led = new LedgerFile();
            led.Entries.Add(new Original { Key = "wallpaper", Kind = "wallpaper", RegBild = @"C:\alt.jpg", GesetztesBild = @"C:\skin\bild.jpg", Users = { "s1" } });
            led.Save(journal);
            Json.Schreiben(marker, new VideoMarker { SkinId = "s1", HintergrundVeraendert = true });
            var desktop = new DateiDesktop { Datei = Path.Combine(w, "desktop.txt") };
            desktop.Setzen(aufDemDesktop);
            erg = JournalAnlauf.Start(journal, marker, desktop);
            return new[] { desktop.Aktuell(), File.Exists(marker) ? "marker" : "" };
        }

        [Fact]
        public void JournalSetztNurUnserenHintergrundZurueck()
        {
            AnlaufErgebnis erg;
            // If our set image is still on the desktop, Start restores C:\alt.jpg, deletes the
            // marker and reports "wiederhergestellt". Any other image is left in place, the marker
            // is kept and the state is "fremd".
            var eigen = Journal(Wurzel("journal-eigen"), @"C:\skin\bild.jpg", out erg);
            Assert.Equal("wiederhergestellt", erg.Stand);
            Assert.Equal(new[] { @"C:\alt.jpg", "" }, eigen);
            var fremd = Journal(Wurzel("journal-fremd"), @"C:\urlaub.jpg", out erg);
            Assert.Equal("fremd", erg.Stand);
            Assert.Equal(new[] { @"C:\urlaub.jpg", "marker" }, fremd);
        }

        [Fact]
        public void StartEndetInDerAntwortDesWirts()
        {
            string w = Wurzel("videohost");
            Assert.True(Pfade.Isolieren(w, out _));
            string datei = Path.Combine(w, "clip.mp4");
            // 4096 zero bytes, with the variant's byte count and lowercase hex SHA-256 set to
            // match, so the file check passes and only the platform stops the start.
            File.WriteAllBytes(datei, new byte[4096]);
            var f = Fassung(1920, 1080, "4.1");
            f.Bytes = 4096;
            using (var sha = SHA256.Create())
                f.Sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(datei))).Replace("-", "").ToLowerInvariant();
            // Das Zeichen eines vorigen Standbild-Laufs: der Start muss es durch sein eigenes ersetzen.
            Json.Schreiben(Pfade.VideoMarker, new VideoMarker { SkinId = "s0", HintergrundVeraendert = true });

            // Without Windows, the start must fail with a note that it runs only under Windows,
            // leave the host stopped and set the error flag. It must also replace the s0 marker
            // with one that has an empty skin id and an unchanged background.
            Ergebnis erg = VideoLauf.Anwenden("s1", datei, f, null, true, (p, t) => { });

            Assert.Contains("läuft nur unter Windows", erg.Hinweise[0]);
            Assert.False(VideoDesktopHost.Laeuft);
            Assert.True(VideoLauf.FehlerSteht());
            var marker = Json.Lesen<VideoMarker>(Pfade.VideoMarker);
            Assert.Equal("", marker.SkinId);
            Assert.False(marker.HintergrundVeraendert);
        }
    }
}
