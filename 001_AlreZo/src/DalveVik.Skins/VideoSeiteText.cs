/*
 * Builds the German status texts of the video page from plain values: role states, source and
 * output fields, proof wording, countdown, file title and time line. Nothing here reads the screen
 * or a player, so the same inputs always give the same text. Callers pass the selector strings
 * verfahren, bildArt and decoder, and an unmatched value falls to a neutral default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DalveVik.Skins
{
    /// <summary>Enthält nur reine Textfunktionen ohne Bildschirm und ohne Systembelegung.
    /// Damit lässt sich der Text unabhängig von laufendem Video oder Desktop absichern.</summary>
    public static class VideoSeiteText
    {
        public static string Zustand(bool vorschau, bool desktop, bool pausiert, bool bild = false, bool poster = false, bool jeGestartet = false, string stand = "")
            => Alltag.Haupt(vorschau || desktop, pausiert, stand, bild, poster, jeGestartet);

        public static string Rolle(bool lebt, bool pausiert, bool bild = false, bool abbau = false)
        {
            // During teardown only alive or not matters; pause and picture are ignored.
            if (abbau) return lebt ? "abbau" : "aus";
            if (!lebt) return "aus";
            if (pausiert) return "pausiert";
            if (bild) return "läuft";
            // A living, unpaused role without a picture is still initialising.
            return "initialisierung";
        }

        public static string QuelleFeld(string verfahren, int breite, int hoehe, string engineDecoder)
        {
            // Both sides must be positive, so 0×1080 reads as not read.
            string groesse = breite > 0 && hoehe > 0 ? (breite + "×" + hoehe) : "nicht gelesen";
            if (verfahren == "reader") return groesse + " · Reader, nicht die Engine";
            if (verfahren == "engine")
            {
                // Only an explicit software decoder is named. Any other value, including a
                // hardware name, shows as unknown.
                string dek = engineDecoder == "software" ? "Software, kein Hardwarebeleg" : "unbekannt";
                return groesse + " · Engine · " + dek;
            }
            return groesse;
        }

        public static string AusgabeFeld(int breite, int hoehe)
            => breite > 0 && hoehe > 0 ? (breite + "×" + hoehe) : "keine";

        /// <summary>
        /// Spells out what the picture proof rests on. The reader path accepts a present of this
        /// epoch, while the engine path accepts only FIRSTFRAMEREADY.
        /// </summary>
        public static string Nachweis(string verfahren, string bildArt, string decoder)
        {
            if (verfahren == "reader")
            {
                if (bildArt == "present-epoche")
                    return "Weg Reader. Nachweis ist ein Present dieser Epoche, kein FirstFrame und kein gesehenes Bild. gpu=nein.";
                return "Weg Reader. Noch kein Present dieser Epoche. gpu=nein.";
            }
            if (verfahren == "engine")
            {
                // Here unknown and software get their own texts, and any other decoder value reads
                // as not read, unlike in QuelleFeld.
                string dek = decoder == "unbekannt" ? "Decoder unbekannt, kein GPU-Beleg."
                    : decoder == "software" ? "Software, kein GPU-Beleg." : "Decoder nicht gelesen.";
                if (bildArt == "first-frame")
                    return "Weg Engine. Nachweis ist FIRSTFRAMEREADY dieser Epoche, kein gesehenes Bild. " + dek;
                // A Play event without a first frame keeps the engine on the waiting text.
                return "Weg Engine. Noch kein FIRSTFRAMEREADY. Play allein zählt nicht. " + dek;
            }
            if (verfahren == "standbild")
                return "Standbild. Keine Sichtprüfung und kein Beleg, dass der Hintergrund schwarz oder sichtbar ist.";
            return "Weg nicht gelesen.";
        }

        /// <summary>
        /// Short form of Nachweis for the role line. An unknown method gives an empty string, which
        /// RollenZeile then leaves out.
        /// </summary>
        public static string Kurz(string verfahren, string bildArt, string decoder)
        {
            if (verfahren == "reader")
            {
                if (bildArt == "present-epoche") return "Bild wird angezeigt (Reader).";
                return "Wartet auf das erste Bild.";
            }
            if (verfahren == "engine")
            {
                if (bildArt != "first-frame") return "Wartet auf das erste Bild.";
                return decoder == "software" ? "Bild wird angezeigt, Software-Decoder." : "Bild wird angezeigt.";
            }
            if (verfahren == "standbild") return "Standbild statt Video.";
            return "";
        }

        public static string RollenZeile(string desktop, string vorschau, string kurz)
        {
            string roh = "Desktop: " + desktop + "  ·  Vorschau: " + vorschau;
            // An empty kurz avoids a trailing separator.
            if (string.IsNullOrEmpty(kurz)) return roh;
            return roh + "  ·  " + kurz;
        }

        public static string Gruende(IEnumerable<string> namen)
        {
            // Null, empty and whitespace-only lists all read as no pause. Names are trimmed, so ["
            // akku ", "", "vollbild"] gives "Pause: akku, vollbild".
            if (namen == null) return "Keine Pause";
            var sauber = new List<string>();
            foreach (var n in namen)
                if (!string.IsNullOrWhiteSpace(n)) sauber.Add(n.Trim());
            if (sauber.Count == 0) return "Keine Pause";
            return "Pause: " + string.Join(", ", sauber);
        }

        /// <summary>Ohne Wechseltakt steht nie eine nächste Uhr, sondern der wörtliche Auslauf.</summary>
        public static string Uhr(int sekunden, long faelligTicks, DateTime jetzt, bool pausiert)
        {
            // Zero or a negative interval means no rotation. Without a due time, the plain
            // interval is shown.
            if (sekunden <= 0) return "Wechsel aus";
            if (faelligTicks <= 0) return "Wechsel alle " + sekunden + " s";
            // The due time is rebuilt from raw ticks with Kind Unspecified, so the subtraction
            // compares raw ticks with jetzt.
            var frist = new DateTime(faelligTicks);
            var rest = frist - jetzt;
            if (rest.TotalSeconds > 0)
            {
                // Rounding up keeps 0.2 s left at 0:01 instead of 0:00. For example, 125.3 s
                // becomes 126 and reads 2:06.
                int s = (int)Math.Ceiling(rest.TotalSeconds);
                string basis = "Nächster Wechsel in " + (s / 60) + ":" + (s % 60).ToString("00");
                return pausiert ? basis + ", Pause hält" : basis;
            }
            // Once the change is due, a pause is named as the reason nothing has changed.
            return pausiert ? "Fällig, Pause hält den Wechsel" : "Fällig";
        }

        /// <summary>Namen werden in reiner Sicht von allen Pfadformen bereinigt: Vorwärts- und
        /// Rückwärtsstrich gelten gleich, der letzte Name ist der Dateikopf. Laufende Datei geht
        /// vor der nächsten Auswahl, damit niemand die falsche Folie liest.</summary>
        public static string DateiTitel(bool rolleLebt, string indexPfad, string gewaehltPfad)
        {
            // A running role shows the file from the index, not the new selection, so the title
            // matches what is playing.
            if (rolleLebt)
            {
                string lauf = Dateiname(indexPfad);
                return lauf.Length > 0 ? lauf : "Keine laufende Datei";
            }
            string nachher = Dateiname(gewaehltPfad);
            return nachher.Length > 0 ? nachher : "Keine Datei";
        }

        /// <summary>Ohne Dauer bleibt die Zeit ebenso offen wie ohne Position.</summary>
        public static string ZeitZeile(string position, string dauer)
        {
            bool hatPos = ZeitGelesen(position);
            bool hatDauer = ZeitGelesen(dauer);
            if (hatPos && hatDauer) return "Position " + position + " s von " + dauer + " s, vom Decoder";
            if (hatPos) return "Position " + position + " s, Dauer nicht gelesen";
            if (hatDauer) return "Dauer " + dauer + " s, Position nicht gelesen";
            return "Position nicht gelesen";
        }

        public static bool ZeitGelesen(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (text == "nicht-gelesen" || text == "nicht-verfuegbar" || text == "unplausibel") return false;
            double wert;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out wert)) return false;
            // Accepts values from 0 up to just under 86400 seconds. Parsing uses the invariant
            // culture, so "12.5" passes and "12,5" does not.
            return wert >= 0 && wert < 86400;
        }

        private static string Dateiname(string roh)
        {
            if (string.IsNullOrWhiteSpace(roh)) return "";
            // Trims, then turns slashes into backslashes so both separators split. "a/b\c.mp4"
            // gives "c.mp4", and a path ending in a separator gives an empty name.
            string normiert = roh.Trim().Replace('/', '\\');
            int kopf = normiert.LastIndexOf('\\');
            return kopf >= 0 ? normiert.Substring(kopf + 1) : normiert;
        }

        /// <summary>Ziel eines Stoppknopfs.</summary>
        public static string StoppZiel(string knopf)
        {
            // Unknown button names yield "unbekannt" instead of a default target.
            if (knopf == "vorschau" || knopf == "desktop") return "nur-" + knopf;
            if (knopf == "beide") return "vorschau-und-desktop";
            return "unbekannt";
        }
    }
}
