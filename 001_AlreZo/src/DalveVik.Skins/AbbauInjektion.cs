/*
 * Holds a test-supplied FolgeLage and Art that AbbauEntscheid.AusHost returns instead of host
 * state while Gueltig is true; Aus clears both.
 */
namespace DalveVik.Skins
{
    public static class AbbauInjektion
    {
        public static int An;
        public static string Art = "";
        public static FolgeLage Lage;

        public static bool Gueltig()
        {
            return An != 0 && (Art == "FAKE" || Art == "INJIZIERT");
        }

        public static void Aus()
        {
            An = 0; Art = ""; Lage = new FolgeLage();
        }
    }
}
