/*
 * Data-contract types for a scene layer, its keyframes and a particle stream, as read by
 * SzeneBild.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalveVik.Skins
{
    [DataContract]
    public sealed class SzeneEbene
    {
        [DataMember] public string Name;
        [DataMember] public string Asset;
        [DataMember] public int X;
        [DataMember] public int Y;
        [DataMember] public double Skala;
        /// <summary>
        /// Layers are drawn in ascending Reihenfolge, so larger values end up on top.
        /// </summary>
        [DataMember] public int Reihenfolge;
        [DataMember] public bool Sichtbar;
        [DataMember] public double Parallax;
        /// <summary>
        /// With BisMs an inclusive window of mapped scene time in which the layer is drawn.
        /// </summary>
        [DataMember] public int VonMs;
        [DataMember] public int BisMs;
        [DataMember] public string Ablauf;
        [DataMember] public List<SzeneSchluessel> Schluessel;
        [DataMember] public bool Spiegeln;
        /// <summary>
        /// When set, SzeneNetz draws the layer instead of a flat quad.
        /// </summary>
        [DataMember] public SzeneNetzDaten Netz;
    }

    [DataContract]
    public sealed class SzeneSchluessel
    {
        [DataMember] public int ZeitMs;
        [DataMember] public int X;
        [DataMember] public int Y;
        [DataMember] public double Skala;
        [DataMember] public double Deckkraft;
        [DataMember] public double Drehung;
    }

    [DataContract]
    public sealed class SzenePartikel
    {
        [DataMember] public string Asset;
        /// <summary>
        /// Anzahl of zero or less skips the stream; Tempo is the fall speed in composition pixels
        /// per second.
        /// </summary>
        [DataMember] public int Anzahl;
        [DataMember] public int Tempo;
    }
}
