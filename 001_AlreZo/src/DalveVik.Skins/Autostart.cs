/*
 * Manages one value under the current user's Run key so the program starts with a background
 * argument at logon. Setzen writes or deletes that value, then checks the outcome through Ist. Ist
 * re-reads the value and compares it, ignoring case, with the command built from the entry
 * assembly's path. Registry errors are logged and come back as null or false.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace DalveVik.Skins
{
    public static class Autostart
    {
        // Nur der eigene Wert unter HKCU-Run; andere Einträge bleiben unberuehrt.
        public const string Schluessel = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string Name = "DalveVik Skins";
        public const string Argument = "/hintergrund";

        public static string Befehl(string exe)
        {
            return "\"" + exe + "\" " + Argument;
        }

        private static string Exe
        {
            get
            {
                // With no entry assembly this is empty, and Ist then compares against a command
                // with an empty quoted path.
                return Assembly.GetEntryAssembly()?.Location ?? "";
            }
        }

        public static string Lesen()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Schluessel, false))
                    return k?.GetValue(Name) as string;
            }
            catch (Exception ex)
            {
                Log.Schreiben("AUTOSTART lesen " + ex.GetType().Name);
                return null;
            }
        }

        public static bool Ist()
        {
            string wert = Lesen();
            return !string.IsNullOrEmpty(wert)
                && string.Equals(wert, Befehl(Exe), StringComparison.OrdinalIgnoreCase);
        }

        public static bool Setzen(bool an)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Schluessel, true))
                {
                    // With an = false, a missing value is left alone instead of being deleted.
                    if (k == null) return false;
                    if (an) k.SetValue(Name, Befehl(Exe), RegistryValueKind.String);
                    else if (k.GetValue(Name) != null) k.DeleteValue(Name, false);
                }
                Log.Schreiben("AUTOSTART " + (an ? "an" : "aus") + " wert=" + Name
                    + " ort=HKCU-Run admin=nein andere=unberuehrt");
                // Success means the read-back agrees with the request; for an = false that needs
                // Ist to return false.
                return Ist() == an;
            }
            catch (Exception ex)
            {
                Log.Schreiben("AUTOSTART setzen " + ex.GetType().Name);
                return false;
            }
        }
    }
}
