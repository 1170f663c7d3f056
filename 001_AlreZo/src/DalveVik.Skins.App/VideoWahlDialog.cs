/*
 * Lists the versions of a video skin and lets the user pick one. A suggestion based on the largest
 * monitor edge is shown only as text and is never preselected. Versions that cannot be loaded
 * appear as plain labels and the others as radio-style entries. Bestaetigen returns the clicked
 * version through Ok, FassungId and AkkuPause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    // Auswahl einer Videofassung nach Aufloesung, Dateigroesse und Kompatibilitaet.
    // Der Vorschlag ist nur ein Hinweis: geladen wird nur die angeklickte Fassung.
    internal sealed class VideoWahlDialog : NtDialog
    {
        public bool Ok;
        public string FassungId;
        /// <summary>
        /// Keeps its default of true unless a version is confirmed.
        /// </summary>
        public bool AkkuPause = true;
        NtCheck akku;
        Label fehlt;
        readonly List<NtCheck> zeilen = new List<NtCheck>();

        public VideoWahlDialog(KatalogSkin s) : base("Auflösung wählen", 680, 640)
        {
            var fassungen = VideoKatalog.Waehlbare(s);
            int groesste = 0;
            // Longest edge of any monitor; stays 0 if the screens cannot be queried.
            try { groesste = System.Windows.Forms.Screen.AllScreens.Max(x => Math.Max(x.Bounds.Width, x.Bounds.Height)); }
            catch { }
            var vorschlag = VideoAuswahl.Vorschlag(fassungen, groesste);

            Lbl("Nur die angeklickte Fassung wird geladen. Die Miniatur bleibt das kleine Vorschaubild.", 28, 52, 620, 36, 10, false, Farben.Text2);
            string hinweis = vorschlag == null ? "Kein automatischer Vorschlag. 8K und Level 6.0 werden nicht ausgewählt."
                : "Hinweis, noch kein Download: " + (vorschlag.Name ?? vorschlag.Id) + " liegt in der kleinen dokumentierten Stufe. Du musst sie selbst anklicken.";
            Lbl(hinweis, 28, 88, 620, 40, 9, false, Farben.Akzent2);

            int n = 0;
            foreach (var f in fassungen)
            {
                var b = VideoKompat.Bewerten(f);
                string zeile = (f.Name ?? f.Id) + "  " + f.Breite + "×" + f.Hoehe + "  " + VideoAuswahl.Groesse(f.Bytes);
                string ton = (f.Codec ?? "?") + " " + f.Profil + " " + f.Level + (f.Fps > 0 ? ", " + f.Fps + " fps" : "") + ". " + b.Text;
                // Versions that cannot be loaded still take a row but cannot be selected.
                if (!VideoAuswahl.Ladbar(f))
                {
                    Lbl(zeile + "  wird nicht geladen. " + ton, 28, 136 + n * 58, 620, 50, 9, false, Farben.Text2);
                    n++; continue;
                }
                var c = Add(new NtCheck { Rund = true, Text = zeile, Sub = ton,
                    Bounds = R(24, 136 + n * 58, 630, 54), Tag = f });
                // Clicking one entry unchecks all others.
                c.Click += delegate { foreach (NtCheck x in zeilen) x.Checked = object.ReferenceEquals(x, c); };
                zeilen.Add(c); n++;
            }
            // With no rows at all, the controls still sit one row below the start of the list.
            int unten = 136 + Math.Max(n, 1) * 58;
            akku = Add(new NtCheck { Text = "Auf Akku und im Energiesparen pausieren", Checked = true,
                Bounds = R(24, unten, 420, 28) });
            Btn("Diese Fassung laden", 24, unten + 40, 220, true,
                delegate { Bestaetigen(); }, 40).Focus();
            Btn("Abbrechen", 258, unten + 40, 130, false, delegate { Close(); }, 40);
        }

        void Bestaetigen()
        {
            var c = zeilen.FirstOrDefault(x => x.Checked);
            if (c == null)
            {
                // The hint label is created once, on the first attempt without a selection.
                if (fehlt == null) fehlt = Lbl("Bitte eine Auflösung anklicken. Es wird nichts geladen.", 390, 496, 260, 40, 9, false, Farben.AkzentHell);
                return;
            }
            FassungId = ((VideoFassungKatalog)c.Tag).Id;
            AkkuPause = akku.Checked;
            Ok = true; Close();
        }
    }
}
