/*
 * Offers three policy values with display texts at matching indices.
 */
using System;

namespace DalveVik.Skins
{
    public static class PolitikWahl
    {
        public static readonly string[] Werte = new[] { "pause", "stop", "weiter" };

        public static readonly string[] Texte = new[] { "Pausieren (Standard)", "Video beenden", "Weiterlaufen" };

        public static int Index(string politik)
        {
            // null counts as pause and an unknown value gives -1, clamped to 0, so both fall back
            // to pause.
            return Math.Max(0, Array.IndexOf(Werte, politik ?? "pause"));
        }
    }
}
