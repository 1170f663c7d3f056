/*
 * Holds one screen's placement and main flag, plus its image state with key, file and source.
 */
using System.Windows;

namespace DalveVik.Skins
{
    /// <summary>Ein einzelner Bildschirm, räumlich.</summary>
    public sealed class MonitorFlaeche
    {
        public VideoRechteck Ort;
        public bool Haupt;

        public bool Bild;
        public string Schluessel = "";
        public string Datei = "";
        public string Herkunft = "";
    }
}
