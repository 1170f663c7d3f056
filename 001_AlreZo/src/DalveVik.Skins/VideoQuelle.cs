using System;

namespace DalveVik.Skins {
    public static class VideoQuelle {
        // Reine ASCII-Pfade werden als file-URL weitergegeben, alle anderen unveraendert.
        public static string Url(string datei) {
            // Null or empty comes back unchanged, as does any path with a char above 127.
            if (string.IsNullOrEmpty(datei))
                return datei;
            for (int i = 0; i < datei.Length; i++)
                if (datei[i] > 127)
                    return datei;
            return new Uri(datei).AbsoluteUri;
        }
    }
}
