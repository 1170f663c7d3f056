/*
 * Keeps the desktop path as plain text in the file named by Datei. Aktuell returns it trimmed, or
 * an empty string when Datei is unset or the file is missing. Setzen creates the folder first and
 * returns false when no file name is set.
 */
using System.IO;

namespace DalveVik.Skins
{
    /// <summary>
    /// Datei-Variante des Desktopbesitzes: einmaliger Aufruf, nichts im Hintergrund.
    /// </summary>
    public sealed class DateiDesktop : IDesktopBesitz
    {
        public string Datei;

        public string Aktuell()
        {
            if (string.IsNullOrEmpty(Datei) || !File.Exists(Datei)) return "";
            return File.ReadAllText(Datei).Trim();
        }

        public bool Setzen(string pfad)
        {
            if (string.IsNullOrEmpty(Datei)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(Datei));
            File.WriteAllText(Datei, pfad ?? "");
            return true;
        }
    }
}
