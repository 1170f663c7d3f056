/*
 * Holds three static helper groups: playlist timing, order, time windows and storage; validation
 * of per-program rules; and CPU and memory measurement windows for the running process. A
 * playlist's clock is the NaechsterTicks field: Planen sets it from IntervallSekunden, Faellig
 * compares it with the current time, and Naechster or NaechsterZeit picks the next index from the
 * random round kept in Rest. Anhalten moves the remaining ticks into PauseRestTicks and zeroes
 * NaechsterTicks, and Fortsetzen moves them back. Laden and Speichern share one lock and go
 * through a .tmp file and a .bak copy. Beginn stores a baseline in static fields, Blick reads
 * against it without closing, and Ende records the closed probe per phase name.
 */
using System.Linq;

namespace DalveVik.Skins
{
    public static class PlaylistBetrieb
    {
        /// <summary>
        /// 24 * 60 = 1440, the minutes in one day; it caps the switch interval and bounds the test
        /// minute-of-day override.
        /// </summary>
        public const int MinutenHoechstens = 24 * 60;

        /// <summary>
        /// Rebuilt from Pfade.SkinsDaten on each access; Speichern and Laden derive the ".tmp" and
        /// ".bak" siblings from this same path.
        /// </summary>
        public static string Datei { get { return System.IO.Path.Combine(Pfade.SkinsDaten, "playlist.json"); } }

        // Art eines Schlüssels — oder null bei Unsinn.
        public static string Art(string schluessel)
        {
            if (string.IsNullOrEmpty(schluessel)) return null;
            // The length checks require at least one character after the prefix, so a bare
            // "lokal:" (length 6) gives null; matching is ordinal and case-sensitive.
            if (schluessel.StartsWith("lokal:", System.StringComparison.Ordinal) && schluessel.Length > 6) return "video";
            if (schluessel.StartsWith("bild:", System.StringComparison.Ordinal) && schluessel.Length > 5) return "bild";
            if (schluessel.StartsWith("katalog:", System.StringComparison.Ordinal) && schluessel.Length > 8) return "katalog";
            return null;
        }

        // ---------- die Minuten bis zum nächsten Stück ----------
        public static readonly int[] MinutenWerte = { 0, 5, 15, 30, 60, -1 };
        /// <summary>
        /// Parallel to MinutenWerte by index; the -1 in MinutenWerte stands for the "Eigene
        /// Minuten" choice, not for a real interval.
        /// </summary>
        public static readonly string[] MinutenTexte = { "Aus (nur von Hand)", "Alle 5 Minuten", "Alle 15 Minuten", "Alle 30 Minuten", "Alle 60 Minuten", "Eigene Minuten" };

        public static int MinutenPruefen(int m)
        {
            // Negative input means manual switching (0); anything above one day is clipped, e.g.
            // 2000 becomes 1440.
            if (m < 0) return 0;
            return System.Math.Min(MinutenHoechstens, m);
        }

        public static int WahlIndex(int minuten)
        {
            int i = System.Array.IndexOf(MinutenWerte, minuten);
            // A value not in the preset list maps to the last entry, the custom choice; e.g. 45
            // gives index 5, and 15 gives index 2.
            return i < 0 ? MinutenWerte.Length - 1 : i;
        }

        // Abstand in Sekunden — ein Test-Intervall (TestSekunden) schlägt die Minuten.
        public static int IntervallSekunden(Playliste p)
        {
            if (p == null) return 0;
            // TestSekunden counts only within 1..3600; e.g. 5000 is ignored and Minuten = 15 gives
            // 900 seconds.
            if (p.TestSekunden > 0 && p.TestSekunden <= 3600) return p.TestSekunden;
            return MinutenPruefen(p.Minuten) * 60;
        }

        // Den nächsten Wechsel einplanen. Das aktuelle Stück läuft seine ganze Zeit; erst danach denkt die Playlist.
        public static void Planen(Playliste p, System.DateTime jetzt)
        {
            if (p == null) return;
            int sek = IntervallSekunden(p);
            // With no active list, fewer than two entries or a zero interval, NaechsterTicks = 0
            // marks "nothing scheduled", which Faellig and RestSekunden treat as no pending
            // switch.
            if (!p.Aktiv || p.Eintraege == null || p.Eintraege.Count <= 1 || sek == 0) { p.NaechsterTicks = 0; return; }
            long schritt = (long)sek * System.TimeSpan.TicksPerSecond;
            // Planning clears any stored pause rest, so a call here always ends a pause and
            // restarts the full interval.
            p.PauseRestTicks = 0;
            // The step is capped at the distance to DateTime.MaxValue, so the sum can never exceed
            // the valid tick range.
            p.NaechsterTicks = jetzt.Ticks + System.Math.Min(schritt, System.DateTime.MaxValue.Ticks - jetzt.Ticks);
        }

        // ---------- Stopp: der ganze Lauf steht ----------
        // Ticks bis zum nächsten Stück werden als Rest festgehalten; das aktuelle Stück läuft zu Ende.
        public static bool Angehalten(Playliste p) { return p != null && p.PauseRestTicks > 0; }

        public static bool Anhalten(Playliste p, System.DateTime jetzt)
        {
            // Pausing needs a running list with a scheduled switch that is not already paused; a
            // second call returns false and keeps the first rest.
            if (p == null || !p.Aktiv || p.PauseRestTicks > 0 || p.NaechsterTicks <= 0) return false;
            long intervall = IntervallSekunden(p) * System.TimeSpan.TicksPerSecond; if (intervall <= 0) return false;
            long rest = p.NaechsterTicks - jetzt.Ticks;
            // The rest is clamped to 1..interval; an overdue switch (negative rest) is stored as 1
            // tick so Angehalten still reports the pause. E.g. 900 s interval with 200 s left
            // stores 200 s.
            p.PauseRestTicks = System.Math.Max(1L, System.Math.Min(intervall, rest));
            // Zero keeps Faellig false for the whole pause.
            p.NaechsterTicks = 0;
            return true;
        }

        public static bool Fortsetzen(Playliste p, System.DateTime jetzt)
        {
            if (p == null || p.PauseRestTicks <= 0) return false;
            long intervall = IntervallSekunden(p) * System.TimeSpan.TicksPerSecond;
            // The rest is clamped again to the current interval in case it was shortened during
            // the pause; e.g. 600 s left with a new 300 s interval resumes with 300 s.
            long rest = System.Math.Min(p.PauseRestTicks, intervall > 0 ? intervall : p.PauseRestTicks);
            p.PauseRestTicks = 0;
            // The pause is cleared and true is returned even when nothing can be scheduled; the
            // clock then stays at zero.
            if (!p.Aktiv || intervall <= 0 || p.Eintraege.Count <= 1) { p.NaechsterTicks = 0; return true; }
            p.NaechsterTicks = jetzt.Ticks + System.Math.Min(rest, System.DateTime.MaxValue.Ticks - jetzt.Ticks);
            return true;
        }

        // ---------- Weiter bei Unsinn: der nächste Eintrag, der noch nicht versucht wurde ----------
        public static int NaechsterUnversucht(Playliste p, int nach, System.Collections.Generic.ICollection<int> versucht, System.Random r)
        {
            // Returns -1 for an empty list or when every index is already in versucht.
            int n = p.Eintraege.Count; if (n == 0 || versucht.Count >= n) return -1;
            if (HatZeiten(p))
            {
                // Uses the real current time here, not a passed-in time, and considers only the
                // indices allowed in the current window.
                var fenster = Passend(p, System.DateTime.Now);
                for (int s = 1; s <= n; s++)
                {
                    // The double modulo keeps the index in 0..n-1 even for negative nach; e.g.
                    // nach = -1, n = 4, s = 1 gives 0.
                    int i = ((nach + s) % n + n) % n;
                    if (fenster.Contains(i) && !versucht.Contains(i)) return i;
                }
                return -1;
            }
            if (p.Zufall)
            {
                // Random mode draws up to n + 1 times through Naechster, which consumes entries of
                // p.Rest; if every draw was already tried, the sequential walk below decides.
                for (int t = 0; t < n + 1; t++)
                {
                    int k = Naechster(p, r);
                    if (k >= 0 && !versucht.Contains(k)) return k;
                }
            }
            for (int s = 1; s <= n; s++)
            {
                int i = ((nach + s) % n + n) % n;
                if (!versucht.Contains(i)) return i;
            }
            return -1;
        }

        // ---------- die Uhr ----------
        public static bool Faellig(Playliste p, System.DateTime jetzt)
        {
            // All conditions must hold; a paused list has NaechsterTicks = 0 and is never due.
            return p != null && p.Aktiv && p.Eintraege != null && p.Eintraege.Count > 1 && IntervallSekunden(p) > 0 && p.NaechsterTicks > 0 && jetzt.Ticks >= p.NaechsterTicks;
        }

        // Wie lange bis zum nächsten Wechsel, in Sekunden. -1, wenn nichts wartet.
        public static double RestSekunden(Playliste p, System.DateTime jetzt)
        {
            // While paused the frozen rest is reported, so it does not shrink as jetzt advances.
            if (p != null && p.Aktiv && p.PauseRestTicks > 0) return p.PauseRestTicks / (double)System.TimeSpan.TicksPerSecond;
            if (p == null || !p.Aktiv || p.Eintraege == null || p.Eintraege.Count <= 1 || IntervallSekunden(p) == 0 || p.NaechsterTicks <= 0) return -1;
            // Clamped at zero when the switch is overdue but not yet carried out.
            return System.Math.Max(0d, (p.NaechsterTicks - jetzt.Ticks) / (double)System.TimeSpan.TicksPerSecond);
        }

        // ---------- der nächste Eintrag ----------
        // Der Reihe nach: im Kreis. Zufällig: jeder Eintrag einmal, dann der nächste Umlauf; kein Stück zweimal hintereinander.
        public static int Naechster(Playliste p, System.Random r)
        {
            int n = p.Eintraege.Count;
            if (n == 0) return -1;
            if (n == 1) return 0;
            // Sequential mode restarts at 0 when Index is out of range; e.g. Index 3 with n = 4
            // gives 0.
            if (!p.Zufall) return p.Index < 0 || p.Index >= n ? 0 : (p.Index + 1) % n;
            // Drops stale and duplicate indices, so earlier edits to the list cannot leave
            // out-of-range numbers in the round.
            p.Rest = (p.Rest ?? new System.Collections.Generic.List<int>()).Where(i => i >= 0 && i < n).Distinct().ToList();
            if (p.Rest.Count == 1 && p.Rest[0] == p.Index) p.Rest.Clear();      // genau ein offener Eintrag: nicht dasselbe zweimal
            if (p.Rest.Count == 0)
            {
                // A new round is a Fisher-Yates shuffle of all indices 0..n-1 using r.
                p.Rest = Enumerable.Range(0, n).ToList();
                for (int i = n - 1; i > 0; i--)                                   // Fisher-Yates
                {
                    int j = r.Next(i + 1);
                    int t = p.Rest[i]; p.Rest[i] = p.Rest[j]; p.Rest[j] = t;
                }
            }
            // Here Rest holds at least two items, so r.Next(1, Count) always has a later slot to
            // swap with, and the just-played entry is moved back at a round boundary.
            if (p.Rest[0] == p.Index)                                            // nicht das Stück von eben
            {
                int j = r.Next(1, p.Rest.Count);
                int t = p.Rest[0]; p.Rest[0] = p.Rest[j]; p.Rest[j] = t;
            }
            int ziel = p.Rest[0];
            // The chosen index is consumed from the round; this method does not change p.Index.
            p.Rest.RemoveAt(0);
            return ziel;
        }

        // ---------- Uhrzeit-Fenster ----------
        public static int TestMinute = -1;       // -1 = echte Uhr

        public static int Minute(System.DateTime jetzt)
        {
            // The override applies only within 0..1439; otherwise the minute of day is hour * 60 +
            // minute, e.g. 19:30 gives 1170.
            if (TestMinute >= 0 && TestMinute < MinutenHoechstens) return TestMinute;
            return jetzt.Hour * 60 + jetzt.Minute;
        }

        // Ein Fenster "8:00-19:30" in der Form "08:00-19:30"; "" ohne Fenster, null bei Unsinn.
        public static string ZeitPruefen(string roh)
        {
            // Spaces are removed and an en dash becomes a hyphen; empty input or "immer" (any
            // case) means no window.
            string t = (roh ?? "").Trim().Replace(" ", "").Replace("–", "-");
            if (t.Length == 0 || string.Equals(t, "immer", System.StringComparison.OrdinalIgnoreCase)) return "";
            string[] tl = t.Split('-');
            // Exactly one hyphen is required; e.g. "8-19:30" yields "08:00-19:30", while "8-9-10"
            // yields null.
            if (tl.Length != 2) return null;
            int von, bis;
            if (!UhrLesen(tl[0], out von) || !UhrLesen(tl[1], out bis)) return null;
            return UhrText(von) + "-" + UhrText(bis);
        }

        static bool UhrLesen(string s, out int min)
        {
            min = -1;
            var tl = s.Split(':');
            int h, mi = 0;
            // A bare hour is accepted with minute 0; one or two colon parts only.
            if (tl.Length < 1 || tl.Length > 2 || !int.TryParse(tl[0], out h) || (tl.Length == 2 && !int.TryParse(tl[1], out mi))) return false;
            // "24:00" is read as midnight, 0; any other value with hour 24 fails the range check
            // below.
            if (h == 24 && mi == 0) h = 0;
            if (h < 0 || h > 23 || mi < 0 || mi > 59) return false;
            // E.g. "7:5" gives 7 * 60 + 5 = 425.
            min = h * 60 + mi;
            return true;
        }

        /// <summary>
        /// Formats minutes of day as HH:MM; e.g. 425 gives "07:05".
        /// </summary>
        public static string UhrText(int min) { return (min / 60).ToString("00") + ":" + (min % 60).ToString("00"); }

        public static bool ImFenster(string zeit, int minute)
        {
            string z = ZeitPruefen(zeit);
            if (string.IsNullOrEmpty(z)) return true;            // kein Fenster: immer
            int von, bis;                                        // die Zeit ist korrekt, also paarweise da
            // ZeitPruefen always returns "HH:MM-HH:MM", so the fixed positions 0..4 and 6..10 hold
            // the two times.
            UhrLesen(z.Substring(0, 5), out von);
            UhrLesen(z.Substring(6, 5), out bis);
            if (von == bis) return true;                         // "12:00-12:00" ist der ganze Tag
            // From von >= bis the window wraps past midnight; e.g. "22:00-06:00" gives von 1320,
            // bis 360, so minute 30 is inside and 720 is not.
            if (von >= bis) return (minute >= von || minute < bis);   // über Mitternacht
            return minute >= von && minute < bis;
        }

        public static bool HatZeiten(Playliste p)
        {
            // Only windows that parse and are non-empty count; an unreadable window makes
            // ZeitPruefen return null and counts as no window.
            return p != null && p.Eintraege != null && p.Eintraege.Any(e => e != null && !string.IsNullOrEmpty(ZeitPruefen(e.Zeit)));
        }

        // Die Eintragsnummern, die zu dieser Stunde spielen dürfen. Ohne Zeitfenster alle; mit Fenstern die Treffer,
        // sonst die Einträge ohne Fenster, und wenn es keine gibt, alle.
        public static System.Collections.Generic.List<int> Passend(Playliste p, System.DateTime jetzt)
        {
            // Indices 0..Count-1, or an empty list for a null playlist or null entry list.
            var alle = System.Linq.Enumerable.Range(0, p?.Eintraege?.Count ?? 0).ToList();
            if (!HatZeiten(p)) return alle;
            int m = Minute(jetzt);
            // Only entries with a valid window that contains the current minute are matches.
            var treffer = alle.Where(i => !string.IsNullOrEmpty(ZeitPruefen(p.Eintraege[i].Zeit)) && ImFenster(p.Eintraege[i].Zeit, m)).ToList();
            if (treffer.Count > 0) return treffer;
            // Entries whose window is empty or unreadable are treated as always allowed.
            var ohne = alle.Where(i => string.IsNullOrEmpty(ZeitPruefen(p.Eintraege[i].Zeit))).ToList();   // ohne Fenster = immer erlaubt
            return ohne.Count > 0 ? ohne : alle;   // nie schweigen: im Zweifel alle
        }

        // Der nächste Eintrag im jetzigen Fenster. Ohne Eintragsfenster die alte Regel.
        public static int NaechsterZeit(Playliste p, System.Random r, System.DateTime jetzt)
        {
            if (!HatZeiten(p)) return Naechster(p, r);
            int n = p.Eintraege.Count;
            var offen = Passend(p, jetzt);
            // Falls back to the window-free selection when no allowed index is found.
            if (offen.Count == 0) return Naechster(p, r);
            if (p.Zufall)
            {
                // Keeps in the random round only the indices allowed now, so entries outside their
                // window leave the round.
                p.Rest = (p.Rest ?? new System.Collections.Generic.List<int>()).Where(i => offen.Contains(i)).Distinct().ToList();
                if (p.Rest.Count == 1 && p.Rest[0] == p.Index && offen.Count > 1) p.Rest.Clear();
                // The refill is not shuffled; the randomness comes from the r.Next pick below.
                if (p.Rest.Count == 0) p.Rest = new System.Collections.Generic.List<int>(offen);
                // The current index is excluded whenever more than one candidate is left.
                var kandidaten = p.Rest.Count > 1 ? p.Rest.Where(i => i != p.Index).ToList() : p.Rest;
                int ziel = kandidaten[r.Next(kandidaten.Count)];
                p.Rest.Remove(ziel);
                return ziel;
            }
            for (int s = 1; s <= n; s++)
            {
                // Sequential mode walks circularly from Index + 1, or from 0 when Index is
                // negative, to the first allowed index.
                int i = (((p.Index < 0 ? -1 : p.Index) + s) % n + n) % n;
                if (offen.Contains(i)) return i;
            }
            return offen[0];
        }

        // Muss jetzt ein anderer Eintrag her, weil der aktuelle draußen steht? Nur bei Fenstern, und nur, wenn es wirklich einen drin gibt.
        public static bool ZeitWechselNoetig(Playliste p, System.DateTime jetzt)
        {
            // Without windows, without an active list or with no valid current index, no switch is
            // forced.
            if (p == null || !p.Aktiv || !HatZeiten(p) || p.Index < 0 || p.Index >= p.Eintraege.Count) return false;
            var fenster = Passend(p, jetzt);
            // A forced switch happens only when the allowed set is non-empty and the current index
            // is outside it.
            return fenster.Count > 0 && !fenster.Contains(p.Index);
        }

        // Wann der Eintrag spielt, als lesbarer Zusatz; "" ohne Fenster oder bei Unsinn im Eintrag.
        public static string ZeitText(WechselEintrag e)
        {
            string z = ZeitPruefen(e?.Zeit);
            // E.g. "08:00-19:30" is shown as "08:00–19:30 Uhr".
            return string.IsNullOrEmpty(z) ? "" : z.Replace("-", "–") + " Uhr";
        }

        // ---------- Liste pflegen ----------
        public static bool Hinzu(Playliste p, string schluessel, string titel)   // Ja wenn neu
        {
            // Refuses an invalid key and an exact duplicate (ordinal string comparison); an empty
            // title falls back to the key.
            if (Art(schluessel) == null || p.Eintraege.Any(e => e.Schluessel == schluessel)) return false;
            int ende = p.Eintraege.Count;
            p.Eintraege.Add(new WechselEintrag { Schluessel = schluessel, Titel = string.IsNullOrWhiteSpace(titel) ? schluessel : titel });
            // During a running random round the new index joins the remaining round and plays in
            // it; otherwise it first appears at the next reshuffle.
            if (p.Zufall && p.Index >= 0 && p.Rest.Count > 0) p.Rest.Add(ende);
            return true;
        }

        public static bool Weg(Playliste p, int i)   // Ja wenn weg
        {
            if (i < 0 || i >= p.Eintraege.Count) return false;
            bool lief = (p.Index == i);
            p.Eintraege.RemoveAt(i);
            // The round is renumbered to the shifted list; e.g. removing 1 from Rest [0, 2, 3]
            // gives [0, 1, 2].
            p.Rest = p.Rest.Where(x => x != i).Select(x => x > i ? x - 1 : x).ToList();
            // Removing the playing entry resets Index to -1 and stops the playlist.
            if (lief) { p.Index = -1; p.Aktiv = false; }                      // das gerade spielende Stück endet von allein; die Uhr hilft nicht
            else if (p.Index > i) p.Index--;
            if (p.Eintraege.Count == 0) p.Aktiv = false;
            // An inactive or near-empty list has no pending switch.
            if (!p.Aktiv || p.Eintraege.Count <= 1) p.NaechsterTicks = 0;
            return true;
        }

        public static bool Schieben(Playliste p, int i, int richtung)   // richtung: -1 hoch, 1 runter
        {
            if (richtung != -1 && richtung != 1) return false;
            int j = i + richtung;
            // Only neighbours swap; both positions must lie in range, so the first entry cannot
            // move up and the last cannot move down.
            if (i < 0 || j < 0 || i >= p.Eintraege.Count || j >= p.Eintraege.Count) return false;
            var t = p.Eintraege[i]; p.Eintraege[i] = p.Eintraege[j]; p.Eintraege[j] = t;
            // Index and the random round follow the moved entries; e.g. i = 2, richtung = -1 swaps
            // positions 2 and 1 in both.
            if (p.Index == i) p.Index = j; else if (p.Index == j) p.Index = i;
            p.Rest = p.Rest.Select(x => x == i ? j : x == j ? i : x).ToList();
            return true;
        }

        // ---------- gespeicherte Listen ----------
        // Der Name wird zum Schlüssel — 60 Zeichen, keine Steuerzeichen, sonst nichts.
        public static string NamePruefen(string name)
        {
            string n = (name ?? "").Trim();
            // After trimming, the name must have 1..60 characters and no control characters, or
            // the result is null.
            if (n.Length == 0 || n.Length > 60) return null;
            foreach (char ch in n) if (char.IsControl(ch)) return null;
            return n;
        }

        public static bool Sichern(PlaylistSpeicher s, string name)
        {
            string n = NamePruefen(name);
            // An invalid name or an empty current list is refused and nothing is stored.
            if (n == null || s.Aktuell.Eintraege.Count == 0) return false;
            // A stored list with the same name in any letter case is replaced, so names stay
            // unique without regard to case.
            s.Gespeichert.RemoveAll(p => string.Equals(p.Name, n, System.StringComparison.OrdinalIgnoreCase));
            s.Gespeichert.Add(s.Aktuell.Kopie(n));
            // Stored lists are kept sorted by name with a culture-aware, case-insensitive
            // comparison.
            s.Gespeichert = s.Gespeichert.OrderBy(p => p.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
            s.Aktuell.Name = n;
            return true;
        }

        public static bool Holen(PlaylistSpeicher s, string name)
        {
            // The name is trimmed and matched case-insensitively; the first match wins.
            var p = s.Gespeichert.FirstOrDefault(q => string.Equals(q.Name, (name ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase));
            if (p == null) return false;
            s.Aktuell = p.Kopie(p.Name).Normal();        // die aktuelle Liste ist ein eigenes Blatt
            return true;
        }

        public static bool Loeschen(PlaylistSpeicher s, string name)
        {
            // Removes every case-insensitive match and returns true if at least one was removed.
            return s.Gespeichert.RemoveAll(p => string.Equals(p.Name, (name ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase)) > 0;
        }

        // ---------- Datei ----------
        static readonly object Tor = new object();

        public static PlaylistSpeicher Laden()
        {
            // Shares the lock Tor with Speichern, so loading and saving in this process do not
            // interleave.
            lock (Tor)
            {
                foreach (string datei in new[] { Datei, Datei + ".bak" })
                {
                    if (System.IO.File.Exists(datei))
                    {
                        var geladen = Json.Lesen<PlaylistSpeicher>(datei);
                        // An existing file that Json.Lesen returns as null falls through to the
                        // backup; if both fail, a new normalized store is returned.
                        if (geladen != null) return geladen.Normal();
                    }
                }
                return new PlaylistSpeicher().Normal();
            }
        }

        public static bool Speichern(PlaylistSpeicher s)
        {
            lock (Tor)
            {
                try
                {
                    // Writing to a separate .tmp file first leaves the current file untouched if
                    // writing fails.
                    string temp = Datei + ".tmp";
                    Json.Schreiben(temp, s.Normal());
                    if (System.IO.File.Exists(Datei))
                        System.IO.File.Replace(temp, Datei, Datei + ".bak");
                    else
                        System.IO.File.Move(temp, Datei);
                    return true;
                }
                catch (System.Exception e) when (e is System.IO.IOException || e is System.UnauthorizedAccessException || e is System.Runtime.Serialization.SerializationException)
                {
                    // Only I/O, access and serialization errors are logged and turned into false;
                    // other exceptions pass to the caller.
                    Log.Schreiben("PLAYLIST speichern fehlgeschlagen: " + e.Message);
                    return false;
                }
            }
        }

        // Ein Satz zum Bereich «Liste» — läuft sie oder steht sie, wie viel ist drin, wann der nächste Wechsel.
        public static string Text(Playliste p, System.DateTime jetzt)
        {
            if (p == null || p.Eintraege.Count == 0) return "Die Playlist ist leer.";
            // The text shows the test seconds whenever TestSekunden is positive, else the stored
            // minutes, or manual mode when the effective interval is zero.
            string art = IntervallSekunden(p) <= 0 ? "Wechsel von Hand" : p.TestSekunden > 0 ? "Wechsel alle " + p.TestSekunden + " s (Test)" : ("Wechsel alle " + p.Minuten + " min");
            string rumpf = p.Eintraege.Count + (p.Eintraege.Count == 1 ? " Eintrag" : " Einträge") + " · " + (p.Zufall ? "Zufällig" : "Der Reihe nach") + " · " + art;
            if (!p.Aktiv) return "Gestoppt · " + rumpf;
            double rest = RestSekunden(p, jetzt);
            string titel = p.Index >= 0 && p.Index < p.Eintraege.Count ? p.Eintraege[p.Index].Titel : "";
            // Formats m:ss; e.g. 125.7 seconds gives "2:05".
            string wie = rest >= 0 ? ((int)rest / 60) + ":" + ((int)rest % 60).ToString("00") : "";
            // The pause check comes after the active check, so a stopped list always reads
            // "Gestoppt".
            if (Angehalten(p)) return "Pausiert: " + titel + " · " + rumpf + " · Rest " + wie + " (Uhr steht)";
            return "Läuft: " + titel + " · " + rumpf + (rest >= 0 ? " · nächster in " + wie : "");
        }
    }

    public static class ProgrammRegeln
    {
        /// <summary>
        /// The most rules Hinzu accepts per settings object.
        /// </summary>
        public const int Hoechstens = 32;

        // Ein Schlüssel für eine Regel: ein Programmname wie spiel.exe.
        public static string ProzessPruefen(string roh, out string fehler)
        {
            fehler = null;
            string n = NamePruefen(roh, out fehler);
            if (n == null) return null;
            // NamePruefen always returns a name ending in ".exe", so removing 4 characters yields
            // the stem.
            string stamm = n.Substring(0, n.Length - 4);
            // A fixed set of three stems is refused in any letter case, with the error text set.
            if (string.Equals(stamm, "AlreZo", System.StringComparison.OrdinalIgnoreCase) || string.Equals(stamm, "AlreZo_Test", System.StringComparison.OrdinalIgnoreCase) || string.Equals(stamm, "explorer", System.StringComparison.OrdinalIgnoreCase))
            {
                fehler = "Für dieses Programm ist keine Regel möglich.";
                return null;
            }
            return n;
        }

        public static string NamePruefen(string roh, out string fehler)
        {
            fehler = null;
            // Surrounding quotes and any folder part are removed; e.g. "\"C:\\x\\Spiel.EXE\""
            // becomes "Spiel.EXE", then "spiel.exe".
            string n = (roh ?? "").Trim().Trim('"');
            int schraeg = n.LastIndexOfAny(new[] { '\\', '/' });
            if (schraeg >= 0) n = n.Substring(schraeg + 1);
            if (n.Length == 0) { fehler = "Bitte einen Programmnamen angeben, z. B. spiel.exe."; return null; }
            // A missing extension is added; e.g. "spiel" becomes "spiel.exe".
            if (!n.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)) n += ".exe";
            string stamm = n.Substring(0, n.Length - 4);
            // The 64-character limit includes the ".exe" extension.
            if (stamm.Length == 0 || n.Length > 64) { fehler = "Der Programmname ist zu lang oder leer."; return null; }
            // The stem may contain only letters, digits, space and . _ - ( ) +; the first other
            // character is named in the error text.
            foreach (char c in stamm)
                if (!char.IsLetterOrDigit(c) && c != ' ' && c != '.' && c != '_' && c != '-' && c != '(' && c != ')' && c != '+')
                { fehler = "Der Programmname enthält ein unerlaubtes Zeichen: " + c; return null; }
            return n.ToLowerInvariant();
        }

        // Was passiert. "profil:Name" meint ein Profil im selben Stand — das muss es im Augenblick des Speicherns geben.
        public static readonly string[] Aktionen = { "pause", "stop", "stumm" };
        /// <summary>
        /// Labels parallel to Aktionen by index; AktionText looks them up there.
        /// </summary>
        public static readonly string[] AktionTexte = { "Pausieren", "Anhalten und Grafikspeicher freigeben", "Ton aus" };

        public static string AktionPruefen(string roh, System.Collections.Generic.IEnumerable<string> profile)
        {
            string a = (roh ?? "").Trim().ToLowerInvariant();
            // The fixed actions match in any case and are returned lowercased.
            if (System.Array.IndexOf(Aktionen, a) >= 0) return a;
            if (a.StartsWith("profil:") && a.Length > 7)
            {
                // The profile name is cut from the original input, not the lowercased one; the
                // returned spelling is that of the matched profile, so "profil:ABEND" with a
                // profile "Abend" gives "profil:Abend".
                string ziel = roh.Trim().Substring(7).Trim();
                string echt = profile == null ? null : profile.FirstOrDefault(p => string.Equals(p, ziel, System.StringComparison.OrdinalIgnoreCase));
                if (echt != null) return "profil:" + echt;
            }
            return null;
        }

        /// <summary>
        /// Returns null on success, else a German error text; the checks run in this order:
        /// program, action, rule count, duplicate.
        /// </summary>
        public static string Hinzu(VideoEinstellungen e, string prozess, string aktion)
        {
            string fehler;
            string p = ProzessPruefen(prozess, out fehler);
            if (p == null) return fehler;
            string a = AktionPruefen(aktion, e.Profile?.Select(x => x.Name));
            if (a == null) return "Unbekannte Wirkung: " + aktion;
            if (e.Regeln == null) e.Regeln = new System.Collections.Generic.List<AppRegel>();
            if (e.Regeln.Count >= Hoechstens) return "Höchstens " + Hoechstens + " Regeln.";
            // A duplicate is the same program stem from VideoBetrieb.Stamm together with the same
            // action; the same program with another action is allowed.
            if (e.Regeln.Any(r => r != null && string.Equals(VideoBetrieb.Stamm(r.Prozess ?? ""), VideoBetrieb.Stamm(p), System.StringComparison.OrdinalIgnoreCase) && string.Equals((r.Aktion ?? "").Trim(), a, System.StringComparison.OrdinalIgnoreCase)))
                return "Diese Regel gibt es schon.";
            e.Regeln.Add(new AppRegel { Prozess = p, Aktion = a });
            return null;
        }

        public static bool Weg(VideoEinstellungen e, int index)
        {
            // A missing rule list or an out-of-range index returns false without a change.
            if (e.Regeln == null || index < 0 || index >= e.Regeln.Count) return false;
            e.Regeln.RemoveAt(index); return true;
        }

        // Die Wirkung auf Deutsch.
        public static string AktionText(string aktion)
        {
            string a = (aktion ?? "").Trim();
            int i = System.Array.IndexOf(Aktionen, a.ToLowerInvariant());
            if (i >= 0) return AktionTexte[i];
            // A profile action shows the name after the prefix; an unknown action is returned
            // trimmed as it is.
            if (a.StartsWith("profil:", System.StringComparison.OrdinalIgnoreCase)) return "Profil „" + a.Substring(7).Trim() + "“ laden";
            return a;
        }

        // Ein Profil, das es nicht mehr gibt.
        public static bool ProfilFehlt(AppRegel r, System.Collections.Generic.IEnumerable<string> profile)
        {
            string a = (r?.Aktion ?? "").Trim();
            if (!a.StartsWith("profil:", System.StringComparison.OrdinalIgnoreCase)) return false;
            string ziel = a.Substring(7).Trim();
            // Only profile actions can miss a profile; a null profile list counts as missing.
            return profile == null || !profile.Any(p => string.Equals(p, ziel, System.StringComparison.OrdinalIgnoreCase));
        }

        // Ein Satz für die Liste im Skin-Manager.
        public static string Zeile(AppRegel r)
        {
            if (r == null) return "";
            // A null rule gives an empty line.
            return "Wenn " + r.Prozess + " läuft: " + AktionText(r.Aktion);
        }
    }

    // Eine einzelne Prozessmessung über ein Zeitfenster.
    public sealed class ProzessProbe
    {
        public string Phase;            // leerlauf, aktiv, pause, nach-stopp
        public long SollMs;             // 4000
        public long WandMs, CpuMs;      // gemessene Zeit im Fenster; CPU gesamt, nicht blind ein Kern
        public long WsAnfang, WsEnde;   // Arbeitsspeicher (Working Set), Bytes
        public long PrivAnfang, PrivEnde;
        /// <summary>
        /// Set only by Schliessen; Blick probes and "kein-offenes-fenster" probes keep false.
        /// </summary>
        public bool Geschlossen;        // Ende eingetragen
        public string Hinweis;          // laeuft, geschlossen, unterbrochen oder kein-offenes-fenster
    }

    // Messfenster für den eigenen Prozess: Beginn, Ende, Blick; höchstens ein offenes Fenster.
    // CPU = prozessCpuMs/wandMs (ein voll ausgelasteter Kern = 1,000). RAM = Working Set und privater Speicher
    // in Bytes. Kein VRAM und keine fps.
    public static class ProzessFenster
    {
        public static readonly string[] Phasen = new[] { "leerlauf", "aktiv", "pause", "nach-stopp" };
        public const int SollMs = 4000;

        static readonly object Tor = new object();
        /// <summary>
        /// Last closed probe per phase name (ordinal); a later close of the same phase overwrites
        /// it.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, ProzessProbe> letzte = new System.Collections.Generic.Dictionary<string, ProzessProbe>(System.StringComparer.Ordinal);
        /// <summary>
        /// Baseline of the open window, written by Beginn under Tor and cleared in Schliessen.
        /// </summary>
        static System.Diagnostics.Stopwatch uhr;
        static System.TimeSpan cpu0;
        static long ws0, priv0;
        static string phase;
        public static bool Offen { get; private set; }
        /// <summary>
        /// The phase name stays set after closing, so this keeps showing the last phase until the
        /// next Beginn.
        /// </summary>
        public static string Name { get { return phase ?? "keins"; } }

        // CPU-Anteil = prozessCpuMs/wandMs; ein Kern = 1,000.
        public static double Anteil(long cpuMs, long wandMs) { return wandMs <= 0 || cpuMs < 0 ? 0d : (double)cpuMs / wandMs; }

        // Beginnt genau ein offenes Fenster; vorhandenes Restfenster schließt als „unterbrochen“ ab.
        public static ProzessProbe Beginn(string name)
        {
            lock (Tor)
            {
                ProzessProbe unterbrochen = null;
                // An open window is first closed as "unterbrochen", so its probe is stored under
                // its phase before the baseline is overwritten.
                if (Offen) unterbrochen = Schliessen("unterbrochen");
                var p = System.Diagnostics.Process.GetCurrentProcess();
                // A failed refresh is ignored and the values are read anyway.
                try { p.Refresh(); } catch { }
                uhr = System.Diagnostics.Stopwatch.StartNew();
                cpu0 = p.TotalProcessorTime;
                ws0 = p.WorkingSet64;
                priv0 = Privat(p);
                // An empty name becomes "unbenannt".
                phase = string.IsNullOrEmpty(name) ? "unbenannt" : name;
                Offen = true;
                // null when no window was open.
                return unterbrochen;   // Nachweis des unterbrochenen Fensters, falls es ein altes gab
            }
        }

        public static ProzessProbe Ende()
        {
            lock (Tor)
            {
                // Without an open window, a zero-valued probe is returned and nothing is stored in
                // letzte.
                if (!Offen) return new ProzessProbe { Phase = phase ?? "keins", Hinweis = "kein-offenes-fenster" };
                return Schliessen("geschlossen");
            }
        }

        // Blick ohne Schließen: das Fenster läuft weiter; erst Ende() schließt es.
        public static ProzessProbe Blick()
        {
            lock (Tor)
            {
                if (!Offen || uhr == null) return new ProzessProbe { Phase = "keins", Hinweis = "kein-offenes-fenster" };
                var p = System.Diagnostics.Process.GetCurrentProcess();
                try { p.Refresh(); } catch { }
                long wand = uhr.ElapsedMilliseconds;
                // Negative CPU deltas are clamped to 0; the probe is neither closed nor stored.
                long cpu = (long)(p.TotalProcessorTime - cpu0).TotalMilliseconds;
                if (cpu < 0) cpu = 0;
                return new ProzessProbe { Phase = phase, SollMs = SollMs, WandMs = wand, CpuMs = cpu, WsAnfang = ws0, WsEnde = p.WorkingSet64, PrivAnfang = priv0, PrivEnde = Privat(p), Hinweis = "laeuft" };
            }
        }

        public static ProzessProbe Letzte(string name)
        {
            // A null name or a phase never closed gives null.
            lock (Tor) { ProzessProbe p; return name != null && letzte.TryGetValue(name, out p) ? p : null; }
        }

        public static string Zeile(ProzessProbe p)
        {
            if (p == null) return "MESSUNG phase=fehlt";
            // The invariant culture gives "0.000" a decimal point in any locale, so the key=value
            // line parses the same everywhere.
            var kult = System.Globalization.CultureInfo.InvariantCulture;
            return "MESSUNG phase=" + (p.Phase ?? "keins") + " sollMs=" + p.SollMs + " wandMs=" + p.WandMs
                + " cpuMs=" + p.CpuMs + " cpuAnteil=" + Anteil(p.CpuMs, p.WandMs).ToString("0.000", kult)
                + " einheit=prozessCpuMs/wandMs einKern=1"
                + " wsAnfang=" + p.WsAnfang + " wsEnde=" + p.WsEnde + " privAnfang=" + p.PrivAnfang + " privEnde=" + p.PrivEnde + " einheitRam=bytes"
                + " vram=nein fps=nein hinweis=" + (string.IsNullOrEmpty(p.Hinweis) ? "keine" : p.Hinweis);
        }

        public static string Kurz(ProzessProbe p)
        {
            if (p == null) return "noch keins";
            var kult = System.Globalization.CultureInfo.InvariantCulture;
            // Same figures as Zeile in a short form, with memory in MB through Mb.
            return (p.Phase ?? "keins") + ": " + p.WandMs + " ms Wand, " + p.CpuMs + " ms CPU, Anteil " + Anteil(p.CpuMs, p.WandMs).ToString("0.000", kult)
                + " (ein Kern = 1)."
                + " Arbeitsspeicher " + Mb(p.WsAnfang) + " → " + Mb(p.WsEnde) + " MB, privat " + Mb(p.PrivAnfang) + " → " + Mb(p.PrivEnde) + " MB.";
        }

        /// <summary>
        /// 1048576 = 2^20 bytes per MB; -1 from Privat is shown as "n/a". E.g. 52428800 gives
        /// "50.0".
        /// </summary>
        public static string Mb(long bytes) { return bytes < 0 ? "n/a" : (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Called only from Beginn and Ende while they hold Tor.
        /// </summary>
        static ProzessProbe Schliessen(string hinweis)
        {
            var p = System.Diagnostics.Process.GetCurrentProcess();
            try { p.Refresh(); } catch { }
            long wand = uhr == null ? 0 : uhr.ElapsedMilliseconds;
            long cpu = (long)(p.TotalProcessorTime - cpu0).TotalMilliseconds;
            if (cpu < 0) cpu = 0;
            var probe = new ProzessProbe { Phase = phase, SollMs = SollMs, WandMs = wand, CpuMs = cpu, WsAnfang = ws0, WsEnde = p.WorkingSet64, PrivAnfang = priv0, PrivEnde = Privat(p), Geschlossen = true, Hinweis = hinweis };
            // Each closed probe is kept under its phase for Letzte.
            if (!string.IsNullOrEmpty(phase)) letzte[phase] = probe;
            // Closing resets Offen and the stopwatch but keeps phase, so Ende afterwards still
            // names the last phase.
            Offen = false;
            uhr = null;
            return probe;
        }

        /// <summary>
        /// Returns -1 when the property read throws, which Mb shows as "n/a".
        /// </summary>
        static long Privat(System.Diagnostics.Process p) { try { return p.PrivateMemorySize64; } catch { return -1; } }
    }
}
