/*
 * Recovers at startup from an interrupted wallpaper change. Start first settles which journal file
 * is usable: the main file, or a readable ".neu" file that takes its place. It then reads the
 * video marker, finds the journal entry for the marked skin, and writes back the remembered
 * original only while the current desktop still belongs to that skin. Every outcome, including any
 * exception, ends in an AnlaufErgebnis whose Stand, Desktop and Text describe what happened, and
 * Merken can persist it. The marker is deleted only when it records no change or after the updated
 * journal has been saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace DalveVik.Skins {

    /// <summary>Ergebnis des Wiederanlaufs, zum Merken und Protokollieren.</summary>
    [DataContract]
    public sealed class AnlaufErgebnis {
        /// <summary>
        /// The defaults describe a run that has not happened yet; Start overwrites only the fields
        /// that the branch it takes needs.
        /// </summary>
        [DataMember] public int Format = 1;
        [DataMember] public string Stand = "nicht-gelaufen";
        [DataMember] public string Desktop = "unberuehrt";
        [DataMember] public string Text = "Journal nicht geprüft.";

        /// <summary>
        /// Builds one log line, for example "stand=ruhe desktop=unberuehrt text=...".
        /// </summary>
        public string Protokoll() {
            return "stand=" + Stand + " desktop=" + Desktop + " text=" + Text;
        }
    }

    /// <summary>
    /// Beim Start wird das Journal gelesen und in den Besitz eingeordnet.
    /// Bei jedem Fehler bleibt der Desktop bei dem, was er ist.
    /// </summary>
    public static class JournalAnlauf {
        /// <summary>
        /// The order of steps matters. Journal recovery and the format check come before the marker
        /// is read, and the desktop is read and checked for ownership before anything is written,
        /// so every early return leaves the desktop as it was.
        /// </summary>
        public static AnlaufErgebnis Start(string journal, string marker, IDesktopBesitz desktop) {
            var erg = new AnlaufErgebnis();
            try {
                var neu = journal + ".neu";
                var fehlt = !File.Exists(journal);
                var hatNeu = File.Exists(neu);
                LedgerFile led = null;

                // Schutz: eine vorhandene Ledger-Datei wird zuerst prüfend geöffnet.
                if (!fehlt) {
                    // Lesen yields null both for an unreadable file and for one without an Entries
                    // list.
                    led = Lesen(journal);
                    if (led == null && hatNeu) {
                        // erst die alte Datei sichern, dann die lesbare neue einsetzen -
                        // so geht nur dann Inhalt verloren, wenn beide unlesbar sind
                        var prüf = Lesen(neu);
                        if (prüf != null) {
                            Quarantäne(journal);
                            File.Move(neu, journal);
                            led = prüf; erg.Stand = "neu-uebernommen";
                        }
                    }
                } else if (hatNeu) {
                    // With no main journal, a readable ".neu" file is simply moved into place; an
                    // unreadable one leaves led null and ends at the "unvollstaendig" check below.
                    led = Lesen(neu);
                    if (led != null) { File.Move(neu, journal); erg.Stand = "neu-uebernommen"; }
                }
                // Reached when the main journal exists but neither it nor a ".neu" file could be
                // read; nothing is moved or replaced.
                if (!fehlt && led == null && erg.Stand != "neu-uebernommen") {
                    erg.Stand = "korrupt"; erg.Desktop = "unberuehrt";
                    erg.Text = "Das Originaljournal ist nicht lesbar. "
                        + "Der Desktop bleibt. Die Datei wird nicht ersetzt.";
                    return erg;
                }
                if (fehlt && !hatNeu) {
                    erg.Stand = "fehlt"; erg.Text = "Kein Originaljournal. Es wird nichts wiederhergestellt.";
                    return erg;
                }
                if (led == null) {
                    erg.Stand = "unvollstaendig"; erg.Text = "Die angefangene Journaldatei ist nicht lesbar. Der Desktop bleibt.";
                    return erg;
                }
                // Only format 1 is handled; any other number stops before the marker is touched.
                if (led.Format != 1) {
                    erg.Stand = "fassung-unbekannt";
                    erg.Text = "Journalfassung " + led.Format + " ist nicht belegt. Der Desktop bleibt.";
                    return erg;
                }
                // unvollständige Zweitdatei wegräumen, damit sie nicht als nächste task übernommen wird
                if (hatNeu && File.Exists(neu)) {
                    var weg = neu + ".unvollstaendig";
                    if (File.Exists(weg)) File.Delete(weg);
                    File.Move(neu, weg);
                }

                // Marker nur dann, wenn DalveVik den Hintergrund geändert haben kann
                var mark = File.Exists(marker) ? Json.Lesen<VideoMarker>(marker) : null;
                // A missing marker, or a marker without the changed flag or without a skin id,
                // counts as no interrupted change.
                if (mark == null || !mark.HintergrundVeraendert || string.IsNullOrEmpty(mark.SkinId)) {
                    if (erg.Stand != "neu-uebernommen") erg.Stand = "ruhe";
                    erg.Text = "Kein abgebrochener Hintergrundwechsel. Der Desktop bleibt.";
                    // A marker that says nothing was changed is removed; a marker with the flag
                    // set but no skin id is kept.
                    if (mark != null && !mark.HintergrundVeraendert) Loeschen(marker);
                    return erg;
                }
                // nur der gemerkte Stand wird angefasst
                Original eig = led.Entries == null ? null :
                    led.Entries.FirstOrDefault(e => e != null && e.Users != null
                        && e.Users.Contains(mark.SkinId)
                        && string.Equals(e.Kind, "wallpaper", StringComparison.OrdinalIgnoreCase));
                // RegBild wins over Bild; an empty RegBild is not replaced by Bild but is then
                // rejected by the whitespace check below.
                string orig = eig == null ? null : (eig.RegBild ?? eig.Bild);
                if (eig == null || string.IsNullOrWhiteSpace(orig)) {
                    erg.Stand = "original-fehlt";
                    erg.Text = "Der Abbruch ist gemerkt, aber kein Originalpfad. Es wird keiner erfunden. Der Desktop bleibt.";
                    return erg;
                }
                // vor dem Schreiben: den Desktop jetzt lesen
                string aktuell = desktop == null ? null : desktop.Aktuell();
                // An empty reading counts the same as an unreadable desktop, so nothing is
                // written.
                if (string.IsNullOrEmpty(aktuell)) {
                    erg.Stand = "desktop-nicht-gelesen"; erg.Desktop = "unberuehrt";
                    erg.Text = "Der aktuelle Desktop konnte nicht gelesen werden. Es wird nichts zurückgeschrieben.";
                    return erg;
                }
                // The desktop is rewritten only while it still shows the path DalveVik set, or a
                // path Uns attributes to this skin.
                if (!Uns(aktuell, eig.GesetztesBild, mark.SkinId)) {
                    erg.Stand = "fremd"; erg.Desktop = "unberuehrt";
                    erg.Text = "Der Hintergrund wurde seit der Übernahme geändert und bleibt. "
                        + "Nochmal Zurück zum Original setzt den gemerkten Stand.";
                    return erg;
                }
                // On a failed write the journal and the marker stay as they are, so the next start
                // can try again.
                if (desktop == null || !desktop.Setzen(orig)) {
                    erg.Stand = "schreiben-fehlgeschlagen";
                    erg.Text = "Der Desktop gehört noch zu DalveVik, der gemerkte Pfad wurde nicht geschrieben. Das Journal bleibt.";
                    return erg;
                }
                // The skin releases its claim, and the entry is dropped only when no other skin
                // still uses it. Save deletes the journal file once no entries remain.
                eig.Users.Remove(mark.SkinId);
                if (eig.Users.Count == 0) led.Entries.Remove(eig);
                erg.Stand = "wiederhergestellt"; erg.Desktop = "gesetzter-journalpfad";
                erg.Text = "Der abgebrochene Wechsel ist auf den gemerkten Originalpfad zurückgesetzt.";
                // The marker is deleted only after a successful save, so a failed save leaves both
                // for the next start while the desktop already shows the original.
                try {
                    led.Save(journal);
                    Loeschen(marker);
                } catch { erg.Text = "Der gemerkte Pfad wurde gesetzt. Das Journal ließ sich danach nicht fortschreiben."; }
                return erg;
            } catch (Exception e) {
                erg.Stand = "fehler"; erg.Desktop = "unberuehrt";
                erg.Text = "Wiederanlauf abgebrochen: " + e.GetType().Name + ". Der Desktop bleibt.";
                return erg;
            }
        }

        /// <summary>
        /// Persistence is best effort: a null result or an empty path is ignored, and write errors
        /// are swallowed.
        /// </summary>
        public static void Merken(string pfad, AnlaufErgebnis erg) {
            if (erg == null || string.IsNullOrEmpty(pfad)) return;
            try { Json.Schreiben(pfad, erg); } catch { }
        }

        /// <summary>
        /// Ist der jetzige Hintergrund überhaupt DalveViks? Nur dann wird er von uns angefasst.
        /// </summary>
        static bool Uns(string aktuell, string gesetzt, string skinId) {
            // A case-insensitive exact match with the path stored in GesetztesBild is enough;
            // otherwise Pfade.GehoertZu decides for the skin id.
            if (string.IsNullOrEmpty(aktuell)) return false;
            if (!string.IsNullOrEmpty(gesetzt) && string.Equals(aktuell, gesetzt, StringComparison.OrdinalIgnoreCase)) return true;
            // sonst: liegt er unter einem von uns bezeichneten Pfad für diesen Skin?
            return Pfade.GehoertZu(aktuell, skinId);
        }

        static LedgerFile Lesen(string pfad) {
            var l = Json.Lesen<LedgerFile>(pfad);
            if (l == null || l.Entries == null) return null;
            return l;
        }

        /// <summary>Beschädigte Datei wird zur Seite gelegt statt gelöscht.</summary>
        static void Quarantäne(string pfad) {
            // An existing ".korrupt" file is deleted first so the move does not fail on an
            // existing target; only the latest damaged file is kept.
            var ziel = pfad + ".korrupt";
            if (File.Exists(ziel)) File.Delete(ziel);
            File.Move(pfad, ziel);
        }

        static void Loeschen(string pfad) {
            // Errors are swallowed, so a file that cannot be deleted never aborts recovery.
            try { if (File.Exists(pfad)) File.Delete(pfad); } catch { }
        }
    }
}
