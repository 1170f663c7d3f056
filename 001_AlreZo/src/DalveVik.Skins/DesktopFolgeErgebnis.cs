namespace DalveVik.Skins
{
    /// <summary>
    /// Ergebnis eines Desktop-Lebens: Grund, Art, Join- und Exit-Herkunft sowie die Freigaben.
    /// </summary>
    public struct FolgeErgebnis
    {
        public string Grund;
        public string Art;

        public string JoinArt;
        public string ExitHerkunft;

        /// <summary>
        /// Kept unsigned so that exit codes above int.MaxValue keep all their bits.
        /// </summary>
        public uint ExitCode;

        /// <summary>
        /// The default value of this struct has every flag false and every counter zero.
        /// </summary>
        public bool StartErlaubt, SlotFreigeben, CoUninit, MfShutdown;
        public int EngineNeu, ReaderNeu;
        public bool PosterBleibt, PosterNeu;
        public bool FehlerStatus;

        public int ProzessExit;
        public int EngineCreate;
        public int ReaderCreate;
        public int SlotEntfernt;
    }

    /// <summary>Ergebnis der FESTSTELLUNG nach einem Folgeschritt.</summary>
    public struct FolgeLage
    {
        /// <summary>
        /// As with FolgeErgebnis, the default value has every flag false.
        /// </summary>
        public bool BesitzUnklar, SlotBelegt, PosterDa, PosterSchon, ExitGelesen;
        public uint ExitCode;
        public string ExitHerkunft;
        public string JoinArt;
        public string Art;
    }
}
