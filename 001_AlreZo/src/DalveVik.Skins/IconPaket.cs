/*
 * Describes an icon skin set and which parts of it to apply. Oeffnen reads the package description
 * through Pakete.Lesen, requires type "icons", resolves the DLL path and loads the motif table.
 * Stamm then looks motifs up by stem. FolderChoice and IconOptionen are data-contract option
 * types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;

namespace DalveVik.Skins
{
    // Die Auswahl einer Ordnergruppe: Pfad plus Motiv.
    [DataContract]
    public sealed class FolderChoice { [DataMember] public string Path; [DataMember] public string Motif; }

    // Was aus einem Set gesetzt wird.
    [DataContract]
    public sealed class IconOptionen
    {
        /// <summary>
        /// Only Desktop has an initializer, so Laufwerke starts as false.
        /// </summary>
        [DataMember] public bool Laufwerke, Desktop = true;
        [DataMember] public List<FolderChoice> Ordner = new List<FolderChoice>();
    }

    public sealed class IconPaket
    {
        public string Id, Version, Ordner, DllPfad;
        public List<Motiv> Motive = new List<Motiv>();

        public static IconPaket Oeffnen(string ordner)
        {
            var p = Pakete.Lesen(ordner) ?? throw new InvalidDataException("pack.json fehlt in " + ordner);
            if (p.Typ != "icons") throw new InvalidDataException("Kein Icon Skin");
            var r = new IconPaket { Id = p.Id, Version = p.Version, Ordner = ordner, DllPfad = Path.Combine(ordner, p.Dll.Replace('/', Path.DirectorySeparatorChar)) };
            // Each line of the table is tab-separated: id, index, name, category.
            foreach (var zeile in File.ReadAllLines(Path.Combine(ordner, p.Motive)))
            {
                var t = zeile.TrimEnd('\r').Split('\t');
                // Skips short lines and the header row. int.Parse throws if the index column is
                // not a number.
                if (t.Length < 4 || t[0] == "id") continue;
                r.Motive.Add(new Motiv { Id = t[0], Index = int.Parse(t[1]), Name = t[2], Kategorie = t[3] });
            }
            return r;
        }

        public Motiv Stamm(string stem)
        {
            // Accepts the id with or without the "dalvevik_" prefix and returns the first match.
            foreach (var m in Motive) if (m.Id == "dalvevik_" + stem || m.Id == stem) return m;
            throw new InvalidOperationException("Motiv fehlt: " + stem);
        }
    }
}
