/*
 * Pure helpers that turn flags from a reader probe into a decode fact, the fact into a public
 * class, and build log lines and page sentences from them. Claims of hardware are gated in steps:
 * only the hardware list yields the "hardware-mft" fact, only that fact yields the hardware class,
 * and the resource line is dropped when that class has no CLSID. Decisions about size are left to
 * VideoKompat.SoftwareDarf. The decode run uses Klasse and FehlendeFassung.
 */
using System;

namespace DalveVik.Skins
{
    /// <summary>
    /// Ehrliche Decodeklasse aus dem Leser ohne Vorzug des kommenden Slots.
    /// </summary>
    public static class VideoDecodePfad
    {
        public static readonly Guid MicrosoftH264 = new Guid("62CE7E72-4C71-4D20-B15D-452831A87D9D");

        /// <summary>
        /// Weder Hardware noch Software. Kategorie, Mastermenge, Subtype, Manager-Attribut sind nacheinander geprüft.
        /// Registrierung allein bleibt ein Hinweis.
        /// </summary>
        public static string Fakt(bool transformGelesen, bool kategorieDecoder, bool subtypeH264, bool inHardwareListe, bool microsoftH264, bool dxgiManager, int hardwareAnzahl)
        {
            // If the transform was not read or is not a decoder, only the registration count
            // decides: 2 gives "indiz-registriert", 0 gives "nicht-gelesen".
            if (!transformGelesen || !kategorieDecoder)
                return hardwareAnzahl > 0 ? "indiz-registriert" : "nicht-gelesen";
            // The hardware list is checked before the subtype, so a listed transform is
            // "hardware-mft" even when it is not H.264.
            if (inHardwareListe) return "hardware-mft";
            if (!subtypeH264) return "subtype-nicht-h264";
            if (microsoftH264 && dxgiManager) return "microsoft-mit-manager";
            if (microsoftH264) return "microsoft-ohne-manager";
            return "nicht-hardware-mft";
        }

        /// <summary>Öffentlichkeitssprachige Klasse. Registrierung ist nichts als Indiz, nie gleich Hardware.</summary>
        public static string Klasse(string fakt)
        {
            // "microsoft-mit-manager" and "subtype-nicht-h264" have no case here and end as
            // "unbekannt".
            if (fakt == "hardware-mft") return "nachweis-leser-hardware";
            if (fakt == "microsoft-ohne-manager" || fakt == "nicht-hardware-mft") return "nachweis-leser-software";
            if (fakt == "indiz-registriert") return "indiz-registriert";
            return "unbekannt";
        }

        /// <summary>Hardware braucht einen belegten CLSID. Leer macht keine Hardwarebehauptung durch die Hintertür.</summary>
        public static bool HardwareDarf(string klasse, string clsid)
        {
            // The literal "nicht-gelesen" is rejected just like an empty CLSID.
            return klasse == "nachweis-leser-hardware" && !string.IsNullOrEmpty(clsid) && clsid != "nicht-gelesen";
        }

        /// <summary>
        /// Maschinenzeile ohne GPU-Angabe. Leserbasisprobe statt Laufzeitdekoder.
        /// </summary>
        public static string RessourcenZeile(int pid, int epoche, long wandMs, int phase, string format, int quelleBreite, int quelleHoehe, int stride, int ausgabeBreite, int ausgabeHoehe, long arbeitBytes, long privatBytes, int cpuMs, bool geraetVerglichen, bool geraetGleich, string klasse, string clsid)
        {
            // Invalid input gives an empty string instead of a partial line.
            if (pid <= 0 || epoche < 1 || wandMs < 0) return "";
            if (quelleBreite <= 0 || quelleHoehe <= 0) return "";
            // A hardware class without a usable CLSID drops the whole line.
            if (klasse == "nachweis-leser-hardware" && !HardwareDarf(klasse, clsid)) return "";
            // Three states: not compared, same device ("eigen") or other device ("fremd").
            string geraet = !geraetVerglichen ? "nicht-gelesen" : geraetGleich ? "eigen" : "fremd";
            string fmt = string.IsNullOrEmpty(format) ? "nicht-gelesen" : format;
            string clsidRest = string.IsNullOrEmpty(clsid) ? "nicht-gelesen" : clsid;
            return "pid=" + pid + " epoche=" + epoche + " wandMs=" + wandMs + " phase=" + phase
                + " format=" + fmt + " quelle=" + quelleBreite + "x" + quelleHoehe + " stride=" + stride
                + " ausgabe=" + ausgabeBreite + "x" + ausgabeHoehe + " arbeit=" + arbeitBytes
                + " privat=" + privatBytes + " cpuMs=" + cpuMs + " geraet=" + geraet
                + " klasse=" + (string.IsNullOrEmpty(klasse) ? "unbekannt" : klasse) + " clsid=" + clsidRest + " gpu=nein";
        }

        /// <summary>Ohne GetCurrentDecoderName bleibt es unbekannt, nicht als Hardware ausgegeben.</summary>
        public static string EngineDecoder(bool erzeugt, bool managerAttributGesetzt)
        {
            if (!erzeugt) return "nicht-gelesen";
            // A set manager attribute gives "unbekannt" and never "hardware".
            return managerAttributGesetzt ? "unbekannt" : "software";
        }

        /// <summary>
        /// Manager ist das Versprechen für den Hardware-Wunsch. Nicht der Beweis.
        /// </summary>
        public static string EngineSatz(bool managerAttributGesetzt)
        {
            return managerAttributGesetzt
                ? "DXGI-Manager ist gesetzt. Die Engine bleibt unbekannt. Das ist kein Hardwaredecode und keine GPU-Last."
                : "Die Engine ohne DXGI-Manager dekodiert in Software. Nicht als Hardware werten.";
        }

        /// <summary>
        /// Fälscht die Betriebsentscheidung nicht. Ist die laufende Engine im Software-Weg und die Größe
        /// nicht softwaretauglich, wird gestoppt. Unbekannt bleibt weiter.
        /// </summary>
        public static string LaufEntscheidung(string engineDecoder, int breite, int hoehe)
        {
            // Software stops only when the size is known and SoftwareDarf rejects it. A width or
            // height of 0 keeps running, and any value besides "software" or "unbekannt" gives
            // "nicht-gelesen".
            if (engineDecoder == "software")
            {
                if (breite > 0 && hoehe > 0 && !VideoKompat.SoftwareDarf(breite, hoehe)) return "stop-software-zu-gross";
                return "weiter-software";
            }
            if (engineDecoder == "unbekannt") return "weiter-unbekannt";
            return "nicht-gelesen";
        }

        /// <summary>Seitensatz der laufenden Engine.</summary>
        public static string Seite(string klasse, bool dxgiGesetzt, string engineDecoder)
        {
            string k = string.IsNullOrEmpty(klasse) ? "unbekannt" : klasse, e;
            if (engineDecoder == "software") e = "Die laufende Engine ohne DXGI-Manager dekodiert in Software.";
            else if (engineDecoder == "unbekannt") e = "Die laufende Engine mit DXGI-Manager bleibt unbekannt. Das Attribut belegt den Decoder nicht.";
            else e = "Die laufende Engine ist nicht gelesen.";
            // Every sentence ends by saying that the DXGI state is no proof of hardware.
            return "Decoder " + k + ". " + e + " DXGI " + (dxgiGesetzt ? "gesetzt" : "nicht gesetzt") + " ist kein Hardwarebeleg.";
        }

        /// <summary>
        /// Satz zur kleineren Fassung. Schreibt nichts um.
        /// </summary>
        public static string FehlendeFassung(int breite, int hoehe, bool kleinereDa, bool groesseGelesen)
        {
            // kleinereDa is only read after SoftwareDarf has rejected the size. The decode run
            // passes false, so it never gets the sentence about an existing smaller version.
            if (!groesseGelesen || breite <= 0 || hoehe <= 0) return "Größe nicht gelesen. Es wird nichts umgerechnet.";
            if (VideoKompat.SoftwareDarf(breite, hoehe)) return "Innerhalb 1920×1088. Eine kleinere Fassung ist nicht nötig. Es wird nichts umgerechnet.";
            if (kleinereDa) return breite + "×" + hoehe + " liegt über 1920×1088. Eine kleinere bereits vorhandene Fassung wäre sparsamer. Es wird nichts umgerechnet.";
            return breite + "×" + hoehe + " liegt über 1920×1088. Keine kleinere Fassung. Es wird nichts umgerechnet. Ohne DXGI-Manager dekodiert der Softwareweg diese Größe nicht.";
        }
    }
}
