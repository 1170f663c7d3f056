namespace DalveVik.Skins
{
    /// <summary>Das Urteil von IntervallLast.Pruefen über einen Messabschnitt.</summary>
    public struct IntervallUrteil
    {
        public string Status;
        public string Grund;
        public long WandMs;
        public long CpuDeltaMs;
        public int ProzentEinKern;
        public int ProzentNormiert;
        public int ReadDelta;
        public int PresentDelta;
        /// <summary>
        /// Each pair holds the value at the start and at the end of the measured interval.
        /// </summary>
        public long ArbeitAnfang, ArbeitEnde;
        public long PrivatAnfang, PrivatEnde;
    }
}
