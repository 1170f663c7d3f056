/*
 * Parses a remote command given after the /befehl switch and checks it. It also defines the
 * one-line, tab-separated request and reply text sent to a running instance. Gewuenscht detects
 * the switch. Parsen extracts the command word and argument and passes them to ArgumentPruefen,
 * which uses IstNetzpfad to refuse network paths for "oeffnen". PipeName builds a per-session pipe
 * name, optionally tagged with short hashes of a user SID and a test root. Anfrage/AnfrageLesen
 * and Antwort/AntwortLesen are matching writer/reader pairs; the readers cap lines at MaxZeile and
 * turn any unknown reply code into Abgelehnt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalveVik.Skins
{
    public static class Befehlszeile
    {
        /// <summary>
        /// Exit and reply codes, the same values listed at the end of Hilfe; AntwortLesen accepts
        /// only these five.
        /// </summary>
        public const int Ok = 0;
        public const int Ungueltig = 2;
        public const int KeineInstanz = 4;
        public const int Zeitueberschreitung = 5;
        public const int Abgelehnt = 6;
        public const string Schalter = "/befehl";
        /// <summary>
        /// Upper bound on the length of a request or reply line; AnfrageLesen and AntwortLesen
        /// reject longer lines.
        /// </summary>
        public const int MaxZeile = 2048;
        public const string NetzText = "Netzwerkpfade werden nicht geöffnet. Bitte eine lokale Datei angeben.";
        /// <summary>
        /// Not in Befehle, so Parsen and ArgumentPruefen refuse it from the command line, while
        /// AnfrageLesen accepts it when the argument is empty.
        /// </summary>
        public const string Zeigen = "zeigen";

        /// <summary>
        /// Lookups use Array.IndexOf, which is exact and case-sensitive, so callers lowercase the
        /// command word first.
        /// </summary>
        public static readonly string[] Befehle = { "pause", "weiter", "stumm", "ton", "naechstes", "stopp", "oeffnen", "status", "hilfe" };

        public static string Hilfe =>
            "DalveVik Skins – Befehle für die laufende App\r\n" +
            "  /befehl pause        Hintergrund pausieren\r\n" +
            "  /befehl weiter       Wiedergabe fortsetzen\r\n" +
            "  /befehl stumm        Ton aus\r\n" +
            "  /befehl ton          Ton an\r\n" +
            "  /befehl naechstes    nächster Eintrag der Playlist\r\n" +
            "  /befehl stopp        Hintergrund stoppen (die App bleibt)\r\n" +
            "  /befehl oeffnen DATEI  eigenes Video oder Bild übernehmen und zeigen\r\n" +
            "  /befehl status       Zustand ausgeben\r\n" +
            "Rückgabe: 0 ok, 2 ungültig, 4 App läuft nicht, 5 Zeitüberschreitung, 6 abgelehnt.";

        /// <summary>
        /// A null list gives false; null entries count as empty, and each entry is trimmed and
        /// compared case-insensitively.
        /// </summary>
        public static bool Gewuenscht(IList<string> args)
            => args != null && args.Any(a => string.Equals((a ?? "").Trim(), Schalter, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only tokens after the first switch count, e.g.
        /// ["/x=1","/befehl","OEFFNEN","C:\My","Video.mp4","/lang=de"] gives befehl "oeffnen" and
        /// argument "C:\My Video.mp4".
        /// </summary>
        public static bool Parsen(IList<string> args, out string befehl, out string argument, out string fehler)
        {
            befehl = "";
            argument = "";
            fehler = null;
            var start = -1;
            var anzahl = args != null ? args.Count : 0;
            for (int i = 0; i < anzahl; i++)
            {
                if (string.Equals((args[i] ?? "").Trim(), Schalter, StringComparison.OrdinalIgnoreCase))
                {
                    start = i;
                    break;
                }
            }
            if (start < 0)
            {
                fehler = "Kein /befehl.";
                return false;
            }
            var teile = new List<string>();
            for (int i = start + 1; i < args.Count; i++)
            {
                var e = (args[i] ?? "").Trim();
                // Tokens of the form "/name=value" are dropped so they don't end up in the command
                // or argument; a token "/" followed by '=' at index 0 is kept.
                if (e.StartsWith("/") && e.IndexOf('=') > 0) continue;
                if (e.Length > 0) teile.Add(e);
            }
            if (teile.Count == 0)
            {
                fehler = "Befehl fehlt.";
                return false;
            }
            // Only the command word is lowercased; the argument keeps its case, and the error
            // message shows the token as typed.
            befehl = teile[0].ToLowerInvariant();
            // Split tokens are rejoined with single spaces; quotes are removed only at the two
            // ends of the joined text.
            argument = string.Join(" ", teile.Skip(1)).Trim().Trim('"');
            if (Array.IndexOf(Befehle, befehl) < 0)
            {
                fehler = "Unbekannter Befehl: " + teile[0];
                return false;
            }
            return ArgumentPruefen(befehl, argument, out fehler);
        }

        /// <summary>
        /// Checks run in this order: known command, an argument only for "oeffnen", length and
        /// control characters, then network path; for example "status x" fails with "status nimmt
        /// kein Argument."
        /// </summary>
        public static bool ArgumentPruefen(string befehl, string argument, out string fehler)
        {
            fehler = null;
            argument = argument ?? "";
            if (Array.IndexOf(Befehle, befehl ?? "") < 0)
            {
                fehler = "Unbekannter Befehl.";
                return false;
            }
            if (befehl == "oeffnen" && argument.Length == 0)
            {
                fehler = "oeffnen braucht eine Datei.";
                return false;
            }
            if (befehl != "oeffnen" && argument.Length > 0)
            {
                fehler = befehl + " nimmt kein Argument.";
                return false;
            }
            // Refusing CR, LF, tab and NUL and capping at 1024 keeps the argument usable inside
            // the single tab-separated line built by Anfrage and well under MaxZeile.
            if (argument.Length > 1024 || argument.IndexOfAny(new[] { '\r', '\n', '\t', '\0' }) >= 0)
            {
                fehler = "Argument ungültig.";
                return false;
            }
            if (befehl == "oeffnen" && IstNetzpfad(argument))
            {
                fehler = NetzText;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forward slashes become backslashes, so "//server/share" counts too. A "\\?\" or "\\.\"
        /// path counts as local only when index 5 holds a drive colon: "\\?\C:\a" gives false,
        /// while any other name after the prefix gives true.
        /// </summary>
        public static bool IstNetzpfad(string pfad)
        {
            var p = (pfad ?? "").Trim().Trim('"').Replace('/', '\\');
            if (p.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase) || p.StartsWith("\\\\.\\UNC\\", StringComparison.OrdinalIgnoreCase))
                return true;
            if (p.StartsWith("\\\\?\\") || p.StartsWith("\\\\.\\"))
                return p.Length < 7 || p[5] != ':';
            return p.StartsWith("\\\\");
        }

        public static string PipeName(int sitzung, string testWurzel) => PipeName(sitzung, null, testWurzel);

        /// <summary>
        /// For example, session 1 with a SID gives "DalveVik.Skins.Befehl.1.u" plus 12 hex digits.
        /// The SID is uppercased, and the test root is normalized and lowercased before hashing, so
        /// spelling variants map to the same name.
        /// </summary>
        public static string PipeName(int sitzung, string nutzerSid, string testWurzel)
        {
            var name = "DalveVik.Skins.Befehl." + sitzung;
            if (!string.IsNullOrEmpty(nutzerSid))
                name += ".u" + Kurz(nutzerSid.ToUpperInvariant());
            if (!string.IsNullOrEmpty(testWurzel))
                name += ".t" + Kurz(Pfade.Normal(testWurzel).ToLowerInvariant());
            return name;
        }

        /// <summary>
        /// Returns the first 12 lowercase hex digits (48 bits) of the SHA-256 of the UTF-8 text.
        /// </summary>
        private static string Kurz(string s)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").Substring(0, 12).ToLowerInvariant();
        }

        /// <summary>
        /// No escaping is done; a line break in either part would split the request.
        /// </summary>
        public static string Anfrage(string befehl, string argument) => befehl + "\t" + argument;

        /// <summary>
        /// Splits at the first tab only, so later tabs stay in the argument. "hilfe" is refused
        /// here, and "zeigen" is accepted only without an argument.
        /// </summary>
        public static bool AnfrageLesen(string zeile, out string befehl, out string argument)
        {
            befehl = "";
            argument = "";
            if (string.IsNullOrEmpty(zeile) || zeile.Length > MaxZeile) return false;
            var tab = zeile.IndexOf('\t');
            befehl = (tab < 0 ? zeile : zeile.Substring(0, tab)).Trim().ToLowerInvariant();
            argument = tab < 0 ? "" : zeile.Substring(tab + 1).Trim();
            if (befehl == Zeigen) return argument.Length == 0;
            return Array.IndexOf(Befehle, befehl) >= 0 && befehl != "hilfe";
        }

        /// <summary>
        /// CR and LF in the text become spaces so the reply stays one line.
        /// </summary>
        public static string Antwort(int code, string text)
            => code + "\t" + (text ?? "").Replace("\r", " ").Replace("\n", " ");

        /// <summary>
        /// On any failure the code is Abgelehnt. A tab at index 0 (no code) fails, "0\tläuft" gives
        /// 0 and "läuft", and "3\tx" returns false; the text is not trimmed.
        /// </summary>
        public static bool AntwortLesen(string zeile, out int code, out string text)
        {
            code = Abgelehnt;
            text = "";
            if (string.IsNullOrEmpty(zeile)) return false;
            var tab = zeile.IndexOf('\t');
            if (zeile.Length > MaxZeile || tab <= 0 || !int.TryParse(zeile.Substring(0, tab), out code))
            {
                code = Abgelehnt;
                return false;
            }
            if (code != Ok && code != Ungueltig && code != KeineInstanz && code != Zeitueberschreitung && code != Abgelehnt)
            {
                code = Abgelehnt;
                return false;
            }
            text = zeile.Substring(tab + 1);
            return true;
        }
    }
}
