/*
 * Data contract for one file listed in a package: its path, its size in bytes and its SHA-256
 * value as a string.
 */
using System.Runtime.Serialization;

namespace DalveVik.Skins
{
    [DataContract]
    public sealed class PaketDatei
    {
        [DataMember(Name = "pfad")] public string Pfad;
        [DataMember(Name = "bytes")] public long Bytes;
        [DataMember(Name = "sha256")] public string Sha256;
    }
}
