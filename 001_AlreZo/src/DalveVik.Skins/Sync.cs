using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DalveVik.Skins
{
    // Ordner, die ein Cloud Dienst abgleicht. Ordnersymbole darin kämen auf die anderen
    // Geräte und passen dort nicht; darum sind sie nicht vorausgewählt.
    public static class Sync
    {
        const string SyncRoots = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";

        // Wurzel und Name ihres Dienstes ("OneDrive", "Dropbox", "iCloud" oder "einem Cloud Dienst").
        public static List<KeyValuePair<string, string>> Wurzeln()
        {
            var r = new List<KeyValuePair<string, string>>();
            foreach (string v in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            {
                string p = Environment.GetEnvironmentVariable(v);
                if (!string.IsNullOrEmpty(p)) r.Add(new KeyValuePair<string, string>(p, "OneDrive"));
            }
            try
            {
                // Each provider subkey may hold UserSyncRoots, where each value is one root path.
                // A missing key adds nothing.
                using (var k = Registry.LocalMachine.OpenSubKey(SyncRoots))
                    foreach (string n in k?.GetSubKeyNames() ?? new string[0])
                        using (var u = k.OpenSubKey(n + @"\UserSyncRoots"))
                            foreach (string sid in u?.GetValueNames() ?? new string[0])
                                r.Add(new KeyValuePair<string, string>(u.GetValue(sid)?.ToString(), Name(n)));
            }
            catch (Exception e) { Log.Schreiben("Sync Wurzeln: " + e.Message); }
            return r;
        }

        // Die Kennung beginnt mit dem Anbieter, z. B. "OneDrive!S-1-5-...!Personal".
        static string Name(string kennung)
        {
            foreach (string d in new[] { "OneDrive", "Dropbox", "iCloud" })
                if (kennung.StartsWith(d, StringComparison.OrdinalIgnoreCase)) return d;
            return "einem Cloud Dienst";
        }

        // Der Dienst, der diesen Pfad abgleicht, sonst null.
        public static string Dienst(string pfad, List<KeyValuePair<string, string>> wurzeln)
        {
            if (string.IsNullOrEmpty(pfad)) return null;
            // The first matching root wins. An empty path gives null, and so does an empty list.
            foreach (var w in wurzeln)
                if (Pfade.LiegtDarunter(pfad, w.Key)) return w.Value;
            return null;
        }
    }
}
