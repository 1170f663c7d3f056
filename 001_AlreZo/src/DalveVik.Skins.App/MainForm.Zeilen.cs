/*
 * Part of the main form that refreshes the bottom bar from the playback state, plus small nested
 * data holders and a layout helper. LeisteAktualisieren reads the custom images, the video and
 * scene state, and the catalog to build the status text and the pause button, then refreshes every
 * gallery tile. Zeilen stacks controls vertically in card panels using two cursors: y on the host
 * and ky inside the current card. Each card must be opened with Gruppe before any row method and
 * closed with Ende, because Ende clears the card reference.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    internal sealed partial class MainForm : NtFenster
    {
        /// <summary>
        /// The status text is chosen in this order: a pending videoHinweis, then a video running on
        /// the desktop or preview, then a custom image on the desktop, then the idle message. A
        /// control that is null or disposed is skipped.
        /// </summary>
        void LeisteAktualisieren(string haupt, bool vor, bool desk, bool pause, SkinZustand z)
        {
            var bilder = EigeneMedien.Laden();
            var bild = bilder.Aktiv == null ? null : bilder.Bilder.FirstOrDefault(x => x.Id == bilder.Aktiv);
            // An image counts as running only when the scene host window is open and the current
            // scene id is "eigenes-bild".
            bool bildLaeuft = bild != null && SzeneFensterHost.Offen && SzeneLauf.Id == "eigenes-bild";
            if (leisteStatus != null && !leisteStatus.IsDisposed)
            {
                var laufend = VideoLauf.LaufendeDatei;
                // The catalog title is used only when an active video id exists and the current
                // display starts with "katalog:". If the catalog is null or has no match, the raw
                // id is shown instead. Without desktop or preview the name stays empty.
                string name = (desk || vor)
                    ? ((z != null && !string.IsNullOrEmpty(z.AktivVideo)
                        && VideoDarstellung.Laufend.StartsWith("katalog:"))
                        ? (katalog?.Skins.FirstOrDefault(k => k.Id == z.AktivVideo)?.Titel ?? z.AktivVideo)
                        : LokalAnzeigeName(laufend))
                    : "";
                // Example: pause true, only desk, name "X" gives "Pausiert: X · Desktop". Both
                // desk and vor give the suffix " · Desktop und Vorschau".
                string daten = !string.IsNullOrEmpty(videoHinweis) ? videoHinweis
                    : ((desk || vor)
                        ? ((pause ? "Pausiert: " : "Läuft: ") + name
                            + ((desk && vor) ? " · Desktop und Vorschau" : desk ? " · Desktop" : " · Vorschaufenster"))
                        : (bildLaeuft ? "Bild auf dem Desktop: " + bild.Name
                            : "Kein Hintergrund aktiv. Ein Video oder Bild antippen und abspielen."));
                // Die Leiste zeigt nur noch, was ist – die Erklärung steckt
                // ausschließlich im sichtbaren Text (Screenreader melden ihn).
                if (leisteStatus.Text != daten) { leisteStatus.Text = daten; leisteStatus.AccessibleName = daten; }
                // An amber tone marks a pending hint, the accent colour marks anything playing,
                // and the secondary text colour means idle.
                leisteStatus.ForeColor = !string.IsNullOrEmpty(videoHinweis)
                    ? Color.FromArgb(255, 214, 120)
                    : ((desk || vor || bildLaeuft) ? Farben.Akzent2 : Farben.Text2);
            }
            if (leistePause != null && !leistePause.IsDisposed)
            {
                string pt = VideoLauf.NutzerPausiert ? "Weiter" : "Pause";
                // Text and AccessibleName are written only when the label changes, and Invalidate
                // requests a repaint for the new caption.
                if (leistePause.Text != pt) { leistePause.Text = pt; leistePause.AccessibleName = pt; leistePause.Invalidate(); }
                // The button also stays enabled while the user has paused, so "Weiter" remains
                // clickable when nothing reports as playing.
                leistePause.Enabled = desk || vor || VideoLauf.NutzerPausiert;
            }
            foreach (var k in kacheln)
                if (k.Daten is GalerieEintrag g && !k.IsDisposed) KachelLaeuft(k, g);
        }

        static readonly string[] AbbruchRollen = { "", "desktop", "vorschau" };
        /// <summary>
        /// Started once at type initialization, so it measures time since this class was first
        /// used.
        /// </summary>
        static readonly Stopwatch abbruchUhr = Stopwatch.StartNew();

        private sealed class MeinEintrag
        {
            public readonly CommunityUpload U;
            public MeinEintrag(CommunityUpload u) { U = u; }
            /// <summary>
            /// The creation time is shown only when Erstellt is positive. It is read as Unix
            /// seconds and converted to local time.
            /// </summary>
            public override string ToString() =>
                U.Titel + "   ·   " + (U.Typ == "video" ? "Video" : "Bild")
                + "   ·   " + CommunityRegeln.Badge(U.Status, U.Grund)
                + (U.Erstellt > 0 ? "   ·   " + DateTimeOffset.FromUnixTimeSeconds(U.Erstellt).ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "");
        }

        private sealed class ReparaturNeustart
        {
            public string Pfad, SkinId, Quelle;
            public DateTime Zeit;
        }

        /// <summary>
        /// Only some of Skin, Inst, Lokal and Bild are set, depending on where the tile's content
        /// came from.
        /// </summary>
        private sealed class GalerieEintrag
        {
            public string Schluessel, Titel, Pfad, Herkunft;
            public bool Katalog, Geladen, Fehlt;
            public KatalogSkin Skin;          // Katalog-Eintrag
            public InstSkin Inst;              // bereits geladene Skins
            public LokalEintrag Lokal;         // vom Gerät gewählte Dateien
            public EigenesBild Bild;           // eigene Bilder
            public bool IstBild => Bild != null;
            /// <summary>
            /// Skin takes precedence, and Inst is checked only when Skin is null. Both must be of
            /// type "wallpaper" on a catalog entry.
            /// </summary>
            public bool KatalogBild => Katalog && (
                (Skin != null && Skin.Typ == "wallpaper")
                || (Skin == null && Inst != null && Inst.Typ == "wallpaper"));
        }

        private sealed class Zeilen
        {
            private readonly MainForm f; private readonly Control host;
            private Panel karte; private float y, ky; private readonly float breite;
            /// <summary>
            /// The first card starts 4 units below the host's top.
            /// </summary>
            public Zeilen(MainForm f, Control host, float breite) { this.f = f; this.host = host; this.breite = breite; y = 4; }
            public float Y => y;
            /// <summary>
            /// Usable width inside a card after the 18-unit margins on both sides.
            /// </summary>
            public float Innen => breite - 36;

            public Panel Gruppe(string titel, string unter = null)
            {
                // The height of 100 is provisional; Ende replaces it with the measured content
                // height.
                karte = f.Karte(host, 0, y, breite, 100);
                ky = 14;
                f.Absatz(karte, titel, 18, ky, breite - 36, 11.5f, true, Farben.Text);
                ky += 28;
                if (!string.IsNullOrEmpty(unter))
                {
                    var u = f.Absatz(karte, unter, 18, ky, breite - 36, 8.5f, false, Farben.Text2);
                    ky += f.Hoch(u) + 8;
                }
                return karte;
            }
            /// <summary>
            /// Adds bottom padding, sizes the card through f.P, moves y past the card plus a
            /// 14-unit gap, and drops the card.
            /// </summary>
            public void Ende() { ky += 6; karte.Height = f.P(ky); y += ky + 14; karte = null; }

            /// <summary>
            /// Text width is breite − 36 − rechtsBreite − 24. The returned x puts the right-hand
            /// control flush with the right margin. Example: breite 600 and rechtsBreite 110 give a
            /// block of 430 and x = 472, so the control ends at 582.
            /// </summary>
            private float Links(string titel, string hinweis, float rechtsBreite, out float hoehe, out Label titelLbl)
            {
                float block = breite - 36 - rechtsBreite - 24;
                titelLbl = f.Absatz(karte, titel, 18, ky + 4, block, 10, false, Farben.Text);
                hoehe = f.Hoch(titelLbl) + 4;
                if (!string.IsNullOrEmpty(hinweis))
                {
                    var h = f.Absatz(karte, hinweis, 18, ky + 4 + hoehe, block, 8.5f, false, Farben.Text2);
                    hoehe += f.Hoch(h);
                }
                return breite - 18 - rechtsBreite;
            }

            public NtSchalter Schalter(string titel, string hinweis, bool wert, Action<bool> geaendert)
                => Schalter(titel, hinweis, wert, geaendert, out var _);
            public NtSchalter Schalter(string titel, string hinweis, bool wert, Action<bool> geaendert, out Label titelLbl)
            {
                float hoehe;
                float rechts = Links(titel, hinweis, 110, out hoehe, out titelLbl);
                var s = f.Schalter(karte, titel, rechts, ky, 110, wert);
                s.AccessibleDescription = hinweis;
                if (geaendert != null) s.CheckedChanged += (o, e) => geaendert(s.Checked);
                // A row is at least 34 high even if the text is shorter, followed by a 12-unit
                // gap.
                ky += Math.Max(hoehe, 34) + 12;
                return s;
            }

            public NtWahl Wahl(string titel, string hinweis, string[] texte, int index, Action<int> geaendert)
            {
                float hoehe;
                Label l;
                float rechts = Links(titel, hinweis, 300, out hoehe, out l);
                var w = f.Wahl(karte, rechts, ky, 300, texte, index, titel);
                w.AccessibleDescription = hinweis;
                if (geaendert != null) w.SelectedIndexChanged += (o, e) => geaendert(w.SelectedIndex);
                ky += Math.Max(hoehe, 36) + 12;
                return w;
            }

            public NtRegler Regler(string titel, string hinweis, int min, int max, int schritt, int std, int wert,
                Func<int, string> format, Action<int> uebernommen)
            {
                float hoehe;
                Label l;
                float rechts = Links(titel, hinweis, 340, out hoehe, out l);
                // The slider gets an empty caption and sits 6 units higher; its title is exposed
                // only through AccessibleName.
                var r = f.Regler(karte, "", rechts, ky - 6, 340, min, max, schritt, std, wert, format);
                r.AccessibleName = titel;
                r.AccessibleDescription = hinweis;
                // The callback runs on Uebernommen, not on every intermediate value.
                if (uebernommen != null) r.Uebernommen += (o, e) => uebernommen(r.Wert);
                ky += Math.Max(hoehe, 44) + 12;
                return r;
            }

            /// <summary>
            /// Buttons are laid out left to right, each shifted by its measured width plus 10. The
            /// row never wraps and always advances ky by 46, however many buttons there are.
            /// </summary>
            public void Knoepfe(params Tuple<string, bool, Action, string>[] k)
            {
                float x = 18;
                foreach (var e in k)
                {
                    var b = f.Knopf(karte, e.Item1, x, ky, 110, e.Item2, e.Item3, 34, e.Item4);
                    x += f.BreiteVon(b) + 10;
                }
                ky += 46;
            }

            public Label Text(string text, Color farbe, float size = 9f)
            {
                var l = f.Absatz(karte, text, 18, ky, breite - 36, size, false, farbe);
                ky += f.Hoch(l) + 8;
                return l;
            }

            public Label Wert(string titel, string wert)
            {
                f.Absatz(karte, titel, 18, ky, 200, 9f, false, Farben.Text2);
                // The value column starts at 230, just past the 200-wide title column, and the row
                // is at least 20 high.
                var w = f.Absatz(karte, wert, 230, ky, breite - 248, 9.5f, false, Farben.Text);
                ky += Math.Max(f.Hoch(w), 20) + 4;
                return w;
            }

            /// <summary>
            /// The control is not measured, so the caller's hoehe alone decides how far ky
            /// advances.
            /// </summary>
            public T Frei<T>(T c, float hoehe) where T : Control
            {
                c.Location = new Point(f.P(18), f.P(ky));
                karte.Controls.Add(c);
                ky += hoehe + 10;
                return c;
            }
        }
    }
}
