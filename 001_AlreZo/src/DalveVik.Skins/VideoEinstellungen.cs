using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalveVik.Skins
{
    // Die Videoeinstellungen, gespeichert von VideoBetrieb als video_betrieb.json.
    // Ein fehlendes Feld ist ein Anfangswert. Leere Listen, Texte und Regler
    // setzt VideoBetrieb.Normal auf ihre Voreinstellung.
    [DataContract]
    public sealed class VideoEinstellungen
    {
        // Katalogliste und eigene Liste
        [DataMember] public List<PlaylistEintrag> Liste = new List<PlaylistEintrag>();
        [DataMember] public int Index;
        [DataMember] public List<LokalEintrag> Lokal = new List<LokalEintrag>();
        [DataMember] public int LokalIndex;
        [DataMember] public string PlaylistRolle;
        [DataMember] public string Modus;
        [DataMember] public int IntervallMinuten;
        [DataMember] public int IntervallSekunden;
        // Stunden 0 bis 24; negativ ist aus.
        [DataMember] public int TageszeitVon = -1;
        [DataMember] public int TageszeitBis = -1;
        /// <summary>
        /// Ticks of the next change; 0 means no deadline is armed. The runner expects both
        /// deadlines to be equal once an interval is chosen.
        /// </summary>
        [DataMember] public long NaechsterWechselTicks;
        [DataMember] public long LokalWechselTicks;
        [DataMember] public bool WechselWaehrendPause;
        [DataMember] public bool Wiederholen = true;
        [DataMember] public bool AutoPlay;
        [DataMember] public string Einzel;
        [DataMember] public bool StartOhneHintergrund;

        // Ton
        [DataMember] public bool Stumm = true;
        [DataMember] public int Lautstaerke;
        [DataMember] public string TonAndere;
        [DataMember] public List<string> TonAusnahmen = new List<string>();

        // Automatische Pausen und Regeln
        [DataMember] public bool AkkuPause = true;
        [DataMember] public bool VollbildPause = true;
        [DataMember] public bool MaximiertPause;
        [DataMember] public bool FokusPause;
        [DataMember] public string DisplayAusPolitik;
        [DataMember] public List<AppRegel> Regeln = new List<AppRegel>();
        [DataMember] public List<ProfilStand> Profile = new List<ProfilStand>();
        [DataMember] public int FpsGrenze;

        // Bildschirme
        [DataMember] public bool Andocken;
        [DataMember] public string Bildschirme;
        [DataMember] public List<MonitorZuordnung> Monitore = new List<MonitorZuordnung>();

        // Darstellung des laufenden Videos
        [DataMember] public string Anpassung;
        [DataMember] public string AusrichtungH;
        [DataMember] public string AusrichtungV;
        [DataMember] public int Zoom;
        [DataMember] public int PosX;
        [DataMember] public int PosY;
        [DataMember] public bool SpiegelH;
        [DataMember] public bool SpiegelV;
        [DataMember] public int Geschwindigkeit;
        [DataMember] public int Helligkeit;
        [DataMember] public int Kontrast;
        [DataMember] public int Saettigung;
        [DataMember] public int Farbton;

        // Programm
        [DataMember] public bool Tastenkuerzel;
        [DataMember] public bool CommunityAus;

        /// <summary>
        /// DataContractSerializer runs neither the constructor nor the field initializers. Every
        /// default other than 0, false or null must be set again here, or a field missing from the
        /// file would read as false or 0. The lists are not recreated here, so a list missing from
        /// the file stays null after loading.
        /// </summary>
        [OnDeserializing]
        void VorLaden(StreamingContext c)
        {
            TageszeitVon = -1;
            TageszeitBis = -1;
            Wiederholen = true;
            Stumm = true;
            AkkuPause = true;
            VollbildPause = true;
        }
    }

    // Ein gespeichertes Listenprofil: Ton, Uhr, Rolle und die drei Listen.
    [DataContract]
    public sealed class ProfilStand
    {
        [DataMember] public string Name;
        [DataMember] public bool Stumm;
        [DataMember] public int Lautstaerke;
        [DataMember] public bool AkkuPause;
        [DataMember] public int IntervallMinuten;
        [DataMember] public int IntervallSekunden;
        [DataMember] public int TageszeitVon;
        [DataMember] public int TageszeitBis;
        [DataMember] public bool WechselWaehrendPause;
        [DataMember] public bool Wiederholen;
        [DataMember] public string PlaylistRolle;
        [DataMember] public string Modus;
        [DataMember] public bool Andocken;
        [DataMember] public List<PlaylistEintrag> Liste = new List<PlaylistEintrag>();
        [DataMember] public List<AppRegel> Regeln = new List<AppRegel>();
        [DataMember] public List<MonitorZuordnung> Monitore = new List<MonitorZuordnung>();

        /// <summary>
        /// Only the lists get a value before loading, so a missing list reads as empty, not null.
        /// Scalars keep the type defaults: a missing TageszeitVon reads as 0, not as off (-1), and
        /// a missing Wiederholen reads as false.
        /// </summary>
        [OnDeserializing]
        void VorLaden(StreamingContext c)
        {
            Liste = new List<PlaylistEintrag>();
            Regeln = new List<AppRegel>();
            Monitore = new List<MonitorZuordnung>();
        }
    }

    // Läuft der Prozess, gilt die Aktion: pause, stop, stumm oder profil:<Name>.
    [DataContract]
    public sealed class AppRegel
    {
        /// <summary>
        /// The runner compares this through VideoBetrieb.Stamm, ignoring case, and Aktion after
        /// Trim, ignoring case.
        /// </summary>
        [DataMember] public string Prozess;
        [DataMember] public string Aktion;
    }

    [DataContract]
    public sealed class PlaylistEintrag
    {
        [DataMember] public string SkinId;
        [DataMember] public string FassungId;
    }

    // Was ein Bildschirm zeigt; der Schlüssel ist seine Geometrie (VideoBetrieb.MonitorSchluessel).
    [DataContract]
    public sealed class MonitorZuordnung
    {
        [DataMember] public string Schluessel;
        [DataMember] public string Inhalt;
    }

    // Ein gemeldeter Bildschirm.
    public sealed class MonitorBildschirm
    {
        public string Geraet;
        public int X;
        public int Y;
        public int Breite;
        public int Hoehe;
        public bool Primaer;

        /// <summary>
        /// Built again on every read from the current fields; nothing is cached.
        /// </summary>
        public string Schluessel
        {
            get { return VideoBetrieb.MonitorSchluessel(Geraet, X, Y, Breite, Hoehe); }
        }
    }
}
