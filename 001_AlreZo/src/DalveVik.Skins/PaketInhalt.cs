/*
 * Data contracts for a package description: PaketInhalt carries identity fields, optional image,
 * video and role lists, and the contained files, while BildEintrag groups the variants of one
 * image with their width and height.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace DalveVik.Skins
{
    [DataContract]
    public sealed class BildEintrag
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "name_de")] public string Name;
        /// <summary>
        /// The initializer only runs for objects built with new; the data contract serializers
        /// create objects without running it, so a deserialized entry missing this key keeps null.
        /// </summary>
        [DataMember(Name = "fassungen")] public List<BildFassung> Fassungen = new List<BildFassung>();
    }

    [DataContract]
    public sealed class BildFassung
    {
        [DataMember(Name = "pfad")] public string Pfad;
        [DataMember(Name = "breite")] public int Breite;
        [DataMember(Name = "hoehe")] public int Hoehe;
    }

    [DataContract]
    public sealed class ZeigerRolle
    {
        [DataMember(Name = "rolle")] public string Rolle;
        [DataMember(Name = "pfad")] public string Pfad;
    }

    [DataContract]
    public sealed class PaketInhalt
    {
        [DataMember(Name = "format")] public int Format;
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "typ")] public string Typ;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "titel_de")] public string Titel;

        [DataMember(Name = "dll")] public string Dll;
        [DataMember(Name = "motive")] public string Motive;

        [DataMember(Name = "bilder")] public List<BildEintrag> Bilder;
        [DataMember(Name = "modus")] public string Modus;
        [DataMember(Name = "schema_name")] public string SchemaName;
        [DataMember(Name = "rollen")] public List<ZeigerRolle> Rollen;
        /// <summary>
        /// Videos reuse BildEintrag, so each video has the same id, name and variant shape.
        /// </summary>
        [DataMember(Name = "videos")] public List<BildEintrag> Videos;

        /// <summary>
        /// As with Fassungen, the empty default applies only to objects built in code.
        /// </summary>
        [DataMember(Name = "dateien")] public List<PaketDatei> Dateien = new List<PaketDatei>();
    }
}
