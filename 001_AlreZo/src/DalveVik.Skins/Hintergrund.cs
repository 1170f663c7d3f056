/*
 * Sets a skin's desktop wallpaper and later restores what was there before. Anwenden stores the
 * current wallpaper the first time it runs, along with the style, tile and path registry values,
 * the Explorer wallpaper history and each monitor's image, in a ledger entry under Key. It then
 * sets the new image through IDesktopWallpaper, or through the registry and Native if that fails.
 * Zuruecknehmen reads the same entry and either keeps a foreign wallpaper or writes the stored
 * state back. It changes the ledger it is given without saving it. KonfliktOffen is shared static
 * state that records whether the last restore was declined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace DalveVik.Skins
{
    public static class Hintergrund
    {
        const string Key = "wallpaper:HKCU";
        const string DesktopKey = @"Control Panel\Desktop";
        const string VerlaufKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers";

        public static bool KonfliktOffen = false;

        /// <summary>
        /// Picks the smallest variant whose width is at least the longest side of any screen. For
        /// example, screens of 1920x1080 and 2560x1440 give 2560, so variants of 1920 and 3840
        /// select 3840. If no variant is wide enough the widest is used, and 1920 is assumed if the
        /// screen query throws. Fassungen must not be empty, since Last throws on an empty
        /// sequence.
        /// </summary>
        public static string FassungWaehlen(BildEintrag b, string ordner)
        {
            int breit = 1920;
            try { breit = Screen.AllScreens.Max(s => Math.Max(s.Bounds.Width, s.Bounds.Height)); }
            catch { }

            var gewaehlt = b.Fassungen.OrderBy(x => x.Breite).FirstOrDefault(x => x.Breite >= breit)
                        ?? b.Fassungen.OrderBy(x => x.Breite).Last();
            // Variant paths are stored with forward slashes and converted to the local separator.
            return Path.Combine(ordner, gewaehlt.Pfad.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Returns null instead of throwing, so every caller has a fallback path when the COM
        /// object cannot be created.
        /// </summary>
        static IDesktopWallpaper Com()
        {
            try { return (IDesktopWallpaper)new DesktopWallpaperCo(); }
            catch (Exception e) { Log.Schreiben("IDesktopWallpaper nicht verfuegbar: " + e.Message); return null; }
        }

        static string RegLesen(string name)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(DesktopKey))
                return k?.GetValue(name)?.ToString();
        }
        /// <summary>
        /// A null value deletes the registry value, so restoring a setting that did not exist
        /// before removes it again.
        /// </summary>
        static void RegSetzen(string name, string v)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(DesktopKey, true))
            {
                if (v == null) k.DeleteValue(name, false);
                else k.SetValue(name, v, RegistryValueKind.String);
            }
        }

        public static string Aktuell() { return Native.HintergrundLesen(); }

        /// <summary>
        /// Reads only the BackgroundHistoryPath values, sorted by name and with environment
        /// variables left unexpanded, so two reads can be compared position by position.
        /// </summary>
        internal static List<RegWert> VerlaufLesen()
        {
            var r = new List<RegWert>();
            using (var k = Registry.CurrentUser.OpenSubKey(VerlaufKey))
            {
                if (k != null) foreach (var n in k.GetValueNames().Where(n => n.StartsWith("BackgroundHistoryPath", StringComparison.OrdinalIgnoreCase)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                    r.Add(new RegWert { Name = n, Wert = k.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() });
            }
            return r;
        }
        /// <summary>
        /// The comparison depends on order: names match case-insensitively, values must match
        /// exactly.
        /// </summary>
        static bool VerlaufGleich(List<RegWert> a, List<RegWert> b)
        { return a.Count == b.Count && a.Zip(b, (x, y) => string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase) && x.Wert == y.Wert).All(t => t); }
        /// <summary>
        /// Deletes history values that are not in soll and then writes every entry of soll, turning
        /// null into an empty string.
        /// </summary>
        static void VerlaufSchreiben(List<RegWert> soll)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(VerlaufKey, true))
            {
                foreach (var n in k.GetValueNames().Where(n => n.StartsWith("BackgroundHistoryPath", StringComparison.OrdinalIgnoreCase)).ToList())
                    if (!soll.Any(w => string.Equals(w.Name, n, StringComparison.OrdinalIgnoreCase))) k.DeleteValue(n, false);
                foreach (var w in soll) k.SetValue(w.Name, w.Wert ?? "", RegistryValueKind.String);
            }
        }
        internal static void VerlaufHerstellen(List<RegWert> soll)
        {
            // Checks the history six times and rewrites it whenever it differs, so a change made
            // between rounds is undone. The waits are 400, 400, 700, 700, 700 and 700 ms, about
            // 3.6 s in total.
            for (int i = 0; i < 6; i++)
            {
                if (!VerlaufGleich(VerlaufLesen(), soll)) VerlaufSchreiben(soll);
                Thread.Sleep(i < 2 ? 400 : 700);
            }
            Log.Schreiben("Hintergrund Verlauf " + (VerlaufGleich(VerlaufLesen(), soll) ? "wie vorher" : "WEICHT AB"));
        }

        public static Ergebnis Anwenden(string skinId, string bild, Action<int, string> progress)
        {
            var r = new Ergebnis();
            if (!File.Exists(bild)) return Ergebnis.Fehler("Bild fehlt: " + bild);

            var ledger = LedgerFile.Load(Pfade.Ledger);

            var o = ledger.Find(Key);
            progress(20, "Bisherigen Hintergrund merken");
            // Only the first apply captures the original. Later applies reuse the entry, so
            // switching skins never records a DalveVik image as the original.
            if (o == null)
            {
                o = new Original
                {
                    Key = Key, Kind = "wallpaper",
                    Bild = Aktuell(),
                    Stil = RegLesen("WallpaperStyle"),
                    Kachel = RegLesen("TileWallpaper"),
                    RegBild = RegLesen("WallPaper"),
                    VerlaufErfasst = true,
                    Verlauf = VerlaufLesen()
                };
                if (Pfade.IstDalveVik(o.RegBild)) o.RegBild = null;
                // History entries that point at DalveVik images are dropped, so they are not
                // written back on restore.
                o.Verlauf.RemoveAll(w => Pfade.IstDalveVik(w.Wert));
                // Pro Monitor.
                var wp = Com();
                // If reading any monitor fails, the list is cleared so that restore never uses a
                // partial set.
                if (wp != null)
                {
                    try
                    {
                        uint n = wp.GetMonitorDevicePathCount();
                        for (uint i = 0; i < n; i++)
                        {
                            string m = wp.GetMonitorDevicePathAt(i);
                            o.Monitore.Add(new MonitorBild { Monitor = m, Bild = wp.GetWallpaper(m) });
                        }
                    }
                    catch (Exception e) { Log.Schreiben("Monitore lesen: " + e.Message); o.Monitore.Clear(); }
                }
                // Steht schon ein DalveVik-Bild drauf, dann ist dieser Stand nicht das
                // Original.
                if (Pfade.IstDalveVik(o.Bild)) o.Bild = null;
                ledger.Entries.Add(o);
            }
            // The entry belongs to exactly one skin, the one applied last.
            o.Users.Clear();
            o.Users.Add(skinId);
            // Saved before the wallpaper changes, so the original is on disk even if setting the
            // image fails.
            ledger.Save(Pfade.Ledger);

            progress(60, "Hintergrund setzen");
            bool gesetzt = false;
            var wp2 = Com();
            if (wp2 != null)
            {
                try
                {
                    wp2.SetPosition(DESKTOP_WALLPAPER_POSITION.Fill);
                    wp2.SetWallpaper(null, bild);
                    gesetzt = true;
                }
                catch (Exception e) { Log.Schreiben("SetWallpaper: " + e.Message); }
            }
            // Fallback path: writes the registry values first and then lets Native set the image.
            if (!gesetzt)
            {
                RegSetzen("WallpaperStyle", "10");
                RegSetzen("TileWallpaper", "0");
                gesetzt = Native.HintergrundSetzen(bild);
            }
            Log.Schreiben("Hintergrund " + (gesetzt ? "gesetzt " : "FEHLER ") + bild);
            if (!gesetzt) return Ergebnis.Fehler("Windows hat den Hintergrund nicht übernommen.");
            // The entry is saved a second time, now with the image that was actually set.
            o.GesetztesBild = bild;
            ledger.Save(Pfade.Ledger);
            r.Erledigt.Add("Hintergrund: " + Path.GetFileNameWithoutExtension(bild));
            return r;
        }

        /// <summary>
        /// Returns true when there is nothing to undo or the restore ran, and false when the
        /// current wallpaper is kept.
        /// </summary>
        public static bool Zuruecknehmen(LedgerFile ledger, string skinId, Ergebnis r, bool bewusst = false)
        {
            var o = ledger.Find(Key);
            if (o == null || !o.Users.Contains(skinId)) return true;

            // Counts as ours: no wallpaper, a DalveVik image, this skin's image, or the recorded
            // original.
            Func<string, bool> unsere = x =>
                x == null || Pfade.GehoertZu(x, skinId) || Pfade.IstDalveVik(x)
                || string.Equals(x, o.Bild, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x, o.RegBild, StringComparison.OrdinalIgnoreCase);

            var jetzt = Aktuell();
            // If the current wallpaper looks foreign, polls up to eight times 250 ms before
            // deciding.
            for (int i = 0; i < 8 && !unsere(jetzt); i++) { Thread.Sleep(250); jetzt = Aktuell(); }
            // On "behalten", the entry and the skin's use of it stay in the ledger, so a later
            // call can still restore.
            if (Alltag.Restore(unsere(jetzt), bewusst) == "behalten")
            {
                KonfliktOffen = true;
                if (r != null) r.Hinweise.Add(Alltag.RestoreSatz);
                Log.Schreiben("Hintergrund behalten grund=fremd pfad=" + jetzt);
                return false;
            }

            KonfliktOffen = false;

            RegSetzen("WallpaperStyle", o.Stil);
            RegSetzen("TileWallpaper", o.Kachel);
            // The registry path is preferred over the read wallpaper, and an empty string means no
            // wallpaper.
            var soll = o.RegBild ?? o.Bild ?? "";
            // Pro Monitor zurueck, wenn verschiedene Bilder gestanden haben.
            bool proMonitor = o.Monitore.Select(m => m.Bild ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
            bool monitoreGesetzt = false;
            var wp = proMonitor ? Com() : null;
            if (wp != null)
            {
                try { foreach (var m in o.Monitore) wp.SetWallpaper(m.Monitor, m.Bild ?? ""); monitoreGesetzt = true; }
                catch (Exception e) { Log.Schreiben("Monitore zurueck: " + e.Message); }
            }
            if (!monitoreGesetzt) Native.HintergrundSetzen(soll);
            RegSetzen("WallpaperStyle", o.Stil);
            RegSetzen("TileWallpaper", o.Kachel);
            // The registry path is corrected only on the single-image path, and only when it
            // differs.
            if (!monitoreGesetzt && o.RegBild != null && RegLesen("WallPaper") != o.RegBild) RegSetzen("WallPaper", o.RegBild);
            if (o.VerlaufErfasst) VerlaufHerstellen(o.Verlauf);
            Log.Schreiben("Hintergrund zurueckgesetzt auf " + (soll == "" ? "(keiner)" : soll)
                + (unsere(jetzt) ? "" : " ausdruecklich=ja"));

            o.Users.Remove(skinId);
            // The entry is removed once no skin uses it, so the next apply captures a fresh
            // original.
            if (o.Users.Count == 0) ledger.Entries.Remove(o);
            return true;
        }
    }

    public sealed class Motiv { public string Id; public int Index; public string Name; public string Kategorie; }
}
