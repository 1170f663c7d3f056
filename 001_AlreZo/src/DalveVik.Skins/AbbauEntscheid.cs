/*
 * Decides what happens after a previous player host is torn down. AusHost packs the host's
 * observed state into a FolgeLage, or returns the injected state from AbbauInjektion when that is
 * active. Entscheiden turns a FolgeLage into a FolgeErgebnis: whether a new start is allowed,
 * which cleanup steps run (SlotFreigeben, MfShutdown, CoUninit) and which process exit code
 * applies. Zeile flattens an outcome into one key=value log line. The three static counters are
 * copied into every outcome as they stand, so callers set them before calling Entscheiden.
 */
using System.Globalization;

namespace DalveVik.Skins
{
    public static class AbbauEntscheid
    {
        /// <summary>
        /// 259 is the Windows STILL_ACTIVE exit code, which a process reports while it is still
        /// running.
        /// </summary>
        public const uint StillActive = 259;

        /// <summary>
        /// Only the pair (abbauFrei true, besitzUnklar false) allows shutdown; every other
        /// combination returns false.
        /// </summary>
        public static bool ShutdownDarf(bool abbauFrei, bool besitzUnklar)
        {
            return abbauFrei && !besitzUnklar;
        }

        public static FolgeLage AusHost(bool besitzUnklar, bool exitGelesen,
            uint exitCode, int exitLesung, string joinArt,
            bool posterDa, bool posterSchon, bool slotBelegt)
        {
            // Eine gültige Injektion geht vor dem Hostzustand.
            if (AbbauInjektion.Gueltig())
            {
                FolgeLage k = AbbauInjektion.Lage;
                k.Art = AbbauInjektion.Art;
                k.ExitHerkunft = "injiziert";
                return k;
            }
            // A code counts as read only with the flag set and a positive exitLesung. Otherwise
            // ExitCode is forced to 0 and the origin to "nicht-gelesen", so a stale exitCode never
            // reaches Entscheiden.
            bool gelesen = exitGelesen && exitLesung > 0;
            return new FolgeLage
            {
                BesitzUnklar = besitzUnklar,
                SlotBelegt = slotBelegt,
                PosterDa = posterDa,
                PosterSchon = posterSchon,
                ExitGelesen = gelesen,
                ExitCode = gelesen ? exitCode : 0,
                ExitHerkunft = gelesen ? "gelesen" : "nicht-gelesen",
                JoinArt = string.IsNullOrEmpty(joinArt) ? "keiner" : joinArt,
                Art = "host",
            };
        }

        public static FolgeErgebnis Entscheiden(FolgeLage lage)
        {
            // Empty fields get the same defaults AusHost uses, so even a default FolgeLage yields
            // printable values.
            string art = string.IsNullOrEmpty(lage.Art) ? "host" : lage.Art;
            string herk = string.IsNullOrEmpty(lage.ExitHerkunft)
                ? "nicht-gelesen" : lage.ExitHerkunft;
            string join = string.IsNullOrEmpty(lage.JoinArt) ? "keiner" : lage.JoinArt;
            // Ein Urteil zählt nur, wenn es "gelesen" oder "injiziert" ist.
            bool gueltig = lage.ExitGelesen
                && (herk == "gelesen" || herk == "injiziert");

            FolgeErgebnis e;
            e = default(FolgeErgebnis);
            e.Art = art;
            e.JoinArt = join;
            e.ExitHerkunft = herk;
            // An exit code that is not read or injected is reported as 0, so later checks cannot
            // act on it.
            e.ExitCode = gueltig ? lage.ExitCode : 0;
            e.EngineNeu = 0; e.ReaderNeu = 0;
            // The counters are taken from the static fields at call time; they are not derived
            // from lage.
            e.EngineCreate = EngineCreate;
            e.ReaderCreate = ReaderCreate;
            e.SlotEntfernt = SlotEntfernt;
            e.SlotFreigeben = false; e.MfShutdown = false;
            e.CoUninit = false;
            e.PosterNeu = false;
            e.PosterBleibt = lage.PosterSchon;
            e.StartErlaubt = false;
            e.FehlerStatus = false;
            // -1 means no verdict; Zeile prints it as "kein-urteil".
            e.ProzessExit = -1;

            // The order of checks is the priority. Unclear ownership beats any exit code and gives
            // an error with process exit 10. A poster counts as new only if it exists and was not
            // already kept.
            if (lage.BesitzUnklar)
            {
                e.Grund = "abbau-offen"; e.FehlerStatus = true;
                e.PosterNeu = lage.PosterDa && !lage.PosterSchon;
                e.PosterBleibt = lage.PosterSchon || e.PosterNeu;
                e.ProzessExit = 10;
                return e;
            }
            // A valid preliminary read of 259 means the host still runs. The result allows no
            // start and no cleanup, and ProzessExit stays -1.
            if (join == "vorab" && gueltig && lage.ExitCode == StillActive)
            {
                e.Grund = "vorab-259"; return e;
            }
            // This is the only branch that frees the slot and sets MfShutdown and CoUninit; it
            // needs a valid final read of exactly 0.
            if (join == "final" && gueltig && lage.ExitCode == 0)
            {
                e.Grund = "frei";
                e.StartErlaubt = true;
                e.SlotFreigeben = true; e.MfShutdown = true;
                e.CoUninit = true;
                e.ProzessExit = 0;
                return e;
            }
            // A valid final read of any other code, for example 3, is an error with process exit
            // 10.
            if (join == "final" && gueltig && lage.ExitCode != 0)
            {
                e.Grund = "final-nicht-null"; e.FehlerStatus = true;
                e.PosterNeu = lage.PosterDa && !lage.PosterSchon;
                e.PosterBleibt = lage.PosterSchon || e.PosterNeu;
                e.ProzessExit = 10;
                return e;
            }
            // Every remaining case allows a start but runs no cleanup. Examples are join "keiner",
            // or join "final" with an unread code.
            e.Grund = "kein-final";
            e.StartErlaubt = true;
            return e;
        }

        /// <summary>
        /// Set by callers before Entscheiden; each call copies their current values into the
        /// outcome.
        /// </summary>
        public static int EngineCreate;
        public static int ReaderCreate;
        public static int SlotEntfernt;

        /// <summary>
        /// The exit codes are formatted with the invariant culture so the line reads the same on
        /// every system locale.
        /// </summary>
        public static string Zeile(string ort, FolgeErgebnis e)
        {
            return ort
                + " art=" + e.Art + " grund=" + e.Grund
                + " joinArt=" + e.JoinArt
                + " exitCode=" + e.ExitCode.ToString(CultureInfo.InvariantCulture)
                + " herkunft=" + e.ExitHerkunft
                + " start=" + (e.StartErlaubt ? "ja" : "nein")
                + " engineNeu=" + e.EngineNeu
                + " readerNeu=" + e.ReaderNeu
                + " engineCreate=" + e.EngineCreate
                + " readerCreate=" + e.ReaderCreate
                + " slotEntfernt=" + e.SlotEntfernt
                + " slotFrei=" + (e.SlotFreigeben ? "ja" : "nein")
                + " mfShutdown=" + (e.MfShutdown ? "ja" : "nein")
                + " coUninit=" + (e.CoUninit ? "ja" : "nein")
                + " posterBleibt=" + (e.PosterBleibt ? "ja" : "nein")
                + " posterNeu=" + (e.PosterNeu ? "ja" : "nein")
                + " fehler=" + (e.FehlerStatus ? "ja" : "nein")
                + " prozessExit=" + (e.ProzessExit < 0 ? "kein-urteil"
                    : e.ProzessExit.ToString(CultureInfo.InvariantCulture));
        }
    }
}
