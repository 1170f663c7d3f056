/*
 * Defines the journal that is persisted as JSON. A LedgerFile holds a format number and a list of
 * Original entries. Each entry records the prior state of one thing DalveVik changed (a registry
 * value, a folder icon, the wallpaper, mouse cursors or the cursor scheme) together with the skins
 * that still use it. Load and Save read and write the whole list, and JournalAnlauf reads the
 * wallpaper fields during startup recovery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace DalveVik.Skins {

    [DataContract]
    public sealed class Original {
        /// <summary>
        /// Lookup key for Find, compared case-insensitively.
        /// </summary>
        [DataMember] public string Key;
        [DataMember] public string Kind;
        // Registry value
        [DataMember] public string Hive;
        [DataMember] public string SubKey;
        [DataMember] public string ValueName;
        [DataMember] public bool ValueExisted;
        [DataMember] public string Value;
        [DataMember] public string ValueKind;
        // Icon/Folder
        [DataMember] public string Folder;
        [DataMember] public bool IniExisted;
        [DataMember] public string IniBackup;
        [DataMember] public int IniAttributes;
        [DataMember] public bool HadIcon;
        [DataMember] public string IconFile;
        [DataMember] public int IconIndex;
        [DataMember] public int FolderAttributes;
        // Wallpaper
        [DataMember] public string Bild;
        [DataMember] public string Stil, Kachel;
        [DataMember] public string RegBild;         // das im Journal gemerkte Original
        [DataMember] public string GesetztesBild;   // Pfad, auf den DalveVik ihn gesetzt hat - für die Zurückrolle
        [DataMember] public bool VerlaufErfasst;
        [DataMember] public List<MonitorBild> Monitore = new List<MonitorBild>();
        [DataMember] public List<RegWert> Verlauf = new List<RegWert>();
        // Mauszeiger
        [DataMember] public List<RegWert> Zeiger = new List<RegWert>();
        [DataMember] public bool ZeigerErfasst;
        [DataMember] public bool ZeigerKeyExistierte;
        // Mauszeigerschema
        [DataMember] public bool SchemesKeyExistierte;
        [DataMember] public string SchemaName;
        [DataMember] public RegWert SchemaVorher;
        // Registry owned by DalveVik (delete on no-users)
        [DataMember] public List<string> CreatedKeys = new List<string>();
        // Who uses it
        [DataMember] public List<string> Users = new List<string>();
    }

    [DataContract]
    public sealed class RegWert {
        [DataMember] public string Name;
        [DataMember] public string Wert;
        [DataMember] public string Art;        // REG_SZ | REG_EXPAND_SZ | REG_DWORD | REG_NONE
    }

    /// <summary>Ein Hintergrundbild, einem Monitor zugeordnet.</summary>
    [DataContract]
    public sealed class MonitorBild {
        [DataMember] public string Monitor;
        [DataMember] public string Bild;
    }

    [DataContract]
    public sealed class LedgerFile {
        /// <summary>
        /// JournalAnlauf.Start handles only format 1 and leaves the desktop alone for any other
        /// number.
        /// </summary>
        [DataMember] public int Format = 1;
        [DataMember] public List<Original> Entries = new List<Original>();

        /// <summary>
        /// Returns the first entry whose Key matches, or null when none does.
        /// </summary>
        public Original Find(string key) { return Entries.Find(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)); }

        public static LedgerFile Load(string path) {
            // A missing file, or one that Json.Lesen returns null for, yields an empty ledger, so
            // callers always get an object.
            if (!File.Exists(path)) return new LedgerFile();
            return Json.Lesen<LedgerFile>(path) ?? new LedgerFile();
        }
        /// <summary>
        /// An empty ledger is never written out; its file is deleted instead, so a missing file
        /// means no remembered originals.
        /// </summary>
        public void Save(string path) { if (Entries.Count == 0) { if (File.Exists(path)) File.Delete(path); return; } Json.Schreiben(path, this); }
    }
}
