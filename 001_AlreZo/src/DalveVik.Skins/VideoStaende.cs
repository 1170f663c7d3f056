namespace DalveVik.Skins
{
    /// <summary>Gründe einer Pause. Die Reihenfolge ist der Rang: der höchste ist der Hauptgrund.</summary>
    public enum VideoGrund
    {
        /// <summary>
        /// Declaration order is the rank, so moving a member changes which reason counts as the
        /// main one.
        /// </summary>
        Nutzer, App, Vollbild, Maximiert, Fokus, TonFremd, Energiesparen,
        DisplayAus, ExplorerWeg, SitzungGesperrt, Herunterfahren, Fehler
    }

    /// <summary>
    /// Ergebnis eines Playerstarts. Der Host meldet für einen gelungenen Start nur
    /// Gestartet; die übrigen Namen dieses Werts meinen denselben Zustand, ebenso
    /// KeinWorkerW und KeinDesktop. Bei gleichem Wert nennt ToString den Namen, den die
    /// Binärsuche über die Namen trifft: so wie sie hier stehen, GestartetMitDxgi und
    /// KeinWorkerW, die LaufAusgang als Text vergleicht.
    /// </summary>
    public enum VideoHostStand
    {
        /// <summary>
        /// Adding or removing any alias of 0 can change which name ToString returns, and so the
        /// text LaufAusgang compares.
        /// </summary>
        Gestartet,
        Ok = Gestartet,
        GestartetHardware = Gestartet,
        GestartetEngine = Gestartet,
        GestartetMitDxgi = Gestartet,
        Bereit = Gestartet,
        LaeuftSpiegel = Gestartet,
        /// <summary>
        /// Numbers count up from here; a member inserted above shifts every later value.
        /// </summary>
        GestartetSoftware,
        PausiertVorBild,
        LeserOffen,
        Verworfen,
        AbbauHaengt,
        KeinWindows,
        DateiFehler,
        KeinWorkerW,
        /// <summary>
        /// KeinDesktop is equal to KeinWorkerW, so a switch cannot list both as cases.
        /// </summary>
        KeinDesktop = KeinWorkerW,
        FensterFehler,
        KeinHardware,
        EngineFehler,
        Zeitueberschreitung
    }

    public enum VideoModus
    {
        HardwareNachgewiesen, StartMitDxgiUnbewiesen, SoftwareKlein, Poster, Ablehnen,
        StartMitDxgi, HardwareZwang, SkalierteQuelle
    }

    public enum VideoStufe { Dokumentiert, HardwareOffen, NichtBelegt }

    public enum VideoDecoderNachweis { Unbekannt, KeinGeraet, NurGeraet, HardwareMftH264, KonfigPasst }

    /// <summary>Was nach einem Wiedergabeabbruch geschieht. Eine veraltete Meldung wird ignoriert (ToString: Veraltet).</summary>
    public enum WiedergabeAbbruchAktion
    {
        Ignoriert,
        /// <summary>
        /// Veraltet equals Ignoriert, so a check for either matches both.
        /// </summary>
        Veraltet = Ignoriert,
        Anhalten,
        PlaylistWeiter
    }

    /// <summary>Übergang der Pausengründe (VideoPause).</summary>
    public struct VideoPauseEreignis
    {
        public bool JetztAnhalten;
        public bool JetztWeiter;
        public bool SpeicherFreigeben;
        public bool Terminal;
        public VideoGrund? Hauptgrund;
    }

    /// <summary>Der Schritt, den VideoSitzung dem Aufrufer aufträgt.</summary>
    public struct VideoSchritt
    {
        public bool DecoderStarten;
        public bool DecoderFreigeben;
        public bool PosterSetzen;
        public bool SpeicherFreigeben;
        public bool HintergrundWiederherstellen;
        public string Hinweis;
    }

    /// <summary>Ein Schritt der eigenen Videoliste: ob und was abgespielt wird.</summary>
    public struct LokalSchritt
    {
        public bool Abspielen;
        public string Pfad;
        public string Lage;
        public string Id;
        public string Hinweis;
    }
}
