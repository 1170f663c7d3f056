namespace DalveVik.Skins.App
{
    // Zeilen für das Prüfprogramm, das die App von außen bedient. Sie stehen im Protokoll.
    internal static class Harness
    {
        public static void Protokoll(string zeile)
        {
            Log.Schreiben(zeile);
        }
    }

    // Wohin die Galerie nach einer Katalogreparatur zurückkehrt: Schlüssel samt Aktion.
    internal static class VideoKatalogFeld
    {
        static string rueckkehr;

        /// <summary>
        /// Each call replaces the earlier target and leaves a RUECKKEHR line in the log.
        /// </summary>
        public static void RueckkehrSetzen(string ziel)
        {
            rueckkehr = ziel;
            Log.Schreiben("RUECKKEHR gesetzt ziel=" + ziel);
        }
    }
}
