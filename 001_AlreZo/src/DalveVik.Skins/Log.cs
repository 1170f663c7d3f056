/*
 * Appends timestamped lines tagged with Quelle to one log file under a lock. Every 256 writes it
 * checks the size and moves an oversized file to a ".alt.log" sibling. Takt suppresses repeats of
 * the same message per key unless five minutes have passed, then notes how many were skipped.
 * LaufzeileFaellig spaces periodic status lines by seconds. Errors inside logging are swallowed,
 * so a caller never receives an exception from Schreiben.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DalveVik.Skins
{
    // Protokoll mit Umlauf bei acht Megabyte.
    public static class Log
    {
        public static string DateiOverride;

        public static string Datei
        {
            get
            {
                if (!string.IsNullOrEmpty(DateiOverride)) return DateiOverride;
                return Path.Combine(Path.GetTempPath(), "AlreZo.log");
            }
        }

        public const long MaxBytes = 8L * 1024 * 1024;
        public static string Quelle = "skins";
        static readonly object Tor = new object();
        /// <summary>
        /// Read and changed only inside the lock on Tor.
        /// </summary>
        static int schreibZaehler;

        public static void Schreiben(string msg)
        {
            try
            {
                lock (Tor)
                {
                    string pfad = Datei;
                    // The counter is incremented first, and & 255 == 1 holds on writes 1, 257, 513
                    // and so on. This puts a size check on the very first write after start.
                    if (((schreibZaehler = schreibZaehler + 1) & 255) == 1) Drehen(pfad);
                    File.AppendAllText(pfad,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        + " [" + Quelle + "] " + msg + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { /* Protokoll ist niemals eine Falle */ }
        }

        // Alle 256 Zeilen: zu groß wegziehen.
        static void Drehen(string datei)
        {
            try
            {
                FileInfo fi = new FileInfo(datei);
                if (!fi.Exists || fi.Length < MaxBytes) return;
                // "name.log" becomes "name.alt.log", and any earlier one is deleted, so only one
                // old generation is kept.
                string alt = Path.ChangeExtension(datei, ".alt.log");
                if (File.Exists(alt)) File.Delete(alt);
                File.Move(datei, alt);
            }
            catch { /* eine offene Datei blockiert nur diese Runde */ }
        }

        // Gleicher Satz wie beim letzten Mal wird nicht geschrieben, aber alle fünf
        // Minuten wenigstens einmal.
        static readonly Dictionary<string, string> takt = new Dictionary<string, string>();
        static readonly Dictionary<string, DateTime> taktZeit = new Dictionary<string, DateTime>();
        static readonly Dictionary<string, int> taktStill = new Dictionary<string, int>();

        public static void Takt(string schluessel, string msg)
        {
            bool gleich; int ueberlesen = 0;
            lock (takt)
            {
                string alt; bool hatte = takt.TryGetValue(schluessel, out alt) && alt == msg;
                DateTime wann;
                bool wiederholen = !taktZeit.TryGetValue(schluessel, out wann)
                    || (DateTime.UtcNow - wann).TotalMinutes >= 5;
                // Suppressed means the text matches the last written one for this key and fewer
                // than five minutes have passed. Example: "a" three times in one minute writes
                // once and skips twice. An "a" after five minutes is written as "a (unveraendert
                // 2x)".
                gleich = hatte && !wiederholen;
                if (!gleich)
                {
                    // The skip count of the previous message is picked up here and then reset, so
                    // it is attached to whatever line is written next for the key.
                    if (!taktStill.TryGetValue(schluessel, out ueberlesen)) ueberlesen = 0;
                    takt[schluessel] = msg; taktZeit[schluessel] = DateTime.UtcNow; taktStill[schluessel] = 0;
                }
                else
                {
                    int n; taktStill.TryGetValue(schluessel, out n);
                    taktStill[schluessel] = n + 1;
                }
            }
            if (!gleich) Schreiben(ueberlesen > 0 ? msg + " (unveraendert " + ueberlesen + "x)" : msg);
        }

        // Im Echtbetrieb nur alle dreissig Sekunden eine Laufzeile, im Testlauf jede Sekunde
        public static int LaufzeilenAbstandSek { get { return Pfade.IstTestLauf ? 1 : 30; } }
        public static bool LaufzeileFaellig(ref int letzteSek, int jetztSek,
            bool immer = false, int abstand = 0)
        {
            if (abstand <= 0) abstand = LaufzeilenAbstandSek;
            // int.MinValue as letzteSek makes the first call due. A jetztSek below letzteSek, as
            // after a clock reset, is also due. Example with abstand 30 and letzte 100: 120
            // returns false, while 130 returns true and stores 130.
            if (!immer && letzteSek != int.MinValue && jetztSek - letzteSek < abstand && jetztSek >= letzteSek)
                return false;
            letzteSek = jetztSek;
            return true;
        }

        /// <summary>
        /// After this, the next message for every key is written regardless of history.
        /// </summary>
        public static void TaktLeeren()
        {
            lock (takt) { takt.Clear(); taktZeit.Clear(); taktStill.Clear(); }
        }
    }
}
