/*
 * Plain data for one image placement: four float edges, an integer target rectangle, the source
 * size, and two flags. It holds no logic.
 */
namespace DalveVik.Skins
{
    /// <summary>Rechnung einer Bildlage: Ränder, Zielrechteck und Quellgröße.</summary>
    public struct BildRechnung
    {
        public float L;
        public float T;
        public float R;
        public float B;
        public int X;
        public int Y;
        public int W;
        public int H;
        public int QuelleW;
        public int QuelleH;
        public bool Voll;
        public bool Bekannt;
    }
}
