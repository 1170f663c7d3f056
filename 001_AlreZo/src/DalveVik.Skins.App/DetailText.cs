/*
 * Turns raw detail values into display strings. It shows "unbekannt" for blank text and for
 * non-positive sizes and durations, and an unparseable date comes back unchanged through Oder.
 */
using System;
using System.Globalization;

namespace DalveVik.Skins.App
{
    // Texte der Angaben in der Detailansicht; was fehlt, heißt „unbekannt“.
    internal static class DetailText
    {
        public static string Oder(string s) { return string.IsNullOrWhiteSpace(s) ? "unbekannt" : s; }

        public static string Datum(string s)
        {
            DateTime d;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d.ToString("dd.MM.yyyy") : Oder(s);
        }

        public static string Aufloesung(int w, int h) { return w > 0 && h > 0 ? w + "×" + h : "unbekannt"; }

        public static string Groesse(long bytes) { return VideoAuswahl.Groesse(bytes); }

        /// <summary>
        /// Rounds to whole seconds with a minimum of 1, so 400 ms shows as 1 second and 2600 ms as
        /// 3.
        /// </summary>
        public static string Dauer(long ms) { return ms > 0 ? ReglerText.Sekunden((int)Math.Max(1, Math.Round(ms / 1000.0))) : "unbekannt"; }
    }
}
