/*
 * Stateless helpers for everyday UI decisions. They check which pilot cells and jitter values are
 * accepted and whether a frame from a given epoch may be shown. They also give the one-word status
 * with its German reason and action lines, and the restore choice. Finally they parse measured
 * "BxH" sizes and fit a source into a client area with letterboxing. Every result depends only on
 * the arguments, so the helpers can be called from any thread.
 */
using System;
using System.Collections.Generic;

namespace DalveVik.Skins
{
    public static class Alltag
    {
        public const string RestoreSatz =
            "Der Hintergrund wurde seit der Übernahme geändert und bleibt. Nochmal Zurück zum Original setzt den gemerkten Stand.";

        public static bool PilotZelle(string name)
        {
            // An exact, case-sensitive match on four names; any other value, including null, is
            // false.
            return name == "kurz-640" || name == "kurz-4k"
                || name == "lang-640" || name == "lang-4k";
        }

        public static bool PilotJitter(int ms) { return ms == 0 || ms == 50 || ms == 100; }

        // Kopplung: nur die aktuelle Prozessepoche einer offenen Bildfolge malt.
        public static bool BildUebernehmen(int epoche, int letzteEpoche, int stoppEpoche, bool abbauOffen)
        {
            // Example: epoche 7 with letzte 7, stopp 6 and no open teardown gives true. With stopp
            // 7 the result is false, and epoch 0 is never taken.
            return epoche > 0 && epoche == letzteEpoche && epoche != stoppEpoche && !abbauOffen;
        }

        // First-frame-Strenge: Siegel- oder Stopp-Standbild ist nie eine Laufmeldung.
        public static bool BildSichtbar(int bildEpoche, int letzteEpoche, int stoppEpoche, bool abbauOffen, string art)
        {
            if (!BildUebernehmen(bildEpoche, letzteEpoche, stoppEpoche, abbauOffen)) return false;
            return art == "first-frame" || art == "present-epoche";
        }

        // Das eine Urteil in einem Wort, aller Grund in der Zeile darunter.
        public static string Haupt(bool rolleLebt, bool pausiert, string stand,
            bool bild = false, bool poster = false, bool jeGestartet = false)
        {
            // The order of checks gives the priority. With rolleLebt and pausiert set but stand
            // "EngineFehler", the result is still "Fehler".
            if (stand == "AbbauHaengt") return "Abbau unklar";
            if (stand == "EngineFehler") return "Fehler";
            if (rolleLebt && (pausiert || stand == "PausiertVorBild")) return "Pausiert";
            if (rolleLebt && bild) return "Läuft";
            if (rolleLebt) return "Initialisierung";
            if (poster) return "Standbild";
            if (jeGestartet) return "Gestoppt";
            return "Aus";
        }

        public static string GruendeKlar(IEnumerable<string> namen)
        {
            // A null, empty or all-blank list gives "Keine Pause". Entries are trimmed and mapped
            // through Klar, so ["Ton", " Fokus "] becomes "Pausiert wegen: Ton einer anderen App,
            // andere App im Vordergrund".
            if (namen == null) return "Keine Pause";
            List<string> gut = new List<string>();
            foreach (string roh in namen)
            {
                if (string.IsNullOrWhiteSpace(roh)) continue;
                gut.Add(Klar(roh.Trim()));
            }
            if (gut.Count == 0) return "Keine Pause";
            return "Pausiert wegen: " + string.Join(", ", gut);
        }

        public static string Klar(string name)
        {
            switch (name)
            {
                case "Nutzer": return "Dir";
                case "App": return "einer App";
                case "Vollbild": return "Vollbild";
                case "Maximiert": return "maximiertes Fenster";
                case "Fokus": return "andere App im Vordergrund";
                case "Ton": return "Ton einer anderen App";
                case "Energiesparen": return "Akku";
                case "Display aus": return "Bildschirm aus";
                case "Explorer": return "Explorer";
                case "Sitzung gesperrt": return "Sperre";
                case "Herunterfahren": return "Herunterfahren";
                case "Fehler": return "Fehler";
                // Unknown names pass through unchanged, so a new reason shows its raw name rather
                // than vanishing.
                default: return name;
            }
        }

        // Codes bleiben Linienvertrag, Worte sind Deutsch.
        public static string Handlung(string stand)
        {
            if (stand == "AbbauHaengt")
                return "Der vorherige Player ist nicht beendet. Es wurde nichts Neues gestartet. Warte, statt noch einmal zu starten.";
            if (stand == "KeinHardware")
                return "Diese Größe wird nicht still in Software dekodiert. Es wird nichts umgerechnet. Wähle eine kleinere bereits vorhandene Datei, oder lass es aus.";
            if (stand == "DateiFehler") return "Die Datei fehlt. Es wird keine andere Datei eingesetzt.";
            if (stand == "EngineFehler")
                return "Diese Datei lässt sich nicht abspielen: Format nicht unterstützt oder Datei beschädigt. Es läuft nichts Neues. MP4 mit H.264 funktioniert immer.";
            // Any other stand, including null, gets this generic sentence.
            return "Nicht gestartet. Es läuft nichts Neues.";
        }

        // Restore hat genau zwei Sätze und kein Drittes
        public static string Restore(bool gehoertUns, bool bestaetigt)
        {
            // Only two outcomes exist; either flag being true restores.
            return (gehoertUns || bestaetigt) ? "wiederherstellen" : "behalten";
        }

        // Gemessene Größe "BxH" in zwei Zahlen, sonst false (Lesung, kein Ergebnis)
        public static bool ParseGroesse(string text, out int breite, out int hoehe)
        {
            breite = 0; hoehe = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            int x = text.IndexOf('x');
            // The multiplication sign is tried only when no ASCII x is found at a position greater
            // than 0. A separator at index 0, as in "x480", fails.
            if (x <= 0) x = text.IndexOf('\u00D7');
            // A trailing separator fails. "640x480" gives 640 and 480 with true. "640x0" returns
            // false, yet breite keeps 640, because each TryParse writes its out value.
            if (x <= 0 || x >= text.Length - 1) return false;
            return int.TryParse(text.Substring(0, x), out breite)
                && int.TryParse(text.Substring(x + 1), out hoehe)
                && breite > 0 && hoehe > 0;
        }

        /// <summary>
        /// A rectangle in client coordinates; the default value, with Bekannt false and all sides
        /// 0, stands for unknown sizes.
        /// </summary>
        public struct Kasten
        {
            public int X, Y, B, H;
            public bool Bekannt;
        }

        // Einpassung N x M in j x k: ohne bekannte Quell- oder Clientgrösse ein leerer
        // Kasten (Unbekannt); sonst Streifen ohne Dehnung, beide Ränder gleich groß
        public static Kasten Letterbox(int quelleB, int quelleH, int clientB, int clientH)
        {
            if (quelleB <= 0 || quelleH <= 0 || clientB <= 0 || clientH <= 0)
                return new Kasten();
            // This is the height at full client width, computed in long so the product cannot
            // overflow int. Example: source 1920x1080 in a 1000x1000 client gives 1000*1080/1920 =
            // 562, which fits. The box is then Y = 219, B = 1000, H = 562.
            long eh = (long)clientB * quelleH / quelleB;
            if (eh <= clientH)
            {
                int h = (int)eh; if (h < 1) h = 1;
                return new Kasten { X = 0, Y = (clientH - h) / 2, B = clientB, H = h, Bekannt = true };
            }
            // Otherwise the box fills the height and is centered horizontally. Example: source
            // 1080x1920 in 1000x1000 gives b = 562 and X = 219. b is clamped to 1..clientB.
            int b = (int)((long)clientH * quelleB / quelleH);
            if (b < 1) b = 1; if (b > clientB) b = clientB;
            return new Kasten { X = (clientB - b) / 2, Y = 0, B = b, H = clientH, Bekannt = true };
        }
    }
}
