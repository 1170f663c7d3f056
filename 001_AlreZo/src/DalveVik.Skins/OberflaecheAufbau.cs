/*
 * Holds the fixed layout of the interface as string keys: the settings tabs with their display
 * texts, the controls of the video, image and gallery panels, which setting sits on which tab, and
 * the technical items. ReiterPruefen maps any tab id onto a known one, ReiterName reads its text
 * through the matching index, and Ort searches the lists in a fixed order to say where a setting
 * is shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DalveVik.Skins
{
    public static class OberflaecheAufbau
    {
        // ------------------------------------------------------------------
        // Reiter der Einstellungen
        // ------------------------------------------------------------------

        public static readonly string[] Reiter = new[]
            { "allgemein", "leistung", "desktop", "liste", "community", "info" };

        /// <summary>
        /// Matches Reiter by index; both arrays must keep the same order and length.
        /// </summary>
        public static readonly string[] ReiterText = new[]
            { "Allgemein", "Leistung", "Desktop", "Wiedergabeliste", "Community", "Info" };

        public static string ReiterName(string id)
        {
            // ReiterPruefen always returns an entry of Reiter, so the index is never -1.
            return ReiterText[Array.IndexOf(Reiter, ReiterPruefen(id))];
        }

        /// <summary>Unbekannte Reiter werden zu "allgemein"; "wiedergabeliste" und "playlist" zu "liste".</summary>
        public static string ReiterPruefen(string id)
        {
            // null becomes an empty string and then allgemein; " Playlist " becomes liste.
            string t = (id ?? "").Trim().ToLowerInvariant();
            if (t == "wiedergabeliste" || t == "playlist") t = "liste";
            return Array.IndexOf(Reiter, t) < 0 ? "allgemein" : t;
        }

        public static readonly string[] VideoPanel = new[]
        {
            "anpassung", "ausrichtung", "zoom", "position", "spiegeln", "tempo", "farbe",
            "lautstaerke", "stumm", "voreinstellungen", "standard",
        };

        /// <summary>
        /// Every key here also stands in VideoPanel, so Ort reports them as video.
        /// </summary>
        public static readonly string[] BildPanel = new[]
        {
            "anpassung", "ausrichtung", "zoom", "position", "spiegeln", "farbe",
            "voreinstellungen", "standard",
        };

        /// <summary>
        /// Inside this class the name Galerie refers to this array, not to the Galerie class.
        /// </summary>
        public static readonly string[] Galerie = new[]
        {
            "filter", "hinzufuegen", "teilen", "community-galerie", "community-melden",
            "herunterladen", "abspielen", "bild-zeigen", "entfernen",
        };

        // ------------------------------------------------------------------
        // Welche Einstellung in welchem Reiter steht
        // ------------------------------------------------------------------

        public static readonly Dictionary<string, string[]> Inhalt = new Dictionary<string, string[]>
        {
            ["allgemein"] = new[] { "autostart", "autoplay", "sprache", "tastenkuerzel" },
            ["leistung"] = new[] { "vollbild", "maximiert", "fokus", "tonandere", "akku", "bildschirmaus", "fps" },
            ["desktop"] = new[] { "symbole", "bildschirme" },
            ["liste"] = new[] { "lokal", "wiederholen", "intervall", "wechselrolle", "wechselpause", "katalogliste", "profil" },
            ["community"] = new[] { "community-anzeigen", "community-status", "community-regeln",
                                    "meine-geteilten", "zurueckziehen", "installations-id", "daten-loeschen" },
            ["info"] = new[] { "version", "katalog", "lizenz", "hilfe", "eigene-ablage", "erweitert" },
        };

        public static readonly string[] Technik = new[]
        {
            "quelle", "ausgabe", "cpu", "arbeitsspeicher", "journal", "messdetails", "rollen", "vorschaufenster", "playergruende",
        };

        /// <summary>Auf welchem Reiter die Einstellung steht; leer, wenn sie nirgends steht.</summary>
        public static string Ort(string einstellung)
        {
            // Panels are checked first, so a key in VideoPanel wins over any later list.
            if (Array.IndexOf(VideoPanel, einstellung) >= 0) return "video";
            if (Array.IndexOf(Galerie, einstellung) >= 0) return "galerie";
            // Each settings key stands under one tab, so the result is e.g. einstellungen/leistung
            // for fps.
            foreach (var r in Inhalt)
                if (Array.IndexOf(r.Value, einstellung) >= 0) return "einstellungen/" + r.Key;
            // Technical items sit under the erweitert entry of the info tab.
            if (Array.IndexOf(Technik, einstellung) >= 0) return "einstellungen/info/erweitert";
            // Unknown or null keys give an empty string.
            return "";
        }
    }
}
