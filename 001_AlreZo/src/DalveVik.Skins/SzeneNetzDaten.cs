/*
 * Data-contract types that describe a mesh with bones: points and triangles, bones that each have
 * a parent, a rest position and timed keys, and influence lists that hold weighted bone numbers.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace DalveVik.Skins
{
    [DataContract]
    public sealed class SzenePunkt
    {
        [DataMember] public int X, Y;
    }

    [DataContract]
    public sealed class SzeneDreieck
    {
        [DataMember] public int A, B, C;
    }

    [DataContract]
    public sealed class SzeneKnochenSchluessel
    {
        /// <summary>
        /// Each key pairs a time in milliseconds with a position and a rotation value.
        /// </summary>
        [DataMember] public int ZeitMs, X, Y;
        [DataMember] public double Drehung;
    }

    [DataContract]
    public sealed class SzeneKnochen
    {
        [DataMember] public string Name;
        /// <summary>
        /// Eltern starts at -1 for bones created with new, while RuheX and RuheY start at 0.
        /// </summary>
        [DataMember] public int Eltern = -1, RuheX, RuheY;
        [DataMember] public List<SzeneKnochenSchluessel> Schluessel;
    }

    [DataContract]
    public sealed class SzeneGewicht
    {
        [DataMember] public int Knochen;
        [DataMember] public double Wert;
    }

    [DataContract]
    public sealed class SzeneEinfluss
    {
        [DataMember] public List<SzeneGewicht> Gewichte;
    }

    [DataContract]
    public sealed class SzeneNetzDaten
    {
        [DataMember] public List<SzenePunkt> Knoten;
        [DataMember] public List<SzeneDreieck> Dreiecke;
        [DataMember] public List<SzeneKnochen> Knochen;
        [DataMember] public List<SzeneEinfluss> Einfluss;
    }
}
