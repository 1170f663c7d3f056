/*
 * Static readonly colors, each parsed once from a hex string when the class is first used.
 * FromHtml reads each six-digit value as red, green and blue, so every color is fully opaque.
 * Changing a string here changes every use of that field. Nacht and the two Karte shades are dark
 * backgrounds; the Akzent values are the light cyan-blue accents.
 */
using System.Drawing;

namespace DalveVik.Skins
{
    // Die UI malt auf dieser Grundlage ruhig: ein tiefes Nachtblau, ein kuehler Cyan-Akzent.
    public static class Farben
    {
        public static readonly Color Nacht = ColorTranslator.FromHtml("#090f20");
        public static readonly Color Tief = ColorTranslator.FromHtml("#193b56");
        public static readonly Color Karte = ColorTranslator.FromHtml("#0d1a30");
        public static readonly Color Karte2 = ColorTranslator.FromHtml("#0f1f36");
        public static readonly Color Rand = ColorTranslator.FromHtml("#2c4a66");
        public static readonly Color Akzent = ColorTranslator.FromHtml("#66d9e7");
        public static readonly Color AkzentHell = ColorTranslator.FromHtml("#8fe6f0");
        public static readonly Color Akzent2 = ColorTranslator.FromHtml("#9cccf6");
        public static readonly Color Text = ColorTranslator.FromHtml("#edf5ff");
        public static readonly Color Text2 = ColorTranslator.FromHtml("#c3d1e5");
        public static readonly Color Leise = ColorTranslator.FromHtml("#a8bad3");
    }
}
