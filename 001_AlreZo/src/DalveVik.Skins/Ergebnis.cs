/*
 * The outcome of an action: Ok starts true with both lists empty, and Fehler builds a failed
 * outcome holding one note.
 */
using System.Collections.Generic;

namespace DalveVik.Skins
{
    public sealed class Ergebnis
    {
        public bool Ok = true;
        public bool Abgebrochen;
        public List<string> Erledigt = new List<string>();
        public List<string> Hinweise = new List<string>();
        public static Ergebnis Fehler(string t) { return new Ergebnis { Ok = false, Hinweise = { t } }; }
    }
}
