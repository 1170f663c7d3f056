namespace DalveVik.Skins
{
    /// <summary>Ein Schritt des Betriebs: ob gewechselt wird, wohin und ob stumm.</summary>
    public struct BetriebSchritt
    {
        /// <summary>
        /// The default value has both flags false and every string null.
        /// </summary>
        public bool Wechsel;
        public string SkinId;
        public string FassungId;
        public string Hinweis;
        public bool Stumm;
    }
}
