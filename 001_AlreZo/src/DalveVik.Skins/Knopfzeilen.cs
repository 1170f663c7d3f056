/*
 * Packs buttons of given widths greedily into rows no wider than spalte and returns the button
 * count of each row in order.
 */
using System.Collections.Generic;

namespace DalveVik.Skins
{
    public static class Knopfzeilen
    {
        /// <summary>Verteilt die Knopfbreiten auf Zeilen und liefert die Zahl der Knöpfe je Zeile.</summary>
        public static List<int> Aufteilen(IList<float> breiten, float spalte, float abstand)
        {
            var zeilen = new List<int>();
            int anzahl = 0;
            float summe = 0;
            foreach (float b in breiten)
            {
                // summe already holds a trailing gap, so only the gap before b counts; a button
                // wider than spalte still gets a row of its own. Widths 40, 40, 40 with spalte 100
                // and gap 10 give [2, 1].
                if (anzahl > 0 && summe + b > spalte) { zeilen.Add(anzahl); anzahl = 0; summe = 0; }
                summe += b + abstand;
                anzahl++;
            }
            // Empty input yields a single row with 0 buttons.
            if (anzahl > 0 || zeilen.Count == 0) zeilen.Add(anzahl);
            return zeilen;
        }
    }
}
