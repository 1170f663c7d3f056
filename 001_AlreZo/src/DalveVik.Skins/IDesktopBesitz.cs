namespace DalveVik.Skins
{
    /// <summary>Liest und setzt das aktuelle Desktop-Hintergrundbild.</summary>
    public interface IDesktopBesitz
    {
        string Aktuell();
        /// <summary>
        /// The result of Setzen carries success, so callers need to check it.
        /// </summary>
        bool Setzen(string pfad);
    }
}
