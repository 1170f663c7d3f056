/*
 * Three small dialogs built on NtDialog's Lbl, Add, Btn and R helpers. Each one hands its result
 * back in public fields (Ok, Titel, Grund, Gewaehlt), which the caller reads after the dialog
 * closes. Abbrechen only closes, leaving Ok false and Gewaehlt empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    // Teilen: Titel und die Bestätigung der Rechte, bevor eine Datei in die Community geht.
    internal sealed class TeilenDialog : NtDialog
    {
        public bool Ok;
        public string Titel;

        public TeilenDialog(string titel) : base("In der Community teilen", 560, 350)
        {
            Lbl("Titel", 28, 60, 300, 22, 10, true);
            // A null title shows an empty field. Input length is capped at
            // CommunityRegeln.TitelMax.
            TextBox feld = Add(new TextBox { Bounds = R(28, 86, 504, 28), Text = titel ?? "", MaxLength = CommunityRegeln.TitelMax,
                Font = Draw.Schrift(10.5f), BackColor = Farben.Karte2, ForeColor = Farben.Text, BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = "Titel" });
            NtCheck rechte = Add(new NtCheck { Text = "Ich darf diese Datei teilen", Sub = CommunityRegeln.TextRechte, Bounds = R(26, 130, 510, 56) });
            Lbl(CommunityRegeln.HinweisVorher, 28, 196, 504, 44, 9, false, Farben.Akzent2);
            Label fehler = Lbl("", 28, 246, 504, 22, 9.5f, false, Farben.AkzentHell);
            Btn("Teilen", 28, 282, 160, true, delegate
            {
                // The title is checked first, and the rights checkbox only after the title passes,
                // so one message shows at a time. On an error the dialog stays open.
                string f = CommunityRegeln.TitelPruefen(feld.Text);
                if (f == null && !rechte.Checked) f = "Bitte bestätige, dass du diese Datei teilen darfst.";
                if (f != null) { fehler.Text = f; return; }
                // The stored title is trimmed, and only a successful Teilen sets Ok.
                Titel = feld.Text.Trim(); Ok = true; Close();
            }, 40);
            Btn("Abbrechen", 202, 282, 130, false, delegate { Close(); }, 40);
        }
    }

    // Melden: ein Beitrag der Community mit einem kurzen Grund.
    internal sealed class MeldenDialog : NtDialog
    {
        public bool Ok;
        public string Grund = "";

        public MeldenDialog(string titel) : base("Beitrag melden", 520, 300)
        {
            Lbl("„" + titel + "“ wird dem Team gemeldet. Was stimmt damit nicht?", 28, 60, 464, 44, 10, false, Farben.Text2);
            TextBox feld = Add(new TextBox { Bounds = R(28, 108, 464, 96), Multiline = true, MaxLength = CommunityRegeln.GrundMax,
                Font = Draw.Schrift(10f), BackColor = Farben.Karte2, ForeColor = Farben.Text, BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = "Grund" });
            // A reason is not required: an empty or whitespace-only reason is accepted and stored
            // trimmed.
            Btn("Melden", 28, 226, 160, true, delegate { Grund = feld.Text.Trim(); Ok = true; Close(); }, 40);
            Btn("Abbrechen", 202, 226, 130, false, delegate { Close(); }, 40);
        }
    }

    // Auswahl für die Playlist: je Kandidat (Schlüssel, Titel, Art) ein Häkchen. Was schon drin ist,
    // steht abgehakt und gesperrt da.
    internal sealed class PlaylistWahlDialog : NtDialog
    {
        /// <summary>
        /// Holds the keys (Item1) of the newly ticked candidates, in candidate order.
        /// </summary>
        public readonly List<string> Gewaehlt = new List<string>();

        public PlaylistWahlDialog(List<Tuple<string, string, string>> kandidaten, HashSet<string> vorhanden) : base("Zur Playlist hinzufügen", 620, 550)
        {
            Lbl("Welche Einträge sollen in die Playlist?", 28, 60, 560, 30, 13, true);
            var zeilen = new List<NtCheck>();
            if (kandidaten.Count == 0)
                Lbl("In der Galerie ist noch nichts, das in die Playlist passt.", 28, 100, 560, 24, 10, false, Farben.Text2);
            else
            {
                Panel rolle = Add(new Panel { Bounds = R(28, 100, 564, 356), AutoScroll = true, BackColor = Farben.Karte });
                // An error from DunkleLeisten is ignored, and the list works without it.
                try { Fenstermass.DunkleLeisten(rolle); } catch { }
                for (int i = 0; i < kandidaten.Count; i++)
                {
                    bool drin = vorhanden.Contains(kandidaten[i].Item1);
                    var c = new NtCheck { Text = kandidaten[i].Item2, Sub = kandidaten[i].Item3 + (drin ? " · schon in der Playlist" : ""),
                        Checked = drin, Enabled = !drin, Tag = kandidaten[i].Item1, Bounds = new Rectangle(P(8), P(8 + i * 50), P(520), P(46)) };
                    rolle.Controls.Add(c);
                    zeilen.Add(c);
                }
            }
            Btn("Hinzufügen", 28, 480, 160, true, delegate
            {
                // Only rows that are ticked and enabled are collected, so entries already in the
                // playlist (ticked but disabled) are not added again.
                foreach (NtCheck c in zeilen) if (c.Checked && c.Enabled) Gewaehlt.Add((string)c.Tag);
                Close();
            }, 40);
            Btn("Abbrechen", 202, 480, 130, false, delegate { Close(); }, 40);
        }
    }
}
