/*
 * Keeps a list of local video files inside VideoEinstellungen. Merken adds or refreshes an entry
 * by full path, Entfernen drops one by Id, and Tick and Naechstes advance LokalIndex through
 * Springe. Lage checks an entry against the disk. Callers load, change and save the settings
 * themselves; only BildUebernehmen loads and saves on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace DalveVik.Skins
{
	/// <summary>
	/// One serialized list entry. Breite and Hoehe stay 0 until a frame size is written in.
	/// </summary>
	[DataContract]
	public sealed class LokalEintrag
	{
		[DataMember] public string Id;
		[DataMember] public string Pfad;
		[DataMember] public string Name;
		[DataMember] public long Bytes;
		[DataMember] public string Sha256;
		[DataMember] public int Breite;
		[DataMember] public int Hoehe;
		[DataMember(EmitDefaultValue = false)] public string Original;
		[DataMember] public string Herkunft = "lokal";
		public LokalEintrag() { }
	}

	public static class VideoLokalBibliothek
	{
		public static string CpuText(double anteil)
		{
			// A negative, NaN or infinite share becomes 0; 0.456 renders as "46 %".
			if (anteil < 0d || double.IsNaN(anteil) || double.IsInfinity(anteil)) anteil = 0d;
			return (Math.Round(anteil * 100d)).ToString("0", CultureInfo.InvariantCulture) + " %";
		}

		public static LokalEintrag Merken(VideoEinstellungen e, string pfad)
		{
			e = VideoBetrieb.Normal(e);
			if (string.IsNullOrWhiteSpace(pfad) || !File.Exists(pfad)) return null;
			string voll = Path.GetFullPath(pfad);
			FileInfo info = new FileInfo(voll);
			string sum = Summe(voll);
			// Matches by full path, ignoring case, so adding the same file again updates one entry
			// and keeps its Id and index. A new entry gets a fresh Id and becomes the current
			// index.
			LokalEintrag ein = e.Lokal.FirstOrDefault(x => x != null
				&& string.Equals(x.Pfad, voll, StringComparison.OrdinalIgnoreCase));
			if (ein == null)
			{
				ein = new LokalEintrag { Id = Guid.NewGuid().ToString("N"), Herkunft = "lokal" };
				e.Lokal.Add(ein);
				e.LokalIndex = e.Lokal.Count - 1;
			}
			// Size, name and hash are refreshed on every call, while Breite and Hoehe are left as
			// stored.
			ein.Pfad = voll;
			ein.Name = info.Name;
			ein.Bytes = info.Length;
			ein.Sha256 = sum;
			ein.Herkunft = "lokal";
			return ein;
		}

		public static bool Entfernen(VideoEinstellungen e, string id)
		{
			e = VideoBetrieb.Normal(e);
			LokalEintrag ein = e.Lokal.FirstOrDefault(x => x != null && string.Equals(x.Id, id, StringComparison.Ordinal));
			if (ein == null) return false;
			e.Lokal.Remove(ein);
			// The index is clamped after removal; for example, with 3 entries and index 2,
			// removing any entry leaves index 1. An empty list resets it to 0.
			if (e.Lokal.Count == 0) e.LokalIndex = 0;
			else if (e.LokalIndex >= e.Lokal.Count) e.LokalIndex = e.Lokal.Count - 1;
			return true;
		}

		public static string Lage(LokalEintrag ein)
		{
			if (ein == null || string.IsNullOrWhiteSpace(ein.Pfad)) return "ungueltig";
			if (!File.Exists(ein.Pfad)) return "fehlt";
			// A stored Bytes of 0 skips the size comparison, and a read failure reports
			// "ungueltig".
			try { if (ein.Bytes > 0 && new FileInfo(ein.Pfad).Length != ein.Bytes) return "groesse-anders"; }
			catch { return "ungueltig"; }
			return "da";
		}

		public static string Anzeige(LokalEintrag ein)
		{
			if (ein == null) return "";
			string bild = ein.Breite > 0 && ein.Hoehe > 0
				? ein.Breite + "×" + ein.Hoehe
				: "Bildgröße noch nicht gelesen";
			return (ein.Name ?? "Datei") + "  ·  " + ein.Bytes + " Bytes  ·  " + bild
				+ "  ·  " + Lage(ein) + "  ·  lokal, kein Katalog";
		}

		public static LokalSchritt Tick(VideoEinstellungen e, DateTime lokal, bool pausiert)
		{
			e = VideoBetrieb.Normal(e);
			VideoBetrieb.UhrStand u = VideoBetrieb.Uhr(
				VideoBetrieb.EffektiveSekunden(e),
				e.LokalWechselTicks, lokal, pausiert, e.WechselWaehrendPause);
			// The clock's ticks are stored even when it decides not to switch.
			e.LokalWechselTicks = u.Ticks;
			if (!u.Wechseln) return new LokalSchritt { Hinweis = u.Hinweis };
			return Springe(e, "Intervall");
		}

		public static LokalSchritt Naechstes(VideoEinstellungen e, bool pausiert)
		{
			e = VideoBetrieb.Normal(e);
			// While paused, the list stays put unless WechselWaehrendPause is set.
			if (pausiert && !e.WechselWaehrendPause)
				return new LokalSchritt { Hinweis = "Pause friert die lokale Liste ein" };
			return Springe(e, "manuell");
		}

		public static void BildGroesse(
			VideoEinstellungen e, string pfad, int breite, int hoehe)
		{
			// Matches pfad as given, without GetFullPath, unlike BildUebernehmen.
			if (e == null || breite <= 0 || hoehe <= 0 || string.IsNullOrEmpty(pfad)) return;
			LokalEintrag ein = e.Lokal.FirstOrDefault(x => x != null
				&& string.Equals(x.Pfad, pfad, StringComparison.OrdinalIgnoreCase));
			if (ein == null) return;
			ein.Breite = breite;
			ein.Hoehe = hoehe;
		}

		// Schreibt eine rueckgemeldete Bildgroesse in das gespeicherte Bibliothekswerk. Nur
		// in die Datei schreiben, wenn sich etwas aendert.
		// Trifft nur eine Datei, die schon in der lokalen Liste steht.
		public static bool BildUebernehmen(string pfad, int breite, int hoehe)
		{
			if (breite <= 0 || hoehe <= 0 || string.IsNullOrWhiteSpace(pfad)) return false;
			string voll;
			try { voll = Path.GetFullPath(pfad); } catch { return false; }
			VideoEinstellungen e = VideoBetrieb.Laden();
			LokalEintrag ein = e.Lokal.FirstOrDefault(x => x != null
				&& string.Equals(x.Pfad, voll, StringComparison.OrdinalIgnoreCase));
			if (ein == null) return false;
			// An unchanged size returns false and writes nothing.
			if (ein.Breite == breite && ein.Hoehe == hoehe) return false;
			ein.Breite = breite;
			ein.Hoehe = hoehe;
			VideoBetrieb.Speichern(e);
			Log.Schreiben("LOKAL bild pfad=" + voll + " breite=" + breite
				+ " hoehe=" + hoehe + " quelle=GetNativeVideoSize katalog=nein");
			return true;
		}

		static LokalSchritt Springe(VideoEinstellungen e, string grund)
		{
			if (e.Lokal.Count == 0) return new LokalSchritt { Hinweis = "die lokale Liste ist leer" };
			// Wraps around; for example, with 2 entries, index 1 goes to 0. The index advances
			// even when the file is not "da", and the hint then names the lage.
			e.LokalIndex = (e.LokalIndex + 1) % e.Lokal.Count;
			LokalEintrag ein = e.Lokal[e.LokalIndex];
			string lage = Lage(ein);
			bool jetzt = lage == "da";
			return new LokalSchritt
			{
				Abspielen = jetzt,
				Id = ein == null ? "" : ein.Id,
				Pfad = ein == null ? "" : ein.Pfad,
				Lage = lage,
				Hinweis = jetzt ? grund + ", lokale Datei, kein Katalog" : grund + ", " + lage + ", kein Ersatzvideo"
			};
		}

		static string Summe(string pfad)
		{
			using (SHA256 h = SHA256.Create())
			using (FileStream s = File.OpenRead(pfad))
				return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
		}
	}

}
