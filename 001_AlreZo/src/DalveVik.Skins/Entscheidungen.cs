/*
 * Small standalone decision and formatting helpers with no shared state. They check HRESULT
 * values, compare hash strings, write and verify an exit-code file, decide COM apartment
 * balancing, and turn leftover-window data into short log text. Each method depends only on its
 * arguments, except Schreiben, which builds its content through Zeile and reads the file size back
 * after writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DalveVik.Skins
{
    // Reine Entscheidungen ohne Fenster, Netz und GPU.
    public static class EngineFreigabe
    {
        // Ein negativer HRESULT bedeutet keine gueltige QI-Referenz.
        public static bool ReferenzLoesen(int hr)
        {
            // Zero and any positive success code pass; only the failure range, where the sign bit
            // is set, is rejected.
            return hr >= 0;
        }
    }

    public static class DateiBeweis
    {
        // Groesse allein beweist nur eine Lesbarkeit, nicht den Inhalt.
        public static bool ShaGleich(string ist, string soll)
        {
            // A missing value on either side gives false, so two absent hashes never count as a
            // match.
            if (string.IsNullOrWhiteSpace(ist) || string.IsNullOrWhiteSpace(soll)) return false;
            // Surrounding whitespace and letter case are ignored, so " AB12" matches "ab12 ".
            return string.Equals(ist.Trim(), soll.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class ExitDatei
    {
        public static string Zeile(int code)
        {
            return "EXIT=" + code.ToString(CultureInfo.InvariantCulture);
        }

        public static void Schreiben(string pfad, int code)
        {
            // The content is pure ASCII, so its byte count equals its character count; for code 3,
            // "EXIT=3\r\n" is 8 bytes.
            string inhalt = Zeile(code) + "\r\n";
            // UTF-8 is written without a byte-order mark, so the file holds only the line's bytes
            // and the length check below stays exact.
            File.WriteAllText(pfad, inhalt, new UTF8Encoding(false));
            // Reading the size back catches a write that left fewer bytes than intended and turns
            // it into an IOException.
            if (new FileInfo(pfad).Length < inhalt.Length)
                throw new IOException("Exitdatei leer oder abgeschnitten");
        }
    }

    public static class ComAusgleich
    {
        // S_OK=0     CoInitializeEx neu, spaeter mit CoUninitialize entladen.
        // S_FALSE=1  Apartment bleibt bestehen.
        public static bool Noetig(int hr)
        {
            // True only for exactly 0 or 1; negative failures and any other success code return
            // false.
            return hr == 0 || hr == 1;
        }

        public static bool Schliesst(int hr)
        {
            // Only S_OK counts here, so an S_FALSE result passes Noetig but not Schliesst.
            return hr == 0;
        }
    }

    // Belegtext eines OS-Fensterprotokolls.
    public static class NachlaufFenster
    {
        /// <summary>
        /// Produces "count" or "count:name,name…+rest". Example: anzahl 10 with names ["a
        /// b","c",null] lists three names, so the result is "10:a_b,c,+7".
        /// </summary>
        public static string Text(int anzahl, IList<string> erste)
        {
            // A negative count is clamped to 0, which then takes the bare-number path.
            if (anzahl < 0) anzahl = 0;
            if (erste == null || erste.Count == 0 || anzahl == 0)
                return anzahl.ToString(CultureInfo.InvariantCulture);
            // At most eight names are listed; the "+n" suffix counts everything beyond the ones
            // listed.
            int n = Math.Min(8, erste.Count);
            var namen = new List<string>(n);
            for (int i = 0; i < n; i++)
            {
                string v = erste[i] ?? "";
                // Each name is cut to 48 characters, and spaces become underscores so the token
                // stays one word in the log line.
                if (v.Length > 48) v = v.Substring(0, 48);
                namen.Add(v.Replace(' ', '_'));
            }
            string mehr = anzahl > n ? "+" + (anzahl - n).ToString(CultureInfo.InvariantCulture) : "";
            return anzahl.ToString(CultureInfo.InvariantCulture) + ":" + string.Join(",", namen) + mehr;
        }

        /// <summary>
        /// An open window query wins over everything. Otherwise own windows outrank foreign ones,
        /// and foreign plus STA outranks either alone. The queue suffix is added only when the
        /// queue state is known.
        /// </summary>
        public static string Lage(IList<string> klassen, bool queueBekannt,
                                  bool queue, bool abfrageOffen)
        {
            if (abfrageOffen) return "fensterliste-blockiert";
            bool eigen = false, fremd = false, sta = false;
            if (klassen != null)
                foreach (string k in klassen)
                {
                    if (string.IsNullOrEmpty(k)) continue;
                    // Class names are matched ordinally and case-sensitively; the STA class is
                    // checked first, so it never counts as foreign.
                    if (string.Equals(k, "OleMainThreadWndClass", StringComparison.Ordinal)) sta = true;
                    else if (k.StartsWith("DalveVik", StringComparison.Ordinal)) eigen = true;
                    else fremd = true;
                }
            string fenster = eigen ? "eigenes-fenster-bleibt"
                : fremd && sta ? "fremdes-und-sta-fenster"
                : fremd ? "fremdes-fenster"
                : sta ? "sta-fenster-bleibt"
                : "keine-fenster";
            if (!queueBekannt) return fenster;
            return fenster + (queue ? "-mit-nachricht" : "-keine-nachricht");
        }
    }
}
