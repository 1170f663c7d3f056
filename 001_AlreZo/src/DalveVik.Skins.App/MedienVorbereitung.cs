namespace DalveVik.Skins.App
{
    // Eine eigene Datei, geprüft, gemessen und als Kopie übernommen (MainForm.MedienVorbereiten);
    // eingetragen wird sie danach auf dem Hauptfaden (MedienEintragen).
    internal sealed class MedienVorbereitung
    {
        /// <summary>
        /// A plain result record without its own logic. All fields are filled by the preparing
        /// code.
        /// </summary>
        public string Quelle;
        public MedienPruefung Pruefung;
        public int Breite, Hoehe;
        public string Kopie, Sha, KopierFehler;
        public string Abgelehnt;   // Grund in Worten, wenn die Datei nicht genommen wird
        public string Kurz;        // für das Protokoll
        public bool Ok;
    }
}
