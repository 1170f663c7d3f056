/*
 * Packs the stored scene project, or one of its layers, with the layer, background and particle
 * assets into a zip, and reads such packages back into the scene store without replacing existing
 * work. Export gathers the asset bytes into an entry dictionary, adds a projekt.json manifest with
 * each entry's SHA-256 and size, and only then writes the zip. Import extracts into a fresh temp
 * folder while rejecting links, escaping or duplicate paths, disallowed types and oversized
 * entries, then checks every manifest entry against the extracted bytes. After that it either
 * copies a whole project into an empty store or merges one layer, and rolls back the files it
 * created if a step fails. Runde is a self-test that only runs under the test root and records
 * round-trip and rejection evidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Text;

namespace DalveVik.Skins
{
	public static class SzenePaket
	{
		/// <summary>
		/// Package format version written into every manifest; Einlesen rejects a manifest whose
		/// Format differs. It is separate from the scene document's own Format (2).
		/// </summary>
		public const int Format = 1;
		/// <summary>
		/// Per-entry limit of 8 × 1024 × 1024 = 8,388,608 bytes. It applies to each exported asset,
		/// to each entry's declared length on import, and to the bytes actually read while
		/// extracting.
		/// </summary>
		public const long MaxEintrag = 8L * 1024L * 1024L;
		/// <summary>
		/// Limit of 32 MiB on the sum of declared entry lengths during extraction: four entries of
		/// 8 MiB fit exactly, and a fifth is rejected.
		/// </summary>
		public const long MaxEntpackt = 32L * 1024L * 1024L;

		/// <summary>
		/// One manifest line: the archive path with forward slashes, the lowercase hex SHA-256 and
		/// the byte length of that entry.
		/// </summary>
		[DataContract]
		public sealed class Datei
		{
			[DataMember] public string Pfad;
			[DataMember] public string Sha256;
			[DataMember] public long Bytes;
		}
		/// <summary>
		/// Manifest serialized as projekt.json at the archive root; Art is "szenenprojekt" or
		/// "ebene", and import compares Art and Trust as exact strings.
		/// </summary>
		[DataContract]
		public sealed class Beschreibung
		{
			[DataMember] public int Format = SzenePaket.Format;
			[DataMember] public string Art;
			[DataMember] public string Id;
			[DataMember] public string Titel;
			[DataMember] public string Herkunft;
			[DataMember] public string Lizenz;
			[DataMember] public string Trust = "lokal-kein-katalog";
			[DataMember] public List<Datei> Dateien = new List<Datei>();
			[DataMember] public List<Eingabe> Eingaben = new List<Eingabe>();
		}
		/// <summary>
		/// Render input recorded in the manifest; Schreiben adds exactly one, for frame t0 at the
		/// target size.
		/// </summary>
		[DataContract]
		public sealed class Eingabe
		{
			[DataMember] public string Frame;
			[DataMember] public int ZeitMs;
			[DataMember] public int MausX;
			[DataMember] public int MausY;
			[DataMember] public int Breite;
			[DataMember] public int Hoehe;
			[DataMember] public int TaktFps;
			[DataMember] public string Dokument;
			[DataMember] public string Parameter;
		}

		/// <summary>Schreibt das aktive Szenenprojekt oder nur eine Ebene samt Asset-Kopien.</summary>
		public static string Exportieren(string zielZip, string herkunft, string lizenz)
		{
			// A null layer name together with Art "szenenprojekt" selects the whole-project path
			// in Schreiben.
			return Schreiben(zielZip, "szenenprojekt", herkunft, lizenz, null);
		}
		public static string EbeneExportieren(string zielZip, string ebenenName, string herkunft, string lizenz)
		{
			return Schreiben(zielZip, "ebene", herkunft, lizenz, ebenenName);
		}
		/// <summary>
		/// Same as Exportieren, but also logs a backup line on success; the log carries only the
		/// file name, not the full target path.
		/// </summary>
		public static string Sichern(string zielZip, string herkunft, string lizenz)
		{
			string fehler = Exportieren(zielZip, herkunft, lizenz);
			if (fehler == null) Log.Schreiben("SZENE sicherung zip=" + Path.GetFileName(zielZip) + " trust=lokal-kein-katalog os=nein");
			return fehler;
		}

		/// <summary>Liest ein lokales Szenenprojektpaket. Nichts ersetzt stillschweigend ein Projekt.</summary>
		public static string Importieren(string zipPfad)
		{
			// False makes Einlesen expect a whole project and refuse if one is already stored.
			return Einlesen(zipPfad, false);
		}
		public static string EbeneImportieren(string zipPfad)
		{
			// True makes Einlesen merge a single layer into the existing project instead.
			return Einlesen(zipPfad, true);
		}
		public static string Wiederherstellen(string zipPfad)
		{
			// Beide Ablehnungen kommen vor jedem Schreiben: bestehende Arbeit bleibt wörtlich erhalten.
			if (File.Exists(SzeneSpeicher.Datei)) return "Projekt existiert, nichts überschrieben";
			string fehler = Einlesen(zipPfad, false);
			if (fehler == null) Log.Schreiben("SZENE wiederhergestellt trust=lokal-kein-katalog os=nein");
			return fehler;
		}

		private static string Schreiben(string zielZip, string art, string herkunft, string lizenz,
			string ebenenName)
		{
			// Origin and licence are validated before anything is read from the store.
			string meta = Meta(herkunft, lizenz);
			if (meta != null) return meta;
			string fehler;
			SzeneDokument aktiv = SzeneSpeicher.Lesen(out fehler);
			if (aktiv == null) return fehler ?? "Szene fehlt";
			var assets = new List<string>();
			// Layer mode packs the layer's asset plus the assets of particles with Anzahl > 0; the
			// background file is not packed here, although the layer document still names it.
			if (art == "ebene")
			{
				SzeneEbene ebene = aktiv.Ebenen.FirstOrDefault(e =>
					string.Equals(e.Name, ebenenName, StringComparison.Ordinal));
				if (ebene == null) return "Ebene fehlt";
				assets.Add(ebene.Asset);
				foreach (SzenePartikel p in aktiv.Partikel) if (p.Anzahl > 0) assets.Add(p.Asset);
			}
			else
			{
				assets.Add(aktiv.Hintergrund);
				foreach (SzeneEbene e in aktiv.Ebenen) assets.Add(e.Asset);
				foreach (SzenePartikel p in aktiv.Partikel) if (p.Anzahl > 0) assets.Add(p.Asset);
			}
			// Empty names are dropped and names differing only in case collapse to the first one,
			// so "Punkt.png" and "punkt.png" yield one entry.
			assets = assets.Where(n => !string.IsNullOrEmpty(n))
				.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			var beschreibung = new Beschreibung
			{
				Art = art,
				Id = aktiv.Id,
				Titel = aktiv.Titel,
				Herkunft = herkunft.Trim(),
				Lizenz = lizenz.Trim()
			};
			// Case-insensitive keys match the import side, which rejects archive names that differ
			// only in case.
			var daten = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
			if (art == "szenenprojekt")
			{
				// Project mode packs the stored scene JSON byte for byte, but only after scanning
				// its text for private path fragments.
				byte[] json = File.ReadAllBytes(SzeneSpeicher.Datei);
				if (EnthaeltPrivat(Encoding.UTF8.GetString(json))) return "Szene enthält einen privaten Pfad";
				daten["szene/szene.json"] = json;
			}
			else
			{
				// Layer mode builds a reduced format-2 document holding only the layers with that
				// exact name and all particles; EbeneHinein later requires exactly one layer in
				// it.
				var eben = new SzeneDokument
				{
					Format = 2,
					Id = aktiv.Id,
					Titel = aktiv.Titel,
					DauerMs = aktiv.DauerMs,
					ZielBreite = aktiv.ZielBreite,
					ZielHoehe = aktiv.ZielHoehe,
					TaktFps = aktiv.TaktFps,
					Hintergrund = aktiv.Hintergrund,
					Ebenen = aktiv.Ebenen.Where(e =>
						string.Equals(e.Name, ebenenName, StringComparison.Ordinal)).ToList(),
					Partikel = aktiv.Partikel
				};
				// Json.Schreiben writes to a path, so the document goes through a uniquely named
				// temp file that the finally block removes even when serialization throws.
				string ebeneTemp = TempDatei("nt-ebene-" + Guid.NewGuid().ToString("N") + ".json");
				try { Json.Schreiben(ebeneTemp, eben); daten["szene/ebene.json"] = File.ReadAllBytes(ebeneTemp); }
				finally { if (File.Exists(ebeneTemp)) File.Delete(ebeneTemp); }
			}
			foreach (string n in assets)
			{
				// Each name must pass SzeneDokument.AssetName before it is joined to the store
				// folder.
				if (!SzeneDokument.AssetName(n)) return "Assetname nicht zugelassen: " + n;
				string p = Path.Combine(SzeneSpeicher.Ordner, n);
				if (!File.Exists(p)) return "Asset fehlt: " + n;
				byte[] b = File.ReadAllBytes(p);
				// Same limit as import enforces, so an exported package is not rejected later for
				// size.
				if (b.Length > MaxEintrag) return "Asset zu groß: " + n;
				// Entry keys are lowercased; import also lowercases asset file names when copying.
				daten["szene/" + n.ToLowerInvariant()] = b;
			}
			// The manifest lists every data entry, the scene or layer JSON included; projekt.json
			// is added afterwards and is therefore never listed in itself.
			foreach (var d in daten)
				beschreibung.Dateien.Add(new Datei { Pfad = d.Key, Sha256 = Sha(d.Value), Bytes = d.Value.Length });
			// Parameter reports the layer count: a project with three layers gives "ebenen=3",
			// while layer mode always gives "ebenen=1".
			beschreibung.Eingaben.Add(new Eingabe
			{
				Frame = "t0",
				ZeitMs = 0,
				MausX = 0,
				MausY = 0,
				Breite = aktiv.ZielBreite,
				Hoehe = aktiv.ZielHoehe,
				TaktFps = aktiv.TaktFps,
				Dokument = art == "szenenprojekt" ? "szene/szene.json" : "szene/ebene.json",
				Parameter = "format=" + aktiv.Format + " ebenen=" + (art == "ebene" ? 1 : aktiv.Ebenen.Count)
			});
			string manifest = TempDatei("nt-projekt-" + Guid.NewGuid().ToString("N") + ".json");
			try { Json.Schreiben(manifest, beschreibung); daten["projekt.json"] = File.ReadAllBytes(manifest); }
			finally { if (File.Exists(manifest)) File.Delete(manifest); }
			// Herkunft and Lizenz were checked in Meta, but Id and Titel were not, so the whole
			// serialized manifest is scanned again.
			if (EnthaeltPrivat(Encoding.UTF8.GetString(daten["projekt.json"])))
				return "Projektbeschreibung enthält einen privaten Pfad";
			// Creates the target folder if needed; an existing zip at the target is replaced
			// rather than appended to.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zielZip)));
			if (File.Exists(zielZip)) File.Delete(zielZip);
			using (ZipArchive zip = ZipFile.Open(zielZip, ZipArchiveMode.Create))
				foreach (var d in daten)
				{
					// Entry names use forward slashes, the form Entpacken normalizes to and
					// compares against.
					ZipArchiveEntry entry = zip.CreateEntry(d.Key.Replace('\\', '/'), CompressionLevel.Optimal);
					using (Stream s = entry.Open()) s.Write(d.Value, 0, d.Value.Length);
				}
			Log.Schreiben("SZENE paket export art=" + art + " dateien=" + daten.Count +
				" trust=lokal-kein-katalog netz=nicht-gemessen");
			return null;
		}

		/// <summary>
		/// Returns null on success or an error text. The temp folder is unique per call and is
		/// deleted in the finally block on every outcome, including early returns.
		/// </summary>
		public static string Einlesen(string zipPfad, bool nurEbene)
		{
			if (string.IsNullOrEmpty(zipPfad) || !File.Exists(zipPfad)) return "Paket fehlt";
			// In test runs the extraction goes under the test root instead of the system temp
			// folder.
			string basis = Pfade.IstTestLauf ? Pfade.TestWurzel : Path.GetTempPath();
			string temp = Path.Combine(basis, "temp", "neu-" + Guid.NewGuid().ToString("N"));
			try
			{
				SzenePaket.Beschreibung beschreibung;
				string fehler = Entpacken(zipPfad, temp, out beschreibung);
				if (fehler != null) return fehler;
				// The manifest must carry the exact trust string and package Format 1; a package
				// from another source or version stops here.
				if (beschreibung == null || beschreibung.Trust != "lokal-kein-katalog" ||
					beschreibung.Format != Format)
					return "Paket ist kein lokales Szenenprojekt";
				if (nurEbene)
				{
					if (beschreibung.Art != "ebene") return "Kein Ebenenpaket";
					// A layer needs a project to join, so nothing is created when none is stored.
					if (!File.Exists(SzeneSpeicher.Datei)) return "Projekt fehlt, nichts angelegt";
					return EbeneHinein(temp, beschreibung);
				}
				else if (beschreibung.Art != "szenenprojekt") return "Kein Szenenprojekt";
				// Kein zweites Projekt wird angelegt: der bestehenden Arbeit gehört Vorrang.
				if (File.Exists(SzeneSpeicher.Datei)) return "Projekt existiert, nichts überschrieben";
				// Records whether the store folder existed, so rollback deletes the folder only if
				// this call created it.
				bool neuOrdner = !Directory.Exists(SzeneSpeicher.Ordner);
				Directory.CreateDirectory(SzeneSpeicher.Ordner);
				var angelegt = new List<string>();
				try
				{
					foreach (Datei d in beschreibung.Dateien)
					{
						// Only the file name is kept, so subfolders are flattened:
						// "szene/Punkt.png" lands as punkt.png in the store, and any szene.json
						// becomes the project file.
						string name = Path.GetFileName(d.Pfad.Replace('\\', '/'));
						string quelle = Path.Combine(temp, d.Pfad.Replace('/', Path.DirectorySeparatorChar));
						string ziel = string.Equals(name, "szene.json",
							StringComparison.OrdinalIgnoreCase)
							? SzeneSpeicher.Datei
							: Path.Combine(SzeneSpeicher.Ordner, name.ToLowerInvariant());
						// With overwrite false, a name that already exists throws, which sends
						// control to the rollback below.
						File.Copy(quelle, ziel, false);
						angelegt.Add(ziel);
					}
				}
				catch (Exception ex)
				{
					// Rollback removes only the files this call copied, ignoring delete failures
					// so that every file gets a try.
					foreach (string z in angelegt) { try { if (File.Exists(z)) File.Delete(z); } catch { } }
					if (neuOrdner) { try { if (Directory.Exists(SzeneSpeicher.Ordner)) Directory.Delete(SzeneSpeicher.Ordner, true); } catch { } }
					// Only the exception type name is returned, which keeps paths out of the
					// message.
					return "Import abgebrochen: " + ex.GetType().Name;
				}
				Log.Schreiben("SZENE paket import art=szenenprojekt dateien=" + beschreibung.Dateien.Count +
					" trust=lokal-kein-katalog netz=nicht-gemessen");
				return null;
			}
			finally { try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { } }
		}

		/// <summary>
		/// Merges the single layer from the extracted ebene.json into the stored project and copies
		/// its assets; on any failure the assets copied so far are removed.
		/// </summary>
		private static string EbeneHinein(string temp, Beschreibung beschreibung)
		{
			string fehler;
			SzeneDokument aktiv = SzeneSpeicher.Lesen(out fehler);
			if (aktiv == null) return fehler ?? "Projekt fehlt";
			string quelle = Path.Combine(temp, "szene", "ebene.json");
			if (!File.Exists(quelle)) return "Ebenenbeschreibung fehlt";
			SzeneDokument eben = Json.Lesen<SzeneDokument>(quelle);
			// The layer package must hold exactly one layer; an empty or multi-layer document is
			// refused.
			if (eben == null || eben.Ebenen == null || eben.Ebenen.Count != 1)
				return "Ebene nicht lesbar";
			SzeneEbene ebene = eben.Ebenen[0];
			// A layer with the same ordinal name is refused before any file is copied.
			if (aktiv.Ebenen.Any(e => string.Equals(e.Name, ebene.Name, StringComparison.Ordinal)))
				return "Ebene existiert, nichts überschrieben";
			var angelegt = new List<string>();
			try
			{
				foreach (Datei d in beschreibung.Dateien)
				{
					string name = Path.GetFileName(d.Pfad.Replace('\\', '/')).ToLowerInvariant();
					// JSON entries describe the layer and are not assets, so they are skipped.
					if (name.EndsWith(".json")) continue;
					string p = Path.Combine(temp, d.Pfad.Replace('/', Path.DirectorySeparatorChar));
					string ziel = Path.Combine(SzeneSpeicher.Ordner, name);
					// An existing asset with the manifest's hash counts as already present; any
					// other content with that name aborts the merge.
					if (File.Exists(ziel))
					{
						// Dieselben bestätigten Bytes sind kein Konflikt; jedes andere Binary bleibt unberührt.
						if (string.Equals(Sha(File.ReadAllBytes(ziel)), d.Sha256,
							StringComparison.OrdinalIgnoreCase)) continue;
						foreach (string a in angelegt) { try { if (File.Exists(a)) File.Delete(a); } catch { } }
						return "Asset kollidiert: " + name;
					}
					File.Copy(p, ziel, false);
					angelegt.Add(ziel);
				}
				// The layer is appended at the end of the list and keeps the Reihenfolge value it
				// had in the package.
				aktiv.Ebenen.Add(ebene);
				// Particles come from the package only when the project has none; otherwise the
				// project's particles stay as they are.
				if (eben.Partikel != null && aktiv.Partikel.Count == 0) aktiv.Partikel = eben.Partikel;
				string schreibFehler = SzeneSpeicher.Schreiben(aktiv);
				// If saving the document fails, the copied assets are removed so the store keeps
				// its previous state.
				if (schreibFehler != null)
				{
					foreach (string a in angelegt) { try { if (File.Exists(a)) File.Delete(a); } catch { } }
					return schreibFehler;
				}
				Log.Schreiben("SZENE paket import art=ebene name=" + ebene.Name +
					" trust=lokal-kein-katalog netz=nicht-gemessen");
				return null;
			}
			catch (Exception ex)
			{
				foreach (string a in angelegt) { try { if (File.Exists(a)) File.Delete(a); } catch { } }
				return "Import abgebrochen: " + ex.GetType().Name;
			}
		}

		/// <summary>
		/// Checks each entry before writing it, extracts it into temp, and then verifies the
		/// manifest against the written files. It returns at the first problem; partial files stay
		/// in temp for Einlesen to remove.
		/// </summary>
		private static string Entpacken(string zipPfad, string temp, out Beschreibung beschreibung)
		{
			beschreibung = null;
			Directory.CreateDirectory(temp);
			// Case-insensitive set of the extracted names; it rejects duplicates and later
			// confirms that each manifest path names a real entry.
			var pfade = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			long gesamt = 0;
			using (ZipArchive zip = ZipFile.OpenRead(zipPfad))
			{
				foreach (ZipArchiveEntry entry in zip.Entries)
				{
					// A null FullName becomes empty and is rejected below; backslashes are
					// normalized so the checks see one separator.
					string n = (entry.FullName ?? "").Replace('\\', '/');
					if (n.EndsWith("/")) continue;	// Ordnereinträge enthalten keinen änderbaren Dateiinhalt.
					// Verknüpfungen kommen vor dem Dateierweiterungs-Filter: das Ziel bleibt unbekannt und
					// darf deshalb nicht als gewöhnliche Datei durchrutschen.
					if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
						return "Verknüpfung zurückgewiesen";
					// The ".." test is a plain substring test, so even "szene/a..b.png" is
					// rejected along with "../x.png"; a colon rejects drive-qualified names.
					if (n.Length == 0 || n.StartsWith("/") || n.Contains("..") || n.Contains(":") ||
						Path.IsPathRooted(n))
						return "Pfad zurückgewiesen: " + n;
					// "szene/A.png" followed by "szene/a.png" fails here on the second name.
					if (!pfade.Add(n)) return "Doppelter Name: " + n;
					// Known executable and script types get their own message first; anything else
					// outside json, png, jpg, jpeg and txt is refused, including names without an
					// extension.
					string ext = Path.GetExtension(n).ToLowerInvariant();
					if (ext == ".exe" || ext == ".dll" || ext == ".js" || ext == ".ps1" || ext == ".bat" ||
						ext == ".cmd" || ext == ".vbs")
						return "Aktiver Inhalt zurückgewiesen";
					if (ext != ".json" && ext != ".png" && ext != ".jpg" && ext != ".jpeg" &&
						ext != ".txt")
						return "Dateiarte zurückgewiesen: " + ext;
					// The declared length comes from the zip header; the copy loop below also
					// counts the bytes actually read against the same limit.
					if (entry.Length < 0 || entry.Length > MaxEintrag) return "Eintrag zu groß";
					gesamt += entry.Length;
					if (gesamt > MaxEntpackt) return "Paket zu groß";
					// The resolved path must start with the temp folder plus a separator, so a
					// sibling folder such as "temp-x" does not count as inside.
					string ziel = Path.GetFullPath(Path.Combine(temp, n.Replace('/', Path.DirectorySeparatorChar)));
					if (!ziel.StartsWith(Path.GetFullPath(temp).TrimEnd(Path.DirectorySeparatorChar) +
						Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
						return "Pfad zurückgewiesen: " + n;
					Directory.CreateDirectory(Path.GetDirectoryName(ziel));
					using (Stream s = entry.Open())
					using (FileStream aus = File.Create(ziel))
					{
						byte[] puffer = new byte[81920];
						// Counts the decompressed bytes of this entry; returning inside the using
						// blocks closes both streams.
						long rest = 0;
						int anzahl;
						while ((anzahl = s.Read(puffer, 0, puffer.Length)) > 0)
						{
							rest += anzahl;
							if (rest > MaxEintrag) return "Eintrag zu groß";
							aus.Write(puffer, 0, anzahl);
						}
					}
				}
			}
			// The manifest is read only after all entries have been checked and extracted.
			string projekt = Path.Combine(temp, "projekt.json");
			if (!File.Exists(projekt)) return "Projektbeschreibung fehlt";
			beschreibung = Json.Lesen<Beschreibung>(projekt);
			if (beschreibung == null || beschreibung.Dateien == null) return "Projektbeschreibung nicht lesbar";
			// Origin and licence are checked for private paths again, because the package may come
			// from elsewhere.
			if (EnthaeltPrivat(beschreibung.Herkunft) || EnthaeltPrivat(beschreibung.Lizenz))
				return "Private Angabe zurückgewiesen";
			// Every listed file must be an extracted entry and must match its recorded size and
			// SHA-256. Extracted entries that are not listed are never copied by either import
			// path.
			foreach (Datei d in beschreibung.Dateien)
			{
				if (string.IsNullOrEmpty(d.Pfad)) return "Dateiliste unvollständig";
				if (!pfade.Contains(d.Pfad.Replace('\\', '/'))) return "Pfad zurückgewiesen: " + d.Pfad;
				string p = Path.Combine(temp, d.Pfad.Replace('/', Path.DirectorySeparatorChar));
				if (!File.Exists(p)) return "Abhängigkeit fehlt: " + d.Pfad;
				byte[] b = File.ReadAllBytes(p);
				if (b.Length != d.Bytes) return "Größe abweichend: " + d.Pfad;
				if (!string.Equals(Sha(b), d.Sha256, StringComparison.OrdinalIgnoreCase))
					return "Prüfsumme abweichend: " + d.Pfad;
			}
			return null;
		}

		/// <summary>
		/// Trimmed origin must be 1 to 120 characters, and the trimmed licence 1 to 160 characters
		/// starting with "selbstauskunft:" in any case; "selbstauskunft: eigene pruefgrafik, kein
		/// cd-cover" passes.
		/// </summary>
		private static string Meta(string herkunft, string lizenz)
		{
			if (string.IsNullOrWhiteSpace(herkunft) || herkunft.Trim().Length > 120)
				return "Herkunft fehlt oder ist zu lang";
			if (string.IsNullOrWhiteSpace(lizenz) || lizenz.Trim().Length > 160)
				return "Lizenz-Selbstauskunft fehlt oder ist zu lang";
			if (!lizenz.Trim().StartsWith("selbstauskunft:", StringComparison.OrdinalIgnoreCase))
				return "Lizenz muss als Selbstauskunft gekennzeichnet sein";
			if (EnthaeltPrivat(herkunft) || EnthaeltPrivat(lizenz))
				return "Private Angabe zurückgewiesen";
			return null;
		}
		/// <summary>
		/// Normalizes slashes to backslashes, then looks for a drive root, a "users\" segment in
		/// any case, or a "..\" step: "D:/daten" becomes "D:\daten" and matches. Null or empty text
		/// counts as clean.
		/// </summary>
		private static bool EnthaeltPrivat(string text)
		{
			if (string.IsNullOrEmpty(text)) return false;
			string n = text.Replace('/', '\\');
			return n.Contains(":\\") || n.IndexOf("users\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
				n.Contains("..\\");
		}
		/// <summary>
		/// Returns 64 lowercase hex digits without dashes, the form used in manifests and evidence
		/// files.
		/// </summary>
		private static string Sha(byte[] daten)
		{
			using (SHA256 sha = SHA256.Create())
				return BitConverter.ToString(sha.ComputeHash(daten)).Replace("-", "").ToLowerInvariant();
		}

		/// <summary>
		/// Returns 0 on success, 3 outside a test run or without a root, 4 when a setup, export or
		/// import step fails, and 5 when a check fails or an exception is thrown. It deletes the
		/// scene store, which is why it refuses to run outside the test root.
		/// </summary>
		public static int Runde()
		{
			if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-paket nur im Testordner"); return 3; }
			string wurzel = Pfade.TestWurzel;
			if (string.IsNullOrEmpty(wurzel)) { Log.Schreiben("STOP szene-paket wurzel"); return 3; }
			string belege = Path.Combine(wurzel, "belege");
			string zip = Path.Combine(wurzel, "paket");
			Directory.CreateDirectory(belege);
			Directory.CreateDirectory(zip);
			Log.Schreiben("SZENE paket wurzel=" + wurzel + " nachbar=unberuehrt");
			try
			{
				// Starts from an empty store so that the export contains only what is created
				// below.
				if (Directory.Exists(SzeneSpeicher.Ordner)) Directory.Delete(SzeneSpeicher.Ordner, true);
				string grundFehler = SzeneSpeicher.BildAblegen("grund.png", SzenePng.Fläche(8, 8, 10, 20, 80));
				string punktFehler = SzeneSpeicher.BildAblegen("punkt.png", SzenePng.Fläche(4, 4, 220, 180, 0));
				if (grundFehler != null || punktFehler != null) return 4;
				var eigene = new SzeneDokument
				{
					Format = 2, Id = "nacht", Titel = "Nacht", DauerMs = 4000, ZielBreite = 160, ZielHoehe = 90,
					TaktFps = 4, Hintergrund = "grund.png",
					Ebenen = new List<SzeneEbene>
					{
						new SzeneEbene { Name = "punkt", Asset = "punkt.png", X = 20, Y = 20, Skala = 1.0,
							Sichtbar = true, Parallax = 0.0, Reihenfolge = 0, VonMs = 0, BisMs = 4000 }
					},
					Partikel = new List<SzenePartikel>()
				};
				if (SzeneSpeicher.Schreiben(eigene) != null) return 4;
				SzeneEditor.Laden();
				string b;
				// The rendered bytes of the fresh project are the reference whose hash every later
				// round trip must reproduce.
				byte[] vor = SzeneBild.Rgb(SzeneSpeicher.Lesen(out b), 0, 0, out b);
				if (vor == null) return 5;
				string sha = SzeneBild.Sha(vor);
				string projektZip = Path.Combine(zip, "projekt.zip");
				string fehler = Exportieren(projektZip, "eigene pruefgrafik", "selbstauskunft: eigene pruefgrafik, kein cd-cover");
				if (fehler != null) { Log.Schreiben("STOP export " + fehler); return 4; }
				// Checks entry names and the text of every JSON entry in the written zip for
				// private path fragments.
				if (ZipEnthaeltPrivat(projektZip)) { Log.Schreiben("STOP paket enthaelt pfad"); return 5; }
				SchreibBild(belege, "vor-export.png", vor, 160, 90);
				File.Copy(SzeneSpeicher.Datei, Path.Combine(belege, "quelle.json"), true);
				// The order proof runs while the project still exists and adds its own images to
				// the store before that store is deleted.
				if (SortBeweis(belege) != 0) return 5;
				// The store is removed so the import meets no existing project and must recreate
				// it entirely.
				Directory.Delete(SzeneSpeicher.Ordner, true);
				if (File.Exists(SzeneSpeicher.Datei)) return 5;
				fehler = Importieren(projektZip);
				if (fehler != null) { Log.Schreiben("STOP import " + fehler); return 4; }
				byte[] nach = SzeneBild.Rgb(SzeneSpeicher.Lesen(out b), 0, 0, out b);
				if (nach == null || SzeneBild.Sha(nach) != sha)
				{
					Log.Schreiben("STOP pixel abweichend");
					return 5;
				}
				SchreibBild(belege, "nach-import.png", nach, 160, 90);
				File.Copy(SzeneSpeicher.Datei, Path.Combine(belege, "import.json"), true);
				Log.Schreiben("SZENE paket roundtrip sha=" + sha +
					" domain=rgb8 gleich=ja datei=belege trust=lokal-kein-katalog netz=nicht-gemessen");
				// Ein zweiter Import darf das bestehende Projekt nicht ersetzen. Die Belege halten beide Stände.
				string merkt = Path.Combine(SzeneSpeicher.Ordner, "bleibt.txt");
				// A file that is not in the package marks the existing store; it must survive the
				// refused import unchanged.
				File.WriteAllText(merkt, "bleibt");
				KopierOrdner(SzeneSpeicher.Ordner, Path.Combine(belege, "bestehend-vorher"));
				Bestand(SzeneSpeicher.Ordner, Path.Combine(belege, "bestehend-vorher.txt"));
				string widerstand = Importieren(projektZip);
				KopierOrdner(SzeneSpeicher.Ordner, Path.Combine(belege, "bestehend-nachher"));
				Bestand(SzeneSpeicher.Ordner, Path.Combine(belege, "bestehend-nachher.txt"));
				// The second import must return an error, the marker must keep its text, and the
				// file inventories before and after must match exactly.
				if (widerstand == null || !File.Exists(merkt) || File.ReadAllText(merkt) != "bleibt" ||
					File.ReadAllText(Path.Combine(belege, "bestehend-vorher.txt")) !=
					File.ReadAllText(Path.Combine(belege, "bestehend-nachher.txt")))
				{
					Log.Schreiben("STOP bestandenes projekt angefasst"); return 5;
				}
				Log.Schreiben("SZENE paket negativtest absichtlich=ja grund=projekt-existiert abgewiesen=ja belege=vorher-nachher");
				string ebenenZip = Path.Combine(zip, "ebene.zip");
				if (EbeneExportieren(ebenenZip, "punkt", "eigene pruefgrafik",
					"selbstauskunft: eigene pruefgrafik, kein cd-cover") != null) return 4;
				// Removes the layer and its asset, so the layer import has to bring both back and
				// reproduce the reference pixels.
				SzeneDokument arbeit = SzeneSpeicher.Lesen(out b);
				arbeit.Ebenen.Clear();
				SzeneSpeicher.Schreiben(arbeit);
				File.Delete(Path.Combine(SzeneSpeicher.Ordner, "punkt.png"));
				if (EbeneImportieren(ebenenZip) != null) return 4;
				SzeneDokument zurueck = SzeneSpeicher.Lesen(out b);
				byte[] ebene = SzeneBild.Rgb(zurueck, 0, 0, out b);
				if (zurueck.Ebenen.Count != 1 || SzeneBild.Sha(ebene) != sha)
				{
					Log.Schreiben("STOP ebene import");
					return 5;
				}
				SchreibBild(belege, "nach-ebene.png", ebene, 160, 90);
				Log.Schreiben("SZENE paket ebene name=punkt sha=" + sha + " gleich=ja");
				string sicherung = Path.Combine(zip, "sicherung.zip");
				if (Sichern(sicherung, "eigene pruefgrafik",
					"selbstauskunft: eigene pruefgrafik, kein cd-cover") != null) return 4;
				// Backup round trip: the store is deleted and rebuilt from the backup zip alone.
				Directory.Delete(SzeneSpeicher.Ordner, true);
				if (Wiederherstellen(sicherung) != null) return 4;
				byte[] backup = SzeneBild.Rgb(SzeneSpeicher.Lesen(out b), 0, 0, out b);
				if (SzeneBild.Sha(backup) != sha) { Log.Schreiben("STOP sicherung"); return 5; }
				SchreibBild(belege, "nach-sicherung.png", backup, 160, 90);
				File.Copy(SzeneSpeicher.Datei, Path.Combine(belege, "sicherung.json"), true);
				Log.Schreiben("SZENE sicherung roundtrip gleich=ja os=nein");
				// Rejection tests run against the restored project, so each one also shows the
				// existing store stays untouched.
				if (Negativ(zip, belege) != 0) return 5;
				var sb = new StringBuilder();
				sb.Append("art=paket wurzel=testordner nachbar=unberuehrt netz=nicht-gemessen").Append(Environment.NewLine);
				sb.Append("roundtrip rgb8=" + sha + " vor-export=nach-import").Append(Environment.NewLine);
				sb.Append("sort groesse=160x90 nicht-v153-1920 ueberlappung=voll").Append(Environment.NewLine);
				// Each evidence file present is listed with its size and hash; missing ones are
				// skipped silently.
				foreach (string beleg in new[] { "vor-export.png", "nach-import.png", "nach-ebene.png",
					"nach-sicherung.png", "quelle.json", "import.json", "sicherung.json",
					"bestehend-vorher.txt", "bestehend-nachher.txt" })
				{
					string datei = Path.Combine(belege, beleg);
					if (!File.Exists(datei)) continue;
					byte[] bytes = File.ReadAllBytes(datei);
					sb.Append(beleg).Append(" bytes=").Append(bytes.Length)
						.Append(" sha256=").Append(Sha(bytes)).Append(Environment.NewLine);
				}
				File.WriteAllText(Path.Combine(belege, "manifest.txt"), sb.ToString(), new UTF8Encoding(false));
				Log.Schreiben("SZENE paket ende trust=lokal-kein-katalog katalog=nein netz=nicht-gemessen belege=bleiben sicht=nicht-geprueft");
				return 0;
			}
			catch (Exception ex) { Log.Schreiben("STOP szene-paket " + ex.GetType().Name); return 5; }
		}

		/// <summary>
		/// For each defect it builds a bad package, tries a project import, and requires an error,
		/// an intact marker file and identical before and after inventories of the store. It
		/// returns 5 at the first failing case.
		/// </summary>
		private static int Negativ(string zip, string belege)
		{
			string ordner = SzeneSpeicher.Ordner;
			string merkt = Path.Combine(ordner, "unberuehrt.txt");
			File.WriteAllText(merkt, "ja");
			foreach (string art in new[] { "traversal", "exe", "hash", "gross", "fall", "link" })
			{
				string vorher = Path.Combine(belege, "negativ-" + art + "-vorher.txt");
				string nachher = Path.Combine(belege, "negativ-" + art + "-nachher.txt");
				Bestand(ordner, vorher);
				string datei = Path.Combine(zip, art + ".zip");
				Schlecht(datei, art);
				string fehler = Importieren(datei);
				Bestand(ordner, nachher);
				if (fehler == null || File.ReadAllText(merkt) != "ja" ||
					File.ReadAllText(vorher) != File.ReadAllText(nachher))
				{
					Log.Schreiben("STOP negativ " + art + " " + (fehler ?? "angenommen"));
					return 5;
				}
				File.WriteAllText(Path.Combine(belege, "negativ-" + art + ".txt"), fehler, new UTF8Encoding(false));
				Log.Schreiben("SZENE paket negativtest absichtlich=ja grund=" + art +
					" abgewiesen=ja text=" + fehler + " reste=keine");
			}
			return 0;
		}
		/// <summary>
		/// Writes a zip with one defect per reason; any reason not named below, here "hash", falls
		/// through to a valid image whose manifest carries a checksum that is not the image's.
		/// </summary>
		private static void Schlecht(string zip, string grund)
		{
			if (File.Exists(zip)) File.Delete(zip);
			using (ZipArchive archiv = ZipFile.Open(zip, ZipArchiveMode.Create))
			{
				if (grund == "traversal")
				{
					Schreib(archiv, "../geheim.png", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }); return;
				}
				if (grund == "exe")
				{
					Schreib(archiv, "szene/bild.exe", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }); return;
				}
				if (grund == "gross")
				{
					// 8,388,609 zero bytes, one byte above the per-entry limit, so the declared
					// length already fails.
					Schreib(archiv, "szene/gross.png", new byte[MaxEintrag + 1L]); return;
				}
				if (grund == "fall")
				{
					// The two names differ only in case, so Entpacken refuses the second as a
					// duplicate.
					Schreib(archiv, "szene/A.png", new byte[] { 1, 2, 3, 4 });
					Schreib(archiv, "szene/a.png", new byte[] { 5, 6, 7, 8 });
					return;
				}
				if (grund == "link")
				{
					var link = archiv.CreateEntry("szene/link.png", CompressionLevel.NoCompression);
					// The upper 16 bits hold the Unix mode 0xA1ED; masked with 0xF000 this gives
					// 0xA000, the symbolic-link type that Entpacken refuses.
					link.ExternalAttributes = unchecked((int)0xA1ED0000);
					using (Stream s = link.Open()) s.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
					return;
				}
				byte[] bild = SzenePng.Fläche(2, 2, 1, 2, 3);
				Schreib(archiv, "szene/a.png", bild);
				var beschreibung = new SzenePaket.Beschreibung
				{ Art = "szenenprojekt", Id = "nacht", Titel = "Nacht", Herkunft = "x",
					Lizenz = "selbstauskunft: x", Dateien = new List<SzenePaket.Datei>
					{ new SzenePaket.Datei { Pfad = "szene/a.png", Sha256 = new string('a', 64),
						Bytes = bild.Length } } };
				string temp = TempDatei("nt-schlecht.json");
				Json.Schreiben(temp, beschreibung);
				Schreib(archiv, "projekt.json", File.ReadAllBytes(temp));
				File.Delete(temp);
			}
		}
		/// <summary>
		/// Stored without compression, so the declared entry length equals the written byte count.
		/// </summary>
		private static void Schreib(ZipArchive zip, string name, byte[] bytes)
		{
			using (Stream s = zip.CreateEntry(name, CompressionLevel.NoCompression).Open())
				s.Write(bytes, 0, bytes.Length);
		}
		/// <summary>
		/// Scans every entry name and the full text of every JSON entry with EnthaeltPrivat; any
		/// hit returns true.
		/// </summary>
		private static bool ZipEnthaeltPrivat(string zipPfad)
		{
			using (ZipArchive zip = ZipFile.OpenRead(zipPfad))
				foreach (ZipArchiveEntry e in zip.Entries)
				{
					if (EnthaeltPrivat(e.FullName)) return true;
					if (!e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
					using (Stream s = e.Open())
					using (StreamReader r = new StreamReader(s, Encoding.UTF8))
						if (EnthaeltPrivat(r.ReadToEnd())) return true;
				}
			return false;
		}
		/// <summary>Prüft den Beweisfall ohne eigene Dateisortierung: nur die Ebenenreihenfolge unterscheidet sich.</summary>
		public static bool NurReihenfolge(SzeneDokument a, SzeneDokument b)
		{
			if (a == null || b == null || a.Ebenen == null || b.Ebenen == null ||
				a.Ebenen.Count != b.Ebenen.Count || a.Ebenen.Count < 2) return false;
			if (a.Format != b.Format || a.Id != b.Id || a.Titel != b.Titel || a.DauerMs != b.DauerMs) return false;
			if (a.Hintergrund != b.Hintergrund || a.ZielBreite != b.ZielBreite || a.ZielHoehe != b.ZielHoehe ||
				a.TaktFps != b.TaktFps) return false;
			if ((a.Zeitlauf ?? "einmal") != (b.Zeitlauf ?? "einmal")) return false;
			int partikelA = a.Partikel == null ? 0 : a.Partikel.Count;
			int partikelB = b.Partikel == null ? 0 : b.Partikel.Count;
			if (partikelA != partikelB) return false;
			for (int i = 0; i < partikelA; i++) if (a.Partikel[i].Asset != b.Partikel[i].Asset ||
				a.Partikel[i].Anzahl != b.Partikel[i].Anzahl || a.Partikel[i].Tempo != b.Partikel[i].Tempo)
				return false;
			bool anderesEnde = false;
			for (int i = 0; i < a.Ebenen.Count; i++)
			{
				SzeneEbene ea = a.Ebenen[i], eb = b.Ebenen[i];
				if (ea.Name != eb.Name || ea.Asset != eb.Asset || ea.X != eb.X || ea.Y != eb.Y ||
					ea.Skala != eb.Skala || ea.Sichtbar != eb.Sichtbar || ea.Parallax != eb.Parallax ||
					ea.VonMs != eb.VonMs || ea.BisMs != eb.BisMs) return false;
				if (ea.Spiegeln != eb.Spiegeln || (ea.Ablauf ?? "einmal") != (eb.Ablauf ?? "einmal")) return false;
				if (!GleicheSchluessel(ea, eb)) return false;
				if (ea.Reihenfolge != eb.Reihenfolge) anderesEnde = true;
			}
			return anderesEnde;
		}
		/// <summary>Vollüberlappungsbeweis: zwei Szenen unterscheiden sich nur in der Ebenenordnung.</summary>
		private static int SortBeweis(string ordner)
		{
			SzeneEbene Schicht(string name, string asset, int ordnung)
			{
				return new SzeneEbene { Name = name, Asset = asset, X = 20, Y = 20, Skala = 1.0,
					Sichtbar = true, Parallax = 0.0, Reihenfolge = ordnung, VonMs = 0, BisMs = 4000 };
			}
			string eingaben = Path.Combine(ordner, "eingaben");
			Directory.CreateDirectory(eingaben);
			if (SzeneSpeicher.BildAblegen("rot-voll.png", SzenePng.Fläche(48, 48, 200, 20, 20)) != null) return 4;
			if (SzeneSpeicher.BildAblegen("blau-voll.png", SzenePng.Fläche(48, 48, 20, 40, 200)) != null) return 4;
			var a = new SzeneDokument { Format = 2, Id = "nacht", Titel = "Sort", DauerMs = 4000,
				ZielBreite = 160, ZielHoehe = 90, TaktFps = 4, Hintergrund = "grund.png",
				Ebenen = new List<SzeneEbene> { Schicht("rot", "rot-voll.png", 0),
					Schicht("blau", "blau-voll.png", 1) }, Partikel = new List<SzenePartikel>() };
			var b = new SzeneDokument { Format = 2, Id = "nacht", Titel = "Sort", DauerMs = 4000,
				ZielBreite = 160, ZielHoehe = 90, TaktFps = 4, Hintergrund = "grund.png",
				Ebenen = new List<SzeneEbene> { Schicht("rot", "rot-voll.png", 1),
					Schicht("blau", "blau-voll.png", 0) }, Partikel = new List<SzenePartikel>() };
			if (!NurReihenfolge(a, b)) { Log.Schreiben("STOP sort json unterscheidet mehr"); return 5; }
			string aPfad = Path.Combine(eingaben, "sort-1.json");
			string bPfad = Path.Combine(eingaben, "sort-2.json");
			Json.Schreiben(aPfad, a);
			Json.Schreiben(bPfad, b);
			// The check is repeated after writing and reading back the JSON, so serialization must
			// not lose or add differences.
			SzeneDokument ar = Json.Lesen<SzeneDokument>(aPfad), br = Json.Lesen<SzeneDokument>(bPfad);
			if (!NurReihenfolge(ar, br)) { Log.Schreiben("STOP sort json roundtrip"); return 5; }
			string fehler;
			byte[] r1 = SzeneBild.Rgb(a, 0, 0, out fehler), r2 = SzeneBild.Rgb(b, 0, 0, out fehler);
			if (r1 == null || r2 == null || SzeneBild.Sha(r1) == SzeneBild.Sha(r2))
			{ Log.Schreiben("STOP sort pixel " + fehler); return 5; }
			// Byte offset of pixel (44,44) in a 160-pixel-wide RGB buffer: (44 × 160 + 44) × 3 =
			// 21252, inside the shared square.
			int mitte = (44 * 160 + 44) * 3;
			// Blue has Reihenfolge 1 in the first scene and red in the second, so the check
			// requires the higher Reihenfolge to be drawn on top: blue (20, 40, 200) there, red
			// (200, 20, 20) in the second.
			if (r1[mitte] != 20 || r1[mitte + 2] != 200 || r2[mitte] != 200 || r2[mitte + 2] != 20)
			{ Log.Schreiben("STOP sort farbe"); return 5; }
			for (int y = 0; y < 90; y++) for (int x = 0; x < 160; x++)
			{
				// The overlap covers x and y from 20 to 67, since the 48-pixel layers start at 20.
				bool soll = x >= 20 && x < 68 && y >= 20 && y < 68;
				int offs = (y * 160 + x) * 3;
				bool gleich = r1[offs] == r2[offs] && r1[offs + 1] == r2[offs + 1] && r1[offs + 2] == r2[offs + 2];
				// Fails when a pixel inside the square matches or a pixel outside it differs
				// between the two renders.
				if (soll == gleich) { Log.Schreiben("STOP sort flaeche x=" + x + " y=" + y); return 5; }
			}
			var sb = new StringBuilder();
			sb.Append("frame=sort-1 zeitMs=0 maus=0,0 komposition=160x90 takt=4 eingabe=sort-1.json parameter=reihenfolge-blau-oben").Append(Environment.NewLine);
			sb.Append("frame=sort-2 zeitMs=0 maus=0,0 komposition=160x90 takt=4 eingabe=sort-2.json parameter=reihenfolge-rot-oben").Append(Environment.NewLine);
			sb.Append("nur-reihenfolge=ja restpixel=gleich ueberlappung=voll groesse=160x90 nicht-v153-1920").Append(Environment.NewLine);
			sb.Append("sort-1.json sha256=").Append(Sha(File.ReadAllBytes(aPfad))).Append(Environment.NewLine);
			sb.Append("sort-2.json sha256=").Append(Sha(File.ReadAllBytes(bPfad))).Append(Environment.NewLine);
			foreach (string anhang in new[] { "grund.png", "rot-voll.png", "blau-voll.png" })
				File.Copy(Path.Combine(SzeneSpeicher.Ordner, anhang), Path.Combine(eingaben, anhang), true);
			SchreibBild(eingaben, "sort-1.png", r1, 160, 90);
			SchreibBild(eingaben, "sort-2.png", r2, 160, 90);
			foreach (string beleg in new[] { "grund.png", "rot-voll.png", "blau-voll.png", "sort-1.png", "sort-2.png" })
			{
				byte[] bytes = File.ReadAllBytes(Path.Combine(eingaben, beleg));
				sb.Append(beleg).Append(" bytes=").Append(bytes.Length).Append(" sha256=").Append(Sha(bytes));
				if (beleg.EndsWith(".png") && beleg.StartsWith("sort-"))
					sb.Append(" roh-sha256=").Append(SzeneBild.Sha(beleg == "sort-1.png" ? r1 : r2)).Append(" domain-roh=rgb8");
				sb.Append(Environment.NewLine);
			}
			File.WriteAllText(Path.Combine(eingaben, "manifest.txt"), sb.ToString(), new UTF8Encoding(false));
			Log.Schreiben("SZENE sort eingabe nur-reihenfolge=ja datei=sort-1.json datei=sort-2.json assets=grund,rot-voll,blau-voll png=sort-1,sort-2 zeitMs=0 maus=0,0 komposition=160x90 ueberlappung=voll rest=gleich nicht-v153-1920");
			return 0;
		}
		/// <summary>
		/// Null keyframe lists count as empty; lists of different length fail, and keyframes are
		/// compared field by field in list order.
		/// </summary>
		private static bool GleicheSchluessel(SzeneEbene x, SzeneEbene y)
		{
			int ax = x.Schluessel == null ? 0 : x.Schluessel.Count, ay = y.Schluessel == null ? 0 : y.Schluessel.Count;
			if (ax != ay) return false;
			for (int i = 0; i < ax; i++)
			{
				SzeneSchluessel sx = x.Schluessel[i], sy = y.Schluessel[i];
				if (sx == null || sy == null) return ReferenceEquals(sx, sy);
				if (sx.ZeitMs != sy.ZeitMs || sx.X != sy.X || sx.Y != sy.Y || sx.Skala != sy.Skala ||
					sx.Deckkraft != sy.Deckkraft || sx.Drehung != sy.Drehung) return false;
			}
			return true;
		}
		/// <summary>
		/// Temp files go under the test root during test runs; the "temp" folder is created on
		/// demand.
		/// </summary>
		private static string TempDatei(string name)
		{
			string ordner = Path.Combine(Pfade.IstTestLauf ? Pfade.TestWurzel : Path.GetTempPath(), "temp");
			Directory.CreateDirectory(ordner);
			return Path.Combine(ordner, name);
		}
		/// <summary>
		/// Relative paths come from cutting the source prefix, so the folder structure is kept;
		/// existing target files are overwritten.
		/// </summary>
		private static void KopierOrdner(string von, string nach)
		{
			Directory.CreateDirectory(nach);
			foreach (string datei in Directory.GetFiles(von, "*", SearchOption.AllDirectories))
			{
				string rel = datei.Substring(von.Length).TrimStart(Path.DirectorySeparatorChar);
				string ziel = Path.Combine(nach, rel);
				Directory.CreateDirectory(Path.GetDirectoryName(ziel));
				File.Copy(datei, ziel, true);
			}
		}
		/// <summary>
		/// Writes one line per file, with relative path, size and SHA-256, sorted
		/// case-insensitively so that two listings of the same folder compare equal as text. A
		/// missing folder gives an empty file.
		/// </summary>
		private static void Bestand(string ordner, string ziel)
		{
			var sb = new StringBuilder();
			if (Directory.Exists(ordner))
				foreach (string datei in Directory.GetFiles(ordner, "*", SearchOption.AllDirectories)
					.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
				{
					byte[] bytes = File.ReadAllBytes(datei);
					string rel = datei.Substring(ordner.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');
					sb.Append(rel).Append(" bytes=").Append(bytes.Length).Append(" sha256=").Append(Sha(bytes))
						.Append(Environment.NewLine);
				}
			File.WriteAllText(ziel, sb.ToString(), new UTF8Encoding(false));
		}
		/// <summary>
		/// Encodes the raw RGB buffer as PNG so that the evidence images can be opened directly.
		/// </summary>
		private static void SchreibBild(string ordner, string name, byte[] rgb, int breite, int hoehe)
		{
			Directory.CreateDirectory(ordner);
			File.WriteAllBytes(Path.Combine(ordner, name), SzenePng.Kodieren(rgb, breite, hoehe));
		}
	}
}
