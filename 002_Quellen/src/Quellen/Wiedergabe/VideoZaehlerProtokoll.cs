/*
 * Turns one counter reading and its boundary into a single text line and back again. Zeile writes
 * the prefix ZAEHLER followed by key=value pairs separated by spaces. Lesen splits such a line on
 * spaces and collects the pairs. It then requires every key that Zeile writes, parses the numbers,
 * and only at the end assigns the reading to the boundary. The two methods stay in step only
 * through the key names, so a key renamed or added in one must be changed in the other.
 */
using System;
using System.Globalization;

namespace DalveVik.Skins
{
    public static class ZaehlerProtokoll
    {
        // Eine Zeile mit allen Werten eines Zählerstands und seiner Grenze.
        public static string Zeile(string id, string rolle, ZaehlerGrenze g)
        {
            // The reading fields come from s, while the two boundary numbers are read from g
            // itself.
            var s = g.Stand;
            return "ZAEHLER id=" + id + " rolle=" + rolle
                + " gueltig=" + (s.Gueltig ? "ja" : "nein")
                + " pid=" + s.Pid
                + " startTicks=" + s.StartTicks
                + " wandTicks=" + s.WandTicks
                + " wandFrequenz=" + s.WandFrequenz
                + " cpu100ns=" + s.Cpu100ns
                + " arbeit=" + s.ArbeitBytes
                + " privat=" + s.PrivatBytes
                + " phase=" + s.Phase
                + " phasenWechsel=" + s.PhasenWechsel
                + " epoche=" + s.Epoche
                + " read=" + s.ReadAnzahl
                + " present=" + s.PresentAnzahl
                + " grenzeAnfrage=" + g.AnfrageNr
                + " grenzePresent=" + g.PresentNr
                + " format=" + (string.IsNullOrEmpty(s.Format) ? "nicht-gelesen" : s.Format)
                + " quelleBreite=" + s.QuelleBreite
                + " quelleHoehe=" + s.QuelleHoehe
                + " ausgabeBreite=" + s.AusgabeBreite
                + " ausgabeHoehe=" + s.AusgabeHoehe
                + " stride=" + s.Stride;
        }

        // Eine fehlende Eigenschaft oder ein unlesbarer Wert ist kein Zähler.
        public static bool Lesen(string zeile, out string id, out string rolle, out ZaehlerGrenze g)
        {
            // The out parameters get defaults first, so every false return leaves them defined.
            id = "";
            rolle = "";
            g = new ZaehlerGrenze();
            if (string.IsNullOrEmpty(zeile)) return false;
            // Because the line is split on spaces, a value that contains a space breaks into
            // further tokens. A line therefore reads back only when id, rolle and format contain
            // no spaces.
            var teile = zeile.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length == 0 || teile[0] != "ZAEHLER") return false;
            var werte = new System.Collections.Generic.Dictionary<string, string>();
            for (int i = 1; i < teile.Length; i++)
            {
                int gleich = teile[i].IndexOf('=');
                // A token without '=', or one that starts with it, makes the whole line invalid. A
                // repeated key keeps its last value, and unknown keys are tolerated.
                if (gleich <= 0) return false;
                werte[teile[i].Substring(0, gleich)] = teile[i].Substring(gleich + 1);
            }
            string[] pflicht = { "id", "rolle", "gueltig", "pid", "startTicks",
                "wandTicks", "wandFrequenz", "cpu100ns", "arbeit", "privat", "phase",
                "phasenWechsel", "epoche", "read", "present", "grenzeAnfrage",
                "grenzePresent", "format", "quelleBreite", "quelleHoehe",
                "ausgabeBreite", "ausgabeHoehe", "stride" };
            // Every key that Zeile writes is mandatory, so a line with fewer fields is rejected.
            foreach (string k in pflicht) if (!werte.ContainsKey(k)) return false;
            id = werte["id"];
            rolle = werte["rolle"];
            // Only the exact lowercase words that Zeile writes are accepted.
            if (werte["gueltig"] != "ja" && werte["gueltig"] != "nein") return false;
            var s = new ZaehlerStand();
            s.Gueltig = werte["gueltig"] == "ja";
            // Mirrors Zeile, which writes nicht-gelesen for an empty format.
            s.Format = werte["format"] == "nicht-gelesen" ? "" : werte["format"];
            // Each number is parsed with the invariant culture. The first failure returns false
            // before g.Stand is assigned.
            if (!Lang(werte["pid"], out s.Pid)) return false;
            if (!Lang64(werte["startTicks"], out s.StartTicks)) return false;
            if (!Lang64(werte["wandTicks"], out s.WandTicks)) return false;
            if (!Lang64(werte["wandFrequenz"], out s.WandFrequenz)) return false;
            if (!Lang64(werte["cpu100ns"], out s.Cpu100ns)) return false;
            if (!Lang64(werte["arbeit"], out s.ArbeitBytes)) return false;
            if (!Lang64(werte["privat"], out s.PrivatBytes)) return false;
            if (!Lang(werte["phase"], out s.Phase)) return false;
            if (!Lang64(werte["phasenWechsel"], out s.PhasenWechsel)) return false;
            if (!Lang(werte["epoche"], out s.Epoche)) return false;
            if (!Lang(werte["read"], out s.ReadAnzahl)) return false;
            if (!Lang(werte["present"], out s.PresentAnzahl)) return false;
            if (!Lang(werte["grenzeAnfrage"], out g.AnfrageNr)) return false;
            if (!Lang(werte["grenzePresent"], out g.PresentNr)) return false;
            if (!Lang(werte["quelleBreite"], out s.QuelleBreite)) return false;
            if (!Lang(werte["quelleHoehe"], out s.QuelleHoehe)) return false;
            if (!Lang(werte["ausgabeBreite"], out s.AusgabeBreite)) return false;
            if (!Lang(werte["ausgabeHoehe"], out s.AusgabeHoehe)) return false;
            if (!Lang(werte["stride"], out s.Stride)) return false;
            g.Stand = s;
            // An empty id or rolle still fills the outputs, but the line is reported as not being
            // a counter.
            return id.Length > 0 && rolle.Length > 0;
        }

        static bool Lang(string text, out int wert)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, but no
            // thousands separators. A value outside the int range fails here, even if Zeile wrote
            // it.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out wert);
        }
        static bool Lang64(string text, out long wert)
        {
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out wert);
        }
    }
}
