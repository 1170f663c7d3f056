/*
 * Builds the tabbed settings page of the main window and provides a set of entry points that drive
 * the window from outside. SeiteInfo checks the current tab id, draws a tab strip whose buttons
 * store their id in the shared reiter field and call Zeigen("info"), then fills a scrolling panel
 * row by row through a Zeilen helper, with the rows chosen by the tab id. Most row handlers load
 * VideoEinstellungen fresh, change one field and save it, or forward the choice to VideoLauf.
 * Controls created here are kept in fields so the external setters can route a change through a
 * live control and fall back to the service when the control is missing or disposed. The Steuer
 * methods answer with short status strings such as "ok", "kein-detail" or "unbekannt".
 */
using System;

namespace DalveVik.Skins.App
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Any tab id not matched by the if chain below falls into the final else branch, so the
        /// program information, own files and advanced groups show for "info" and for every other
        /// value.
        /// </summary>
        private void SeiteInfo()
        {
            // Einstellungen, nach Funktion getrennt durch Reiter.
            reiter = OberflaecheAufbau.ReiterPruefen(reiter);

            Lbl("Einstellungen", 264, 108, 400, 36, 17f, bold: true);

            // Reiterleiste.
            float rx = 264;
            for (int i = 0; i < OberflaecheAufbau.Reiter.Length; i++)
            {
                string id = OberflaecheAufbau.Reiter[i];
                System.Drawing.Font fRe = Draw.Schrift(10.5f, bold: true);
                // The button width is the measured text width divided by S, plus 40 for padding.
                // For example, a text 120 pixels wide with S = 1.5 gives 80 + 40 = 120.
                float breite = System.Windows.Forms.TextRenderer.MeasureText(OberflaecheAufbau.ReiterText[i], fRe).Width / S + 40f;
                var re = new ReiterKnopf
                {
                    Text = OberflaecheAufbau.ReiterText[i],
                    Aktiv = id == reiter,
                    Bounds = R(rx, 152, breite, 40),
                    Font = fRe,
                    AccessibleName = "Reiter " + OberflaecheAufbau.ReiterText[i]
                };
                // id is a new local on each pass of the loop, so every click handler keeps its own
                // tab id and not the one from the last pass.
                re.Click += (s, e) => { reiter = id; Log.Schreiben("EINSTELLUNGEN reiter=" + id); Zeigen("info"); };
                Add(re);
                // The next button starts 4 units to the right of this one, which leaves a small
                // gap between tabs.
                rx += breite + 4;
            }
            Trennlinie(264, 192, 984);

            // Der Inhaltsbereich scrollt, damit mehr Zeilen hineinpassen.
            const int fensterX = 264, fensterY = 204, fensterBreite = 988, minhoehe = 504;
            // The panel is also stored in seiteVideoFlaeche, so other code in the class can reach
            // the current scroll area.
            System.Windows.Forms.Panel flaeche = Rollflaeche(fensterX, fensterY, fensterBreite, minhoehe, Farben.Nacht);
            seiteVideoFlaeche = flaeche;
            // The row width is 980 minus the vertical scrollbar width divided by S, so rows do not
            // run under the scrollbar. A 17 pixel scrollbar at S = 1 leaves 963.
            var zl = new Zeilen(this, flaeche, 980 - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth / S);
            // ve0 only supplies the starting values of the rows. The handlers call
            // VideoBetrieb.Laden again, so each save changes one field on top of whatever is
            // stored when the click happens, not on top of this snapshot.
            VideoEinstellungen ve0 = VideoBetrieb.Laden();
            if (reiter == "allgemein")
            {
                zl.Gruppe("Start", null);
                // If Autostart.Setzen reports failure, the checkbox is set back to the real
                // autostart state. The null check is needed because autostartKasten is assigned
                // only after Schalter returns.
                autostartKasten = zl.Schalter("Mit Windows starten", "Startet nach der Anmeldung verborgen im Infobereich und spielt das Desktopvideo der Liste. Ohne Administratorrechte. Standard aus.", Autostart.Ist(),
                    (an) => { if (!Autostart.Setzen(an) && autostartKasten != null) autostartKasten.Checked = Autostart.Ist(); });
                // The checkbox shows the inverse of StartOhneHintergrund: checked means the last
                // background resumes, so the handler stores !an.
                zl.Schalter("Beim Öffnen den letzten Hintergrund fortsetzen", "Dein Hintergrundvideo läuft dauerhaft, auch ohne Playlist. Beim Öffnen und beim Windows-Start kommt es wieder, bis du es stoppst. Eine Playlist ist optional. Standard an.", !ve0.StartOhneHintergrund,
                    (an) => { VideoEinstellungen v = VideoBetrieb.Laden(); v.StartOhneHintergrund = !an; VideoBetrieb.Speichern(v); Log.Schreiben("EINSTELLUNG einzel-fortsetzen=" + (an ? "an" : "aus")); });
                zl.Ende();
                zl.Gruppe("Sprache", null);
                // Only one language exists, so the choice is shown but disabled and gets no
                // handler.
                zl.Wahl("Sprache der Oberfläche", "Diese Fassung gibt es auf Deutsch. Weitere Sprachen folgen später.", new[] { "Deutsch" }, 0, null).Enabled = false;
                zl.Ende();
                zl.Gruppe("Tastenkürzel", null);
                // The out parameter hands back the description label so that KuerzelTextZeigen can
                // rewrite it later.
                kuerzelKasten = zl.Schalter("Tastenkürzel: " + KuerzelPauseText + " Pause, " + KuerzelStummText + " Stumm", "Gilt in allen Programmen, solange Skins läuft. Ist eine Kombination belegt, nimmt Skins Strg+Alt+Umschalt mit derselben Taste. Standard aus.", ve0.Tastenkuerzel,
                    (an) => KuerzelSetzen(an), out kuerzelText);
                zl.Ende();
                // Called after the group is finished, so the checkbox and its label both carry the
                // current shortcut texts.
                KuerzelTextZeigen();
            }
            else if (reiter == "leistung")
            {
                zl.Gruppe("Automatisch pausieren", "Pausiert das Hintergrundvideo, damit Spiele und andere Programme die volle Leistung bekommen.");
                zl.Schalter("Bei Vollbild pausieren", "Ein Spiel oder Film im Vollbild pausiert das Video auf diesem Bildschirm. Videos auf anderen Bildschirmen laufen weiter. Standard an.", ve0.VollbildPause,
                    (an) => VideoLauf.VollbildWahl(an));
                zl.Schalter("Bei maximierten Fenstern pausieren", "Ein maximiertes Fenster im Vordergrund pausiert das Video. Standard aus.", ve0.MaximiertPause,
                    (an) => VideoLauf.MaximiertWahl(an));
                fokusKasten = zl.Schalter("Wenn eine andere App im Vordergrund ist", "Desktop, Taskleiste und Hinweisfenster zählen nicht. Standard aus.", ve0.FokusPause,
                    (an) => VideoLauf.FokusWahl(an));
                // Unlike the three pause options above, this one is saved here directly instead of
                // going through VideoLauf.
                zl.Schalter("Im Akkubetrieb pausieren", "Gilt ab dem nächsten Start eines Videos. Standard an.", ve0.AkkuPause,
                    (an) => { VideoEinstellungen v = VideoBetrieb.Laden(); v.AkkuPause = an; VideoBetrieb.Speichern(v); Log.Schreiben("EINSTELLUNG akkuPause=" + (an ? "an" : "aus")); });
                zl.Ende();
                // ProgrammRegelGruppe adds its own group between automatic pausing and screen and
                // sound.
                ProgrammRegelGruppe(zl, ve0);
                zl.Gruppe("Bildschirm und Ton", null);
                // A choice of -1 (nothing selected) is clamped to 0 by Math.Max, so the first
                // policy value is stored in that case.
                zl.Wahl("Wenn der Bildschirm ausgeht", "Pausieren spart Strom und Grafikleistung. Standard: Pausieren.", PolitikWahl.Texte, PolitikWahl.Index(VideoBetrieb.PolitikName(ve0.DisplayAusPolitik)),
                    (i) => { VideoEinstellungen v = VideoBetrieb.Laden(); v.DisplayAusPolitik = PolitikWahl.Werte[Math.Max(0, i)]; VideoBetrieb.Speichern(v); Log.Schreiben("EINSTELLUNG displayPolitik=" + v.DisplayAusPolitik); });
                // Array.IndexOf gives -1 when the stored TonAndere value is not in TonFremd.Arten.
                // Math.Max turns that into the first entry, and the handler clamps the same way.
                tonFremdWahl = zl.Wahl("Wenn eine andere App Ton abspielt", "Misst den Ton anderer Programme. Die Windows-Lautstärke bleibt unberührt. Standard aus.", TonFremd.ArtText, Math.Max(0, Array.IndexOf(TonFremd.Arten, ve0.TonAndere)),
                    (i) => VideoLauf.TonFremdWahl(TonFremd.Arten[Math.Max(0, i)]));
                // The exception rows sit inside the screen and sound group, before it is closed.
                TonAusnahmenZeile(zl, ve0);
                zl.Ende();
                zl.Gruppe("Bildrate und Qualität", null);
                // The stored FPS limit is first passed through FpsStufe.Pruefen, then looked up.
                // An unknown value still falls back to index 0.
                fpsWahl = zl.Wahl("Bildrate auf dem Desktop begrenzen", "Weniger Bilder pro Sekunde entlasten Grafikkarte und Prozessor. Gilt sofort. Standard: unbegrenzt.", FpsStufe.Texte, Math.Max(0, Array.IndexOf(FpsStufe.Werte, FpsStufe.Pruefen(ve0.FpsGrenze))),
                    (i) => VideoLauf.FpsWahl(FpsStufe.Werte[Math.Max(0, i)]));
                zl.Text("Die Qualität wählst du beim Herunterladen über die Auflösung. Der Decoder nutzt die Grafikkarte, wenn sie das Video kann.", Farben.Text2, 9f);
                zl.Ende();
            }
            else if (reiter == "desktop")
            {
                zl.Gruppe("Desktop-Symbole", null);
                // Nicht bei jedem Ziehschritt auf die Shell gehen: angewandt wird gebündelt
                // nach der Bewegung.
                symbolRegler = zl.Regler("Transparenz der Symbole", "0 % ist normal, höchstens 80 %, damit die Symbole bedienbar bleiben. Wird gespeichert und beim Beenden zurückgesetzt.", 0, DesktopSymbole.Hoechstens, 1, 0, DesktopSymbole.Begrenzen(DesktopSymbole.Laden().Transparenz), ReglerText.Prozent,
                    (v) => SymbolSpaeter());
                // Both the slider callback and WertGeaendert end in SymbolSpaeter. A double call
                // only restarts the same timer, so the value is still applied once.
                symbolRegler.WertGeaendert += (s, e) => SymbolSpaeter();
                // SymboleVerbergen logs "einstellung" as the source, which tells this checkbox
                // apart from external calls.
                symbolSichtKasten = zl.Schalter("Desktop-Symbole ausblenden", "Blendet die Symbole auf dem Desktop aus, damit nur der Hintergrund zu sehen ist. Beim Beenden kommen sie zurück. Standard aus.", DesktopSymbole.Verborgen,
                    (an) => SymboleVerbergen(an, "einstellung"));
                zl.Ende();
                BildschirmGruppe(zl);
            }
            else if (reiter == "liste")
            {
                // The playlist groups come first, above the own video list they can override.
                PlaylistGruppen(zl);
                zl.Gruppe("Eigene Videoliste", "Nur eigene Videos, mit eigener Wechseluhr in Sekunden. Läuft die Playlist oben, ist diese Uhr aus.");
                // The list is owner-drawn with a fixed row height, and each item is painted by the
                // DrawItem handler below.
                var bib = new System.Windows.Forms.ListBox
                {
                    Size = new System.Drawing.Size(P(zl.Innen), P(132)), BackColor = Farben.Karte2, ForeColor = Farben.Text,
                    BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, Font = Draw.Schrift(9.5f), IntegralHeight = false,
                    AccessibleName = "Eigene Liste", DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed, ItemHeight = P(26)
                };
                bib.DrawItem += (s, ev) =>
                {
                    // A negative index can reach the handler when there is no item to draw, and
                    // then nothing is painted.
                    if (ev.Index < 0) return;
                    bool gewaehlt = (ev.State & System.Windows.Forms.DrawItemState.Selected) != 0;
                    using (var p = new System.Drawing.SolidBrush(gewaehlt ? Farben.Tief : Farben.Karte2)) ev.Graphics.FillRectangle(p, ev.Bounds);
                    // A selected row gets a darker fill plus an accent bar 3 units wide on its
                    // left edge.
                    if (gewaehlt) using (var p = new System.Drawing.SolidBrush(Farben.Akzent)) ev.Graphics.FillRectangle(p, ev.Bounds.X, ev.Bounds.Y, P(3), ev.Bounds.Height);
                    // The text is inset by 10 units and shortened with an ellipsis. NoPrefix keeps
                    // an "&" in a file name from being read as a mnemonic.
                    System.Windows.Forms.TextRenderer.DrawText(ev.Graphics, bib.Items[ev.Index].ToString(), bib.Font,
                        new System.Drawing.Rectangle(ev.Bounds.X + P(10), ev.Bounds.Y, ev.Bounds.Width - P(12), ev.Bounds.Height), Farben.Text,
                        System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.VerticalCenter);
                };
                for (int i = 0; i < ve0.Lokal.Count; i++)
                {
                    LokalEintrag le = ve0.Lokal[i];
                    // Each row reads like "2.  name   ·   1920×1080, size   ·   aktuell". Without
                    // a name the file name of Pfad is used, the size part appears only when Breite
                    // is above 0, and a missing file replaces the size details with "Datei fehlt".
                    bib.Items.Add((i + 1) + ".  " + (le.Name ?? System.IO.Path.GetFileName(le.Pfad)) + "   ·   " +
                        (VideoLokalBibliothek.Lage(le) == "fehlt" ? "Datei fehlt" : (le.Breite > 0 ? le.Breite + "×" + le.Hoehe + ", " : "") + DetailText.Groesse(le.Bytes)) +
                        (i == ve0.LokalIndex ? "   ·   aktuell" : ""));
                }
                // An empty list gets a placeholder row that is not selected. Otherwise the
                // selection is clamped: LokalIndex 5 with 3 entries selects index 2.
                if (ve0.Lokal.Count == 0) bib.Items.Add("Noch keine eigenen Videos. In der Galerie mit „Hinzufügen“ übernehmen.");
                else bib.SelectedIndex = Math.Min(ve0.LokalIndex, ve0.Lokal.Count - 1);
                zl.Frei(bib, 132);
                zl.Knoepfe(
                    K("Hinzufügen", true, () => MedienHinzufuegen()),
                    K("Entfernen", false, () => { if (ve0.Lokal.Count > 0) LokalWeg(bib.SelectedIndex); }, "Entfernt den gewählten Eintrag aus der Liste."),
                    K("Nächstes Video", false, () => LokalNaechstes()));
                zl.Schalter("Video wiederholen", "Spielt das Video am Ende von vorn. Standard an.", ve0.Wiederholen,
                    (an) => { VideoEinstellungen v = VideoBetrieb.Laden(); v.Wiederholen = an; VideoBetrieb.Speichern(v); VideoDesktopHost.WiederholenSetzen(an); Log.Schreiben("EINSTELLUNG wiederholen=" + (an ? "an" : "aus")); });
                int lokalSekunden = VideoBetrieb.EffektiveSekunden(ve0);
                // The upper bound is the larger of 7200 and the current effective seconds, so a
                // stored interval above two hours still fits. For example, 9000 seconds gives a
                // maximum of 9000, in steps of 10.
                zl.Regler("Automatisch wechseln", "Aus, oder alle 10 Sekunden bis 2 Stunden.", 0, Math.Max(7200, lokalSekunden), 10, 0, lokalSekunden, ReglerText.Sekunden,
                    (v) => IntervallSetzenStill(v));
                zl.Wahl("Wechsel gilt für", "Wo die eigene Liste wechselt.", new[] { "Desktop", "Vorschaufenster" }, ve0.PlaylistRolle == "desktop" ? 0 : 1,
                    (i) => { VideoEinstellungen v = VideoBetrieb.Laden(); if ((i == 0) != (v.PlaylistRolle == "desktop")) RolleWechseln(); });
                zl.Schalter("Auch während einer Pause wechseln", "Sonst bleiben Liste und Uhr während der Pause stehen. Standard aus.", ve0.WechselWaehrendPause,
                    (an) => { VideoEinstellungen v = VideoBetrieb.Laden(); v.WechselWaehrendPause = an; VideoBetrieb.Speichern(v); Log.Schreiben("EINSTELLUNG wechselWaehrendPause=" + (an ? "an" : "aus")); });
                zl.Ende();
                zl.Gruppe("Katalogliste", "Videos aus dem Katalog, die nacheinander laufen. Getrennt von der eigenen Liste.");
                zl.Text(ve0.Liste.Count == 0 ? "Die Katalogliste ist leer." : ve0.Liste.Count + " Einträge in der Katalogliste.", Farben.Text, 9f);
                zl.Knoepfe(K("Aktives Katalogvideo aufnehmen", false, () => InListe()),
                    K("Nächstes aus dem Katalog", false, () => NaechstesVideo()));
                zl.Ende();
                zl.Gruppe("Listenprofile", "Speichert Ton, Wiederholen und die Katalogliste unter einem Namen. Bild-Voreinstellungen je Video stehen in der Detailansicht.");
                // The text box is 28 units high, and Frei reserves 30 for it.
                System.Windows.Forms.TextBox pName = zl.Frei(new System.Windows.Forms.TextBox
                {
                    Size = new System.Drawing.Size(P(320), P(28)), Font = Draw.Schrift(10f), BackColor = Farben.Karte2,
                    ForeColor = Farben.Text, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, Text = videoProfilName, AccessibleName = "Profilname"
                }, 30);
                // The typed name is kept in videoProfilName, so it is shown again when the page is
                // rebuilt.
                pName.TextChanged += (s, e) => { videoProfilName = pName.Text ?? ""; };
                zl.Knoepfe(K("Profil speichern", false, () => ProfilSichern(pName.Text)),
                    K("Profil laden", false, () => ProfilHolen(pName.Text)));
                // The hint label is kept in a field and starts from videoProfilHinweisText, so
                // profile actions can report their result there.
                videoProfilHinweis = zl.Text(videoProfilHinweisText, Farben.Text2, 9f);
                zl.Ende();
            }
            else if (reiter == "community")
            {
                CommunityEinstellungen(zl, ve0);
            }
            else
            {
                // Programm, Version, Katalog, Hilfe.
                zl.Gruppe("DalveVik Skins", null);
                zl.Wert("Version", "1.3.101, DalveVik Studio");
                // Without a loaded catalog the row reads "nicht geladen". Otherwise it shows Seq,
                // the skin count, and whether the data came from the cache or passed the signature
                // check.
                zl.Wert("Katalog", katalog == null ? "nicht geladen" : "Stand " + katalog.Seq + ", " + katalog.Skins.Count + " Skins" + (katalog.AusCache ? ", offline" : ", Signatur geprüft"));
                zl.Wert("Hilfe", "https://skins.example/windows/hilfe/");
                zl.Wert("Kontakt", "support@skins.example");
                // Clearing katalog and showing the page first displays the unloaded state, and
                // only then does KatalogLaden start.
                zl.Knoepfe(K("Katalog neu laden", false, () => { katalog = null; Zeigen("info"); KatalogLaden(null); }),
                    K("Lizenz", false, () => TextZeigen("Lizenz", Res.Text("LIZENZ.txt"))),
                    K("Hilfe öffnen", false, () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://skins.example/windows/hilfe/") { UseShellExecute = true }); } catch { } }));
                zl.Ende();
                zl.Gruppe("Eigene Dateien", null);
                zl.Text("Eigene Bilder und Videos werden als Kopie in Skins abgelegt. Das Original bleibt unverändert. Teilen mit der Community geht in der Detailansicht: Vor der Veröffentlichung prüft ein strenger KI-Inhaltsfilter jede Datei, deshalb ist sie nicht sofort für andere sichtbar.", Farben.Text2, 9f);
                zl.Wert("Ablage", EigeneMedien.Ordner);
                zl.Ende();
                zl.Gruppe("Erweitert", "Technische Angaben für die Fehlersuche. Für die normale Nutzung nicht nötig.");
                // The button caption follows the current state, and a click flips infoErweitert
                // and shows the page again.
                zl.Knoepfe(K(infoErweitert ? "Technische Details ausblenden" : "Technische Details anzeigen", false, () => { infoErweitert = !infoErweitert; Zeigen("info"); }));
                if (infoErweitert)
                {
                    // A source that Quellen.IstWeb does not accept is labelled as a local test
                    // catalog, with the source value in brackets.
                    zl.Wert("Katalogquelle", Quellen.IstWeb(quelle) ? quelle : "lokaler Testkatalog (" + quelle + ")");
                    zl.Wert("Skins liegen in", Pfade.Designs);
                    zl.Wert("Protokoll", Log.Datei);
                    // These value labels are kept in fields and start with placeholder texts such
                    // as "Aus" or "—". The one-second timer below keeps calling
                    // VideoMessAktualisieren while the advanced view is open.
                    videoZustand = zl.Wert("Zustand", "Aus");
                    videoRollen = zl.Wert("Rollen", "");
                    videoDatei = zl.Wert("Datei", "");
                    videoHerkunft = zl.Wert("Herkunft", "");
                    videoGrund = zl.Wert("Pausegründe", "");
                    videoUhr = zl.Wert("Wechsel", "");
                    videoZeit = zl.Wert("Position", "");
                    videoJournal = zl.Wert("Journal", "");
                    videoQuelle = zl.Wert("Quelle", "—");
                    videoAusgabe = zl.Wert("Ausgabe", "—");
                    videoCpu = zl.Wert("CPU (ein Kern)", "—");
                    videoRam = zl.Wert("Arbeitsspeicher", "—");
                    videoTon = zl.Wert("Ton", "");
                    videoLoop = zl.Wert("Wiederholen", "");
                    // videoDetailsOffen is true only while the labels above exist, and the else
                    // branch clears it.
                    videoDetailsOffen = true;

                    videoDetails = zl.Text(" ", Farben.Text2, 8.5f);
                    // The details label is made 120 high. The transparent spacer then moves the
                    // row position on by 100, so the following rows start below the taller label.
                    videoDetails.Height = P(120);
                    zl.Frei(new System.Windows.Forms.Panel { Size = new System.Drawing.Size(1, P(100)), BackColor = System.Drawing.Color.Transparent }, 100);
                    // This text is built once when the page is built and includes the player pause
                    // reasons, the screen-off policy and the VideoKonsole state.
                    zl.Text("Playergründe: " + VideoDesktopHost.PauseStand() + (VideoDesktopHost.Laeuft ? ", Player läuft" : ", Player aus") + ".\nBildschirm aus: " + VideoBetrieb.PolitikName(ve0.DisplayAusPolitik) + ".\n" + VideoKonsole.Stand(ve0) + "\nEine Szene läuft im eigenen Bild, nicht als Video. Web und Programme sind nicht abspielbar.", Farben.Text2, 8.5f);
                    zl.Knoepfe(K("Vorschaufenster mit gewählter Datei", false, () => { VideoLokal(desktop: false); VideoMessAktualisieren(); }, "Startet nur die Vorschau im Fenster."),
                        K("Vorschau stoppen", false, () => { RolleStoppen("vorschau"); VideoMessAktualisieren(); }));
                }
                else
                {
                    videoDetailsOffen = false;
                }
                zl.Ende();
                if (infoErweitert)
                {
                    // The timer is created once and reused across rebuilds, so its Tick handler is
                    // attached only once. The direct call after Start fills the values without
                    // waiting for the first second.
                    if (videoTakt == null) { videoTakt = new System.Windows.Forms.Timer { Interval = 1000 }; videoTakt.Tick += (s, e) => VideoMessAktualisieren(); }
                    videoTakt.Start();
                    VideoMessAktualisieren();
                }
            }
            // This has to run after all rows are added, because zl.Y is the height used so far.
            // The 8 units add a small margin at the bottom of the scroll range.
            flaeche.AutoScrollMinSize = new System.Drawing.Size(0, P(zl.Y + 8));
            Log.Schreiben("EINSTELLUNGEN zeigen reiter=" + reiter + " erweitert=" + (infoErweitert ? "ja" : "nein"));
        }

        /// <summary>Tastenkürzelzeile nachziehen.</summary>
        private void KuerzelTextZeigen()
        {
            // Builds the same text as the checkbox label built in the allgemein tab.
            string t = "Tastenkürzel: " + KuerzelPauseText + " Pause, " + KuerzelStummText + " Stumm";
            // The fields can still point at controls from an earlier page build, so disposed
            // controls are skipped.
            if (kuerzelKasten != null && !kuerzelKasten.IsDisposed) { kuerzelKasten.Text = t; kuerzelKasten.AccessibleName = t; }
            if (kuerzelText != null && !kuerzelText.IsDisposed) kuerzelText.Text = t;
        }

        /// <summary>Fällige Zeit des eigenen Wechsels mit dem Regler mitziehen.</summary>
        private void IntervallSetzenStill(int sek)
        {
            VideoEinstellungen v = VideoBetrieb.Laden();
            // IntervallWaehlen can reject the value, and then nothing is saved. On success it uses
            // the current time, so the logged LokalWechselTicks reflects a due time moved with the
            // slider.
            if (!VideoBetrieb.IntervallWaehlen(v, sek, DateTime.Now)) { Log.Schreiben("LOKAL intervall abgelehnt sek=" + sek); return; }
            VideoBetrieb.Speichern(v);
            Log.Schreiben("LOKAL intervallSek=" + sek + " faelligTicks=" + v.LokalWechselTicks + " katalog=nein weg=regler");
        }

        /// <summary>
        /// Transparenz der Symbole gebündelt nach der Reglerbewegung anwenden.
        /// </summary>
        private void SymbolSpaeter()
        {
            // The timer is created once. Its Tick stops it, so it fires only once per restart.
            if (symbolTakt == null)
            {
                symbolTakt = new System.Windows.Forms.Timer { Interval = 150 };
                symbolTakt.Tick += (s, e) =>
                {
                    symbolTakt.Stop();
                    // The slider is checked again because the page may have been rebuilt during
                    // the 150 ms. Wert is read at tick time, so the last slider position is the
                    // one applied.
                    if (symbolRegler == null || symbolRegler.IsDisposed) return;
                    DesktopSymbole.Setzen(symbolRegler.Wert);
                };
            }
            // Stop followed by Start restarts the 150 ms wait. If the slider moves every 50 ms for
            // a second, the value is applied once, 150 ms after the last move.
            symbolTakt.Stop();
            symbolTakt.Start();
        }

        /// <summary>Desktop-Symbole aus- oder einblenden und den Kasten nachziehen.</summary>
        internal void SymboleVerbergen(bool an, string quelle)
        {
            DesktopSymbole.VerbergenSetzen(an);
            Log.Schreiben("EINSTELLUNG symbole-verbergen=" + (an ? "an" : "aus") + " quelle=" + quelle);
            // Wer von außen umschaltet, soll den Kasten danach richtig stehen sehen.
            if (symbolSichtKasten != null && !symbolSichtKasten.IsDisposed && symbolSichtKasten.Checked != an) symbolSichtKasten.Checked = an;
        }

        /// <summary>Transparenz der Symbole von außen setzen; steht der Regler, läuft es über ihn.</summary>
        internal void SymbolWert(int prozent)
        {
            // With a live slider, the value is clamped by Begrenzen, placed on the slider with
            // Still, and applied after the usual delay. Without a slider, the value goes to
            // DesktopSymbole.Setzen unclamped by this method.
            if (symbolRegler != null && !symbolRegler.IsDisposed) { symbolRegler.Still(DesktopSymbole.Begrenzen(prozent)); SymbolSpaeter(); return; }
            DesktopSymbole.Setzen(prozent);
        }

        internal void FokusWahl(bool an)
        {
            // When the focus checkbox of the leistung tab is alive, only its Checked state is set
            // and the method returns. VideoLauf.FokusWahl is called directly only when there is no
            // live checkbox.
            if (fokusKasten != null && !fokusKasten.IsDisposed) { fokusKasten.Checked = an; return; }
            VideoLauf.FokusWahl(an);
        }

        internal void TonFremdWahl(string art)
        {
            // The kind is normalised by ArtPruefen before the lookup. If the result is not in
            // Arten, index is -1.
            int index = Array.IndexOf(TonFremd.Arten, TonFremd.ArtPruefen(art));
            // When the list already shows this index, or no live list exists, the change goes
            // straight to VideoLauf.
            if (tonFremdWahl != null && !tonFremdWahl.IsDisposed && tonFremdWahl.SelectedIndex != index) { tonFremdWahl.SelectedIndex = index; return; }
            VideoLauf.TonFremdWahl(art);
        }

        // ---------- Steuerung von außen ----------

        internal void SteuerReiter(string id) { reiter = OberflaecheAufbau.ReiterPruefen(id); Zeigen("info"); }
        /// <summary>
        /// Turning the advanced view on or off also switches to the info tab, since that view only
        /// exists there.
        /// </summary>
        internal void SteuerErweitert(bool an) { infoErweitert = an; reiter = "info"; Zeigen("info"); }
        /// <summary>
        /// "meine" is an alias for "eigene", and any unknown filter becomes "alle". Both detail
        /// views are cleared so the gallery itself is shown.
        /// </summary>
        internal void SteuerFilter(string f) { galerieFilter = f == "katalog" ? "katalog" : (f == "eigene" ? "eigene" : (f == "meine" ? "eigene" : (f == "community" ? "community" : "alle"))); detail = null; communityDetail = null; Zeigen("video"); }
        internal void SteuerGalerie() { detail = null; Zeigen("video"); }

        /// <summary>Ein Skin mit diesem Titel oder Schlüssel öffnen; false, wenn es ihn nicht gibt.</summary>
        internal bool SteuerDetail(string was)
        {
            // The first pass looks for an exact match: title or path ignoring case, or Skin.Id or
            // Schluessel exactly. Only if this finds nothing does the second pass accept a title
            // containing the text, so "ocean" finds "Deep Ocean" only when nothing matches
            // exactly.
            MainForm.GalerieEintrag e = System.Linq.Enumerable.FirstOrDefault(GalerieListe(), (x) =>
                string.Equals(x.Titel, was, StringComparison.OrdinalIgnoreCase)
                || (x.Pfad != null && string.Equals(x.Pfad, was, StringComparison.OrdinalIgnoreCase))
                || (x.Skin != null && x.Skin.Id == was)
                || x.Schluessel == was);
            // sonst reicht auch ein Teil des Titels
            if (e == null) e = System.Linq.Enumerable.FirstOrDefault(GalerieListe(), (x) => x.Titel != null && x.Titel.IndexOf(was, StringComparison.OrdinalIgnoreCase) >= 0);
            if (e == null) return false;
            detail = e;
            Zeigen("video");
            return true;
        }

        internal string SteuerVorein(string befehl, string name)
        {
            // Every command needs an open detail view. Unknown commands return "unbekannt" without
            // changing anything.
            if (detail == null) return "kein-detail";
            if (befehl == "speichern") { VoreinSpeichern(name); return "ok"; }
            if (befehl == "laden") { VoreinLaden(name); return "ok"; }
            if (befehl == "loeschen") { VoreinLoeschen(name); return "ok"; }
            if (befehl == "standard")
            {
                PanelSetzen((d) =>
                {
                    // The reset uses the image defaults or the video defaults depending on the
                    // entry. Stumm and Lautstaerke are carried over from the current state before
                    // everything is copied into d, so resetting does not change the sound.
                    Darstellung sauber = detail.IstBild ? Darstellung.StandardBild() : Darstellung.Standard();
                    sauber.Stumm = d.Stumm;
                    sauber.Lautstaerke = d.Lautstaerke;
                    CopyInto(sauber, d);
                }, "standard");
                return "ok";
            }
            return "unbekannt";
        }

        internal string SteuerPanel(string was, int wert)
        {
            // Needs both an open detail and a panel state, since the reply reads panelD.
            if (detail == null || panelD == null) return "kein-detail";
            switch (was)
            {
                case "hell": PanelSetzen((d) => d.Helligkeit = wert, "steuer"); break;
                case "kontrast": PanelSetzen((d) => d.Kontrast = wert, "steuer"); break;
                case "saettigung": PanelSetzen((d) => d.Saettigung = wert, "steuer"); break;
                case "farbton": PanelSetzen((d) => d.Farbton = wert, "steuer"); break;
                // Zoom first sets the fit mode to "frei", so the zoom value is not left under
                // another fit mode.
                case "zoom": PanelSetzen((d) => { d.Anpassung = "frei"; d.Zoom = wert; }, "steuer"); break;
                // wert is clamped into the mode list. With 4 modes, 99 selects index 3 and -2
                // selects index 0.
                case "modus": PanelSetzen((d) => d.Anpassung = BildAnpassung.Modi[Math.Max(0, Math.Min(BildAnpassung.Modi.Length - 1, wert))], "steuer"); break;
                case "tempo": PanelSetzen((d) => d.Tempo = wert, "steuer"); break;
                case "laut": PanelSetzen((d) => d.Lautstaerke = wert, "steuer"); break;
                // Any nonzero value turns the mirror on, and 0 turns it off.
                case "spiegelh": PanelSetzen((d) => d.SpiegelH = wert != 0, "steuer"); break;
                case "spiegelv": PanelSetzen((d) => d.SpiegelV = wert != 0, "steuer"); break;
                default: return "unbekannt";
            }
            // The reply carries the panel state after the change, so the caller can check the
            // result.
            return "ok " + panelD.Text();
        }

        /// <summary>Zustand des Bildpanels als eine Zeile.</summary>
        internal string SteuerPanelStand()
        {
            // Missing parts read "kein" so the line keeps a fixed shape. The stored preset names
            // are joined with "|".
            return "PANEL video=" + (panelSchluessel ?? "kein")
                + " laufend=" + (VideoDarstellung.Laufend.Length == 0 ? "kein" : VideoDarstellung.Laufend)
                + " bild=" + (EigeneMedien.Laden().Aktiv ?? "kein")
                + " " + (panelD == null ? "" : panelD.Text())
                + " voreinstellungen=" + string.Join("|", VideoDarstellung.Namen(VideoDarstellung.Laden()));
        }

        /// <summary>Welche Seite gerade offen ist, als knappe Zeile.</summary>
        internal string SteuerSeiteText
        {
            get
            {
                // Gives, for example, "info:leistung", or for other pages ":detail:" with the key,
                // ":community:" with the id, or ":galerie:" with the filter. An open detail takes
                // precedence over a community detail.
                return seite + (seite == "info" ? ":" + reiter : detail != null ? ":detail:" + detail.Schluessel
                    : (communityDetail != null ? ":community:" + communityDetail.Id : ":galerie:" + galerieFilter));
            }
        }

        internal string SteuerBildZeigen()
        {
            // Only an open image entry can be shown. After Abspielen, the reply checks whether
            // EigeneMedienApp runs that image's id, and adds videoHinweis on failure.
            if (detail == null || !detail.IstBild) return "kein-bild";
            Abspielen();
            return EigeneMedienApp.Laeuft(detail == null || detail.Bild == null ? null : detail.Bild.Id) ? "ok" : "fehler " + videoHinweis;
        }

        internal string SteuerEntfernen()
        {
            // Catalog entries cannot be removed this way, only own ones, and these are removed
            // without asking.
            if (detail == null || detail.Katalog) return "kein-eigenes";
            EigenesEntfernenOhneFrage(detail); return "ok";
        }

        /// <summary>Ein langer Text (Lizenz) zum Lesen in einem eigenen Fenster.</summary>
        private void TextZeigen(string titel, string text)
        {
            // The dialog is disposed when the using block ends, after ShowDialog returns.
            using (var d = new NtDialog(titel, 720, 560))
            {
                d.Add(new System.Windows.Forms.TextBox
                {
                    Multiline = true, ReadOnly = true, ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
                    Bounds = d.R(28, 64, 664, 410), Font = Draw.Schrift(9.5f, false),
                    BackColor = Farben.Karte2, ForeColor = Farben.Text, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
                    Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"), AccessibleName = titel
                });
                // The button only closes the dialog, and the using block then disposes it.
                d.Btn("Schließen", 28, 494, 150, true, delegate { d.Close(); }, 40);
                d.ShowDialog(this);
            }
        }

        /// <summary>Anzeigename eines eigenen Listeneintrags: gewählter Name vor dem Pfad.</summary>
        private static string LokalAnzeigeName(string pfad)
        {
            // An empty or null path gives an empty name without loading the settings.
            if (string.IsNullOrEmpty(pfad)) return "";
            // Settings are loaded on every call, and the path comparison ignores case.
            LokalEintrag le = System.Linq.Enumerable.FirstOrDefault(VideoBetrieb.Laden().Lokal, (x) => x != null && string.Equals(x.Pfad, pfad, StringComparison.OrdinalIgnoreCase));
            // A blank chosen name counts as no name, and OhnePruefPrefix(pfad) is used instead.
            return le != null && !string.IsNullOrWhiteSpace(le.Name) ? le.Name : OhnePruefPrefix(pfad);
        }
    }
}
