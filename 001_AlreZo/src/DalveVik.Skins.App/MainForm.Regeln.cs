/*
 * Builds the playlist, saved-playlist, program-rule and sound-exception sections of the settings
 * page and handles their buttons. Each section reads a snapshot of stored settings when it is
 * built. Edits go through load-modify-save helpers (PlaylistAendern, M.Laden/M.Speichern,
 * VideoBetrieb.MitDatei), and most of them then rebuild the page with Zeigen("info"). Input that
 * is not yet confirmed is kept in form fields (playlistName, regelProzess, regelWirkung,
 * tonAusnahmenText) so that it survives those rebuilds. ReparaturMerken records the last repair in
 * reparaturNeustart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using M = DalveVik.Skins.PlaylistBetrieb;
using S = DalveVik.Skins.PlaylistSpeicher;


namespace DalveVik.Skins.App
{
    // Hauptfenster.
    internal sealed partial class MainForm : NtFenster
    {
        /// <summary>
        /// Builds two groups from one stored snapshot. Every closure below captures p and sp, so
        /// they show the state at build time. Button handlers never write to them; they change the
        /// store through PlaylistAendern or M.Laden/M.Speichern.
        /// </summary>
        private void PlaylistGruppen(Zeilen z)
        {
            // Loaded once here. Handlers that must write reload their own copy instead of reusing
            // sp, because sp does not see later changes.
            S sp = M.Laden();
            Playliste p = sp.Aktuell;
            z.Gruppe("Playlist", "Mische eigene Videos, eigene Bilder und Katalogvideos. Sie wechseln nach Zeit, der Reihe nach oder zufällig, und laufen nach einem Neustart oder Autostart weiter.");
            // Owner-drawn with a fixed row height, so the DrawItem handler below paints every row,
            // including the placeholder row.
            ListBox lb = new ListBox { Size = new Size(P(z.Innen), P(156)), BackColor = Farben.Karte2,
                ForeColor = Farben.Text, BorderStyle = BorderStyle.FixedSingle, Font = Draw.Schrift(9.5f, false),
                IntegralHeight = false, AccessibleName = "Playlist", DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = P(26) };
            lb.DrawItem += delegate(object snd, DrawItemEventArgs ev)
            {
                // DrawItem can arrive with Index -1, and then there is no row to paint.
                if (ev.Index < 0) return;
                bool markiert = (ev.State & DrawItemState.Selected) != 0;
                // A row is marked as running only while the playlist is active and its index
                // equals p.Index. The Count check keeps the placeholder row of an empty list
                // (index 0) from being marked.
                bool run = p.Aktiv && ev.Index == p.Index && p.Eintraege.Count > 0;
                using (SolidBrush bg = new SolidBrush(markiert ? Farben.Tief : Farben.Karte2)) ev.Graphics.FillRectangle(bg, ev.Bounds);
                // Der laufende oder der gewaehlte Eintrag bekommt einen Strich am Rand.
                if (markiert || run) using (SolidBrush el = new SolidBrush(run ? Farben.Akzent : Farben.Rand))
                            ev.Graphics.FillRectangle(el, ev.Bounds.X, ev.Bounds.Y, P(3), ev.Bounds.Height);
                // The text starts 10 scaled pixels in, past the 3-pixel edge stripe. EndEllipsis
                // cuts long titles, and NoPrefix keeps an '&' in a title literal.
                TextRenderer.DrawText(ev.Graphics, lb.Items[ev.Index].ToString(), lb.Font,
                    new Rectangle(ev.Bounds.X + P(10), ev.Bounds.Y, ev.Bounds.Width - P(12), ev.Bounds.Height),
                    run ? Farben.AkzentHell : Farben.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            };
            for (int i = 0; i < p.Eintraege.Count; i++)
            {
                WechselEintrag e = p.Eintraege[i];
                // Row format, for example "2.  Title   ·   <kind>   ·   <time>   ·   läuft". The
                // time part appears only when M.ZeitText is non-empty, and "läuft" only on the
                // running entry.
                lb.Items.Add((i + 1) + ".  " + e.Titel + "   ·   " + PlaylistArtText(e.Art) + (M.ZeitText(e).Length > 0 ? "   ·   " + M.ZeitText(e) : "") + (p.Aktiv && i == p.Index ? "   ·   läuft" : ""));
            }
            // Clamps a stale stored index into range. For example, Index 7 with 3 entries selects
            // row 2.
            if (p.Eintraege.Count == 0) lb.Items.Add("Noch leer. Mit „Hinzufügen“ Videos und Bilder wählen.");
            else lb.SelectedIndex = Math.Max(0, Math.Min(p.Index, p.Eintraege.Count - 1));
            z.Frei(lb, 156);
            // Returns -1 for an empty playlist, because the placeholder row can be selected as
            // index 0 and must not count as an entry.
            Func<int> gewaehlterIndex = delegate { return p.Eintraege.Count == 0 ? -1 : lb.SelectedIndex; };
            // "Nach oben" ignores the first row (i > 0). "Nach unten" passes any valid index on to
            // M.Schieben.
            z.Knoepfe(new[] { K("Hinzufügen …", true, delegate { PlaylistAuswahl(); }, "Eigene Medien und geladene Katalogvideos wählen."),
                K("Entfernen", false, delegate { int i = gewaehlterIndex(); if (i >= 0) PlaylistAendern(delegate(S s) { M.Weg(s.Aktuell, i); }, true); }, "Nimmt den gewählten Eintrag aus der Playlist. Die Datei bleibt."),
                K("Nach oben", false, delegate { int i = gewaehlterIndex(); if (i > 0) PlaylistAendern(delegate(S s) { M.Schieben(s.Aktuell, i, -1); }, true); }, null),
                K("Nach unten", false, delegate { int i = gewaehlterIndex(); if (i >= 0) PlaylistAendern(delegate(S s) { M.Schieben(s.Aktuell, i, +1); }, true); }, null) });
            // Tageszeit des gewaehlten Eintrags. Mit Uhrzeit hat er in seinem Zeitraum Vorrang,
            // sonst laufen die uebrigen. Ueber Mitternacht geht auch (22:00 bis 06:00).
            string[] stunden = Enumerable.ToArray(Enumerable.Concat(new[] { "Immer" },
                Enumerable.Select(Enumerable.Range(0, 24), delegate(int h) { return h.ToString("00") + ":00"; })));
            // The hour list above holds "Immer" at index 0 and hour h at index h+1, 25 items in
            // all. Both pickers start as null because zeitSetzen captures them before z.Wahl
            // creates them, and it returns early while either is still null.
            NtWahl zeitVon = null, zeitBis = null;
            // Set while zeitZeigen moves the pickers from code. Without it, setting zeitVon first
            // would save a mixed range made of the new start and the old end.
            bool zeitStill = false;
            Action zeitSetzen = delegate
            {
                int i = gewaehlterIndex();
                if (zeitStill || i < 0 || zeitVon == null || zeitBis == null) return;
                // If either picker is on "Immer" (index 0), the empty string removes the time.
                // Otherwise, for example, indexes 23 and 7 give "22:00-06:00".
                string zeit = (zeitVon.SelectedIndex <= 0 || zeitBis.SelectedIndex <= 0) ? "" : stunden[zeitVon.SelectedIndex] + "-" + stunden[zeitBis.SelectedIndex];
                // The row is refreshed only when PlaylistZeitSetzen returns null.
                if (PlaylistZeitSetzen(i, zeit, "einstellung") == null)
                    if (i < lb.Items.Count) // genau der Eintrag, nicht die ganze Liste: die behaelt ihre Scrollposition
                    {
                        // Rereads the stored entry to show the time as the store kept it, and
                        // copies it into the snapshot p so that zeitZeigen shows the new value on
                        // the next selection.
                        WechselEintrag gespeichert = M.Laden().Aktuell.Eintraege[i];
                        p.Eintraege[i].Zeit = gespeichert.Zeit;
                        // Uses the same row format as the initial fill, so a refreshed row looks
                        // like a freshly built one.
                        lb.Items[i] = (i + 1) + ".  " + gespeichert.Titel + "   ·   " + PlaylistArtText(gespeichert.Art) + (M.ZeitText(gespeichert).Length > 0 ? "   ·   " + M.ZeitText(gespeichert) : "") + (p.Aktiv && i == p.Index ? "   ·   läuft" : "");
                    }
            };
            // Both pickers start on "Immer". zeitZeigen sets the selected entry's real time right
            // after they are created.
            zeitVon = z.Wahl("Läuft ab (Tageszeit)", "Für den gewählten Eintrag. Einträge mit Uhrzeit haben in ihrem Zeitraum Vorrang, sonst laufen die übrigen. Über Mitternacht geht auch.", stunden, 0,
                delegate(int i) { zeitSetzen(); });
            zeitBis = z.Wahl("Läuft bis", "„Immer“ bei einer der beiden Zeiten entfernt die Uhrzeit.", stunden, 0,
                delegate(int i) { zeitSetzen(); });
            // Anzeige folgt der Auswahl: jeder Eintrag hat seine eigene Zeit.
            Action zeitZeigen = delegate
            {
                int i = gewaehlterIndex();
                // The range is read by character position: hour digits at 0-1 and 6-7. For
                // example, "22:00-06:00" gives vn = 23 and bn = 7. Any other non-empty format from
                // ZeitPruefen would break the parse.
                string zeit = i >= 0 ? PlaylistBetrieb.ZeitPruefen(p.Eintraege[i].Zeit) : "";
                int vn = 0, bn = 0;
                if (!string.IsNullOrEmpty(zeit)) { vn = 1 + int.Parse(zeit.Substring(0, 2)); bn = 1 + int.Parse(zeit.Substring(6, 2)); }
                // try/finally clears the flag even if setting a picker throws, so later user
                // changes are still saved.
                zeitStill = true;
                try { zeitVon.SelectedIndex = vn; zeitBis.SelectedIndex = bn; }
                finally { zeitStill = false; }
            };
            // Shows the time of the initially selected row, then follows each selection change.
            zeitZeigen();
            lb.SelectedIndexChanged += delegate { zeitZeigen(); };
            z.Wahl("Reihenfolge", "Zufällig zeigt jede Runde alles einmal, nie zweimal dasselbe hintereinander.",
                new[] { "Der Reihe nach", "Zufällig" }, p.Zufall ? 1 : 0,
                delegate(int i) { PlaylistAendern(delegate(S s) { s.Aktuell.Zufall = (i == 1); s.Aktuell.Rest.Clear(); Log.Schreiben("PLAYLIST zufall=" + (i == 1 ? "an" : "aus")); }, false); });
            // Declared before the interval picker because that picker's callback enables or
            // disables the slider and reads its value; the callback checks for null while the
            // slider does not exist yet.
            NtRegler eigen = null;
            z.Wahl("Wechseln", "Nach dieser Zeit kommt der nächste Eintrag. Standard: alle 15 Minuten.",
                M.MinutenTexte, M.WahlIndex(p.Minuten), delegate(int i)
                {
                    // Math.Max maps index -1 to the first value. A negative value stands for the
                    // own-minutes choice: the slider is enabled and its value is used, or 10 if
                    // the slider is not created yet.
                    int m = M.MinutenWerte[Math.Max(0, i)];
                    if (m < 0) { if (eigen != null) eigen.Enabled = true; m = (eigen != null ? eigen.Wert : 10); }
                    else if (eigen != null) eigen.Enabled = false;
                    // The interval is validated by MinutenPruefen, TestSekunden is reset to 0, and
                    // the next change is planned from the current time.
                    PlaylistAendern(delegate(S s) { s.Aktuell.Minuten = M.MinutenPruefen(m); s.Aktuell.TestSekunden = 0; M.Planen(s.Aktuell, DateTime.Now); Log.Schreiben("PLAYLIST minuten=" + s.Aktuell.Minuten); }, false);
                });
            // The slider starts at the stored minutes, or 10 when they are not positive, clamped
            // to 1..240. For example, 300 shows as 240.
            int ei = (p.Minuten > 0 ? p.Minuten : 10);
            eigen = z.Regler("Eigene Minuten", "1 bis 240 Minuten. Gilt, wenn oben „Eigene Minuten“ gewählt ist.", 1, 240, 1, 10, Math.Max(1, Math.Min(240, ei)), delegate(int v) { return v + " min"; }, delegate(int v)
            {
                PlaylistAendern(delegate(S s) { s.Aktuell.Minuten = M.MinutenPruefen(v); s.Aktuell.TestSekunden = 0; M.Planen(s.Aktuell, DateTime.Now); Log.Schreiben("PLAYLIST minuten=" + s.Aktuell.Minuten + " weg=eigene"); }, false);
            });
            // The slider is enabled only when the stored minutes map to the last option of the
            // interval picker.
            eigen.Enabled = (M.WahlIndex(p.Minuten) == M.MinutenWerte.Length - 1);
            // The status control is kept in playlistStatus. Its colour reflects whether the
            // playlist was active when the page was built.
            playlistStatus = z.Text(M.Text(p, DateTime.Now), p.Aktiv ? Farben.Akzent2 : Farben.Text2, 9f);
            // Which buttons appear depends on p.Aktiv at build time. Zeigen("info") after start or
            // stop rebuilds the page so the other set shows. Start passes -1 in random mode,
            // otherwise the selected index, with -1 (empty list) raised to 0.
            if (p.Aktiv) z.Knoepfe(new[] { K("Nächster Eintrag", true, delegate { PlaylistWeiter("knopf"); }, null),
                K("Playlist stoppen", false, delegate { PlaylistStoppen("knopf"); Zeigen("info"); }, "Hält den Wechsel an. Der aktuelle Hintergrund bleibt.") });
            else z.Knoepfe(new[] { K("Playlist starten", true, delegate { int i = gewaehlterIndex(); PlaylistStarten(p.Zufall ? -1 : Math.Max(0, i), "knopf"); Zeigen("info"); }, "Startet beim gewählten Eintrag. Die automatische Liste unten schaltet sich dabei aus.") });
            z.Ende();

            z.Gruppe("Gespeicherte Playlists", "Speichert Einträge, Reihenfolge und Wechselzeit unter einem Namen.");
            // Shows the pending name from playlistName if there is one, else the current
            // playlist's name. TextChanged keeps the field in step so typed text survives a
            // rebuild.
            TextBox name = z.Frei(new TextBox { Size = new Size(P(320), P(28)), Font = Draw.Schrift(10.0f, false), BackColor = Farben.Karte2, ForeColor = Farben.Text, BorderStyle = BorderStyle.FixedSingle, Text = (string.IsNullOrEmpty(playlistName) ? (p.Name ?? "") : playlistName), AccessibleName = "Name der Playlist" }, 30);
            name.TextChanged += delegate { playlistName = name.Text ?? ""; };
            // Preselects the saved playlist whose name matches the box, ignoring case, and falls
            // back to 0 when none matches. A choice writes the name into the box, which updates
            // playlistName through TextChanged.
            if (sp.Gespeichert.Count > 0) z.Wahl("Gespeichert", sp.Gespeichert.Count.ToString() + (sp.Gespeichert.Count == 1 ? " Playlist" : " Playlists") + ". Auswahl übernimmt den Namen.", Enumerable.ToArray(Enumerable.Select(sp.Gespeichert, delegate (Playliste x) { return x.Name + " · " + x.Eintraege.Count.ToString(); })), Math.Max(0, sp.Gespeichert.FindIndex(delegate (Playliste x) { return string.Equals(x.Name, name.Text, StringComparison.OrdinalIgnoreCase); })), delegate (int i) { if (i >= 0 && i < sp.Gespeichert.Count) name.Text = sp.Gespeichert[i].Name; });
            // Each button loads a fresh copy and writes it back only when the operation succeeds.
            // "Laden" notes whether the current playlist was running before M.Holen replaces it,
            // and restarts playback with -1 only in that case.
            z.Knoepfe(new[] { K("Speichern", false, delegate { S o = M.Laden(); bool ok = M.Sichern(o, name.Text); if (ok) M.Speichern(o); videoHinweis = (ok ? "Playlist „" + name.Text.Trim() + "“ gespeichert." : "Speichern geht mit einem Namen und mindestens einem Eintrag."); Log.Schreiben("PLAYLIST sichern ok=" + (ok ? "ja" : "nein")); Zeigen("info"); }, null),
                K("Laden", false, delegate { S o = M.Laden(); bool an = o.Aktuell.Aktiv; bool ok = M.Holen(o, name.Text); if (ok) M.Speichern(o); Log.Schreiben("PLAYLIST laden ok=" + (ok ? "ja" : "nein")); if (ok && an) PlaylistStarten(-1, "laden"); Zeigen("info"); }, "Ersetzt die aktuelle Playlist. Lief sie, startet die geladene gleich."),
                K("Löschen", false, delegate { S o = M.Laden(); if (M.Loeschen(o, name.Text)) M.Speichern(o); Zeigen("info"); }, "Löscht nur den gespeicherten Eintrag.") });
            z.Ende();
        }

        // Wirkung einer Programm-Regel: die Aktionen plus die Profile der Videoseite.
        private static string[] RegelWirkungWerte(VideoEinstellungen e)
        {
            // Action values come first, then one "profil:<Name>" per profile with a non-blank
            // name. Null settings or a null profile list leave only the actions. For example, a
            // profile "Ruhe" adds "profil:Ruhe".
            string[] aktionen = ProgrammRegeln.Aktionen;
            List<ProfilStand> profile = (e != null ? e.Profile : null) ?? new List<ProfilStand>();
            return Enumerable.ToArray(Enumerable.Concat(aktionen, Enumerable.Select(Enumerable.Where(profile, delegate(ProfilStand p) { return p != null && !string.IsNullOrWhiteSpace(p.Name); }), delegate(ProfilStand p) { return "profil:" + p.Name; })));
        }

        // Die Wirkungen der Wahl; angezeigt werden sie ueber ProgrammRegeln.AktionText.
        private static string[] RegelWirkungTexte(string[] werte)
        {
            // Keeps the order of the values, so picker index i always matches werte[i].
            return Enumerable.ToArray(Enumerable.Select(werte, new Func<string, string>(ProgrammRegeln.AktionText)));
        }

        // Dunkle Auswahl fuer eine Liste; ist sie leer, wird nichts hervorgehoben.
        private void DunkleAuswahl(ListBox lb, Func<bool> leer)
        {
            // leer is asked at every paint, so an empty list's placeholder row is never
            // highlighted and is drawn in the muted colour.
            lb.DrawMode = DrawMode.OwnerDrawFixed;
            lb.ItemHeight = P(24);
            lb.DrawItem += delegate (object s, DrawItemEventArgs ev)
            {
                // Skips indexes outside the current items, such as -1.
                if (ev.Index < 0 || ev.Index >= lb.Items.Count) return;
                bool istLeer = leer != null && leer();
                bool gewaehlt = (ev.State & DrawItemState.Selected) != 0 && !istLeer;
                using (SolidBrush bg = new SolidBrush(gewaehlt ? Farben.Tief : lb.BackColor)) ev.Graphics.FillRectangle(bg, ev.Bounds);
                if (gewaehlt) using (SolidBrush el = new SolidBrush(Farben.Akzent)) ev.Graphics.FillRectangle(el, ev.Bounds.X, ev.Bounds.Y, P(3), ev.Bounds.Height);
                TextRenderer.DrawText(ev.Graphics, lb.Items[ev.Index].ToString(), lb.Font, new Rectangle(ev.Bounds.X + P(10), ev.Bounds.Y, ev.Bounds.Width - P(12), ev.Bounds.Height),
                    istLeer ? Farben.Leise : (gewaehlt ? Farben.AkzentHell : Farben.Text), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            };
        }

        // Programm-Regeln: eine Liste, zwei Eingaben (Name, Wirkung), zwei Knoepfe. Gewaehlt wird
        // eine Aktion oder ein Profil. Fehlt das Profil einer Regel, steht das in ihrer Zeile.
        private void ProgrammRegelGruppe(Zeilen z, VideoEinstellungen e0)
        {
            z.Gruppe("Programm-Regeln", "Läuft eines dieser Programme, reagiert der Hintergrund automatisch. Endet das Programm, geht es von selbst weiter.");
            ListBox lb = new ListBox { Size = new Size(P(z.Innen), P(104)), BackColor = Farben.Karte2, ForeColor = Farben.Text, BorderStyle = BorderStyle.FixedSingle, Font = Draw.Schrift(9.5f, false), IntegralHeight = false, AccessibleName = "Programm-Regeln" };
            // The emptiness test reads the build-time snapshot e0, so it matches the placeholder
            // added below.
            DunkleAuswahl(lb, delegate { return e0.Regeln.Count == 0; });
            // Rows follow the order of e0.Regeln, so row index equals rule index for "Entfernen".
            // The profile names passed to ProfilFehlt map null entries to null, and the list
            // itself is null when Profile is null.
            foreach (AppRegel a in e0.Regeln)
                lb.Items.Add(ProgrammRegeln.Zeile(a) + (ProgrammRegeln.ProfilFehlt(a, e0.Profile == null ? null : Enumerable.Select(e0.Profile, delegate(ProfilStand x) { return x == null ? null : x.Name; })) ? "   ·   Profil fehlt" : ""));
            // "Entfernen" checks Regeln.Count, so this placeholder row is never removed as a rule.
            if (e0.Regeln.Count == 0) lb.Items.Add("Noch keine Regel. Unten Programm und Wirkung wählen.");
            else lb.SelectedIndex = 0;
            z.Frei(lb, 104);
            // Das angefangene Eingabefeld und die gewaehlte Wirkung bleiben ueber Neuzeichnungen.
            // Die Wirkung wird gegen die aktuelle Liste geprueft.
            TextBox name = z.Frei(new TextBox { Size = new Size(P(320), P(28)), Font = Draw.Schrift(10.0f, false), BackColor = Farben.Karte2, ForeColor = Farben.Text, BorderStyle = BorderStyle.FixedSingle, Text = regelProzess, AccessibleName = "Programmname, z. B. spiel.exe" }, 30);
            // Keeps the typed process name in regelProzess so it survives rebuilds until
            // RegelHinzu succeeds.
            name.TextChanged += delegate { regelProzess = name.Text ?? ""; };
            string[] werte = RegelWirkungWerte(e0);
            // Looks up the earlier choice in the current list, ignoring case. If it is gone, for
            // example because its profile was deleted, the first value is chosen and stored;
            // werte[0] requires at least one action or profile.
            int pos = Array.FindIndex(werte, delegate(string w) { return string.Equals(w, regelWirkung, StringComparison.OrdinalIgnoreCase); });
            if (pos < 0) { pos = 0; regelWirkung = werte[0]; }
            z.Wahl("Wirkung", "Anhalten gibt den Grafikspeicher frei und startet danach neu. Pausieren hält das Bild. Ein Profil wird über seinen Namen gefunden.", RegelWirkungTexte(werte), pos,
                delegate(int i) { if (i >= 0 && i < werte.Length) regelWirkung = werte[i]; });
            // RegelHinzu sets videoHinweis itself and returns null on success, so ?? keeps that
            // message. On failure the returned error becomes the hint.
            z.Knoepfe(new[] { K("Regel hinzufügen", true, delegate { videoHinweis = RegelHinzu(regelProzess, regelWirkung) ?? videoHinweis; }, "Programmname wie im Task-Manager, z. B. spiel.exe."),
                K("Entfernen", false, delegate { if (e0.Regeln.Count > 0 && lb.SelectedIndex >= 0) RegelWeg(lb.SelectedIndex); }, "Entfernt die markierte Regel.") });
            z.Ende();
        }

        // Die gewaehlte Wirkung: der Wert der aktuellen Liste oder „fehlt“.
        internal string RegelWirkungWaehlen(string wert)
        {
            // Matches against values built from freshly loaded settings, ignoring case. On a match
            // the field takes the stored spelling; otherwise the field is left unchanged and
            // "fehlt" is returned.
            string gefunden = Enumerable.FirstOrDefault(RegelWirkungWerte(VideoBetrieb.Laden()), delegate(string x) { return string.Equals(x, wert, StringComparison.OrdinalIgnoreCase); });
            if (gefunden != null) regelWirkung = gefunden;
            return gefunden ?? "fehlt";
        }

        /// <summary>
        /// Exposes the currently chosen effect value without changing it.
        /// </summary>
        internal string RegelWirkungStand { get { return regelWirkung; } }

        /// <summary>
        /// Returns null on success, else the error text. An empty action is rejected before the
        /// settings file is touched.
        /// </summary>
        internal string RegelHinzu(string prozess, string aktion)
        {
            string fehler = null;
            if (string.IsNullOrEmpty(aktion)) { videoHinweis = "Bitte eine Wirkung wählen."; return videoHinweis; }
            // The error from ProgrammRegeln.Hinzu is copied out of the callback; null means the
            // rule was accepted.
            VideoBetrieb.MitDatei(delegate (VideoEinstellungen e) { fehler = ProgrammRegeln.Hinzu(e, prozess, aktion); });
            // Reloaded after the write, so the logged count and the success message reflect the
            // stored file.
            VideoEinstellungen e2 = VideoBetrieb.Laden();
            Log.Schreiben("REGEL hinzu prozess=" + prozess + " aktion=" + aktion + " ergebnis=" + (fehler ?? "ok") + " anzahl=" + e2.Regeln.Count.ToString());
            // Das Eingabefeld wird nur bei Erfolg geleert.
            if (fehler == null) { regelProzess = ""; videoHinweis = "Regel gespeichert: " + ProgrammRegeln.Zeile(e2.Regeln.Last()); } else videoHinweis = fehler;
            // The page is rebuilt only when the info page is showing.
            if (seite == "info") Zeigen("info");
            return fehler;
        }

        /// <summary>
        /// Removes the rule at index inside VideoBetrieb.MitDatei and returns whether
        /// ProgrammRegeln.Weg succeeded. It logs the rule count read back from the file afterwards.
        /// </summary>
        internal bool RegelWeg(int index)
        {
            bool ok = false;
            VideoBetrieb.MitDatei(delegate (VideoEinstellungen e) { ok = ProgrammRegeln.Weg(e, index); });
            Log.Schreiben("REGEL weg index=" + index.ToString() + " ok=" + (ok ? "ja" : "nein") + " anzahl=" + VideoBetrieb.Laden().Regeln.Count.ToString());
            if (seite == "info") Zeigen("info");
            return ok;
        }

        // Der aktuelle Stand: die Regeln, die Gruende des Anhaltens, Pause und Ton.
        internal string RegelStand()
        {
            VideoEinstellungen e = VideoBetrieb.Laden();
            return "REGELSTAND anzahl=" + e.Regeln.Count.ToString()
                + " regeln=" + string.Join(";", Enumerable.Select(e.Regeln, delegate(AppRegel r) { return r.Prozess + ">" + r.Aktion; }))
                + " gruende=" + string.Join(",", VideoLauf.Gruende())
                + " pausiert=" + (VideoLauf.Pausiert ? "ja" : "nein")
                + " nutzer=" + (VideoLauf.NutzerPausiert ? "ja" : "nein")
                + " lebt=" + (VideoRolleLebt() ? "ja" : "nein")
                + " stumm=" + (e.Stumm ? "ja" : "nein");
        }

        // Programme, die von der Lautstaerke-Regelung ausgenommen sind (Discord, Spotify, ...).
        private void TonAusnahmenZeile(Zeilen z, VideoEinstellungen e0)
        {
            // Shows the pending text when tonAusnahmenText is not null; otherwise it shows the
            // stored stems with ".exe" appended, separated by commas.
            z.Text("Ausnahmen: Diese Programme lösen nichts aus. Mehrere mit Komma trennen, z. B. discord.exe, spotify.exe.", Farben.Text2, 9f);
            TextBox angezeigt = z.Frei(new TextBox { Size = new Size(P(z.Innen), P(28)), Font = Draw.Schrift(10.0f, false), BackColor = Farben.Karte2, ForeColor = Farben.Text, BorderStyle = BorderStyle.FixedSingle, Text = tonAusnahmenText ?? string.Join(", ", Enumerable.Select(e0.TonAusnahmen, delegate(string x) { return x + ".exe"; })), AccessibleName = "Ausnahmen für Ton anderer Apps" }, 30);
            angezeigt.TextChanged += delegate { tonAusnahmenText = angezeigt.Text ?? ""; };
            // TonAusnahmenSetzen returns null on success and then sets videoHinweis itself;
            // otherwise its error becomes the hint.
            z.Knoepfe(new[] { K("Ausnahmen übernehmen", false, delegate { videoHinweis = TonAusnahmenSetzen(angezeigt.Text) ?? videoHinweis; Zeigen("info"); }, "Gilt sofort und nach dem Neustart.") });
        }

        // Liste uebernehmen: Dateinamen wie im Task-Manager, gespeichert wird der Stamm.
        // null bei Erfolg, sonst der Text fuer den Hinweis.
        internal string TonAusnahmenSetzen(string text)
        {
            // Splits on commas and semicolons, trims, and drops empty items. For example,
            // "discord.exe; , spotify.exe" gives two names.
            List<string> neu = Enumerable.ToList(Enumerable.Where(Enumerable.Select((text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries), delegate(string x) { return x.Trim(); }), delegate(string x) { return x.Length > 0; }));
            List<string> keep = new List<string>();
            // Der erste falsche Eintrag wird genannt; geprueft wird mit ProgrammRegeln.NamePruefen.
            foreach (string n in neu)
            {
                string grund;
                // NamePruefen returns null with a reason for an invalid name. The first invalid
                // name stops the whole update, and nothing is saved.
                string dn = ProgrammRegeln.NamePruefen(n, out grund);
                if (dn == null) { Log.Schreiben("TONFREMD ausnahmen abgelehnt eintrag=" + n + " grund=" + grund); return "Ausnahme „" + n + "“: " + grund; }
                // Duplicate stems are kept once, by exact string match, so "a.exe, a.exe" counts
                // as one.
                string stamm = TonFremd.Stamm(dn);
                if (!keep.Contains(stamm)) keep.Add(stamm);
            }
            // The limit is checked after removing duplicates. 21 distinct names are rejected with
            // nothing saved; 25 names that reduce to 20 are accepted.
            if (keep.Count > 20) return "Höchstens " + 20.ToString() + " Ausnahmen.";
            // Saves to the settings file, then applies the same list to TonFremd at runtime.
            // Clearing tonAusnahmenText makes the box show the stored list on the next build.
            VideoBetrieb.MitDatei(delegate(VideoEinstellungen e) { e.TonAusnahmen = keep; });
            TonFremd.AusnahmenSetzen(keep);
            tonAusnahmenText = null;
            videoHinweis = (keep.Count == 0 ? "Keine Ausnahmen mehr." : "Ausnahmen gespeichert: " + string.Join(", ", Enumerable.Select(keep, delegate(string x) { return x + ".exe"; })));
            return null;
        }

        // Die Reparatur merkt sich, was repariert wurde, damit die Meldung nach einem Neustart bleibt.
        internal void ReparaturMerken(string pfad, string skinId, string quelle)
        {
            // Stores the path, catalog id, source and current time in reparaturNeustart. The log
            // names the catalog id when one is given, otherwise only the file name of the path.
            reparaturNeustart = new MainForm.ReparaturNeustart { Pfad = pfad, SkinId = skinId, Zeit = DateTime.Now, Quelle = quelle };
            Log.Schreiben("REPARATUR merker " + (skinId != null ? "katalog=" + skinId : "datei=" + Path.GetFileName(pfad)) + " quelle=" + quelle);
        }
    }
}
