/*
 * Serializable records for image or video files chosen by the user, plus their list with the
 * active entry, and the result of checking a media file.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalveVik.Skins
{
    /// <summary>
    /// EIGENES BILD / EIGENES VIDEO - vom Nutzer gewaehlte Datei mit eigener ID.
    /// </summary>
    [DataContract]
    public sealed class EigenesBild
    {
        [DataMember] public string Id;
        [DataMember] public string Pfad;
        [DataMember] public string Name;
        [DataMember] public string Original;
        [DataMember] public string Art;         // bild | video
        [DataMember] public long Bytes;
        [DataMember] public int Breite;
        [DataMember] public int Hoehe;
        [DataMember] public string Sha256;
        [DataMember] public string Am;
    }

    [DataContract]
    public sealed class EigeneBilderListe
    {
        [DataMember] public int Format = 1;
        /// <summary>
        /// Refers to an entry of Bilder by its Id.
        /// </summary>
        [DataMember] public string Aktiv;       // ID
        [DataMember] public List<EigenesBild> Bilder = new List<EigenesBild>();
    }

    /// <summary>
    /// Has no DataContract, so it is not stored with the list; its strings start empty, not null.
    /// </summary>
    public sealed class MedienPruefung
    {
        public bool Ok;
        public bool Video;
        public string Art = "";
        public string Codec = "";
        public string Grund = "";
        public string Kurz = "";
    }
}
