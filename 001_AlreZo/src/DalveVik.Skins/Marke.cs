/*
 * Constants for program name, version, vendor, help and catalog addresses, installed file names
 * and mutex names. LaufMutex picks a separate name in a test run, so a test instance and a normal
 * instance do not block each other.
 */
using System;

namespace DalveVik.Skins
{
    // Firmenname, Produktname und Produktversion, dazu die Mutexnamen:
    // Einzelinstanz und Setup greifen auf dieselben Namen.

    public static class Marke
    {
        public const string Programm = "DalveVik Skins";
        public const string Version = "1.3.101";
        public const string Firma = "DalveVik Studio";
        public const string Slogan = "Ein Programm für alle DalveVik Skins. Icons, Hintergründe und Mauszeiger an einem Ort. Dein Desktop, dein Stil.";
        public const string Webseite = "https://desktop-looks.example/";
        public const string Hilfe = "https://desktop-looks.example/windows/hilfe/";
        public const string Support = "support@desktop-looks.example";
        public const string KatalogUrl = "https://download.desktop-looks.example/windows/katalog.json";
        public const string UninstallKey = "DalveVik.Skins";
        public const string AppExe = "AlreZo.exe";
        public const string Uninstaller = "DalveVik Skins entfernen.exe";
        // Testläufe bekommen einen eigenen Mutex, isoliert vom Echtbetrieb.
        public const string AppMutex = "Local\\DalveVik.Skins.App";
        public const string SetupMutex = @"Local\DalveVik.Skins.Setup";
        /// <summary>
        /// Reads Pfade.IstTestLauf, so its value changes once Pfade.Isolieren has succeeded; read
        /// it only after isolation.
        /// </summary>
        public static string LaufMutex { get { return Pfade.IstTestLauf ? "Local\\DalveVik.Skins.Test" : AppMutex; } }
    }
}
