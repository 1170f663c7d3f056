/*
 * Installs skin packages and repairs stored playlists. LadenUndEntpacken downloads a package and
 * checks its size and SHA-256 against the catalog. It unpacks into a sibling ".neu" folder and
 * checks every entry against the file list in the package's own pack.json, then swaps that folder
 * into the version folder. Ordner removes folders and empty parents on the way. Playliste and
 * PlaylistSpeicher are data-contract records whose Normal methods clean up loaded values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.IO.Compression;

namespace DalveVik.Skins
{
    // ==================================================================
    // Paket-Entpacker
    // ==================================================================
    public static class Pakete
    {
        /// <summary>
        /// Gives 64 lowercase hex characters with no separators; callers compare them by plain
        /// string inequality, so the expected hashes must use the same spelling.
        /// </summary>
        public static string Sha(byte[] d)
        {
            using (var s = SHA256.Create())
                return BitConverter.ToString(s.ComputeHash(d)).Replace("-", "").ToLowerInvariant();
        }

        // Wo der Ordner eines Skins liegt.
        public static string SkinOrdner(string id, string version)
        {
            // Each version of a skin gets its own folder below Designs\<id>.
            return Path.Combine(Pfade.Designs, id, version);
        }

        // Holen, prüfen, entpacken. Entweder liegt der fertige Ordner komplett
        // vor, oder es war nichts. Scheitert das Entpacken noch mitten drin,
        // wird der Hilfsordner weggeräumt.
        // Fortschritt: 5 bis 65 beim Laden, 68 beim Prüfen, 70 bis 90 beim
        // Entpacken, 92 am Ende.
        public static string LadenUndEntpacken(Katalog k, KatalogSkin s,
                                               Action<int, string> fortschritt)
        {
            if (s.Paket == null)
                throw new InvalidDataException("Für diesen Skin gibt es noch kein Paket.");

            fortschritt(5, "Wird geladen");
            // The callback gets the bytes received so far; the 64-bit arithmetic keeps 60 * n from
            // overflowing, and Math.Max avoids division by zero. Example: Bytes = 1000, n = 500
            // gives 5 + 30 = 35, and the full download gives 65.
            byte[] daten = Quellen.Holen(k.Aufloesen(s.Paket.Url), s.Paket.Bytes,
                n => fortschritt(5 + (int)(60L * n / Math.Max(1L, s.Paket.Bytes)), "Wird geladen"));

            fortschritt(68, "Wird geprüft");
            // The length is checked before the hash, so a short download fails with its own
            // message.
            if (daten.Length != s.Paket.Bytes)
                throw new InvalidDataException("Das Paket ist unvollständig.");
            if (Sha(daten) != s.Paket.Sha256)
                throw new InvalidDataException("Die Prüfsumme des Pakets stimmt nicht. Es wird nicht installiert.");

            string ziel = SkinOrdner(s.Id, s.Version);
            // A leftover helper folder from an earlier attempt is deleted first, so none of its
            // files can slip into this install.
            string hilf = ziel + ".neu";
            if (Directory.Exists(hilf)) Directory.Delete(hilf, true);
            Directory.CreateDirectory(hilf);

            try
            {
                using (var zip = new ZipArchive(new MemoryStream(daten), ZipArchiveMode.Read))
                {
                    byte[] eigen;
                    // pack.json is read before anything else because it lists the allowed files.
                    // Its raw bytes are kept and written back unchanged at the end.
                    using (var a = (zip.GetEntry("pack.json") ?? throw new InvalidDataException("pack.json fehlt im Paket.")).Open())
                    using (var h = new MemoryStream()) { a.CopyTo(h); eigen = h.ToArray(); }
                    var inhalt = Json.AusBytes<PaketInhalt>(eigen);
                    // Format and identity must match the catalog entry, so a package cannot
                    // install itself under another id, type or version.
                    if (inhalt.Format != 1 || inhalt.Id != s.Id || inhalt.Typ != s.Typ || inhalt.Version != s.Version)
                        throw new InvalidDataException("Paket passt nicht zum Katalog.");

                    // Duplicate paths in the list make ToDictionary throw; the catch below then
                    // clears the helper folder as with any other failure.
                    var erwartet = inhalt.Dateien.ToDictionary(d => d.Pfad, d => d,
                                                               StringComparer.Ordinal);
                    // The trailing separator stops a sibling like "x.neu2" from passing the prefix
                    // test meant for "x.neu".
                    string sicher = Path.GetFullPath(hilf).TrimEnd(Path.DirectorySeparatorChar)
                                    + Path.DirectorySeparatorChar;
                    var gesehen = new HashSet<string>();
                    // n counts every entry, folders and pack.json included, so the last entry
                    // brings the progress to 90.
                    int n = 0, gesamt = zip.Entries.Count;

                    foreach (var e in zip.Entries)
                    {
                        n++;
                        // Entries with an empty Name end in a slash and only stand for folders.
                        if (string.IsNullOrEmpty(e.Name)) continue;          // Ordnereintrag
                        if (e.FullName == "pack.json") continue;              // wird am Ende selbst geschrieben

                        if (!erwartet.TryGetValue(e.FullName, out var info))
                            throw new InvalidDataException("Unerwartete Datei im Paket: " + e.FullName);

                        string nach = Path.GetFullPath(Path.Combine(hilf,
                            e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        // The full path must stay under the helper folder; entries that lead out
                        // of it with ".." or a rooted path are refused.
                        if (!nach.StartsWith(sicher, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Ungültiger Pfad im Paket"); // ../.. oder ganz über alles hinaus

                        byte[] bytes;
                        using (var a = e.Open())
                        using (var h = new MemoryStream()) { a.CopyTo(h); bytes = h.ToArray(); }
                        // Each file must match both the size and the hash given for it in
                        // pack.json.
                        if (bytes.Length != info.Bytes || Sha(bytes) != info.Sha256)
                            throw new InvalidDataException("Datei im Paket ist beschädigt: " + e.FullName);
                        if (inhalt.Typ == "cursor")
                        {
                            // A non-null result is an error text, which is thrown as is.
                            string pruef = Zeiger.Pruefen(e.FullName, bytes);
                            if (pruef != null) throw new InvalidDataException(pruef);
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(nach));
                        File.WriteAllBytes(nach, bytes);
                        gesehen.Add(e.FullName);
                        // Integer steps from 70 to 90; for example, entry 5 of 10 gives 70 + 100 /
                        // 10 = 80.
                        fortschritt(70 + 20 * n / Math.Max(1, gesamt), "Wird entpackt");
                    }

                    // Every listed file must have been written; only the first missing one is
                    // named.
                    string fehlt = inhalt.Dateien.Where(d => !gesehen.Contains(d.Pfad))
                                                  .Select(d => d.Pfad).FirstOrDefault();
                    if (fehlt != null) throw new InvalidDataException("Datei fehlt im Paket: " + fehlt);

                    // pack.json is written last, so it appears only after all listed files are in
                    // place.
                    File.WriteAllBytes(Path.Combine(hilf, "pack.json"), eigen);
                }
                // Loeschen logs and reports failure instead of throwing, so the check below
                // decides whether the old folder really went away.
                if (Directory.Exists(ziel))
                    Ordner.Loeschen(ziel);
                // Ist er noch da, wird er noch benutzt -
                // dann nicht einfach ein zweites übereinander legen.
                if (Directory.Exists(ziel))
                    throw new IOException("Der alte Ordner ist noch in Benutzung: " + ziel);
                // The helper folder is renamed only after the old version folder is gone.
                Directory.Move(hilf, ziel);
            }
            catch
            {
                // Cleanup errors are swallowed so that the rethrow below passes on the original
                // exception.
                try { Directory.Delete(hilf, true); } catch { }
                // One level up is Designs\<id>; it is removed only if no other version or helper
                // folder is left in it.
                Ordner.LeereEltern(hilf, 1);   // Designs\<id> entsteht beim Anlegen von Hilfsordnern
                throw;
            }
            // The returned path is the folder that now holds the verified files.
            fortschritt(92, "Geprüft und entpackt");
            return ziel;
        }

        /// <summary>
        /// Reads the pack.json that LadenUndEntpacken copied into an installed folder.
        /// </summary>
        public static PaketInhalt Lesen(string ordner) =>
            Json.Lesen<PaketInhalt>(Path.Combine(ordner, "pack.json"));
    }

    // Abschließend ausmisten
    public static class Ordner
    {
        // true, wenn alles weg ist.
        public static bool Loeschen(string dir)
        {
            // A folder that does not exist counts as already deleted.
            if (!Directory.Exists(dir)) return true;
            try { Directory.Delete(dir, true); return true; }
            catch (Exception ex)
            {
                Log.Schreiben("Ordner bleibt vorerst " + dir + ": " + ex.Message);
                return false;
            }
        }

        // Räumt nur so viele Elternordner weg, wie tatsächlich leer sind;
        // ein Ordner mit Inhalt bleibt stehen.
        public static void LeereEltern(string path, int levels)
        {
            // Starts at the parent of path and walks upward. It stops at the first folder that is
            // not empty or cannot be deleted, or after the given number of levels. Example: path
            // Designs\x\1.0.neu with levels 1 can remove only Designs\x.
            string dir = Path.GetDirectoryName(path);
            for (int n = 0; n < levels && dir != null; n++, dir = Path.GetDirectoryName(dir))
                try
                {
                    if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir);
                    else break;
                }
                catch { break; }
        }
    }

    // Reine Regelung.
    public static class DockRegel
    {
        /// <summary>
        /// Only a test run without permission is refused; a normal run may always dock.
        /// </summary>
        public static bool Darf(bool istTestLauf, bool testDarfDocken) =>
            !istTestLauf || testDarfDocken;
    }

    // ------------------------------------------------------------------ Wechsel

    // Ein Eintrag der Wiedergabeliste.
    [DataContract]
    public sealed class WechselEintrag
    {
        [DataMember(Name = "schluessel")] public string Schluessel;
        [DataMember(Name = "titel")] public string Titel;
        [DataMember(Name = "zeit", EmitDefaultValue = false)] public string Zeit;

        /// <summary>
        /// A null Art marks a key that Normal drops.
        /// </summary>
        public string Art => PlaylistBetrieb.Art(Schluessel);
    }

    [DataContract]
    public sealed class Playliste
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "zufall")] public bool Zufall;
        /// <summary>
        /// Minuten defaults to 15; Normal passes the value through MinutenPruefen.
        /// </summary>
        [DataMember(Name = "minuten")] public int Minuten = 15;
        [DataMember(Name = "test_sekunden")] public int TestSekunden = 0;
        [DataMember(Name = "eintraege")] public List<WechselEintrag> Eintraege = new List<WechselEintrag>();
        // Zustand. Ein fehlendes Feld ist ein Anfangswert, nicht ein Fehler
        [DataMember(Name = "aktiv")] public bool Aktiv;
        /// <summary>
        /// Index -1 means no entry is current.
        /// </summary>
        [DataMember(Name = "index")] public int Index = -1;
        [DataMember(Name = "naechster_ticks")] public long NaechsterTicks;
        [DataMember(Name = "pause_rest_ticks")] public long PauseRestTicks;
        [DataMember(Name = "rest")] public List<int> Rest = new List<int>();

        /// <summary>
        /// Data-contract deserialization skips field initializers, so the defaults are set here and
        /// fields missing from the stored data keep them.
        /// </summary>
        [OnDeserializing]
        void VorLaden(StreamingContext c)
        {
            Minuten = 15;
            Index = -1;
            Eintraege = new List<WechselEintrag>();
            Rest = new List<int>();
        }

        // Bringt von Hand falsch gesetzte Werte in Ordnung:
        // Werte außerhalb der Grenzen, derselbe Schlüssel zweimal
        public Playliste Normal()
        {
            // Doppelte Schlüssel raus, Reihenfolge bleibt
            var vorher = Eintraege ?? new List<WechselEintrag>();
            // abb maps each old position to its new position, or to -1 for an entry that was
            // dropped.
            var bleiben = new List<WechselEintrag>();
            // Abbild Quell-Zeile -> neue Zeile (weggefallene werden `-1')
            var abb = new int[vorher.Count];
            var gesehen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < vorher.Count; i++)
            {
                abb[i] = -1;
                var e = vorher[i];
                // Null entries and entries with unknown keys are dropped; of repeated keys the
                // first one stays.
                if (e == null || PlaylistBetrieb.Art(e.Schluessel) == null) continue;
                if (!gesehen.Add(e.Schluessel)) continue; // doppelt
                // An empty or rejected time is stored as null, and EmitDefaultValue then leaves it
                // out when saving.
                e.Zeit = PlaylistBetrieb.ZeitPruefen(e.Zeit) ?? "";
                if (e.Zeit.Length == 0) e.Zeit = null;
                abb[i] = bleiben.Count;
                bleiben.Add(e);
            }

            int alterIndex = Index;
            // Example: keys [A, B, A, C] give abb = [0, 1, -1, 2], so an old Index of 3 becomes 2
            // and an old Index of 2 becomes -1.
            Index = (alterIndex >= 0 && alterIndex < abb.Length) ? abb[alterIndex] : -1;

            // Eine gezogene Runde behält ihre Reihenfolge; weggefallene Einträge
            // fallen aus ihr heraus, keiner steht doppelt darin
            Rest = (Rest ?? new List<int>())
                .Where(i => i >= 0 && i < abb.Length)
                .Select(i => abb[i])
                .Where(i => i >= 0)
                .Distinct()
                .ToList();

            Eintraege = bleiben;
            Minuten = PlaylistBetrieb.MinutenPruefen(Minuten);
            // Only 0 to 3600 seconds are kept; anything else falls back to 0.
            if (TestSekunden < 0 || TestSekunden > 3600) TestSekunden = 0;

            // Ging der laufende Eintrag verloren oder ist die Liste leer, hält sie an
            if (alterIndex != -1 && Index == -1) Aktiv = false;
            if (Eintraege.Count == 0) Aktiv = false;

            // Ein nächster Wechsel gilt nur bei laufender Liste mit mehr als einem
            // Eintrag und einem Zeitpunkt bis höchstens zum Jahr 9999
            long spaet = System.DateTime.MaxValue.Ticks;
            // Any next time that does not meet these conditions is cleared to 0.
            if (!(Aktiv && Eintraege.Count > 1 && PlaylistBetrieb.IntervallSekunden(this) != 0
                && NaechsterTicks >= 0 && NaechsterTicks <= spaet))
                NaechsterTicks = 0;

            // Eine Pause behält ihren Rest nur bei laufender Liste, höchstens ein Intervall
            long intervall = PlaylistBetrieb.IntervallSekunden(this) * TimeSpan.TicksPerSecond;
            // The pause rest is capped at one interval; for example, with a 900-second interval
            // the cap is 9,000,000,000 ticks.
            if (!Aktiv || Eintraege.Count <= 1 || intervall == 0 || PauseRestTicks < 0)
                PauseRestTicks = 0;
            else if (PauseRestTicks > intervall) PauseRestTicks = intervall;
            // Während einer Pause gibt es keinen festen nächsten Zeitpunkt
            if (PauseRestTicks > 0) NaechsterTicks = 0;
            return this;
        }

        // Kopie unter anderem Namen ohne Laufzustand
        public Playliste Kopie(string name) => new Playliste
        {
            Name = name,
            Zufall = Zufall,
            Minuten = Minuten,
            Eintraege = Eintraege.Select(e => new WechselEintrag
            {
                Schluessel = e.Schluessel, Titel = e.Titel, Zeit = e.Zeit
            }).ToList()
        };
    }

    [DataContract]
    public sealed class PlaylistSpeicher
    {
        /// <summary>
        /// Format starts at 1.
        /// </summary>
        [DataMember(Name = "format")] public int Format = 1;
        [DataMember(Name = "aktuell")] public Playliste Aktuell = new Playliste();
        [DataMember(Name = "gespeichert")] public List<Playliste> Gespeichert = new List<Playliste>();

        public PlaylistSpeicher Normal()
        {
            // A missing current playlist becomes an empty one, which Normal leaves inactive.
            if (Aktuell == null) Aktuell = new Playliste();
            Aktuell.Normal();
            if (Gespeichert == null) Gespeichert = new List<Playliste>();
            // Saved playlists that are null or have a blank name are dropped. Normal repairs each
            // of the rest in place and returns the same object.
            Gespeichert = Gespeichert.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name))
                                     .Select(p => p.Normal())
                                     .ToList();
            return this;
        }
    }
}
