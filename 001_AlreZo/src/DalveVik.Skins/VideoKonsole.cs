/*
 * Handles the video-related command-line switches: it reads and changes the stored video settings,
 * saves them, and then runs one-off actions such as playlist steps, rule checks, backups, catalog
 * searches or a short watcher run. Versuch returns null when no switch it knows is present, so the
 * caller can handle the arguments itself. Otherwise it returns an exit code: 0 for success, 1 when
 * applying a skin or a backup fails, and 3 for /autostart or input it cannot parse. Settings are
 * loaded once, edited in place, and saved before any of the actions run.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using System.Threading;
namespace DalveVik.Skins
{
    public static class VideoKonsole
    {
        public static int? Versuch(IList<string> a)
        {
            if (a == null) return null;
            // N returns the text after "/name=" from the first matching argument, with surrounding
            // quotes removed, or null. For example, "/video-laut=\"40\"" gives "40". F only
            // matches an exact "/name" flag with no value.
            string N(string n) { var v = a.FirstOrDefault(x => x.StartsWith("/" + n + "=", StringComparison.OrdinalIgnoreCase)); return v == null ? null : v.Substring(n.Length + 2).Trim('"'); }
            bool F(string n) { return a.Any(x => x.Equals("/" + n, StringComparison.OrdinalIgnoreCase)); }
            // "/playlist-" and "/profil-" are prefixes, so flags like /playlist-naechstes also
            // count. Options such as /typ= or /pausiert= on their own do not, and the method then
            // returns null.
            bool treffer = a.Any(x => x.StartsWith("/video-stumm=", StringComparison.OrdinalIgnoreCase) || x.StartsWith("/video-laut=", StringComparison.OrdinalIgnoreCase) || x.StartsWith("/playlist-", StringComparison.OrdinalIgnoreCase) || x.StartsWith("/profil-", StringComparison.OrdinalIgnoreCase) || x.StartsWith("/monitor-", StringComparison.OrdinalIgnoreCase) || x.StartsWith("/regeln", StringComparison.OrdinalIgnoreCase) || x.StartsWith("/sicherung=", StringComparison.OrdinalIgnoreCase) || x.StartsWith("/suche=", StringComparison.OrdinalIgnoreCase) || x.Equals("/video-stand", StringComparison.OrdinalIgnoreCase) || x.Equals("/autostart", StringComparison.OrdinalIgnoreCase) || x.Equals("/video-pause", StringComparison.OrdinalIgnoreCase) || x.Equals("/video-weiter", StringComparison.OrdinalIgnoreCase) || x.StartsWith("/video-wachen=", StringComparison.OrdinalIgnoreCase) || x.StartsWith("/video-andocken=", StringComparison.OrdinalIgnoreCase) || x.StartsWith("/display-politik=", StringComparison.OrdinalIgnoreCase));
            if (!treffer) return null;
            if (a.Any(x => x.Equals("/autostart", StringComparison.OrdinalIgnoreCase)))
            { Log.Schreiben("AUTOSTART nicht geschrieben. Der bestehende Windows-Start bleibt unverändert."); return 3; }
            var e = VideoBetrieb.Laden();
            // Only "1" turns docking on; any other value turns it off.
            if (N("video-andocken") != null) e.Andocken = N("video-andocken") == "1";
            if (N("display-politik") != null) e.DisplayAusPolitik = VideoBetrieb.PolitikName(N("display-politik"));
            // Any value other than "0" mutes.
            if (N("video-stumm") != null) e.Stumm = N("video-stumm") != "0";
            if (N("video-laut") != null)
            {
                int l;
                // A non-number stops the run through Fehl before Speichern is reached, so none of
                // the edits made so far are saved.
                if (!int.TryParse(N("video-laut"), out l)) return Fehl("Lautstärke 0 bis 100");
                // Setting a volume also unmutes.
                e.Lautstaerke = l; e.Stumm = false;
            }
            if (N("playlist-setzen") != null)
            {
                e.Liste.Clear();
                // "a:x,b" becomes the entries (a, x) and (b, ""). The list is replaced, not added
                // to, and Index goes back to 0 so it points into the new list.
                foreach (var z in N("playlist-setzen").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var t = z.Split(new[] { ':' }, 2);
                    e.Liste.Add(new PlaylistEintrag { SkinId = t[0].Trim(), FassungId = t.Length > 1 ? t[1].Trim() : "" });
                }
                e.Index = 0;
            }
            if (N("playlist-intervall") != null)
            {
                int m;
                // Zero is accepted; negative values are rejected.
                if (!int.TryParse(N("playlist-intervall"), out m) || m < 0) return Fehl("Intervall in Minuten");
                e.IntervallMinuten = m;
            }
            if (N("playlist-tageszeit") != null)
            {
                string d = N("playlist-tageszeit");
                // "aus" clears the time window by setting both ends to -1. Otherwise "8-22" gives
                // 8 and 22.
                if (d == "aus") { e.TageszeitVon = -1; e.TageszeitBis = -1; }
                else
                {
                    var t = d.Split('-');
                    int v, b;
                    if (t.Length != 2 || !int.TryParse(t[0], out v) || !int.TryParse(t[1], out b)) return Fehl("Tageszeit von-bis, Stunden 0 bis 24");
                    e.TageszeitVon = v; e.TageszeitBis = b;
                }
            }
            if (N("regeln") != null)
            {
                e.Regeln.Clear();
                foreach (var z in N("regeln").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var t = z.Split(new[] { ':' }, 2);
                    // An entry without ":aktion" gets the action "pause".
                    e.Regeln.Add(new AppRegel { Prozess = t[0].Trim(), Aktion = t.Length > 1 ? t[1].Trim() : "pause" });
                }
            }
            if (N("monitor-melden") != null)
            {
                var werte = new List<MonitorBildschirm>();
                // Monitors are separated by ';' and each one needs exactly 5 '|' fields. A single
                // bad entry stops the whole command.
                foreach (var z in N("monitor-melden").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var t = z.Split('|');
                    if (t.Length != 5) return Fehl("Monitor gerät|x|y|breite|höhe");
                    int x, y, br, hh;
                    if (!int.TryParse(t[1], out x) || !int.TryParse(t[2], out y) || !int.TryParse(t[3], out br) || !int.TryParse(t[4], out hh)) return Fehl("Monitorzahlen");
                    werte.Add(new MonitorBildschirm { Geraet = t[0], X = x, Y = y, Breite = br, Hoehe = hh });
                }
                Log.Schreiben("MONITOREN art=zuordnung keinPlayback " + VideoBetrieb.MonitorMelden(e, werte));
            }
            string grund;
            if (N("monitor-inhalt") != null && !VideoBetrieb.MonitorInhalt(e, N("monitor-inhalt"), out grund)) return Fehl(grund);
            // When both switches are given, saving a profile runs before loading one, so the saved
            // profile holds the settings as edited above.
            if (N("profil-speichern") != null) VideoBetrieb.ProfilSpeichern(e, N("profil-speichern"));
            if (N("profil-laden") != null)
            {
                if (!VideoBetrieb.ProfilLaden(e, N("profil-laden"))) return Fehl("Profil fehlt");
                // The loaded profile's sound settings are applied to the running player straight
                // away.
                VideoDesktopHost.Ton(e.Stumm, e.Lautstaerke);
                Log.Schreiben("PROFIL live stumm=" + (e.Stumm ? "ja" : "nein") + " intervall=" + e.IntervallMinuten + " systemLautstaerke=unveraendert");
            }
            // This is the only save for the edits above; the actions below work from the saved
            // state.
            VideoBetrieb.Speichern(e);
            if (F("video-pause")) VideoLauf.NutzerPause(true);
            if (F("video-weiter")) VideoLauf.NutzerPause(false);
            // Sound is applied live only when one of the sound switches was given.
            if (N("video-stumm") != null || N("video-laut") != null) VideoDesktopHost.Ton(e.Stumm, e.Lautstaerke);
            if (N("playlist-tick") != null || F("playlist-naechstes"))
            {
                bool pause = (N("pausiert") ?? "0") == "1"; DateTime zeit;
                // Without a /playlist-tick time the current local time is used, formatted as
                // sortable "s" text so that it parses back.
                if (!DateTime.TryParse(N("playlist-tick") ?? DateTime.Now.ToString("s"), out zeit)) return Fehl("Tick-Zeit");
                // Cache is passed in as the check for whether a skin is already available locally.
                // /playlist-naechstes takes priority over a tick time.
                var s = F("playlist-naechstes") ? VideoBetrieb.Naechstes(e, pause, Cache) : VideoBetrieb.Tick(e, zeit, pause, Cache);
                VideoBetrieb.Speichern(e); Log.Schreiben("PLAYLIST art=simulation wechsel=" + s.Wechsel + " skin=" + s.SkinId + " fassung=" + s.FassungId + " " + s.Hinweis);
                // The skin is only really applied when the step reports a change and
                // /playlist-anwenden=1 is set; otherwise the step is just logged.
                if (s.Wechsel && (N("playlist-anwenden") ?? "0") == "1")
                {
                    var w = SkinManager.Anwenden(s.SkinId, new IconOptionen(), s.FassungId, (int n, string t) => Log.Schreiben("Fortschritt " + n + " " + t));
                    Log.Schreiben(w.Ok ? "Erledigt: angewendet" : "Hinweis: " + string.Join(" ", w.Hinweise)); return w.Ok ? 0 : 1;
                }
            }
            if (N("regeln-pruefen") != null)
            {
                // Process names are given comma-separated, and the result is only logged.
                var p = new VideoPause(); string aktion = VideoBetrieb.Regeln(e, N("regeln-pruefen").Split(','), p);
                Log.Schreiben("REGEL art=simulation " + aktion + " pausiert=" + p.Pausiert + " grund=" + p.Hauptgrund);
            }
            if (N("sicherung") != null){ var c=VideoBetrieb.Sichern(N("sicherung")); Log.Schreiben(c.Ok?c.Erledigt[0]:c.Hinweise[0]); return c.Ok?0:1; }
            if (N("suche") != null)
            {
                // The catalog source is chosen from the full argument list.
                var k = KatalogLader.Laden(KatalogLader.Quelle(a.ToArray()));
                foreach (var s in k.Skins.Where(x => VideoBetrieb.PasstSuche(x.Titel, x.Id, x.Typ, N("suche"), N("typ")))) Log.Schreiben("SUCHE " + s.Id + " " + s.Typ + " " + s.Titel);
                return 0;
            }
            // When a video or desktop file switch is present, the watcher is skipped and null is
            // returned at the end, so the caller still runs that command in the same process.
            bool plattformBefehl = a.Any(x => x.StartsWith("/video-datei=", StringComparison.OrdinalIgnoreCase) || x.StartsWith("/desktop-datei=", StringComparison.OrdinalIgnoreCase));
            if (N("video-wachen") != null && !plattformBefehl)
            {
                // The seconds are parsed with the invariant culture and must be between 1 and 20.
                int s; if (!int.TryParse(N("video-wachen"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out s) || s < 1 || s > 20) return Fehl("video-wachen 1 bis 20 Sekunden");
                bool alt = VideoWaechter.PlaylistAn; if (N("playlist") == "0") VideoWaechter.PlaylistAn = false; VideoWaechter.Start();
                // The finally block stops the watcher and restores the playlist flag even if the
                // sleep is interrupted.
                try { Thread.Sleep(s * 1000); }
                finally { VideoWaechter.Stop(); VideoWaechter.PlaylistAn = alt; }
                Log.Schreiben("WÄCHTER ende art=live ohne-engine pid=" + Process.GetCurrentProcess().Id + " sekunden=" + s); return 0;
            }
            // The state is reloaded from storage, so the log shows what was actually saved.
            Log.Schreiben(Stand(VideoBetrieb.Laden())); if (plattformBefehl) { Log.Schreiben("BEFEHL einstellungen pid=" + Process.GetCurrentProcess().Id + " spieler=derselbe-prozess"); return null; } return 0;
        }
        /// <summary>
        /// Reports true only for a stored skin of type "video" whose version matches when one is
        /// given and whose folder exists on disk.
        /// </summary>
        static bool Cache(string id, string fassung) { var z = SkinZustand.Laden().Finde(id); if (z == null || z.Typ != "video") return false; if (!string.IsNullOrEmpty(fassung) && z.FassungId != fassung) return false; return !string.IsNullOrEmpty(z.Ordner) && System.IO.Directory.Exists(z.Ordner); }
        /// <summary>
        /// Logs the reason with a STOP prefix and returns 3.
        /// </summary>
        static int Fehl(string text) { Log.Schreiben("STOP " + text); return 3; }
        public static string Stand(VideoEinstellungen e)
        {
            // Settings are normalized before they are formatted, so the line shows the values as
            // they are used, not the raw stored ones.
            e = VideoBetrieb.Normal(e);
            return "VIDEO stumm=" + (e.Stumm ? "ja" : "nein") + " laut=" + e.Lautstaerke + " akku=" + (e.AkkuPause ? "ja" : "nein") + " intervall=" + e.IntervallMinuten + " tageszeit=" + e.TageszeitVon + "-" + e.TageszeitBis + " modus=" + e.Modus + " andocken=" + (e.Andocken ? "ja" : "nein") + " displayPolitik=" + VideoBetrieb.PolitikName(e.DisplayAusPolitik) + " liste=" + e.Liste.Count + " index=" + e.Index + " profile=" + e.Profile.Count + " regeln=" + e.Regeln.Count + " systemLautstaerke=unveraendert";
        }
    }
}
