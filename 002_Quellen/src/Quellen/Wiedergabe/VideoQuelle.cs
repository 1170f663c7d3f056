using System;

namespace DalveVik.Skins
{
    // Die Videoanzeige übergibt ihrem Hilfsprogramm die Datei als file-Adresse.
    // Ein Name mit Zeichen außerhalb von ASCII bleibt dabei der rohe Pfad.
    public static class VideoQuelle
    {
        public static string Url(string datei)
        {
            if (string.IsNullOrEmpty(datei)) return datei;
            var zeichen = datei;
            for (int i = 0; i < zeichen.Length; i++)
                if (zeichen[i] > 127) return datei;
            return new Uri(datei).AbsoluteUri;
        }
    }
}
