/*
 * Builds the apply dialog for one installed skin and picks one of four pages from the skin type:
 * icons, cursor, video, or, for any other type, an image choice with preview. Each page adds its
 * own controls and its own Anwenden button, while Abbrechen only closes. The caller reads Ok and
 * then Optionen for icons or BildId for image and video; these are set only when that page's
 * Anwenden handler succeeds. The image page shares the bilder list, vorschau and vorschauOrdner
 * with Waehlen, which keeps one entry checked and reloads the preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    // Anwenden: Dialog fuer einen installierten Skin. Je nach Typ zeigt er die
    // Auswahl fuer Icons, Mauszeiger, Video oder die Bildauswahl mit Vorschau.
    internal sealed class AnwendenDialog : NtDialog
    {
        /// <summary>
        /// Stays false unless a page's Anwenden handler completes; closing the dialog any other way
        /// leaves it false.
        /// </summary>
        public bool Ok;
        public IconOptionen Optionen;
        public string BildId;
        NtCheck chkDesktop, chkDrives;
        readonly List<NtCheck> ordner = new List<NtCheck>();
        readonly List<NtCheck> bilder = new List<NtCheck>();
        PictureBox vorschau;
        string vorschauOrdner;

        public AnwendenDialog(InstSkin s, SkinZustand z) : base(s.Titel + " anwenden", 620, 520)
        {
            // Types are compared exactly, so any value other than these three falls through to the
            // image page.
            if (s.Typ == "icons") { IconsSeite(z); return; }
            if (s.Typ == "cursor") { ZeigerSeite(s); return; }
            if (s.Typ == "video") { VideoSeite(s); return; }
            BilderSeite(s, z);
        }

        void IconsSeite(SkinZustand z)
        {
            var o = z.IconOpt ?? new IconOptionen();
            // Fresh-install case: no icon skin is active and no folder choices are saved, so
            // folders are preselected unless they are synced.
            bool inst = z.AktivIcons == null && o.Ordner.Count == 0;

            Lbl("Was soll sich ändern?", 28, 60, 560, 30, 15, true);

            chkDesktop = Add(new NtCheck { Text = "Desktopsymbole",
                Sub = "Dieser PC, Papierkorb, Netzwerk, Benutzerordner",
                Checked = o.Desktop, Bounds = R(30, 100, 540, 46) });

            Lbl("Ordner", 30, 156, 200, 22, 10, true);
            var wurzeln = Sync.Wurzeln();
            // anbieter holds the single provider name while every synced folder shares it, and
            // switches to the generic plural wording as soon as two providers differ.
            var abgeglichen = new List<string>(); string anbieter = null;
            for (int i = 0; i < IconSkin.SuggestedFolders.Length; i++)
            {
                var f = IconSkin.SuggestedFolders[i];
                // A null d is treated as a folder that is not synced.
                string pfad = IconSkin.SuggestedPath(f), d = Sync.Dienst(pfad, wurzeln);
                if (d != null) { abgeglichen.Add(f[1]); anbieter = anbieter == null || anbieter == d ? d : "Cloud Diensten"; }
                // Preselected on a fresh install when not synced, or when the saved options
                // already hold the same path, compared case-insensitively.
                bool vor = (inst && d == null) || o.Ordner.Any(x => string.Equals(x.Path, pfad, StringComparison.OrdinalIgnoreCase));
                // Entries fill columns of three rows: i=4 gives column 1 at x=310 and row 1 at
                // y=210. A folder without a path is shown disabled and unchecked, and Tag keeps
                // the folder array for IconsOk.
                ordner.Add(Add(new NtCheck { Text = f[1] + (d != null ? " (" + (d == "einem Cloud Dienst" ? "Cloud" : d) + ")" : ""),
                    Checked = pfad != null && vor, Enabled = pfad != null,
                    Bounds = R(30 + (i / 3) * 280, 182 + (i % 3) * 28, 270, 26), Tag = f }));
            }
            int y = 268;
            // The sync warning takes 48 pixels; without it only 12 are added, so the drive option
            // moves up.
            if (abgeglichen.Count > 0)
            {
                Lbl(string.Join(", ", abgeglichen) + (abgeglichen.Count == 1 ? " liegt" : " liegen") + " in " + anbieter +
                    ". Die Ordnersymbole würden auf deine anderen Geräte übertragen und dort nicht passen. Darum " +
                    (abgeglichen.Count == 1 ? "ist dieser Ordner" : "sind diese Ordner") + " nicht vorausgewählt.",
                    30, y, 560, 44, 9, false, Color.FromArgb(255, 214, 120));
                y += 48;
            }
            else y += 12;

            chkDrives = Add(new NtCheck { Text = "Laufwerke", Sub = "Windows fragt dafür einmal nach Administratorrechten. Gilt für alle Benutzer.",
                Checked = o.Laufwerke, Bounds = R(30, y, 560, 46) });

            Lbl("Es ist immer nur ein Icon Skin aktiv. Ein anderer aktiver Icon Skin wird vorher sauber zurückgenommen. Mit " +
                "Zurück zum Original ist alles wieder wie vor DalveVik.", 30, y + 56, 560, 56, 9, false, Farben.Akzent2);

            Btn("Anwenden", 28, 446, 160, true, (a, b) => IconsOk(), 40).Focus();
            Btn("Abbrechen", 202, 446, 130, false, (a, b) => Close(), 40);
        }

        void IconsOk()
        {
            var o = new IconOptionen { Desktop = chkDesktop.Checked, Laufwerke = chkDrives.Checked };
            // Disabled entries are skipped even when checked. The path is resolved again, and a
            // null result drops the folder.
            foreach (var c in ordner.Where(c => c.Checked && c.Enabled))
            {
                var f = (string[])c.Tag; string pfad = IconSkin.SuggestedPath(f);
                if (pfad != null) o.Ordner.Add(new FolderChoice { Path = pfad, Motif = f[3] });
            }
            // With nothing chosen, a hint is shown and the dialog stays open with Ok still false.
            if (!o.Desktop && o.Ordner.Count == 0 && !o.Laufwerke)
            {
                Lbl("Bitte mindestens ein Häkchen setzen.", 350, 456, 240, 22, 9.5f, false, Farben.AkzentHell);
                return;
            }
            Optionen = o; Ok = true; Close();
        }

        void BilderSeite(InstSkin s, SkinZustand z)
        {
            // Must be set before Waehlen runs, because preview paths are resolved against this
            // folder.
            vorschauOrdner = s.Ordner;
            PaketInhalt paket = Pakete.Lesen(s.Ordner);
            Lbl("Welches Bild soll es sein?", 28, 60, 560, 30, 15, true);
            int y = 104; int n = 0;
            foreach (BildEintrag b in paket.Bilder)
            {
                NtCheck c = Add(new NtCheck { Rund = true, Text = b.Name,
                    Sub = string.Join(", ", b.Fassungen.Select(f => f.Breite + "x" + f.Hoehe)),
                    Bounds = R(30, y + n * 54, 230, 48), Tag = b });
                c.Click += delegate { Waehlen(c); };
                bilder.Add(c); n++;
            }
            // Created before the preselection below, since Waehlen writes the preview into it.
            vorschau = Add(new PictureBox { Bounds = R(280, 104, 310, 175), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Farben.Karte });

            // Preselects the entry whose id matches the current background image, otherwise the
            // first one. With no images nothing is selected, and Anwenden then does nothing.
            NtCheck vor = bilder.FirstOrDefault(c => ((BildEintrag)c.Tag).Id == z.HintergrundBild) ?? bilder.FirstOrDefault();
            if (vor != null) Waehlen(vor);
            Lbl("Das Bild füllt jeden Monitor. Dein bisheriger Hintergrund wird gemerkt und kommt mit " +
                "Zurück zum Original wieder.", 30, 380, 560, 44, 9, false, Farben.Akzent2);

            Btn("Anwenden", 28, 446, 160, true, delegate
            {
                var c = bilder.FirstOrDefault(x => x.Checked);
                if (c == null) return;
                BildId = ((BildEintrag)c.Tag).Id; Ok = true; Close();
            }, 40).Focus();
            Btn("Abbrechen", 202, 446, 130, false, (a, b) => Close(), 40);
        }

        void VideoSeite(InstSkin s)
        {
            Lbl("Gewählte Videofassung anwenden", 28, 60, 560, 30, 15, true);
            Lbl("Stumm und in einer Schleife, hinter den Desktopsymbolen. Die Bildrate kommt aus der Datei. Ein FPS-Regler entlastet den Decoder nicht.", 30, 104, 560, 60, 10, false, Farben.Text2);
            Lbl("Vollbild, Windows-Sperre, ausgeschalteter Bildschirm und Energiesparen pausieren unabhängig voneinander. Weiter geht es erst, wenn alle Gründe weg sind. 8K und Level 6.0 sind nicht zugesagt.", 30, 180, 560, 70, 10, false, Farben.Text2);
            Lbl("Ausschalten oder ein Fehler stellt den vorherigen Hintergrund wieder her, wenn er geändert wurde. Icons und Mauszeiger bleiben unberührt.", 30, 360, 560, 50, 9, false, Farben.Akzent2);
            // The video page returns the skin's version id through BildId.
            Btn("Anwenden", 28, 446, 160, true, delegate { BildId = s.FassungId; Ok = true; Close(); }, 40).Focus();
            Btn("Abbrechen", 202, 446, 130, false, (a, b) => Close(), 40);
        }

        void ZeigerSeite(InstSkin s)
        {
            // Number of cursor roles in the package; 0 when the package or its role list is
            // missing.
            int n = Pakete.Lesen(s.Ordner)?.Rollen?.Count ?? 0;
            Lbl("Neue Mauszeiger für Windows", 28, 60, 560, 30, 15, true);
            Lbl(n + " Zeiger für dein Benutzerkonto, zum Beispiel Normal, Text, Link, Beschäftigt und Größe ändern. Es ist immer nur ein Mauszeiger Skin aktiv.",
                30, 104, 560, 50, 10, false, Farben.Text2);
            Lbl("Deine Zeigergröße aus den Windows Einstellungen bleibt, wie sie ist. Die Zeiger sind bis 128 Pixel groß und bleiben auch bei hoher Skalierung scharf.",
                30, 166, 560, 50, 10, false, Farben.Text2);
            Lbl("Deine bisherigen Mauszeiger werden gemerkt und kommen mit Ausschalten oder Zurück zum Original genau so wieder. Adminrechte braucht es dafür nicht.",
                30, 380, 560, 44, 9, false, Farben.Akzent2);
            Btn("Anwenden", 28, 446, 160, true, delegate { Ok = true; Close(); }, 40).Focus();
            Btn("Abbrechen", 202, 446, 130, false, (a, b) => Close(), 40);
        }

        void Waehlen(NtCheck c)
        {
            // Radio behaviour: only the clicked entry stays checked.
            foreach (NtCheck x in bilder) x.Checked = object.ReferenceEquals(x, c);
            // The preview is loaded from the version with the smallest width.
            var f = ((BildEintrag)c.Tag).Fassungen.OrderBy(x => x.Breite).First();
            try
            {
                // Package paths use forward slashes and are turned into Windows separators before
                // joining with the skin folder. A load error is only logged and leaves the
                // previous preview in place.
                using (Image frisch = Image.FromFile(System.IO.Path.Combine(vorschauOrdner, f.Pfad.Replace('/', '\\'))))
                {
                    if (vorschau.Image != null) vorschau.Image.Dispose();
                    // The file image is redrawn into a new bitmap at preview size, so the file is
                    // released once frisch is disposed. The old preview bitmap is disposed before
                    // it is replaced.
                    vorschau.Image = new Bitmap(frisch, P(310), P(175));
                }
            }
            catch (Exception e) { Log.Schreiben("Vorschau: " + e.Message); }
        }
    }
}
