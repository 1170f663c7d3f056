/*
 * Defines a snapshot of process and video counters and a one-line text form for it, so snapshots
 * can be written to a log and read back. Zeile writes space-separated key=value pairs after the
 * word ZAEHLER. Lesen splits such a line, requires every key that Zeile writes, and parses numbers
 * with the invariant culture, so both must use the same key names.
 */
using System;
using System.Globalization;

namespace DalveVik.Skins {
    public struct ZaehlerStand {
        public bool Gueltig;
        public int Pid;
        public long StartTicks;
        public long WandTicks;
        public long WandFrequenz;
        public long Cpu100ns;
        public long ArbeitBytes;
        public long PrivatBytes;
        public int Phase;
        public long PhasenWechsel;
        public int Epoche;
        public int ReadAnzahl;
        public int PresentAnzahl;
        public string Format;
        public int QuelleBreite;
        public int QuelleHoehe;
        public int AusgabeBreite;
        public int AusgabeHoehe;
        public int Stride;
    }

    /// <summary>
    /// Pairs a snapshot with two numbers, which Zeile writes as grenzeAnfrage and grenzePresent.
    /// </summary>
    public struct ZaehlerGrenze {
        public int AnfrageNr;
        public int PresentNr;
        public ZaehlerStand Stand;
    }

    public static class ZaehlerProtokoll {
        /// <summary>
        /// Values are written as they are, so id, rolle and format must contain no spaces for Lesen
        /// to read the line back. An empty format is written as nicht-gelesen.
        /// </summary>
        public static string Zeile(string id, string rolle, ZaehlerGrenze g) {
            ZaehlerStand z = g.Stand;
            return "ZAEHLER id=" + id +
                " rolle=" + rolle +
                " gueltig=" + (z.Gueltig ? "ja" : "nein") +
                " pid=" + z.Pid +
                " startTicks=" + z.StartTicks +
                " wandTicks=" + z.WandTicks +
                " wandFrequenz=" + z.WandFrequenz +
                " cpu100ns=" + z.Cpu100ns +
                " arbeit=" + z.ArbeitBytes +
                " privat=" + z.PrivatBytes +
                " phase=" + z.Phase +
                " phasenWechsel=" + z.PhasenWechsel +
                " epoche=" + z.Epoche +
                " read=" + z.ReadAnzahl +
                " present=" + z.PresentAnzahl +
                " grenzeAnfrage=" + g.AnfrageNr +
                " grenzePresent=" + g.PresentNr +
                " format=" + (string.IsNullOrEmpty(z.Format) ? "nicht-gelesen" : z.Format) +
                " quelleBreite=" + z.QuelleBreite +
                " quelleHoehe=" + z.QuelleHoehe +
                " ausgabeBreite=" + z.AusgabeBreite +
                " ausgabeHoehe=" + z.AusgabeHoehe +
                " stride=" + z.Stride;
        }

        public static bool Lesen(string zeile, out string id, out string rolle, out ZaehlerGrenze g) {
            id = "";
            rolle = "";
            g = new ZaehlerGrenze();
            if (string.IsNullOrEmpty(zeile))
                return false;
            // RemoveEmptyEntries collapses repeated spaces; the first token must be exactly
            // ZAEHLER.
            string[] teile = zeile.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length == 0 || teile[0] != "ZAEHLER")
                return false;
            System.Collections.Generic.Dictionary<string, string> w =
                new System.Collections.Generic.Dictionary<string, string>();
            for (int i = 1; i < teile.Length; i++) {
                // Splits at the first '=', so a value may itself contain '='. A token with no key,
                // such as "=5" or "abc", rejects the whole line. A repeated key keeps its last
                // value, and unknown keys are ignored.
                int gl = teile[i].IndexOf('=');
                if (gl <= 0)
                    return false;
                w[teile[i].Substring(0, gl)] = teile[i].Substring(gl + 1);
            }
            string[] noetig = {
                "id", "rolle", "gueltig", "pid", "startTicks", "wandTicks", "wandFrequenz",
                "cpu100ns", "arbeit", "privat", "phase", "phasenWechsel", "epoche",
                "read", "present", "grenzeAnfrage", "grenzePresent", "format",
                "quelleBreite", "quelleHoehe", "ausgabeBreite", "ausgabeHoehe", "stride"
            };
            foreach (string k in noetig)
                if (!w.ContainsKey(k))
                    return false;
            id = w["id"];
            rolle = w["rolle"];
            // Only the exact words ja and nein are accepted.
            if (w["gueltig"] != "ja" && w["gueltig"] != "nein")
                return false;
            ZaehlerStand z = new ZaehlerStand();
            z.Gueltig = w["gueltig"] == "ja";
            // Undoes Zeile's placeholder, so an unread format comes back as an empty string.
            z.Format = w["format"] == "nicht-gelesen" ? "" : w["format"];
            // Any value that is not a plain invariant integer in range, such as "1,5", or a number
            // above int.MaxValue in an int field, fails the whole line.
            if (!Lang(w["pid"], out z.Pid)) return false;
            if (!Lang64(w["startTicks"], out z.StartTicks)) return false;
            if (!Lang64(w["wandTicks"], out z.WandTicks)) return false;
            if (!Lang64(w["wandFrequenz"], out z.WandFrequenz)) return false;
            if (!Lang64(w["cpu100ns"], out z.Cpu100ns)) return false;
            if (!Lang64(w["arbeit"], out z.ArbeitBytes)) return false;
            if (!Lang64(w["privat"], out z.PrivatBytes)) return false;
            if (!Lang(w["phase"], out z.Phase)) return false;
            if (!Lang64(w["phasenWechsel"], out z.PhasenWechsel)) return false;
            if (!Lang(w["epoche"], out z.Epoche)) return false;
            if (!Lang(w["read"], out z.ReadAnzahl)) return false;
            if (!Lang(w["present"], out z.PresentAnzahl)) return false;
            if (!Lang(w["grenzeAnfrage"], out g.AnfrageNr)) return false;
            if (!Lang(w["grenzePresent"], out g.PresentNr)) return false;
            if (!Lang(w["quelleBreite"], out z.QuelleBreite)) return false;
            if (!Lang(w["quelleHoehe"], out z.QuelleHoehe)) return false;
            if (!Lang(w["ausgabeBreite"], out z.AusgabeBreite)) return false;
            if (!Lang(w["ausgabeHoehe"], out z.AusgabeHoehe)) return false;
            if (!Lang(w["stride"], out z.Stride)) return false;
            g.Stand = z;
            // Even a fully parsed line counts as invalid when id or rolle is empty, which is what
            // Zeile writes for an empty id.
            return id.Length > 0 && rolle.Length > 0;
        }

        private static bool Lang(string text, out int wert) {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out wert);
        }

        private static bool Lang64(string text, out long wert) {
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out wert);
        }
    }
}
