/*
 * Works out the grid layout of a gallery list: Spalten gives how many tiles fit in a row, Zeilen
 * rounds the item count up to whole rows, and Hoehe turns that row count into a total pixel
 * height.
 */
namespace DalveVik.Skins
{
    public static class Galerie
    {
        /// <summary>Zahl der Spalten in einer Galerieliste.</summary>
        public static int Spalten(int breite, int kachel, int abstand)
        {
            // Adding abstand to breite counts one gap fewer than tiles, e.g. breite 500, kachel
            // 100, abstand 20 gives 520 / 120 = 4; a non-positive tile width or a too-narrow area
            // still yields 1.
            return kachel <= 0 ? 1 : System.Math.Max(1, (breite + abstand) / (kachel + abstand));
        }

        /// <summary>Zahl der Zeilen.</summary>
        public static int Zeilen(int anzahl, int spalten)
        {
            // Rounds up: 7 items in 3 columns give 3 rows; zero or negative columns put each item
            // in its own row.
            return spalten <= 0 ? anzahl : (anzahl + spalten - 1) / spalten;
        }

        /// <summary>Höhe: Zeilen * Kachelhöhe + (Zeilen-1) * Abstand.</summary>
        public static int Hoehe(int anzahl, int spalten, int kachelHoehe, int abstand)
        {
            int z = Zeilen(anzahl, spalten);
            return z == 0 ? 0 : z * kachelHoehe + (z - 1) * abstand;
        }
    }
}
