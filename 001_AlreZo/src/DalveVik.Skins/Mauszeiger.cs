/*
 * Installs a skin's mouse pointers under HKCU and takes them back later. On first use it records
 * the prior pointer values and whether the Cursors and Schemes keys existed, in a ledger entry
 * keyed cursor:HKCU. It then writes a named scheme, saves the ledger, writes every pointer role,
 * and has Windows reload the pointers. Zuruecknehmen restores the recorded values only if the
 * current Arrow pointer still belongs to this skin or to DalveVik. It also restores the scheme and
 * deletes keys that did not exist before and are now empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DalveVik.Skins
{
    /// <summary>
    /// Mauszeiger eines Skins setzen und zuruecknehmen. Der vorherige Zustand
    /// unter HKCU wird im Ledger gemerkt; zurueckgesetzt wird nur, wenn die
    /// Zeiger inzwischen nicht anders eingestellt wurden.
    /// </summary>
    public static class Mauszeiger
    {
        private const string Key = "cursor:HKCU";
        public const string CursorsKey = @"Control Panel\Cursors";
        public const string SchemesKey = @"Control Panel\Cursors\Schemes";
        public const string Groesse = "CursorBaseSize";

        private const uint SPI_SETCURSORS = 87;

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        private static extern bool SpiPtr(uint action, uint param, IntPtr vparam, uint winIni);

        /// <summary>
        /// These 17 names set both the accepted roles and the order of the comma-joined scheme
        /// string.
        /// </summary>
        public static readonly string[] Rollen =
        {
            "Arrow", "Help", "AppStarting", "Wait", "Crosshair", "IBeam", "NWPen", "No",
            "SizeNS", "SizeWE", "SizeNWSE", "SizeNESW", "SizeAll", "UpArrow", "Hand", "Pin", "Person"
        };

        /// <summary>Laesst Windows die Zeiger aus der Registry neu laden.</summary>
        public static bool Neuladen()
        {
            // On failure, the Win32 error code is logged; the method only reports the result.
            bool ok = SpiPtr(SPI_SETCURSORS, 0, IntPtr.Zero, 3);
            Log.Schreiben("SPI_SETCURSORS " + (ok ? "ok" : "Fehler " + Marshal.GetLastWin32Error().ToString()));
            return ok;
        }

        private static System.Collections.Generic.List<RegWert> Lesen(RegistryKey k)
        {
            var liste = new System.Collections.Generic.List<RegWert>();
            if (k == null) return liste;
            // Values are read unexpanded and sorted by name, case-insensitive, so the snapshot
            // keeps placeholders like environment variables.
            foreach (var name in k.GetValueNames().OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var art = k.GetValueKind(name);
                object wert = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                liste.Add(new RegWert { Name = name, Wert = WertText(wert, art), Art = art.ToString() });
            }
            return liste;
        }

        private static string WertText(object v, RegistryValueKind art)
        {
            if (v == null) return null;
            // Binary becomes Base64 and multi-string is joined with newlines; Schreiben reverses
            // both.
            if (art == RegistryValueKind.Binary) return Convert.ToBase64String((byte[])v);
            if (art == RegistryValueKind.MultiString) return string.Join("\n", (string[])v);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wert-Wiederherstellung mit Typ-Treue: numerische Werte bleiben
        /// numerisch, BINARY kommt aus Base64.
        /// </summary>
        private static void Schreiben(RegistryKey k, RegWert w)
        {
            RegistryValueKind art;
            if (!Enum.TryParse(w.Art ?? "String", out art)) art = RegistryValueKind.String;
            object wert;
            // The text is parsed as a long and then cast unchecked, so both -1 and 4294967295
            // produce the same 32 bits.
            if (art == RegistryValueKind.DWord) wert = unchecked((int)long.Parse(w.Wert ?? "0", CultureInfo.InvariantCulture));
            else if (art == RegistryValueKind.QWord) wert = long.Parse(w.Wert ?? "0", CultureInfo.InvariantCulture);
            else if (art == RegistryValueKind.Binary) wert = Convert.FromBase64String(w.Wert ?? "");
            else if (art == RegistryValueKind.MultiString) wert = (w.Wert ?? "").Split('\n');
            else wert = w.Wert ?? "";
            k.SetValue(w.Name, wert, art);
        }

        public static string Pfeil()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(CursorsKey))
                return k?.GetValue("Arrow", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
        }

        public static Ergebnis Anwenden(string skinId, string ordner, PaketInhalt pack, Action<int, string> progress)
        {
            var ergebnis = new Ergebnis();
            // Only known role names count, matched case-insensitively; for duplicates the first
            // entry wins. Forward slashes become directory separators before joining with ordner.
            var rollen = (pack.Rollen ?? new List<ZeigerRolle>())
                .Where(x => Rollen.Contains(x.Rolle, StringComparer.OrdinalIgnoreCase))
                .GroupBy(x => x.Rolle, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => Path.Combine(ordner, g.First().Pfad.Replace('/', Path.DirectorySeparatorChar)), StringComparer.OrdinalIgnoreCase);
            if (rollen.Count == 0) return Ergebnis.Fehler("Das Paket enthält keine Mauszeiger.");

            progress(15, "Mauszeiger prüfen");
            foreach (var datei in rollen.Values)
            {
                // All files are checked before any registry write, so a bad pack changes nothing.
                if (!File.Exists(datei)) return Ergebnis.Fehler("Mauszeiger fehlt: " + datei);
                string fehler = Zeiger.Pruefen(datei, File.ReadAllBytes(datei));
                if (fehler != null) return Ergebnis.Fehler(fehler);
            }

            var ledger = LedgerFile.Load(Pfade.Ledger);
            var original = ledger.Find(Key);
            progress(30, "Bisherige Mauszeiger merken");
            // The snapshot is taken only when no entry exists. Applying a second skin therefore
            // keeps the state from before the first one.
            if (original == null)
            {
                original = new Original { Key = Key, Kind = "cursor", Hive = "HKCU", SubKey = CursorsKey, ZeigerErfasst = true };
                using (var k = Registry.CurrentUser.OpenSubKey(CursorsKey))
                {
                    original.ZeigerKeyExistierte = k != null;
                    original.Zeiger = Lesen(k);
                }
                using (var sk = Registry.CurrentUser.OpenSubKey(SchemesKey))
                {
                    original.SchemesKeyExistierte = sk != null;
                }
                if (original.Zeiger.Any(w => Pfade.IstDalveVik(w.Wert)))
                    Log.Schreiben("Hinweis: Zeiger enthielten schon DalveVik Pfade");
                ledger.Entries.Add(original);
            }

            string schema = string.IsNullOrWhiteSpace(pack.SchemaName) ? "DalveVik " + pack.Titel : pack.SchemaName.Trim();
            using (var sk = Registry.CurrentUser.CreateSubKey(SchemesKey, true))
            {
                // A scheme under a different name from an earlier apply is restored before the new
                // name is recorded.
                if (original.SchemaName != null && !string.Equals(original.SchemaName, schema, StringComparison.OrdinalIgnoreCase))
                    SchemaZurueck(sk, original);
                if (original.SchemaName == null || !string.Equals(original.SchemaName, schema, StringComparison.OrdinalIgnoreCase))
                {
                    object vorher = sk.GetValue(schema, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    // Whatever was stored under the new scheme name is remembered, so
                    // SchemaZurueck can restore it instead of deleting it.
                    original.SchemaVorher = vorher != null
                        ? new RegWert { Name = schema, Wert = WertText(vorher, sk.GetValueKind(schema)), Art = sk.GetValueKind(schema).ToString() }
                        : null;
                    original.SchemaName = schema;
                }
                // Missing roles leave empty slots. Example: a pack with only Arrow and Hand yields
                // the Arrow path, then thirteen empty slots, the Hand path, and two more.
                sk.SetValue(schema, string.Join(",", Rollen.Select(x => rollen.ContainsKey(x) ? rollen[x] : "")), RegistryValueKind.ExpandString);
            }
            // Only the skin applied last owns the entry from now on.
            original.Users.Clear();
            original.Users.Add(skinId);
            // The ledger is saved before the pointer values change.
            ledger.Save(Pfade.Ledger);

            progress(60, "Mauszeiger setzen");
            object groesse;
            using (var k = Registry.CurrentUser.CreateSubKey(CursorsKey, true))
            {
                groesse = k.GetValue(Groesse);
                k.SetValue("", schema, RegistryValueKind.String);
                k.SetValue("Scheme Source", 1, RegistryValueKind.DWord);
                foreach (var rolle in Rollen)
                    k.SetValue(rolle, rollen.ContainsKey(rolle) ? rollen[rolle] : "", RegistryValueKind.ExpandString);
            }
            Neuladen();

            // Das Neuladen kann die Zeigergroesse verstellen; sie wird zurueckgeholt.
            using (var k = Registry.CurrentUser.CreateSubKey(CursorsKey, true))
            {
                object jetzt = k.GetValue(Groesse);
                // If the size changed during the reload, it is put back, or deleted if it was
                // missing before. A second reload then applies it.
                if (!object.Equals(groesse, jetzt))
                {
                    if (groesse == null) k.DeleteValue(Groesse, false);
                    else k.SetValue(Groesse, groesse, RegistryValueKind.DWord);
                    Log.Schreiben("Zeigergröße wiederhergestellt");
                    Neuladen();
                }
            }
            Log.Schreiben("Mauszeiger gesetzt " + schema + " (" + rollen.Count.ToString() + " Rollen)");
            ergebnis.Erledigt.Add("Mauszeiger: " + pack.Titel);
            return ergebnis;
        }

        private static void SchemaZurueck(RegistryKey sk, Original o)
        {
            if (o.SchemaName == null) return;
            string jetzt = sk.GetValue(o.SchemaName, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
            // The old scheme value is restored only when the current value is missing or still
            // passes Pfade.IstDalveVik. In both cases the recorded names are cleared.
            if (jetzt == null || Pfade.IstDalveVik(jetzt))
            {
                if (o.SchemaVorher != null) Schreiben(sk, o.SchemaVorher);
                else sk.DeleteValue(o.SchemaName, false);
            }
            o.SchemaName = null;
            o.SchemaVorher = null;
        }

        public static void Zuruecknehmen(LedgerFile ledger, string skinId, Ergebnis r)
        {
            var original = ledger.Find(Key);
            if (original == null || !original.Users.Contains(skinId)) return;

            string pfeil = Pfeil();
            // A missing Arrow value counts as ours, so an empty key is still restored.
            bool unseres = pfeil == null || Pfade.GehoertZu(pfeil, skinId) || Pfade.IstDalveVik(pfeil);
            if (unseres)
            {
                using (var k = Registry.CurrentUser.CreateSubKey(CursorsKey, true))
                {
                    // Values that are not in the snapshot, except the size, are removed first. The
                    // snapshot is then written back without its size value, so the user's current
                    // size stays.
                    foreach (var name in k.GetValueNames())
                    {
                        if (!string.Equals(name, Groesse, StringComparison.OrdinalIgnoreCase)
                            && !original.Zeiger.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
                            k.DeleteValue(name, false);
                    }
                    foreach (var w in original.Zeiger)
                    {
                        if (!string.Equals(w.Name, Groesse, StringComparison.OrdinalIgnoreCase)) Schreiben(k, w);
                    }
                }
                Log.Schreiben("Mauszeiger zurueckgesetzt (" + original.Zeiger.Count.ToString() + " Werte)");
            }
            else
            {
                Log.Schreiben("Mauszeiger nicht angefasst (inzwischen anders) " + pfeil);
                r.Hinweise.Add("Die Mauszeiger wurden inzwischen in Windows geändert. Sie bleiben so, wie du sie eingestellt hast.");
            }

            // The scheme is handled even when the pointers stay untouched.
            using (var sk = Registry.CurrentUser.CreateSubKey(SchemesKey, true))
            {
                SchemaZurueck(sk, original);
            }
            if (!original.SchemesKeyExistierte) LeerLoeschen(SchemesKey);
            if (!original.ZeigerKeyExistierte) LeerLoeschen(CursorsKey);
            if (unseres) Neuladen();

            original.Users.Remove(skinId);
            // This changes the ledger only in memory; this method never saves it.
            if (original.Users.Count == 0) ledger.Entries.Remove(original);
        }

        private static void LeerLoeschen(string sub)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(sub))
                {
                    // A key is deleted only when it exists and has no values or subkeys. Failures
                    // are logged and do not stop the revert.
                    if (k == null || k.ValueCount > 0 || k.SubKeyCount > 0) return;
                }
                Registry.CurrentUser.DeleteSubKey(sub, false);
            }
            catch (Exception ex)
            {
                Log.Schreiben("Schlüssel bleibt " + sub + ": " + ex.Message);
            }
        }
    }
}
