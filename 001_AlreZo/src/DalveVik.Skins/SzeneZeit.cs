/*
 * Computes and checks keyframe animation for scene layers, and runs a self-test over the whole
 * scene pipeline. Pruefen and PruefWert check key lists and return the first error text, or null
 * when the list passes. Abbilden maps a running clock onto a duration for once, loop and pendulum
 * playback. Bei turns a layer's sorted keys into an interpolated Pose and flags a visible loop
 * seam. Runde drives these together with the store, renderer, editor, player and package code in a
 * fixed order, because each stage reuses and changes the document and static state left by the
 * previous one, and it writes PNG, JSON and manifest evidence along the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DalveVik.Skins
{
	public static class SzeneZeit
	{
		/// <summary>
		/// Returns null when the list is accepted, otherwise the message of the first failing rule.
		/// Each key is range-checked through PruefWert, and times must rise strictly, so duplicates
		/// and unsorted lists are rejected. For example, times 1000 then 0 fail with the unsorted
		/// message on the second key.
		/// </summary>
		public static string Pruefen(List<SzeneSchluessel> liste, int dauerMs)
		{
			// A null or empty list counts as valid, so a layer with no keys passes.
			if (liste == null || liste.Count == 0) return null;
			if (liste.Count > SzeneDokument.MaxSchluessel) return "Zu viele Schlüssel";
			// Starting at int.MinValue lets the first key pass both order checks; PruefWert has
			// already rejected negative times before this comparison.
			int letzter = int.MinValue;
			foreach (SzeneSchluessel k in liste)
			{
				if (k == null) return "Schlüssel fehlt";
				string bereich = PruefWert(k, dauerMs);
				if (bereich != null) return bereich;
				// Equality is tested before less-than, so two keys at the same time report as a
				// duplicate rather than as unsorted.
				if (k.ZeitMs == letzter) return "Doppelte Schlüsselzeit";
				if (k.ZeitMs < letzter) return "Schlüsselzeiten unsortiert";
				letzter = k.ZeitMs;
			}
			return null;
		}
		/// <summary>
		/// Range check for a single key, used by Pruefen and callable alone; returns the first
		/// violated rule's message. NaN and infinity are tested explicitly because every comparison
		/// with NaN is false and would otherwise let it through.
		/// </summary>
		public static string PruefWert(SzeneSchluessel k, int dauerMs)
		{
			if (k == null) return "Schlüssel fehlt";
			// The time must lie in the closed range 0..dauerMs, so a key exactly at the duration
			// is allowed and -1 is not.
			if (k.ZeitMs < 0 || k.ZeitMs > dauerMs) return "Schlüsselzeit außerhalb der Dauer";
			if (double.IsNaN(k.Skala) || double.IsInfinity(k.Skala) || k.Skala < 0.25 || k.Skala > 4d) return "Schlüssel-Skala außerhalb 0,25 bis 4";
			if (double.IsNaN(k.Deckkraft) || double.IsInfinity(k.Deckkraft) || k.Deckkraft < 0 || k.Deckkraft > 1d) return "Deckkraft außerhalb 0 bis 1";
			if (double.IsNaN(k.Drehung) || double.IsInfinity(k.Drehung) || k.Drehung < -360 || k.Drehung > 360) return "Drehung außerhalb -360 bis 360";
			// Positions may reach outside the frame: the allowed range is -3840..7680 on both
			// axes.
			if (k.X < -3840 || k.X > 7680 || k.Y < -3840 || k.Y > 7680) return "Schlüsselposition außerhalb des Rahmens";
			return null;
		}
		// einmal 0..L gehalten, loop 0..L, pendel 0..L..0
		public static int Abbilden(string lauf, int uhr, int dauer)
		{
			if (dauer <= 0) return 0;
			if (uhr < 0) uhr = 0;
			if (string.Equals(lauf, "loop", StringComparison.OrdinalIgnoreCase)) return uhr % dauer;
			if (string.Equals(lauf, "pendel", StringComparison.OrdinalIgnoreCase))
			{
				int voll = dauer * 2;
				int r = uhr % voll;
				// The closed comparison r <= dauer makes the turning point land exactly on dauer
				// before the count runs back toward 0.
				return r <= dauer ? r : voll - r;
			}
			return uhr <= dauer ? uhr : dauer;
		}
		/// <summary>
		/// Builds the pose at a time. It assumes the keys are sorted by strictly rising time, which
		/// Pruefen enforces. With no keys, the layer's own position and scale are used (scale 1 if
		/// not positive), with opacity 1 and no rotation. A single key is returned as a fixed pose.
		/// </summary>
		public static Pose Bei(SzeneEbene e, int zeitMs)
		{
			Pose p = new Pose { X = e == null ? 0 : e.X, Y = e == null ? 0 : e.Y, Skala = e == null || e.Skala <= 0 ? 1 : e.Skala, Deckkraft = 1, Drehung = 0 };
			if (e == null || e.Schluessel == null || e.Schluessel.Count == 0) return p;
			if (e.Schluessel.Count == 1) return Aus(e.Schluessel[0]);
			bool rund = string.Equals(e.Ablauf, "loop", StringComparison.OrdinalIgnoreCase);
			bool pendel = string.Equals(e.Ablauf, "pendel", StringComparison.OrdinalIgnoreCase);
			// The seam flag is set only in loop mode, and only when the first and last keys
			// differ, because wrapping then jumps from the last pose straight back to the first.
			bool sprung = rund && !Gleich(e.Schluessel[0], e.Schluessel[e.Schluessel.Count - 1]);
			int t = zeitMs;
			if (pendel)
			{
				// Pendulum time is measured from the first key, so keys that start later than 0
				// still swing between their own first and last times. Zero-length spans leave t
				// unchanged.
				int anfang = e.Schluessel[0].ZeitMs, lang = e.Schluessel[e.Schluessel.Count - 1].ZeitMs - anfang;
				if (lang > 0) t = anfang + Abbilden("pendel", t - anfang, lang);
			}
			else if (rund)
			{
				int anfang = e.Schluessel[0].ZeitMs, lang = e.Schluessel[e.Schluessel.Count - 1].ZeitMs - anfang;
				// The adjustment for a negative remainder keeps t inside the key span when zeitMs
				// lies before the first key. Because the span is half-open, the last key's time
				// itself wraps to the first: keys 0..1000 at t=1000 give t=0.
				if (lang > 0) { int r = (t - anfang) % lang; if (r < 0) r += lang; t = anfang + r; }
			}
			// Times at or before the first key, or at or after the last one, are clamped to that
			// key's pose while keeping the seam flag.
			if (t <= e.Schluessel[0].ZeitMs) return Mit(Aus(e.Schluessel[0]), sprung);
			int letzter = e.Schluessel.Count - 1;
			if (t >= e.Schluessel[letzter].ZeitMs) return Mit(Aus(e.Schluessel[letzter]), sprung);
			// Linear search for the first key at or after t. Given rising times and t above the
			// first key, the previous key is strictly earlier, so the denominator below is
			// positive.
			for (int i = 1; i < e.Schluessel.Count; i++)
			{
				if (t <= e.Schluessel[i].ZeitMs)
				{
					// Worked example: keys at 0 (X 8) and 1000 (X 40) at t=500 give frac 0.5 and X
					// 24. The cast to double avoids integer division.
					double frac = (double)(t - e.Schluessel[i - 1].ZeitMs) / (e.Schluessel[i].ZeitMs - e.Schluessel[i - 1].ZeitMs);
					return Mit(Mischen(e.Schluessel[i - 1], e.Schluessel[i], frac), sprung);
				}
			}
			return Mit(Aus(e.Schluessel[letzter]), sprung);
		}
		private static Pose Aus(SzeneSchluessel k) { return new Pose { X = k.X, Y = k.Y, Skala = k.Skala, Deckkraft = k.Deckkraft, Drehung = k.Drehung }; }
		/// <summary>
		/// Pose is a struct, so setting Sprung changes only the local copy that is returned.
		/// </summary>
		private static Pose Mit(Pose p, bool sprung) { p.Sprung = sprung; return p; }
		/// <summary>
		/// Every field, rotation included, is blended linearly. A step from 90 to 270 therefore
		/// passes through 180, not through 0.
		/// </summary>
		private static Pose Mischen(SzeneSchluessel a, SzeneSchluessel b, double f)
		{ return new Pose { X = a.X + (b.X - a.X) * f, Y = a.Y + (b.Y - a.Y) * f, Skala = a.Skala + (b.Skala - a.Skala) * f, Deckkraft = a.Deckkraft + (b.Deckkraft - a.Deckkraft) * f, Drehung = a.Drehung + (b.Drehung - a.Drehung) * f }; }
		/// <summary>
		/// Positions are compared exactly, while scale, opacity and rotation only need to agree
		/// within 0.0001.
		/// </summary>
		private static bool Gleich(SzeneSchluessel a, SzeneSchluessel b) { return a.X == b.X && a.Y == b.Y && Math.Abs(a.Skala - b.Skala) < 0.0001 && Math.Abs(a.Deckkraft - b.Deckkraft) < 0.0001 && Math.Abs(a.Drehung - b.Drehung) < 0.0001; }

		/// <summary>
		/// Self-test that returns 0 on success, 3 when not running in the permitted test root, 4
		/// when storing, editing or packaging fails, and 5 when a check fails or an exception
		/// occurs. Every stage depends on the document and static state the previous one left
		/// behind, so the order must be kept.
		/// </summary>
		public static int Runde()
		{
			if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-keys nur im Testordner"); return 3; }
			string w = Pfade.TestWurzel;
			// Refuses an empty test root, and any root whose path contains the
			// DalveVik-Test/paket-logik segment.
			if (string.IsNullOrEmpty(w) || w.IndexOf(Path.Combine("DalveVik-Test", "paket-logik"), StringComparison.OrdinalIgnoreCase) >= 0) { Log.Schreiben("STOP szene-keys wurzel"); return 3; }
			string belege = Path.Combine(w, "belege", "keys");
			Directory.CreateDirectory(belege);
			try
			{
				// The scene store folder is wiped first, so earlier runs cannot feed stale assets
				// or documents into the checks below.
				if (Directory.Exists(SzeneSpeicher.Ordner)) Directory.Delete(SzeneSpeicher.Ordner, true);
				if (SzeneSpeicher.BildAblegen("grund.png", SzenePng.Fläche(8, 8, 10, 20, 80)) != null) return 4;
				if (SzeneSpeicher.BildAblegen("block.png", SzenePng.Fläche(8, 8, 200, 20, 20)) != null) return 4;
				if (SzeneSpeicher.BildAblegen("balken.png", MarkerBalken()) != null) return 4;
				// Base case: an 8x8 red block moves from X 8 to X 40 over 1000 ms, doubling in
				// scale and fading from opacity 1 to 0 over a dark background at 160x90.
				SzeneDokument dok = new SzeneDokument { Format = 3, Id = "nacht", Titel = "Keys", DauerMs = 1000, ZielBreite = 160, ZielHoehe = 90, TaktFps = 4, Zeitlauf = "einmal", Hintergrund = "grund.png", Ebenen = new List<SzeneEbene> { new SzeneEbene { Name = "block", Asset = "block.png", X = 8, Y = 8, Skala = 1, Sichtbar = true, Parallax = 0, Reihenfolge = 0, VonMs = 0, BisMs = 1000, Ablauf = "einmal", Schluessel = new List<SzeneSchluessel> { new SzeneSchluessel { ZeitMs = 0, X = 8, Y = 8, Skala = 1, Deckkraft = 1, Drehung = 0 }, new SzeneSchluessel { ZeitMs = 1000, X = 40, Y = 8, Skala = 2, Deckkraft = 0, Drehung = 0 } } } }, Partikel = new List<SzenePartikel>() };
				if (SzeneSpeicher.Schreiben(dok) != null) return 4;
				string fehler; SzeneDokument lesen = SzeneSpeicher.Lesen(out fehler);
				if (lesen == null || lesen.Ebenen[0].Schluessel.Count != 2) { Log.Schreiben("STOP keys lesen " + fehler); return 4; }
				// Expected midpoint values: X is 8 + (40 - 8) * 0.5 = 24, and the 8-pixel block at
				// scale 1.5 is 12 pixels wide.
				int px0 = (int)Math.Round(24.0, MidpointRounding.AwayFromZero), py0 = (int)Math.Round(12.0, MidpointRounding.AwayFromZero);
				Pose mitte = Bei(lesen.Ebenen[0], 500);
				if ((int)Math.Round(mitte.X, MidpointRounding.AwayFromZero) != px0 || Math.Abs(mitte.Deckkraft - 0.5) > 0.0001) { Log.Schreiben("STOP interpolation"); return 5; }
				byte[] rgb0 = SzeneBild.Rgb(lesen, 0, 0, out fehler), rgbm = SzeneBild.Rgb(lesen, 500, 0, out fehler), rgbe = SzeneBild.Rgb(lesen, 1000, 0, out fehler);
				if (rgb0 == null || rgbm == null || rgbe == null) return 5;
				// Rendering a moving layer must not be reported as a hit in the static cache.
				if (SzeneBild.LetzterStatikTreffer) { Log.Schreiben("STOP cache traf animierte ebene"); return 5; }
				// At time 0, the block's top-left pixel (8,8) is red and pixel (40,8), where the
				// block ends up later, is not.
				if (!Farbe(rgb0, 160, 8, 8, 200, 20, 20) || Farbe(rgb0, 160, 40, 8, 200, 20, 20)) { Log.Schreiben("STOP anfang pixel"); return 5; }
				if (SzeneBild.Zaehlen(rgb0, 200, 20, 20) != 64) { Log.Schreiben("STOP anfang zahl"); return 5; }
				// The expected blend at half opacity: an = round(127.5) = 128, so red = (200*128 +
				// 10*127)/255 = 105, green = 20, and blue = (20*128 + 80*127)/255 = 49, using
				// integer division.
				int an = (int)Math.Round(255.0 * 0.5, MidpointRounding.AwayFromZero);
				int r1 = (200 * an + 10 * (255 - an)) / 255, g1 = (20 * an + 20 * (255 - an)) / 255, b1 = (20 * an + 80 * (255 - an)) / 255;
				if (!Farbe(rgbm, 160, px0, 8, r1, g1, b1)) { Log.Schreiben("STOP mitte mischung " + r1 + "," + g1 + "," + b1); return 5; }
				// The blended colour must cover exactly 12 * 12 = 144 pixels, the area of the 8x8
				// block at scale 1.5.
				if (SzeneBild.Zaehlen(rgbm, (byte)r1, (byte)g1, (byte)b1) != py0 * py0) { Log.Schreiben("STOP mitte flaeche " + py0); return 5; }
				// At 1000 ms opacity is 0, so no red pixel remains and the block's final position
				// shows the background colour.
				if (SzeneBild.Zaehlen(rgbe, 200, 20, 20) != 0 || !Farbe(rgbe, 160, 40, 8, 10, 20, 80)) { Log.Schreiben("STOP ende gehalten"); return 5; }
				byte[] rgbm2 = SzeneBild.Rgb(lesen, 500, 0, out fehler);
				if (SzeneBild.LetzterStatikTreffer) { Log.Schreiben("STOP zweiter treffer als bewegung"); return 5; }
				// A second render of the same time must have the same hash and must again not
				// count as a static cache hit.
				if (SzeneBild.Sha(rgbm2) != SzeneBild.Sha(rgbm)) { Log.Schreiben("STOP mitte nicht reproduzierbar"); return 5; }
				// These timings are only logged; no threshold is checked against them.
				System.Diagnostics.Stopwatch swK = System.Diagnostics.Stopwatch.StartNew(); SzeneBild.Rgb(lesen, 0, 0, out fehler); swK.Stop();
				System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew(); SzeneBild.Rgb(lesen, 250, 0, out fehler); sw.Stop();
				System.Diagnostics.Stopwatch sw2 = System.Diagnostics.Stopwatch.StartNew();
				byte[] frame1920 = SzeneBild.Rgb(lesen, 250, 0, 1920, 1080, out fehler);
				sw2.Stop();
				if (frame1920 == null || SzeneBild.LetzterStatikTreffer) { Log.Schreiben("STOP 1920 cache"); return 5; }
				Log.Schreiben("SZENE keys dauer kaltMs=" + swK.ElapsedMilliseconds + " bewegtMs=" + sw.ElapsedMilliseconds + " groesse1920Ms=" + sw2.ElapsedMilliseconds + " statik=neu cache-treffer=kein-motion-beleg v154-cache-gilt-nicht keine-30-garantie");
				if (SzeneSpeicher.Schreiben(lesen) != null) return 4;
				if (Ablegen(Path.Combine(belege, "deckung"), lesen, 0, 500, 1000) != 0) return 5;
				if (SzenePaket.Exportieren(Path.Combine(belege, "deckung", "keys.zip"), "eigene pruefgrafik", "selbstauskunft: keyframes, kein cd-cover") != null) return 4;
				// Loop-Grenze: erster und letzter Schlüssel gleich
				lesen.DauerMs = 2000; lesen.Ebenen[0].BisMs = 2000; lesen.Ebenen[0].Ablauf = "loop";
				// The keys become X 8 at 0, X 40 at 500, and X 8 at 1000, so the first and last
				// keys match and the loop has no seam. At time 1000 the loop wraps to 0, so both
				// frames must hash equally.
				lesen.Ebenen[0].Schluessel[1].X = 8;
				lesen.Ebenen[0].Schluessel[1].Skala = 1;
				lesen.Ebenen[0].Schluessel[1].Deckkraft = 1;
				lesen.Ebenen[0].Schluessel.Insert(1, new SzeneSchluessel { ZeitMs = 500, X = 40, Y = 8, Skala = 1, Deckkraft = 1, Drehung = 0 });
				byte[] loopEnde = SzeneBild.Rgb(lesen, 1000, 0, out fehler), loopStart = SzeneBild.Rgb(lesen, 0, 0, out fehler);
				if (Bei(lesen.Ebenen[0], 1000).Sprung || SzeneBild.Sha(loopEnde) != SzeneBild.Sha(loopStart)) { Log.Schreiben("STOP loop grenze"); return 5; }
				Log.Schreiben("SZENE keys loop grenze=gleich sprung=nein nur-passende-keys kein-wasserfall");
				// The document is saved with a global loop so the player below runs this exact
				// document.
				lesen.DauerMs = 1000; lesen.Ebenen[0].BisMs = 1000; lesen.Zeitlauf = "loop"; if (SzeneSpeicher.Schreiben(lesen) != null) return 4;
				if (Ablegen(Path.Combine(belege, "loop"), lesen, 0, 200, 500, 1000) != 0) return 5;
				if (!SzeneLauf.Anwenden(SzeneSpeicher.Lesen(out fehler)).Ok) return 5;
				// The player's clock advances by the tick amount: one tick of 500 sets ZeitMs to
				// 500.
				SzeneLauf.Takt(500); if (SzeneLauf.ZeitMs != 500) { Log.Schreiben("STOP loop takt"); SzeneLauf.Stop(); return 5; }
				string rahmenPause = SzeneLauf.RahmenSha;
				// While paused, a tick must change neither the clock nor the frame hash.
				SzeneLauf.NutzerPause(true); SzeneLauf.Takt(200);
				if (SzeneLauf.ZeitMs != 500 || SzeneLauf.RahmenSha != rahmenPause) { Log.Schreiben("STOP loop pause"); SzeneLauf.Stop(); return 5; }
				LaufBild(Path.Combine(belege, "loop"), "pause.png");
				// After resuming, 500 + 500 reaches the 1000 ms duration, and the check expects
				// the clock to wrap to 0 with a different frame.
				SzeneLauf.NutzerPause(false); SzeneLauf.Takt(500);
				if (SzeneLauf.ZeitMs != 0 || SzeneLauf.RahmenSha == rahmenPause) { Log.Schreiben("STOP loop weiter"); SzeneLauf.Stop(); return 5; }
				LaufBild(Path.Combine(belege, "loop"), "weiter.png");
				SzeneLauf.Stop();
				Nachtrag(Path.Combine(belege, "loop"), "pause-und-weiter aus diesem dokument zeitlauf=loop pause-bei-500 weiter-nach-grenze-zeit=0");
				// Sprung nicht versprochen: hier entsteht einer
				lesen.Ebenen[0].Schluessel[2].X = 40;
				if (!Bei(lesen.Ebenen[0], 0).Sprung) { Log.Schreiben("STOP sprung nicht genannt"); return 5; }
				Log.Schreiben("SZENE keys loop sprung=ja naht=nicht-versprochen");
				// Drehung
				lesen.DauerMs = 2000; lesen.Zeitlauf = "einmal"; lesen.Ebenen[0].Ablauf = "einmal"; lesen.Ebenen[0].Spiegeln = false;
				lesen.Ebenen[0].Schluessel.Clear();
				lesen.Ebenen[0].Schluessel.Add(new SzeneSchluessel { ZeitMs = 0, X = 8, Y = 30, Skala = 1, Deckkraft = 1, Drehung = 0 });
				lesen.Ebenen[0].Schluessel.Add(new SzeneSchluessel { ZeitMs = 1000, X = 8, Y = 30, Skala = 1, Deckkraft = 1, Drehung = 90 });
				lesen.Ebenen[0].Schluessel.Add(new SzeneSchluessel { ZeitMs = 2000, X = 8, Y = 30, Skala = 1, Deckkraft = 1, Drehung = 270 });
				lesen.Ebenen[0].Asset = "balken.png"; lesen.Ebenen[0].BisMs = 2000;
				byte[] r0 = SzeneBild.Rgb(lesen, 0, 0, out fehler), r90 = SzeneBild.Rgb(lesen, 1000, 0, out fehler), r270 = SzeneBild.Rgb(lesen, 2000, 0, out fehler);
				// At 0 degrees, red local (1,1) appears at screen (9,31) and blue local (14,6) at
				// (22,36). At 90 degrees, (h-1-y, x) maps red to (6,1) = screen (14,31) and blue
				// to (1,14) = screen (9,44). At 270 degrees, (y, w-1-x) swaps them.
				if (!Farbe(r0, 160, 9, 31, 220, 30, 30) || !Farbe(r0, 160, 22, 36, 30, 30, 220)) { Log.Schreiben("STOP marker 0"); return 5; }
				if (!Farbe(r90, 160, 14, 31, 220, 30, 30) || !Farbe(r90, 160, 9, 44, 30, 30, 220)) { Log.Schreiben("STOP marker 90"); return 5; }
				if (!Farbe(r270, 160, 9, 44, 220, 30, 30) || !Farbe(r270, 160, 14, 31, 30, 30, 220)) { Log.Schreiben("STOP marker 270"); return 5; }
				// Different hashes show that 90 and 270 degrees are not rendered as the same
				// image.
				if (SzeneBild.Sha(r90) == SzeneBild.Sha(r270)) { Log.Schreiben("STOP 90 gleich 270"); return 5; }
				if (Ablegen(Path.Combine(belege, "drehung"), lesen, 0, 1000, 2000) != 0) return 5;
				Nachtrag(Path.Combine(belege, "drehung"), "marker quelle=1,1 farbe=220,30,30 und quelle=14,6 farbe=30,30,220; 90:(h-1-y,x)=(6,1)/(1,14); 270:(y,w-1-x)=(1,14)/(6,1); ursprung=8,30");
				// Skala
				SzeneDokument skala = new SzeneDokument { Format = 3, Id = "nacht", Titel = "Skala", DauerMs = 1000, ZielBreite = 160, ZielHoehe = 90, TaktFps = 4, Zeitlauf = "einmal", Hintergrund = "grund.png", Ebenen = new List<SzeneEbene> { new SzeneEbene { Name = "block", Asset = "block.png", X = 8, Y = 8, Skala = 1, Sichtbar = true, Reihenfolge = 0, VonMs = 0, BisMs = 1000, Ablauf = "einmal", Schluessel = new List<SzeneSchluessel> { new SzeneSchluessel { ZeitMs = 0, X = 8, Y = 8, Skala = 1, Deckkraft = 1 }, new SzeneSchluessel { ZeitMs = 1000, X = 8, Y = 8, Skala = 2, Deckkraft = 1 } } } }, Partikel = new List<SzenePartikel>() };
				byte[] ska0 = SzeneBild.Rgb(skala, 0, 0, out fehler), ska1 = SzeneBild.Rgb(skala, 1000, 0, out fehler);
				if (SzeneBild.Zaehlen(ska0, 200, 20, 20) != 64 || SzeneBild.Zaehlen(ska1, 200, 20, 20) != 256) { Log.Schreiben("STOP skala sichtbar"); return 5; }
				if (Ablegen(Path.Combine(belege, "skala"), skala, 0, 1000) != 0) return 5;
				// Spiegelung
				lesen.Ebenen[0].Spiegeln = true;
				lesen.Ebenen[0].Schluessel.Clear(); lesen.Ebenen[0].Schluessel.Add(new SzeneSchluessel { ZeitMs = 0, X = 8, Y = 30, Skala = 1, Deckkraft = 1, Drehung = 0 });
				byte[] rSp = SzeneBild.Rgb(lesen, 0, 0, out fehler);
				if (!Farbe(rSp, 160, 150, 31, 220, 30, 30) || Farbe(rSp, 160, 137, 31, 220, 30, 30)) { Log.Schreiben("STOP spiegel marker"); return 5; }
				if (Ablegen(Path.Combine(belege, "spiegel"), lesen, 0) != 0) return 5;
				Nachtrag(Path.Combine(belege, "spiegel"), "spiegel=lokal-x-gespiegelt ursprung=160-8-16=136 marker-1,1-wird-14,1 screen=150,31 nicht-nur-verschoben=137,31");
				Log.Schreiben("SZENE keys drehung=90 viertel=exakt spiegel=bewusst kein-video kein-wasserfall");
				// Negative cases: each invalid list must be rejected and is saved with its
				// message. The unsorted list must pass once it is sorted.
				List<SzeneSchluessel> kaputt = new List<SzeneSchluessel> { new SzeneSchluessel { ZeitMs = 1000, X = 1, Y = 1, Skala = 1, Deckkraft = 1 }, new SzeneSchluessel { ZeitMs = 0, X = 2, Y = 2, Skala = 1, Deckkraft = 1 } };
				if (Pruefen(kaputt, 1000) == null) { Log.Schreiben("STOP unsortiert angenommen"); return 5; }
				NegativDatei(belege, "unsortiert", kaputt, 1000);
				kaputt.Sort((a, b) => a.ZeitMs.CompareTo(b.ZeitMs));
				if (Pruefen(kaputt, 1000) != null) { Log.Schreiben("STOP sortierung"); return 5; }
				List<SzeneSchluessel> doppelt = new List<SzeneSchluessel> { new SzeneSchluessel { ZeitMs = 0, X = 1, Y = 1, Skala = 1, Deckkraft = 1 }, new SzeneSchluessel { ZeitMs = 0, X = 2, Y = 2, Skala = 1, Deckkraft = 1 } };
				List<SzeneSchluessel> nan = new List<SzeneSchluessel> { new SzeneSchluessel { ZeitMs = 0, X = 1, Y = 1, Skala = double.NaN, Deckkraft = 1 } };
				List<SzeneSchluessel> kleinst = new List<SzeneSchluessel> { new SzeneSchluessel { ZeitMs = -1, X = 1, Y = 1, Skala = 1, Deckkraft = 1 } };
				if (Pruefen(doppelt, 1000) == null || Pruefen(nan, 1000) == null || Pruefen(kleinst, 1000) == null) { Log.Schreiben("STOP negativ schluessel angenommen"); return 5; }
				NegativDatei(belege, "doppelt", doppelt, 1000);
				NegativDatei(belege, "nan", nan, 1000);
				NegativDatei(belege, "ausserhalb", kleinst, 1000);
				Log.Schreiben("SZENE keys negativtest absichtlich=ja unsortiert=abgewiesen-bis-heben doppelt=abgewiesen nan=abgewiesen ausserhalb=abgewiesen");
				// Editor: Undo/Redo
				SzeneEditor.Neu("Keys", 1000, "grund.png");
				if (SzeneEditor.Ebene("block", "block.png", 8, 8, 1, 0, true, 0, 0, 1000) != null) return 4;
				if (SzeneEditor.SchluesselSetzen("block", 0, 8, 8, 1, 1, 0, "einmal", false) != null) return 4;
				if (SzeneEditor.SchluesselSetzen("block", 1000, 40, 8, 1, 1, 0, "einmal", false) != null) return 4;
				SzeneEditor.Arbeit.ZielBreite = 160; SzeneEditor.Arbeit.ZielHoehe = 90;
				if (SzeneEditor.Sichern() != null) return 4;
				byte[] vorher = SzeneBild.Rgb(SzeneSpeicher.Lesen(out fehler), 1000, 0, out fehler);
				Stand(belege, "undo", "vorher", SzeneSpeicher.Lesen(out fehler), vorher);
				if (SzeneEditor.SchluesselSetzen("block", 1000, 70, 8, 1, 1, 0, "einmal", false) != null) return 4;
				SzeneEditor.Sichern();
				byte[] nachher = SzeneBild.Rgb(SzeneSpeicher.Lesen(out fehler), 1000, 0, out fehler);
				Stand(belege, "undo", "edit", SzeneSpeicher.Lesen(out fehler), nachher);
				if (SzeneBild.Sha(vorher) == SzeneBild.Sha(nachher)) { Log.Schreiben("STOP undo bewegung fehlt"); return 5; }
				if (SzeneEditor.Rueckgaengig() != null || SzeneEditor.Sichern() != null) return 4;
				byte[] undoRgb = SzeneBild.Rgb(SzeneSpeicher.Lesen(out fehler), 1000, 0, out fehler);
				Stand(belege, "undo", "undo", SzeneSpeicher.Lesen(out fehler), undoRgb);
				if (SzeneBild.Sha(undoRgb) != SzeneBild.Sha(vorher) || SzeneEditor.Arbeit.Ebenen[0].Schluessel[1].X != 40) { Log.Schreiben("STOP undo modell"); return 5; }
				if (SzeneEditor.Wiederholen() != null || SzeneEditor.Sichern() != null) return 4;
				byte[] redoRgb = SzeneBild.Rgb(SzeneSpeicher.Lesen(out fehler), 1000, 0, out fehler);
				Stand(belege, "undo", "redo", SzeneSpeicher.Lesen(out fehler), redoRgb);
				if (SzeneBild.Sha(redoRgb) != SzeneBild.Sha(nachher) || SzeneEditor.Arbeit.Ebenen[0].Schluessel[1].X != 70) { Log.Schreiben("STOP redo"); return 5; }
				// Partikel: Keys müssen danach weiterhin vorhanden sein
				int keysVorher = SzeneEditor.Arbeit.Ebenen[0].Schluessel.Count;
				SzeneEditor.Partikel("block.png", 2, 10);
				if (SzeneEditor.Arbeit.Ebenen[0].Schluessel.Count != keysVorher) { Log.Schreiben("STOP partikel loescht keys"); return 5; }
				SzeneEditor.Rueckgaengig();
				Log.Schreiben("SZENE keys undo=modell-und-pixel redo=ja partikel=keys-bleiben");
				SzeneEditor.Arbeit.Partikel.Clear();
				// Position im Lauf + Paket + Gegenprobe
				SzeneEditor.Arbeit.Zeitlauf = "loop";
				SzeneEditor.Arbeit.Ebenen[0].Schluessel[1].X = 40;
				if (SzeneEditor.Sichern() != null) return 4;
				if (!SzeneLauf.Anwenden(SzeneSpeicher.Lesen(out fehler)).Ok) return 5;
				SzeneLauf.Takt(400); SzeneLauf.Takt(400);
				if (SzeneLauf.ZeitMs != 800) { Log.Schreiben("STOP loop uhr"); SzeneLauf.Stop(); return 5; }
				string imLoopSha = SzeneLauf.RahmenSha; int imLoopZeit = SzeneLauf.ZeitMs;
				SzeneLauf.NutzerPause(true); SzeneLauf.Takt(400);
				if (SzeneLauf.ZeitMs != imLoopZeit || SzeneLauf.RahmenSha != imLoopSha || SzeneEditor.Arbeit.Ebenen[0].Schluessel.Count != 2)
				{ Log.Schreiben("STOP pause keys"); SzeneLauf.Stop(); return 5; }
				LaufBild(Path.Combine(belege, "position"), "pause.png");
				SzeneLauf.NutzerPause(false); SzeneLauf.Takt(400);
				if (SzeneLauf.ZeitMs != 200 || SzeneLauf.RahmenSha == imLoopSha) { Log.Schreiben("STOP loop weiter"); SzeneLauf.Stop(); return 5; }
				LaufBild(Path.Combine(belege, "position"), "weiter.png");
				SzeneLauf.Stop();
				Log.Schreiben("SZENE keys pause=gehalten weiter=naechster-zustand loop-uhr=ja fenster=nein kein-desktop");
				// The package round trip: hash the frame at 1000, export, delete the store,
				// import, then require two keys and an identical hash.
				string paket = Path.Combine(belege, "keys.zip");
				string keysSha = SzeneBild.Sha(SzeneBild.Rgb(SzeneSpeicher.Lesen(out fehler), 1000, 0, out fehler));
				if (SzenePaket.Exportieren(paket, "eigene pruefgrafik", "selbstauskunft: keyframes, kein cd-cover") != null) return 4;
				if (Ablegen(Path.Combine(belege, "position"), SzeneSpeicher.Lesen(out fehler), 0, 500, 1000) != 0) return 5;
				Directory.Delete(SzeneSpeicher.Ordner, true);
				if (SzenePaket.Importieren(paket) != null) return 4;
				SzeneDokument importiert = SzeneSpeicher.Lesen(out fehler);
				byte[] impRgb = SzeneBild.Rgb(importiert, 1000, 0, out fehler);
				if (importiert.Ebenen[0].Schluessel.Count != 2 || SzeneBild.Sha(impRgb) != keysSha) { Log.Schreiben("STOP keys paket"); return 5; }
				File.Copy(SzeneSpeicher.Datei, Path.Combine(belege, "position", "import.json"), true);
				Schreib(Path.Combine(belege, "position"), "import.png", importiert, 1000);
				StringBuilder man = new StringBuilder();
				man.Append("art=index jeder-ordner-hat-sein-dokument keine-fremde-pose").Append(Environment.NewLine);
				man.Append("deckung=skala-und-deckkraft loop=grenze-bilder drehung=90 spiegel=lage undo=vorher-edit-undo-redo position=nur-x negativ=einzeldateien").Append(Environment.NewLine);
				man.Append("mesh=nicht-in-diesem-lauf puppet=offen").Append(Environment.NewLine);
				File.WriteAllText(Path.Combine(belege, "manifest.txt"), man.ToString(), new UTF8Encoding(false));
				// Takt
				SzeneDokument tempo = new SzeneDokument { Format = 3, Id = "nacht", Titel = "Takt", DauerMs = 4000, ZielBreite = 160, ZielHoehe = 90, TaktFps = 30, Zeitlauf = "einmal", Hintergrund = "grund.png", Ebenen = new List<SzeneEbene> { new SzeneEbene { Name = "punkt", Asset = "block.png", X = 12, Y = 12, Skala = 1, Sichtbar = true, VonMs = 0, BisMs = 4000, Ablauf = "einmal", Reihenfolge = 0, Schluessel = new List<SzeneSchluessel> { new SzeneSchluessel { ZeitMs = 0, X = 12, Y = 12, Skala = 1, Deckkraft = 1 }, new SzeneSchluessel { ZeitMs = 2000, X = 80, Y = 12, Skala = 1, Deckkraft = 1 } } } }, Partikel = new List<SzenePartikel> { new SzenePartikel { Asset = "block.png", Anzahl = 4, Tempo = 40 } } };
				System.Diagnostics.Stopwatch swKalt = System.Diagnostics.Stopwatch.StartNew();
				byte[] kalt = SzeneBild.Rgb(tempo, 0, 0, 800, 600, out fehler); swKalt.Stop();
				System.Diagnostics.Stopwatch swDreissig = System.Diagnostics.Stopwatch.StartNew();
				byte[] letzter = null; for (int i = 1; i <= 30; i++) letzter = SzeneBild.Rgb(tempo, i * 33, 0, 800, 600, out fehler); swDreissig.Stop();
				bool hgTreffer = SzeneBild.LetzterHintergrundTreffer, stTreffer = SzeneBild.LetzterStatikTreffer;
				byte[] hgNur = SzeneBild.Rgb(new SzeneDokument { Format = 3, Id = "nacht", Titel = "Grund", DauerMs = 4000, ZielBreite = 160, ZielHoehe = 90, TaktFps = 4, Zeitlauf = "einmal", Hintergrund = "grund.png", Ebenen = new List<SzeneEbene>(), Partikel = new List<SzenePartikel>() }, 0, 0, 800, 600, out fehler);
				if (kalt == null || letzter == null || hgNur == null || stTreffer || !hgTreffer) { Log.Schreiben("STOP takt-cache"); return 5; }
				// The top-left pixel of the cold frame must match a background-only render.
				if (!(kalt[0] == hgNur[0] && kalt[1] == hgNur[1] && kalt[2] == hgNur[2])) { Log.Schreiben("STOP hintergrund pixel"); return 5; }
				if (SzeneBild.Sha(kalt) == SzeneBild.Sha(letzter)) { Log.Schreiben("STOP takt bewegung"); return 5; }
				Log.Schreiben("SZENE takt-linux kalt800Ms=" + swKalt.ElapsedMilliseconds + " dreissigMs=" + swDreissig.ElapsedMilliseconds + " hintergrund=cache bewegung=neu kein-windows keine-30-zusage");
				Log.Schreiben("SZENE keys ende belege=ja trust=lokal-kein-katalog netz=nicht-gemessen sicht=nicht-geprueft puppet=offen");
				return 0;
			}
			catch (Exception e) { Log.Schreiben("STOP szene-keys " + e.GetType().Name + " " + e.Message); return 5; }
		}

		/// <summary>
		/// Renders one frame and writes it as a PNG of the document's target size. A failed render
		/// writes nothing and reports no error.
		/// </summary>
		private static void Schreib(string ordner, string name, SzeneDokument d, int zeit)
		{
			string rest; byte[] rgb = SzeneBild.Rgb(d, zeit, 0, out rest);
			if (rgb == null) return;
			File.WriteAllBytes(Path.Combine(ordner, name), SzenePng.Kodieren(rgb, d.ZielBreite, d.ZielHoehe));
		}
		/// <summary>
		/// Compares one pixel in a packed RGB buffer with 3 bytes per pixel. For example, (8,8) at
		/// width 160 starts at byte (8*160 + 8)*3 = 3864. Negative or out-of-range coordinates
		/// return false.
		/// </summary>
		private static bool Farbe(byte[] rgb, int breite, int x, int y, int r, int g, int b)
		{
			if (rgb == null || x < 0 || y < 0) return false;
			int i = (y * breite + x) * 3;
			return i + 2 < rgb.Length && rgb[i] == r && rgb[i + 1] == g && rgb[i + 2] == b;
		}

		/// <summary>
		/// Writes one evidence folder: the document, the background and each distinct layer asset
		/// copied from the store, and a frame per requested time. It returns 5 without writing
		/// anything when there are no layers, and 0 otherwise.
		/// </summary>
		private static int Ablegen(string ordner, SzeneDokument d, params int[] zeiten)
		{
			if (d == null || d.Ebenen == null || d.Ebenen.Count == 0) return 5;
			Directory.CreateDirectory(ordner);
			Json.Schreiben(Path.Combine(ordner, "szene.json"), d);
			var assets = new List<string> { d.Hintergrund };
			// Only assets of layers are collected; the background is added first, and repeated
			// names are copied once.
			foreach (SzeneEbene e in d.Ebenen) if (!assets.Contains(e.Asset)) assets.Add(e.Asset);
			foreach (string a in assets) File.Copy(Path.Combine(SzeneSpeicher.Ordner, a), Path.Combine(ordner, a), true);
			StringBuilder man = new StringBuilder();
			SzeneEbene e0 = d.Ebenen[0];
			// The manifest describes only the first layer: its settings, its keys, and Bei's pose
			// at each time, followed by the size and hash of each PNG.
			man.Append("quelle=szene.json ablauf=").Append(e0.Ablauf ?? "einmal").Append(" spiegel=").Append(e0.Spiegeln ? "ja" : "nein").Append(" zeitlauf=").Append(d.Zeitlauf ?? "einmal").Append(Environment.NewLine);
			if (e0.Schluessel != null) foreach (SzeneSchluessel k in e0.Schluessel)
			{
				// Doubles are written with the invariant culture, so the decimal separator is
				// always a point.
				man.Append("schluessel zeitMs=").Append(k.ZeitMs).Append(" x=").Append(k.X).Append(" y=").Append(k.Y).Append(" skala=").Append(k.Skala.ToString(CultureInfo.InvariantCulture)).Append(" deckkraft=").Append(k.Deckkraft.ToString(CultureInfo.InvariantCulture)).Append(" drehung=").Append(k.Drehung.ToString(CultureInfo.InvariantCulture)).Append(Environment.NewLine);
			}
			foreach (int t in zeiten)
			{
				Pose p = Bei(e0, t);
				string name = "t" + t + ".png";
				Schreib(ordner, name, d, t);
				byte[] png = File.ReadAllBytes(Path.Combine(ordner, name));
				man.Append("pose zeitMs=").Append(t).Append(" x=").Append(p.X.ToString(CultureInfo.InvariantCulture)).Append(" y=").Append(p.Y.ToString(CultureInfo.InvariantCulture)).Append(" skala=").Append(p.Skala.ToString(CultureInfo.InvariantCulture)).Append(" deckkraft=").Append(p.Deckkraft.ToString(CultureInfo.InvariantCulture)).Append(" drehung=").Append(p.Drehung.ToString(CultureInfo.InvariantCulture)).Append(" sprung=").Append(p.Sprung ? "ja" : "nein").Append(Environment.NewLine);
				man.Append(name).Append(" bytes=").Append(png.Length).Append(" sha256=").Append(SzeneBild.Sha(png)).Append(Environment.NewLine);
			}
			// szene.json is hashed after all frames are written, so the manifest records the file
			// exactly as it exists on disk.
			byte[] szene = File.ReadAllBytes(Path.Combine(ordner, "szene.json"));
			man.Append("szene.json bytes=").Append(szene.Length).Append(" sha256=").Append(SzeneBild.Sha(szene)).Append(Environment.NewLine);
			File.WriteAllText(Path.Combine(ordner, "manifest.txt"), man.ToString(), new UTF8Encoding(false));
			return 0;
		}

		/// <summary>
		/// Saves the document as name.json and, when both exist, the frame as name.png under one
		/// subfolder of the evidence directory.
		/// </summary>
		private static void Stand(string belege, string ordner, string name, SzeneDokument d, byte[] rgb)
		{
			string pfad = Path.Combine(belege, ordner);
			Directory.CreateDirectory(pfad);
			Json.Schreiben(Path.Combine(pfad, name + ".json"), d);
			if (rgb != null && d != null) File.WriteAllBytes(Path.Combine(pfad, name + ".png"), SzenePng.Kodieren(rgb, d.ZielBreite, d.ZielHoehe));
		}
		/// <summary>
		/// Saves the player's most recent frame at the player's current size; nothing is written if
		/// no frame exists yet.
		/// </summary>
		private static void LaufBild(string ordner, string name)
		{
			Directory.CreateDirectory(ordner);
			byte[] rgb = SzeneLauf.LetztesRgb;
			if (rgb == null) return;
			File.WriteAllBytes(Path.Combine(ordner, name), SzenePng.Kodieren(rgb, SzeneLauf.BildBreite, SzeneLauf.BildHoehe));
		}
		// Balken 16x8 mit rotem Punkt oben links und blauem Punkt rechts unten -> Drehungsnachweis
		private static byte[] MarkerBalken()
		{
			// The buffer is filled with opaque green first, and the two markers then overwrite
			// only their colour bytes, so the alpha stays 255.
			byte[] rgba = new byte[16 * 8 * 4];
			void Punkt(int x, int y, byte r, byte g, byte b) { int i = (y * 16 + x) * 4; rgba[i] = r; rgba[i + 1] = g; rgba[i + 2] = b; }
			for (int i = 0; i < rgba.Length; i += 4) { rgba[i] = 20; rgba[i + 1] = 180; rgba[i + 2] = 40; rgba[i + 3] = 255; }
			Punkt(1, 1, 220, 30, 30); Punkt(14, 6, 30, 30, 220);
			return SzenePng.KodierenRgba(rgba, 16, 8);
		}
		/// <summary>
		/// Appends one line to an existing or new manifest in the folder, as UTF-8 without a byte
		/// order mark.
		/// </summary>
		private static void Nachtrag(string ordner, string zeile)
		{
			File.AppendAllText(Path.Combine(ordner, "manifest.txt"), zeile + Environment.NewLine, new UTF8Encoding(false));
		}
		/// <summary>
		/// Saves the key list and, beside it, Pruefen's message, or "angenommen" when the list
		/// passes.
		/// </summary>
		private static void NegativDatei(string belege, string name, List<SzeneSchluessel> liste, int dauer)
		{
			string pfad = Path.Combine(belege, "negativ");
			Directory.CreateDirectory(pfad);
			Json.Schreiben(Path.Combine(pfad, name + ".json"), liste);
			File.WriteAllText(Path.Combine(pfad, name + ".txt"), Pruefen(liste, dauer) ?? "angenommen", new UTF8Encoding(false));
		}

		/// <summary>
		/// The evaluated state of a layer at one time. Sprung is true only in loop mode when the
		/// first and last keys differ.
		/// </summary>
		public struct Pose { public double X; public double Y; public double Skala; public double Deckkraft; public double Drehung; public bool Sprung; }
	}
}
