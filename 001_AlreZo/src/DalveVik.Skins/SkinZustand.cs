using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace DalveVik.Skins
{
    // Ein geladener Skin. Seine Dateien liegen unter Designs\<id>\<version>.
    [DataContract]
    public sealed class InstSkin
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "typ")] public string Typ;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "titel")] public string Titel;
        [DataMember(Name = "ordner")] public string Ordner;
        // Nur bei Videos: die geladene Fassung.
        [DataMember(Name = "fassung", EmitDefaultValue = false)] public string FassungId;
    }

    // Was geladen ist und was zuletzt gewählt wurde. Liegt unter Pfade.Zustand.
    // Welche Skins Windows gerade verändern, steht im Ledger (original.json).
    [DataContract]
    public sealed class SkinZustand
    {
        [DataMember(Name = "installiert")] public List<InstSkin> Installiert = new List<InstSkin>();
        [DataMember(Name = "aktiv_icons")] public string AktivIcons;
        [DataMember(Name = "icon_optionen")] public IconOptionen IconOpt;
        [DataMember(Name = "hintergrund_bild")] public string HintergrundBild;
        [DataMember(Name = "aktiv_video")] public string AktivVideo;
        [DataMember(Name = "video_fassung")] public string VideoFassungId;
        [DataMember(Name = "video_akku_pause")] public bool VideoAkkuPause = true;

        /// <summary>
        /// Data contract deserialization does not run field initializers. This restores the
        /// defaults for fields missing from the file: an empty list, and battery pause switched on.
        /// </summary>
        [OnDeserializing]
        void VorLaden(StreamingContext c)
        {
            Installiert = new List<InstSkin>();
            VideoAkkuPause = true;
        }

        public static SkinZustand Laden()
        {
            // A missing file and a null read result both give an empty state, so callers never
            // receive null.
            return (File.Exists(Pfade.Zustand) ? Json.Lesen<SkinZustand>(Pfade.Zustand) : null) ?? new SkinZustand();
        }

        public void Speichern() { Json.Schreiben(Pfade.Zustand, this); }

        public InstSkin Finde(string id) { return Installiert.FirstOrDefault(s => s.Id == id); }

        // Aktiv ist das laufende Katalogvideo und jeder Skin, für den der Ledger ein Original hält.
        public bool IstAktiv(string id)
        {
            // A null id is never active. The ledger is read from disk again on every call.
            return id != null && (id == AktivVideo || id == AktivIcons
                || LedgerFile.Load(Pfade.Ledger).Entries.Any(e => e.Users.Contains(id)));
        }

        // Vom PC entfernen; ist er aktiv, kommt vorher der Zustand von vor DalveVik zurück.
        public void Entfernen(InstSkin s)
        {
            // Progress reports are discarded here; only the returned notes reach the log.
            foreach (string h in SkinManager.Entfernen(s.Id, (n, t) => { }).Hinweise) Log.Schreiben("Hinweis: " + h);
        }
    }
}
