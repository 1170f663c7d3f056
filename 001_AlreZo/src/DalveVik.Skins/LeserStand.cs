namespace DalveVik.Skins
{
    /// <summary>Was der Leserloop über seinen Strom weiß; LeserUhr.Schritt schreibt es fort.</summary>
    public struct LeserStand
    {
        public string Weg;
        public int Epoche;
        public string Decoder;
        public string Clsid;
        public string Subtyp;
        /// <summary>
        /// Each value has a Da flag telling whether it is set; the value field alone does not show
        /// this.
        /// </summary>
        public bool SubtypDa, SubtypVeraltet;
        public int Stride;
        public bool StrideDa, StrideVeraltet;
        public bool SuchenOffen;
        public bool ZielDa, ZielUnter;
        /// <summary>
        /// Times are in 100-nanosecond units.
        /// </summary>
        public long Ziel100ns;
        public bool UhrDa;
        public long Uhr100ns;
        public bool LaufzeitSample;
        public bool AudioWunschGesetzt;
    }

    /// <summary>Was ein Durchlauf des Leserloops gerade gelesen hat.</summary>
    public struct LeserLage
    {
        public int Epoche;
        public bool Gelesen;
        public int Hr;
        public uint Flags;
        public bool SampleDa;
        public bool ZeitDa;
        public long Zeit100ns;
        public string Puffer;
        public bool DecoderGelesen, PipelineLeer, InHardwareListe;
        public string Clsid;
        public string Kategorie;
        public bool SubtypDa;
        public string Subtyp;
        public bool StrideDa;
        public int Stride;
        public bool SeekAuftrag, SuchenErledigt;
        public bool ZielDa, ZielUnter;
        public long Ziel100ns;
        public bool AudioStrom, AudioAbgewaehlt, TonStumm;
        public bool Pause, Schleife;
    }

    /// <summary>Die Entscheidung von LeserUhr.Schritt; der Loop führt sie aus.</summary>
    public struct LeserSchritt
    {
        public string Aktion;
        public string Grund;
        public string Gpu;
        public bool SampleFreigeben;
        public bool ZielGelandet;
        public bool Neustart;
        /// <summary>
        /// The updated state the loop keeps for the next call of Schritt.
        /// </summary>
        public LeserStand Stand;
    }
}
