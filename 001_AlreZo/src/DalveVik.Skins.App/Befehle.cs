/*
 * Turns the command-line argument list into one action and a process exit code. Ausfuehren checks
 * the keys in a fixed order, and the first key it finds wins, so a key earlier in the chain hides
 * any later key given in the same call. Most diagnostic and video branches refuse with 3 unless
 * Pfade.IstTestLauf is set. Otherwise they pass the raw argument values on, and the runner's
 * return value becomes the exit code. The skin commands at the end fill an Ergebnis instead; its
 * lines are logged and its state maps to 0, 1 or 2, with 64 when no command matched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    static class Befehle
    {
        /// <summary>
        /// Reads a without changing it. Exit codes set here are 0 for success, 1 for a failed check
        /// or result, 2 for an aborted result, 3 for a refusal or invalid parameter and 64 for no
        /// recognised command; any other code comes unchanged from a runner.
        /// </summary>
        public static int Ausfuehren(List<string> a)
        {
            // abbau-diagnose is handled before VideoLauf.NachStart, so this branch runs without
            // that start step.
            string abbauart = Program.Arg(a, "abbau-diagnose", null);
            if (abbauart != null)
            {
                // A refusal here writes both a STOP log line and a HOST line on standard output,
                // so a caller reading the console sees the reason.
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP abbau-diagnose nur im Testordner");
                    Console.WriteLine("HOST diagnose=verweigert grund=kein-testordner");
                    return 3;
                }
                string art = abbauart;
                // Only the two marks FAKE and INJIZIERT are accepted, compared case-sensitively;
                // any other value, such as fake, is refused with 3.
                if (art != "FAKE" && art != "INJIZIERT")
                {
                    Log.Schreiben("STOP abbau-diagnose markierung");
                    Console.WriteLine("HOST diagnose=verweigert grund=markierung");
                    return 3;
                }
                uint exit;
                // A missing or non-numeric exit-code, or one outside the uint range such as -1,
                // falls back to 0.
                if (!uint.TryParse(Program.Arg(a, "exit-code", null), out exit))
                    exit = 0U;
                // Flag defaults: ownership is assumed unless besitz is exactly klar, and a poster
                // unless poster is exactly nein. poster-schon is set only for exactly ja, and join
                // is final for every value except vorab.
                return VideoLauf.DiagnoseAbbau(art, exit, Program.Arg(a, "besitz", null) != "klar", Program.Arg(a, "poster", null) != "nein", Program.Arg(a, "poster-schon", null) == "ja", Program.Arg(a, "join", null) == "vorab" ? "vorab" : "final");
            }
            // Every command from here on runs after VideoLauf.NachStart.
            VideoLauf.NachStart();
            // Progress callback shared by the skin commands at the end; it only logs, so step 3
            // with text X becomes the line Fortschritt 3 X.
            Action<int, string> fortschritt = (int n, string txt) => Log.Schreiben("Fortschritt " + n + " " + txt);
            Ergebnis e = null;
            // /fenster is matched as a whole argument ignoring case, not through a Program.Arg key
            // lookup.
            if (a.Contains("/fenster", StringComparer.OrdinalIgnoreCase))
            {
                Fenstermass.Anpassen(1280, 720);
                Rectangle ar = Fenstermass.Arbeitsflaeche();
                // The window size is the 1280×720 base scaled by system scale times Draw.Faktor,
                // so a product of 1.5 gives 1920×1080; the window is then centred in the working
                // area.
                float f = Fenstermass.SystemSkala() * Draw.Faktor;
                Size groesse = new Size((int)Math.Round(1280f * f), (int)Math.Round(720f * f));
                Point ort = Fenstermass.Mitte(groesse, ar);
                // Prints one tab-separated line with width, height, left and top, then the
                // working-area rectangle; no window is opened and the result is 0.
                Console.WriteLine("fenster\t" + groesse.Width + "\t" + groesse.Height + "\t" + ort.X + "\t" + ort.Y + "\tarbeitsflaeche\t" + ar.X + "\t" + ar.Y + "\t" + ar.Width + "\t" + ar.Height);
                return 0;
            }
            if (a.Contains("/ordnerliste", StringComparer.OrdinalIgnoreCase))
            {
                // Lists each suggested folder with its detected sync service. A folder is marked
                // vorausgewaehlt when its path resolves and no service was found, the same rule
                // the anwenden branch uses when folders= is absent.
                List<KeyValuePair<string, string>> wurzeln = Sync.Wurzeln();
                foreach (string[] sf in IconSkin.SuggestedFolders)
                {
                    string p = IconSkin.SuggestedPath(sf);
                    string dienst = Sync.Dienst(p, wurzeln);
                    Console.WriteLine(sf[0] + "\t" + (dienst ?? "-") + "\t" + (p != null && dienst == null ? "vorausgewaehlt" : "aus") + "\t" + p);
                }
                return 0;
            }
            if (Program.Arg(a, "pruefe-zeiger", null) != null)
            {
                string pfad = Program.Arg(a, "pruefe-zeiger", null);
                // The whole file is read into memory before the check. The result is 1 when
                // Zeiger.Pruefen returns a problem text and 0 when it returns null.
                string problem = Zeiger.Pruefen(pfad, File.ReadAllBytes(pfad));
                Console.WriteLine(problem ?? "ok");
                Log.Schreiben("Zeigerprüfung " + pfad + ": " + (problem ?? "ok"));
                return problem != null ? 1 : 0;
            }
            if (Program.Arg(a, "helfer", null) != null)
            {
                int s;
                // Accepts 1 to 30 seconds; 0, 31 or a non-number stops with 3 before any waiting.
                if (!int.TryParse(Program.Arg(a, "helfer", null), out s) || s < 1 || s > 30)
                {
                    Log.Schreiben("STOP helfer 1 bis 30 Sekunden");
                    return 3;
                }
                return VideoDateiTest.HelferWarten(s);
            }
            if (a.Any(x => x.Equals("/video-produkt", StringComparison.OrdinalIgnoreCase)))
            {
                // Each test-only branch checks Pfade.IstTestLauf first and returns 3 with a STOP
                // log line, so its runner is never started outside the test folder.
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-produkt nur im Testordner");
                    return 3;
                }
                return VideoBetrieb.ProduktLauf();
            }
            if (a.Any(x => x.Equals("/video-monitore", StringComparison.OrdinalIgnoreCase)))
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-monitore nur im Testordner");
                    return 3;
                }
                return VideoDateiTest.Monitore();
            }
            if (a.Any(x => x.Equals("/szene-vorschau", StringComparison.OrdinalIgnoreCase)))
            {
                if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-vorschau nur im Testordner"); return 3; }
                // The /zeigen flag keeps the preview window open; without it the window closes
                // itself shortly after opening.
                return SzeneVorschauForm.Runde(a.Any(x => x.Equals("/zeigen", StringComparison.OrdinalIgnoreCase)));
            }
            if (a.Any(x => x.Equals("/szene-editor", StringComparison.OrdinalIgnoreCase)))
            {
                if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-editor nur im Testordner"); return 3; }
                return SzeneFassung.Runde();
            }
            if (a.Any(x => x.Equals("/szene-netz", StringComparison.OrdinalIgnoreCase)))
            {
                if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-netz nur im Testordner"); return 3; }
                return SzeneNetz.Runde();
            }
            if (a.Any(x => x.Equals("/szene-keys", StringComparison.OrdinalIgnoreCase)))
            {
                if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-keys nur im Testordner"); return 3; }
                return SzeneZeit.Runde();
            }
            if (a.Any(x => x.Equals("/szene-paket", StringComparison.OrdinalIgnoreCase)))
            {
                if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-paket nur im Testordner"); return 3; }
                return SzenePaket.Runde();
            }
            if (Program.Arg(a, "szene-takt", null) != null)
            {
                if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-takt nur im Testordner"); return 3; }
                int hz;
                // Only the four rates 4, 8, 24 and 30 are accepted; 25 or a non-number stops with
                // 3.
                if (!int.TryParse(Program.Arg(a, "szene-takt", null), out hz) || (hz != 4 && hz != 8 && hz != 24 && hz != 30))
                { Log.Schreiben("STOP szene-takt 4, 8, 24 oder 30"); return 3; }
                return SzeneFensterHost.TaktPruefen(hz, Program.Arg(a, "display-politik", null));
            }
            if (a.Any(x => x.Equals("/szene-rundgang", StringComparison.OrdinalIgnoreCase)))
            {
                if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-rundgang nur im Testordner"); return 3; }
                byte[] hin = null, vor = null;
                // A resource that fails to load is only logged. Both references start as null, so
                // whichever image was not loaded reaches SzeneRunde.Lauf as null.
                try { hin = Res.Bytes("hintergrund_100.png"); vor = Res.Bytes("kopf_100.png"); }
                catch (Exception ex) { Log.Schreiben("SZENE vorlage " + ex.GetType().Name); }
                int rc = SzeneRunde.Lauf(hin, vor);
                // The window host check runs only when the round returned 0; any other code is
                // returned as is.
                if (rc != 0) return rc;
                return SzeneFensterHost.Pruefen(Program.Arg(a, "display-politik", null));
            }
            // video-leben comes before the video-datei branch further down, which it also reads as
            // a parameter; when both keys are present, this branch wins.
            if (Program.Arg(a, "video-leben", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-leben nur im Testordner");
                    return 3;
                }
                int vor;
                // Timing defaults here are 4, 6 and 6; the video-laufzeit branch uses 5, 6 and 8
                // for the same keys.
                if (!int.TryParse(Program.Arg(a, "vor", null), out vor)) vor = 4;
                int helfer;
                if (!int.TryParse(Program.Arg(a, "helfer-starten", null), out helfer)) helfer = 6;
                int nach;
                if (!int.TryParse(Program.Arg(a, "nach", null), out nach)) nach = 6;
                return VideoDateiTest.Leben(Program.Arg(a, "video-datei", null), Program.Arg(a, "sha256", null), vor, helfer, nach, Program.Arg(a, "display-politik", null), Program.Arg(a, "breite", null), Program.Arg(a, "hoehe", null), Program.Arg(a, "codec", null), Program.Arg(a, "profil", null), Program.Arg(a, "level", null), Program.Arg(a, "fps", null), Program.Arg(a, "pix", null));
            }
            if (Program.Arg(a, "video-fenster", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-fenster nur im Testordner");
                    return 3;
                }
                Log.Schreiben("LAUF video-fenster application-run waechter kein-klick kein-v179");
                return VideoFensterLauf.Runde(Program.Arg(a, "video-fenster", null), Program.Arg(a, "video-quelle", null), Program.Arg(a, "sha256", null), Program.Arg(a, "video-fixture", null), Program.Arg(a, "fixture-sha256", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-pilot", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-pilot nur im Testordner");
                    return 3;
                }
                Log.Schreiben("LAUF video-pilot eine-zelle kein-v176 kein-v177");
                return VideoPilot.Runde(Program.Arg(a, "video-pilot", null), Program.Arg(a, "jitter-ms", null), Program.Arg(a, "video-quelle", null), Program.Arg(a, "sha256", null), Program.Arg(a, "video-fixture", null), Program.Arg(a, "fixture-sha256", null), Program.Arg(a, "display-politik", null), Program.Arg(a, "stapel", null));
            }
            if (Program.Arg(a, "video-weg", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-weg nur im Testordner");
                    return 3;
                }
                // Only the value reader is accepted; any other path name stops with 3.
                if (Program.Arg(a, "video-weg", null) != "reader")
                {
                    Log.Schreiben("STOP video-weg nur reader");
                    return 3;
                }
                Log.Schreiben("LAUF video-weg=reader engine=standard-unveraendert");
                return VideoLeserLauf.Runde(Program.Arg(a, "video-quelle", null), Program.Arg(a, "sha256", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-decode", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-decode nur im Testordner");
                    return 3;
                }
                Log.Schreiben("LAUF video-decode kein-playlist kein-v176");
                return VideoDecodeLauf.Runde(Program.Arg(a, "video-decode", null), Program.Arg(a, "sha256", null), Program.Arg(a, "display-politik", null));
            }
            // video-stapel, video-kontext, video-handle, video-spuel, video-abbau and video-epoche
            // all call VideoEpocheLauf.Runde with the same parameters. They differ only in which
            // key carries the mode value, the log line and, for video-stapel, the NachlaufStapel
            // switch.
            if (Program.Arg(a, "video-stapel", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-stapel nur im Testordner");
                    return 3;
                }
                Log.Schreiben("LAUF video-stapel trigger=faelliger-wechsel diagnose=stapel-bei-259 kein-fix");
                // NachlaufStapel is a static switch that stays set only for this run; the finally
                // resets it even when Runde throws.
                VideoDesktopHost.NachlaufStapel = true;
                try { return VideoEpocheLauf.Runde(Program.Arg(a, "video-stapel", null), Program.Arg(a, "sha256", null), Program.Arg(a, "video-fixture", null), Program.Arg(a, "fixture-sha256", null), Program.Arg(a, "fixture-breite", null), Program.Arg(a, "fixture-hoehe", null), Program.Arg(a, "display-politik", null)); }
                finally { VideoDesktopHost.NachlaufStapel = false; }
            }
            if (Program.Arg(a, "video-nachlauf", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-nachlauf nur im Testordner");
                    return 3;
                }
                Log.Schreiben("LAUF video-nachlauf kein-v174 kein-playlist");
                return VideoNachlaufLauf.Runde(Program.Arg(a, "video-nachlauf", null), Program.Arg(a, "sha256", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-kontext", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-kontext nur im Testordner");
                    return 3;
                }
                Log.Schreiben("LAUF video-kontext kein-v173");
                return VideoEpocheLauf.Runde(Program.Arg(a, "video-kontext", null), Program.Arg(a, "sha256", null), Program.Arg(a, "video-fixture", null), Program.Arg(a, "fixture-sha256", null), Program.Arg(a, "fixture-breite", null), Program.Arg(a, "fixture-hoehe", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-handle", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-handle nur im Testordner");
                    return 3;
                }
                Log.Schreiben("LAUF video-handle kein-v172");
                return VideoEpocheLauf.Runde(Program.Arg(a, "video-handle", null), Program.Arg(a, "sha256", null), Program.Arg(a, "video-fixture", null), Program.Arg(a, "fixture-sha256", null), Program.Arg(a, "fixture-breite", null), Program.Arg(a, "fixture-hoehe", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-spuel", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-spuel nur im Testordner");
                    return 3;
                }
                Log.Schreiben("LAUF video-spuel kein-v171");
                return VideoEpocheLauf.Runde(Program.Arg(a, "video-spuel", null), Program.Arg(a, "sha256", null), Program.Arg(a, "video-fixture", null), Program.Arg(a, "fixture-sha256", null), Program.Arg(a, "fixture-breite", null), Program.Arg(a, "fixture-hoehe", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-abbau", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-abbau nur im Testordner");
                    return 3;
                }
                Log.Schreiben("LAUF video-abbau kein-v170");
                return VideoEpocheLauf.Runde(Program.Arg(a, "video-abbau", null), Program.Arg(a, "sha256", null), Program.Arg(a, "video-fixture", null), Program.Arg(a, "fixture-sha256", null), Program.Arg(a, "fixture-breite", null), Program.Arg(a, "fixture-hoehe", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-epoche", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-epoche nur im Testordner");
                    return 3;
                }
                return VideoEpocheLauf.Runde(Program.Arg(a, "video-epoche", null), Program.Arg(a, "sha256", null), Program.Arg(a, "video-fixture", null), Program.Arg(a, "fixture-sha256", null), Program.Arg(a, "fixture-breite", null), Program.Arg(a, "fixture-hoehe", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-wache", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-wache nur im Testordner");
                    return 3;
                }
                return VideoWacheLauf.Runde(Program.Arg(a, "video-wache", null), Program.Arg(a, "sha256", null), Program.Arg(a, "video-fixture", null), Program.Arg(a, "fixture-sha256", null), Program.Arg(a, "fixture-breite", null), Program.Arg(a, "fixture-hoehe", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-uhr", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-uhr nur im Testordner");
                    return 3;
                }
                return VideoUhrLauf.Runde(Program.Arg(a, "video-uhr", null), Program.Arg(a, "sha256", null), Program.Arg(a, "video-fixture", null), Program.Arg(a, "fixture-sha256", null), Program.Arg(a, "fixture-breite", null), Program.Arg(a, "fixture-hoehe", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-liste", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-liste nur im Testordner");
                    return 3;
                }
                return VideoListeLauf.Runde(Program.Arg(a, "video-liste", null), Program.Arg(a, "sha256", null), Program.Arg(a, "video-fixture", null), Program.Arg(a, "fixture-sha256", null), Program.Arg(a, "fixture-breite", null), Program.Arg(a, "fixture-hoehe", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-bibliothek", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-bibliothek nur im Testordner");
                    return 3;
                }
                return VideoBibliothekLauf.Runde(Program.Arg(a, "video-bibliothek", null), Program.Arg(a, "sha256", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-ressource", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-ressource nur im Testordner");
                    return 3;
                }
                return VideoRessource.Runde(Program.Arg(a, "video-ressource", null), Program.Arg(a, "sha256", null), Program.Arg(a, "display-politik", null));
            }
            if (Program.Arg(a, "video-lokal", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-lokal nur im Testordner");
                    return 3;
                }
                return VideoLokalLauf.Runde(Program.Arg(a, "video-lokal", null), Program.Arg(a, "sha256", null), Program.Arg(a, "breite", null), Program.Arg(a, "hoehe", null), Program.Arg(a, "fps", null), Program.Arg(a, "display-politik", null));
            }
            // A non-null result is taken as the exit code; null lets the remaining commands be
            // checked.
            int? videocode = VideoKonsole.Versuch(a);
            if (videocode.HasValue)
                return videocode.Value;
            if (a.Contains("/liste", StringComparer.OrdinalIgnoreCase))
            {
                Katalog k = KatalogLader.Laden(KatalogLader.Quelle(a.ToArray()));
                foreach (KatalogSkin x in k.Skins)
                {
                    // Status column: update wins over bald, and a skin that needs neither is ok.
                    Console.WriteLine(x.Id + "\t" + x.Typ + "\t" + x.Version + "\t" + (x.BrauchtUpdate ? "update" : x.Bald ? "bald" : "ok"));
                }
                // The summary line notes when the catalogue came from the cache.
                Log.Schreiben("Liste seq " + k.Seq + " " + k.Skins.Count + " Skins" + (k.AusCache ? " (Cache)" : ""));
                return 0;
            }
            if (Program.Arg(a, "desktop-datei", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP desktop-datei nur im Testordner");
                    return 3;
                }
                // Ablauf and EbeneWunsch are static settings written before Desktop runs; this
                // branch does not reset them afterwards.
                VideoDateiTest.Ablauf = Program.Arg(a, "ablauf", null);
                VideoDesktopHost.EbeneWunsch = Program.Arg(a, "desktop-ebene", null);
                return VideoDateiTest.Desktop(Program.Arg(a, "desktop-datei", null), Program.Arg(a, "sha256", null), Program.Arg(a, "id", null), Program.Arg(a, "breite", null), Program.Arg(a, "hoehe", null), Program.Arg(a, "level", null), Program.Arg(a, "profil", null), Program.Arg(a, "codec", null), Program.Arg(a, "pix", null), Program.Arg(a, "fps", null), Program.Arg(a, "sekunden", null), Program.Arg(a, "display-politik", null));
            }
            // video-laufzeit is also checked before the plain video-datei branch, which would
            // otherwise take a call that carries both keys.
            if (Program.Arg(a, "video-laufzeit", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-laufzeit nur im Testordner");
                    return 3;
                }
                int vor;
                if (!int.TryParse(Program.Arg(a, "vor", null), out vor)) vor = 5;
                int helfervor;
                if (!int.TryParse(Program.Arg(a, "helfer-starten", null), out helfervor)) helfervor = 6;
                int nach;
                if (!int.TryParse(Program.Arg(a, "nach", null), out nach)) nach = 8;
                return VideoDateiTest.Laufzeit(Program.Arg(a, "video-datei", null), Program.Arg(a, "id", null), Program.Arg(a, "breite", null), Program.Arg(a, "hoehe", null), Program.Arg(a, "level", null), Program.Arg(a, "profil", null), Program.Arg(a, "codec", null), Program.Arg(a, "pix", null), Program.Arg(a, "fps", null), Program.Arg(a, "video-laufzeit", null), vor, helfervor, nach, Program.Arg(a, "sha256", null));
            }
            if (Program.Arg(a, "video-datei", null) != null)
            {
                if (!Pfade.IstTestLauf)
                {
                    Log.Schreiben("STOP video-datei nur im Testordner");
                    return 3;
                }
                int helferstart;
                // A positive helfer-starten starts the helper first, capped at 30, so 45 becomes
                // 30; zero, negative or non-numeric values start none.
                if (int.TryParse(Program.Arg(a, "helfer-starten", null), out helferstart) && helferstart > 0)
                    VideoDateiTest.HelferStarten(Math.Min(30, helferstart));
                return VideoDateiTest.Lauf(Program.Arg(a, "video-datei", null), Program.Arg(a, "id", null), Program.Arg(a, "breite", null), Program.Arg(a, "hoehe", null), Program.Arg(a, "level", null), Program.Arg(a, "profil", null), Program.Arg(a, "codec", null), Program.Arg(a, "pix", null), Program.Arg(a, "fps", null), Program.Arg(a, "sekunden", null));
            }
            // The remaining skin commands form an else-if chain, so only the first of laden,
            // anwenden, aus, /original and entfernen runs, and each leaves its result in e.
            if (Program.Arg(a, "laden", null) != null)
            {
                // Ziel und Datei kommen aus dem gleichen Katalog wie die Liste.
                // Unbekannte id stoppt.
                Katalog k = KatalogLader.Laden(KatalogLader.Quelle(a.ToArray()));
                // Ids are compared with ==, so the match is exact and case-sensitive; a missing id
                // gives an error result rather than an exception.
                KatalogSkin s = k.Skins.FirstOrDefault(x => x.Id == Program.Arg(a, "laden", null));
                if (s == null)
                    e = Ergebnis.Fehler("Nicht im Katalog: " + Program.Arg(a, "laden", null));
                else if (s.Typ == "video")
                {
                    // Video skins go through VideoLaden, which also takes the fassung value; all
                    // other types use the plain load.
                    e = SkinManager.VideoLaden(k, s, Program.Arg(a, "fassung", null), fortschritt);
                }
                else
                    e = SkinManager.Laden(k, s, fortschritt);
            }
            else if (Program.Arg(a, "anwenden", null) != null)
            {
                // Docking is allowed only for videodesktop=1, and the finally after Anwenden
                // clears it again even if Anwenden throws.
                VideoLauf.TestDarfDocken = Program.Arg(a, "videodesktop", null) == "1";
                IconOptionen o = new IconOptionen
                {
                    Desktop = (Program.Arg(a, "desktop", null) ?? "1") == "1",
                    Laufwerke = Program.Arg(a, "drives", null) == "1",
                };
                // Ohne folders= sind die Ordner ohne erkannten Sync-Dienst vorausgewählt.
                List<KeyValuePair<string, string>> wurzeln = Sync.Wurzeln();
                // folders= is a comma-separated list of folder names, so folders=A,B selects A and
                // B; when the key is absent, every suggested folder without a detected sync
                // service is selected.
                string[] gewaehlt = (Program.Arg(a, "folders", null)?.Split(',')) ??
                    IconSkin.SuggestedFolders.Where(sf => Sync.Dienst(IconSkin.SuggestedPath(sf), wurzeln) == null).Select(sf => sf[0]).ToArray();
                // Choices are added in SuggestedFolders order, not in the order given in folders=.
                // Names that are not suggested folders are ignored, a folder whose path does not
                // resolve is skipped, and sf[3] supplies the motif.
                foreach (string[] sf in IconSkin.SuggestedFolders)
                {
                    if (!gewaehlt.Contains(sf[0]))
                        continue;
                    string p = IconSkin.SuggestedPath(sf);
                    if (p != null)
                        o.Ordner.Add(new FolderChoice { Path = p, Motif = sf[3] });
                }
                try
                {
                    // fassung is preferred; bildid is used only when fassung is absent.
                    e = SkinManager.Anwenden(Program.Arg(a, "anwenden", null), o, Program.Arg(a, "fassung", null) ?? Program.Arg(a, "bildid", null), fortschritt);
                }
                finally
                {
                    VideoLauf.TestDarfDocken = false;
                }
            }
            else if (Program.Arg(a, "aus", null) != null)
            {
                e = SkinManager.Ausschalten(Program.Arg(a, "aus", null), fortschritt);
            }
            else if (a.Contains("/original", StringComparer.OrdinalIgnoreCase))
            {
                e = SkinManager.Original(fortschritt);
            }
            else if (Program.Arg(a, "entfernen", null) != null)
            {
                e = SkinManager.Entfernen(Program.Arg(a, "entfernen", null), fortschritt);
            }
            // e stays null only when no command above matched, so 64 is returned without touching
            // any skin.
            if (e == null) { Log.Schreiben("Unbekannter Befehl"); return 64; }
            foreach (string zeile in e.Erledigt) Log.Schreiben("Erledigt: " + zeile);
            foreach (string h in e.Hinweise) Log.Schreiben("Hinweis: " + h);
            // Exit code is 0 when Ok, otherwise 2 for an aborted run and 1 for any other failure.
            return e.Ok ? 0 : (e.Abgebrochen ? 2 : 1);
        }
    }
}
