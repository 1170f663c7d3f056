/*
 * Runs a two-file pass through the local video list. It first checks both files and the library's
 * clock logic on settings, then reloads the saved settings. On Windows it plays the first file in
 * the preview host, pauses and resumes it, checks the frame size, switches to the second file and
 * finally removes that entry. Return codes: 0 for success or no Windows, 2 for a missing file or
 * failed selection, 3 for bad input, 4 for a library or reload mismatch, 10 for any failed phase.
 * Once playback has started, most failures call Aufraeumen before returning.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace DalveVik.Skins
{
	public static class VideoListeLauf
	{
		public static int Runde(string datei, string sha, string fixture,
			string fixtureSha, string fixtureBreite, string fixtureHoehe,
			string politik)
		{
			// Returns 3 outside the test folder, before any settings are written.
			if (!Pfade.IstTestLauf)
			{
				Log.Schreiben("STOP video-liste nur im Testordner");
				return 3;
			}
			int fixtureW, fixtureH;
			// Both fixture dimensions must parse as positive ints, because they are later compared
			// with the size reported for the second file.
			if (!int.TryParse(fixtureBreite, out fixtureW)
				|| !int.TryParse(fixtureHoehe, out fixtureH)
				|| fixtureW <= 0 || fixtureH <= 0)
			{
				Log.Schreiben("STOP fixture-groesse fehlt");
				return 3;
			}
			// A non-empty politik rewrites DisplayAusPolitik in the saved settings before the list
			// settings are loaded.
			if (!string.IsNullOrEmpty(politik))
			{
				VideoEinstellungen pol = VideoBetrieb.Laden();
				pol.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
				VideoBetrieb.Speichern(pol);
				Log.Schreiben("VIDEO politik session=" + pol.DisplayAusPolitik
					+ " produkt-default=pause override=ausdruecklich datei=testordner"
					+ " powerEreignis=nicht-erfunden");
			}
			string voll, fixVoll, sum, fixSum;
			long bytes, fixBytes;
			// Waehlen returns null on success and fills in the full path, checksum and byte count.
			// The error "datei-fehlt" maps to 2 and every other error maps to 3.
			string fehler = VideoLokalWahl.Waehlen(datei, sha,
				out voll, out sum, out bytes);
			if (fehler != null)
			{
				Log.Schreiben("STOP quelle " + fehler);
				return fehler == "datei-fehlt" ? 2 : 3;
			}
			fehler = VideoLokalWahl.Waehlen(fixture, fixtureSha,
				out fixVoll, out fixSum, out fixBytes);
			if (fehler != null)
			{
				Log.Schreiben("STOP fixture " + fehler);
				return fehler == "datei-fehlt" ? 2 : 3;
			}
			// Paths that differ only in letter case count as the same file, which matches the
			// case-insensitive lookups in the library.
			if (string.Equals(voll, fixVoll, StringComparison.OrdinalIgnoreCase))
			{
				Log.Schreiben("STOP fixture ist dieselbe Datei");
				return 3;
			}
			Log.Schreiben("PHASE tore quelle=" + bytes + " fixture=" + fixBytes
				+ " fixtureSoll=" + fixtureW + "x" + fixtureH + " katalog=nein");

			VideoEinstellungen e = VideoBetrieb.Laden();
			// Null Autostart, null Schleife, Vorschau-Rolle, Intervall auf 1, saubere Liste.
			e.AutoPlay = false; e.Wiederholen = false; e.PlaylistRolle = "vorschau";
			// Clearing Lokal first means Merken places the source at index 0 and the fixture at
			// index 1.
			e.IntervallMinuten = 1; e.Lokal.Clear(); e.LokalIndex = 0;
			LokalEintrag erste = VideoLokalBibliothek.Merken(e, voll);
			LokalEintrag zweite = VideoLokalBibliothek.Merken(e, fixVoll);
			if (erste == null || zweite == null) return 4;

			// Uhrphasen ohne Warten: 2 Minuten Vorspulung. Pause friert ein.
			DateTime basis = new DateTime(2026, 7, 1, 12, 0, 0);
			// A paused Tick two minutes after basis must leave index 0 and the switch ticks
			// untouched and must not ask to play.
			e.LokalIndex = 0; e.LokalWechselTicks = basis.Ticks;
			LokalSchritt pause = VideoLokalBibliothek.Tick(e, basis.AddMinutes(2), true);
			Log.Schreiben("PHASE uhr pause index=" + e.LokalIndex
				+ " ticks=" + e.LokalWechselTicks
				+ " hinweis=" + pause.Hinweis);
			if (e.LokalIndex != 0 || e.LokalWechselTicks != basis.Ticks
				|| pause.Abspielen) return 10;
			// The same time without pause and with a 1-minute interval must advance from index 0
			// to 1, so Pfad must be the fixture.
			LokalSchritt weiter = VideoLokalBibliothek.Tick(e,
				basis.AddMinutes(2), false);
			Log.Schreiben("PHASE uhr weiter index=" + e.LokalIndex
				+ " abspielen=" + (weiter.Abspielen ? "ja" : "nein")
				+ " pfad=" + weiter.Pfad);
			if (!weiter.Abspielen
				|| !string.Equals(weiter.Pfad, fixVoll, StringComparison.OrdinalIgnoreCase))
				return 10;
			// Index, interval and ticks are reset before saving, so the reload and the host run
			// start from the first entry with no timed switch.
			e.LokalIndex = 0; e.IntervallMinuten = 0; e.LokalWechselTicks = 0;
			VideoBetrieb.Speichern(e);

			// Zweites Lesen im selben Prozess: was die Bibliothek nach dem Speichern hergibt.
			VideoEinstellungen c = VideoBetrieb.Laden();
			// The reloaded settings must show two entries, no autoplay, no repeat, role "vorschau"
			// and index 0; otherwise the run returns 4.
			Log.Schreiben("PHASE neu-lesen prozess=derselbe neustart=nein"
				+ " liste=" + c.Lokal.Count + " autoplay="
				+ (c.AutoPlay ? "ja" : "nein") + " wiederholen="
				+ (c.Wiederholen ? "ja" : "nein") + " rolle="
				+ c.PlaylistRolle + " index=" + c.LokalIndex);
			if (c.Lokal.Count != 2 || c.AutoPlay || c.Wiederholen
				|| c.PlaylistRolle != "vorschau" || c.LokalIndex != 0) return 4;

			// Das Spiel und der Wechsel im echten Vorschaumitglied.
			if (!VideoDesktopHost.IstWindows)
			{
				// Without Windows no host can play, so the run ends here with 0.
				Log.Schreiben("VIDEO host art=kein-windows gestartet=nein");
				return 0;
			}
			// LokalWaehlen returns non-null on failure, which maps to 2.
			if (VideoLauf.LokalWaehlen(erste.Pfad) != null) return 2;
			VideoHostStand stand = VideoLauf.LokalStart(false);
			// Both the plain and the software start count as started; any other state stops the
			// preview and returns 10.
			if (stand != VideoHostStand.Gestartet && stand != VideoHostStand.GestartetSoftware)
			{
				Log.Schreiben("PHASE spiel stand=" + stand + " gespielt=nein");
				VideoLauf.LokalStoppen("vorschau");
				return 10;
			}
			double von, bis;
			// The position must advance by at least 0.4 within 3000 ms.
			if (!Fortschritt("spiel", 0.4, 3000, out von, out bis))
			{
				Aufraeumen();
				return 10;
			}

			// Pause im Host, Index bleibt unveraendert
			VideoLauf.NutzerPause(true);
			// After 800 ms the position is taken as the frozen reference for the pause.
			Thread.Sleep(800);
			double pauseSeit = Zahl(VideoDesktopHost.Position);
			bool istPause = VideoDesktopHost.PausiertEngine;
			int vorPause = VideoBetrieb.Laden().LokalIndex;
			// Naechstes is called on a throwaway copy while paused. The saved index read before
			// and after must match.
			LokalSchritt imPause = VideoLokalBibliothek.Naechstes(
				VideoBetrieb.Laden(), true);
			int nachPause = VideoBetrieb.Laden().LokalIndex;
			Log.Schreiben("PHASE pause isPaused=" + (istPause ? "ja" : "nein")
				+ " position=" + VideoDesktopHost.Position
				+ " index=" + nachPause + " hinweis=" + imPause.Hinweis);
			// Fails if the engine is not paused, if the saved index moved, or if the position
			// drifted more than 0.2 from the frozen value.
			if (!istPause || nachPause != vorPause
				|| Math.Abs(Zahl(VideoDesktopHost.Position) - pauseSeit) > 0.2)
			{
				Aufraeumen();
				return 10;
			}
			VideoLauf.NutzerPause(false);
			if (!Fortschritt("weiter", 0.4, 3000, out von, out bis))
			{
				Aufraeumen();
				return 10;
			}
			// Resuming must carry the position at least 0.4 past the paused point; for example,
			// paused at 5.0, a final reading of 5.3 fails.
			if (bis < pauseSeit + 0.4)
			{
				Log.Schreiben("PHASE weiter zuwenig von=" + pauseSeit.ToString("0.000",
						CultureInfo.InvariantCulture)
					+ " bis=" + bis.ToString("0.000", CultureInfo.InvariantCulture));
				Aufraeumen();
				return 10;
			}

			string rahmen = VideoDesktopHost.EngineRahmen;
			int rw, rh;
			// EngineRahmen must read "WxH" with positive parts, and the saved entry for the first
			// file must already hold exactly that size.
			if (!Groesse(rahmen, out rw, out rh))
			{
				Log.Schreiben("PHASE bild rahmen=" + rahmen + " gespeichert=nein");
				Aufraeumen();
				return 10;
			}
			LokalEintrag gross = VideoBetrieb.Laden().Lokal.FirstOrDefault(x => x != null
				&& string.Equals(x.Pfad, erste.Pfad, StringComparison.OrdinalIgnoreCase));
			Log.Schreiben("PHASE bild rahmen=" + rahmen + " json="
				+ (gross == null ? "fehlt" : gross.Breite + "x" + gross.Hoehe));
			if (gross == null || gross.Breite != rw || gross.Hoehe != rh)
			{
				Aufraeumen();
				return 10;
			}
			// echter naechster Schritt: die zweite Datei
			VideoEinstellungen d = VideoBetrieb.Laden();
			// Advances from the saved index to the next entry and saves that new index before the
			// host switches files.
			LokalSchritt weiter2 = VideoLokalBibliothek.Naechstes(d, false);
			VideoBetrieb.Speichern(d);
			if (!weiter2.Abspielen)
			{
				Log.Schreiben("PHASE wechsel " + weiter2.Hinweis);
				Aufraeumen();
				return 10;
			}
			// The preview is stopped before the second file is selected. The desktop role's
			// liveness is only logged.
			VideoLauf.LokalStoppen("vorschau");
			if (VideoLauf.LokalWaehlen(weiter2.Pfad) != null)
			{
				Aufraeumen();
				return 10;
			}
			VideoHostStand s2 = VideoLauf.LokalStart(false);
			Log.Schreiben("PHASE wechsel stand=" + s2 + " desktopLebt="
				+ (VideoDesktopHost.RolleLebt("desktop") ? "ja" : "nein")
				+ " pfad=" + weiter2.Pfad);
			if (s2 != VideoHostStand.Gestartet && s2 != VideoHostStand.GestartetSoftware)
			{
				Aufraeumen();
				return 10;
			}
			if (!Fortschritt("zweites", 0.3, 3000, out von, out bis))
			{
				Aufraeumen();
				return 10;
			}
			// Bei der zweiten Datei derselbe Weg.
			string rahmen2 = VideoDesktopHost.EngineRahmen;
			int w2, h2;
			// The result is ignored here: on an unreadable frame, w2 and h2 stay 0 and the
			// comparison below fails.
			Groesse(rahmen2, out w2, out h2);
			LokalEintrag gross2 = VideoBetrieb.Laden().Lokal.FirstOrDefault(x => x != null
				&& string.Equals(x.Pfad, fixVoll, StringComparison.OrdinalIgnoreCase));
			Log.Schreiben("PHASE zweites rahmen=" + rahmen2 + " json="
				+ (gross2 == null ? "fehlt" : gross2.Breite + "x" + gross2.Hoehe)
				+ " soll=" + fixtureW + "x" + fixtureH);
			// The second file's stored size must equal both the reported frame and the fixture
			// size given on input.
			if (gross2 == null || gross2.Breite != w2 || gross2.Hoehe != h2
				|| w2 != fixtureW || h2 != fixtureH)
			{
				Aufraeumen();
				return 10;
			}
			// Der Verweis auf die zweite Datei wird aus dem Bestand genommen, die Dateien bleiben.
			VideoEinstellungen f = VideoBetrieb.Laden();
			// Entfernen removes only the list entry. Each file check compares the current length
			// with the byte count recorded at selection.
			bool weg = VideoLokalBibliothek.Entfernen(f, zweite.Id);
			VideoBetrieb.Speichern(f);
			VideoEinstellungen g = VideoBetrieb.Laden();
			bool fixNoch = File.Exists(fixVoll) && new FileInfo(fixVoll).Length == fixBytes;
			bool quelleNoch = File.Exists(voll) && new FileInfo(voll).Length == bytes;
			Log.Schreiben("PHASE verweis-weg entfernt=" + (weg ? "ja" : "nein")
				+ " liste=" + g.Lokal.Count + " fixture-datei="
				+ (fixNoch ? "da" : "weg") + " quelle-datei="
				+ (quelleNoch ? "da" : "weg"));
			// Das Vorschaumitglied wird geschlossen.
			VideoLauf.LokalStoppen("vorschau");
			// Success also needs the preview and desktop roles both gone after stopping.
			bool rechtWeg = !VideoDesktopHost.RolleLebt("vorschau")
				&& !VideoDesktopHost.RolleLebt("desktop");
			Log.Schreiben("PHASE ende prozess=derselbe neustart=nein"
				+ " vorschauLebt=" + (VideoDesktopHost.RolleLebt("vorschau") ? "ja" : "nein")
				+ " desktopLebt=" + (VideoDesktopHost.RolleLebt("desktop") ? "ja" : "nein")
				+ " sicht=nicht-abgenommen decoder=unbekannt");
			if (!weg || g.Lokal.Count != 1 || !fixNoch || !quelleNoch || !rechtWeg)
				return 10;
			return 0;
		}

		/// <summary>
		/// Polls Position every 250 ms until ms milliseconds pass. It returns true as soon as a
		/// reading is non-negative and at least mindest past the first one; for example, start 2.0,
		/// mindest 0.4 and a reading of 2.5 returns early.
		/// </summary>
		static bool Fortschritt(string phase, double mindest, int ms,
			out double erste, out double letzte)
		{
			// An unparseable position reads as -1, which the letzte >= 0 condition rejects.
			erste = Zahl(VideoDesktopHost.Position);
			letzte = erste;
			Stopwatch w = Stopwatch.StartNew();
			int n = 0;
			while (w.ElapsedMilliseconds < ms)
			{
				Thread.Sleep(250);
				n++;
				letzte = Zahl(VideoDesktopHost.Position);
				Log.Schreiben("PHASE " + phase + " probe=" + n
					+ " position=" + VideoDesktopHost.Position
					+ " pausiert=" + (VideoDesktopHost.PausiertEngine ? "ja" : "nein")
					+ " wandMs=" + w.ElapsedMilliseconds);
				if (letzte >= erste + mindest && letzte >= 0) return true;
			}
			Log.Schreiben("PHASE " + phase + " ende von=" + erste.ToString("0.000",
					CultureInfo.InvariantCulture)
				+ " bis=" + letzte.ToString("0.000", CultureInfo.InvariantCulture)
				+ " mindest=" + mindest.ToString("0.0", CultureInfo.InvariantCulture));
			// After the timeout, the last reading is judged by the same condition as inside the
			// loop.
			return letzte >= erste + mindest && letzte >= 0;
		}

		static double Zahl(string text)
		{
			double v;
			// Parses with invariant culture and returns -1 when the text is not a number.
			return double.TryParse(text, NumberStyles.Float,
				CultureInfo.InvariantCulture, out v) ? v : -1;
		}

		static bool Groesse(string text, out int breite, out int hoehe)
		{
			breite = 0; hoehe = 0;
			if (string.IsNullOrEmpty(text)) return false;
			// Requires exactly one 'x'; for example, "640x360" gives 640 and 360, while a zero or
			// a missing part gives false.
			string[] teile = text.Split('x');
			return teile.Length == 2
				&& int.TryParse(teile[0], out breite)
				&& int.TryParse(teile[1], out hoehe)
				&& breite > 0 && hoehe > 0;
		}

		static void Aufraeumen()
		{
			// Each stop has its own try, so a failure stopping the preview still lets the desktop
			// stop run.
			try { VideoLauf.LokalStoppen("vorschau"); } catch { }
			try { VideoLauf.LokalStoppen("desktop"); } catch { }
		}
	}
}
