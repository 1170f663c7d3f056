/*
 * Static entry points that load skins, apply them, switch them off, remove them and restore the
 * original Windows state. Each public method hands its work to Sicher, which logs and turns
 * cancellation or any exception into an Ergebnis instead of throwing. What is loaded and chosen
 * lives in SkinZustand, what has been changed lives in the user ledger and the machine ledger;
 * steps that change Windows run first, and SkinZustand is then reloaded and saved rather than
 * reusing the copy read at the start. Progress goes out as percent and text through p and ends at
 * 100 on success, and drive icon changes run through Erhoeht in an elevated helper process.
 */
using System;
using System.IO;
using System.Linq;

namespace DalveVik.Skins
{
    // Laden, Anwenden, Ausschalten, Entfernen und Zurück zum Original. Jede Änderung an
    // Windows geht durch die Bausteine, die das Original vorher im Ledger merken.
    public static class SkinManager
    {
        public static Ergebnis Laden(Katalog k, KatalogSkin s, Action<int, string> p)
        {
            return Sicher("Laden " + s.Id, () =>
            {
                VideoAbbruch.Anfang();
                // The download gets p itself, so it reports its own progress before the final 100.
                Eintragen(s, Pakete.LadenUndEntpacken(k, s, p), null);
                p(100, "Fertig");
                return new Ergebnis { Erledigt = { s.Titel + " geladen" } };
            });
        }

        // Nur die gewählte Fassung wird geladen, dazu das Standbild, falls der Katalog eins hat.
        public static Ergebnis VideoLaden(Katalog k, KatalogSkin s, string fassungId, Action<int, string> p)
        {
            return Sicher("Video laden " + s.Id, () =>
            {
                VideoAbbruch.Anfang();
                var f = VideoAuswahl.Finden(VideoKatalog.Waehlbare(s), fassungId);
                // A missing or null fassungId stops here before anything is downloaded; the
                // message then shows "keine gewählt".
                if (f == null) return Ergebnis.Fehler("Diese Videofassung gibt es im Katalog nicht: " + (fassungId ?? "keine gewählt"));
                p(5, "Video wird geladen");
                string datei = VideoCache.Sicherstellen(k, s, f,
                    n => p(5 + (int)(85L * n / Math.Max(1L, f.Bytes)), "Video wird geladen"));
                p(92, "Standbild");
                // Progress of the still image is not reported.
                string poster = VideoCache.PosterSicherstellen(k, s, n => { });
                VideoCache.LokalSchreiben(null, s, f, datei, poster);
                // Unlike Laden, the folder is derived from id and version, and the chosen fassung
                // is stored with the entry.
                Eintragen(s, Pakete.SkinOrdner(s.Id, s.Version), f.Id);
                p(100, "Fertig");
                return new Ergebnis { Erledigt = { s.Titel + " geladen (" + (f.Name ?? f.Id) + ")" } };
            });
        }

        /// <summary>
        /// Records a loaded skin in the state file, replacing any earlier entry with the same id.
        /// </summary>
        static void Eintragen(KatalogSkin s, string ordner, string fassungId)
        {
            var z = SkinZustand.Laden();
            var alt = z.Finde(s.Id);
            // Eine ältere Version bleibt nur liegen, solange Windows sie noch benutzt.
            if (alt != null && alt.Version != s.Version && !z.IstAktiv(s.Id)) Ordner.Loeschen(alt.Ordner);
            // Removing every entry with this id first keeps at most one entry per skin, also when
            // the same version is loaded again.
            z.Installiert.RemoveAll(x => x.Id == s.Id);
            z.Installiert.Add(new InstSkin { Id = s.Id, Typ = s.Typ, Version = s.Version, Titel = s.Titel, Ordner = ordner, FassungId = fassungId });
            z.Speichern();
        }

        // bildOderFassungId: beim Hintergrund das Bild, beim Video die Fassung.
        public static Ergebnis Anwenden(string id, IconOptionen o, string bildOderFassungId, Action<int, string> p)
        {
            // Only loaded skins can be applied; the work is chosen by the stored type, and the
            // state file is written only after the type-specific step succeeds.
            return Sicher("Anwenden " + id, () =>
            {
                var z = SkinZustand.Laden();
                var inst = z.Finde(id);
                if (inst == null) return Ergebnis.Fehler("Dieser Skin ist nicht geladen: " + id);
                Ergebnis r;
                string bild = null;
                VideoCache.VideoLokal lokal = null;
                switch (inst.Typ)
                {
                    case SkinTyp.Icons:
                        var ip = IconPaket.Oeffnen(inst.Ordner);
                        // Ein anderer Icon Skin wird dabei zurückgenommen, auch seine Laufwerke.
                        r = IconSkin.Anwenden(ip, o, p);
                        // With the drive option the helper gets id, version, quoted DLL path and
                        // drive map; without it, drive icons are only removed when the machine
                        // ledger lists this skin or the active icon skin as their user.
                        if (o.Laufwerke)
                            Erhoeht("--laufwerke-setzen " + ip.Id + " " + ip.Version + " \"" + ip.DllPfad + "\" " + IconSkin.DriveMap(ip), r);
                        else if (LaufwerkeVon(u => u == id || u == z.AktivIcons))
                            Erhoeht("--laufwerke-entfernen", r);
                        break;
                    case SkinTyp.Mauszeiger:
                        r = Mauszeiger.Anwenden(id, inst.Ordner, Pakete.Lesen(inst.Ordner), p);
                        break;
                    case SkinTyp.Hintergrund:
                        var paket = Pakete.Lesen(inst.Ordner);
                        // An explicit bildOderFassungId must match a picture, else the error
                        // below; without one the stored HintergrundBild is tried, then the first
                        // picture, and a package without pictures makes First throw, which Sicher
                        // reports as an error.
                        var b = paket.Bilder.FirstOrDefault(x => x.Id == (bildOderFassungId ?? z.HintergrundBild))
                                ?? (bildOderFassungId == null ? paket.Bilder.First() : null);
                        if (b == null) return Ergebnis.Fehler("Dieses Bild gibt es im Skin nicht: " + bildOderFassungId);
                        bild = b.Id;
                        r = Hintergrund.Anwenden(id, Hintergrund.FassungWaehlen(b, inst.Ordner), p);
                        break;
                    case SkinTyp.Video:
                        lokal = VideoCache.LokalLesen(inst.Ordner);
                        // Nothing is downloaded here: the video needs a loaded file with a
                        // fassung, and asking for a different fassung than the loaded one is an
                        // error.
                        if (lokal == null || lokal.Fassung == null) return Ergebnis.Fehler("Die Videodatei ist nicht geladen.");
                        if (bildOderFassungId != null && bildOderFassungId != lokal.Fassung.Id)
                            return Ergebnis.Fehler("Diese Videofassung ist nicht geladen: " + bildOderFassungId);
                        // Auf dem Faden des Aufrufers: seine Startbedingung gilt nur dort.
                        r = VideoLauf.Anwenden(id, lokal.Datei, lokal.Fassung, lokal.Poster, VideoBetrieb.Laden().AkkuPause, p);
                        break;
                    default:
                        return Ergebnis.Fehler("Diese Art Skin kann hier nicht angewendet werden: " + inst.Typ);
                }
                // On failure the state file is left as it was.
                if (!r.Ok) return r;
                z = SkinZustand.Laden();
                // Only icon, background and video skins record a choice here; a cursor skin is
                // seen as active through the ledger alone.
                if (inst.Typ == SkinTyp.Icons) { z.AktivIcons = id; z.IconOpt = o; }
                if (bild != null) z.HintergrundBild = bild;
                if (lokal != null) { z.AktivVideo = id; z.VideoFassungId = lokal.Fassung.Id; }
                z.Speichern();
                p(100, "Fertig");
                return r;
            });
        }

        public static Ergebnis Ausschalten(string id, Action<int, string> p)
        {
            return Sicher("Ausschalten " + id, () => Aus(id, p));
        }

        /// <summary>
        /// Not wrapped in Sicher itself, so Entfernen can call it inside its own Sicher.
        /// </summary>
        static Ergebnis Aus(string id, Action<int, string> p)
        {
            var r = new Ergebnis();
            var z = SkinZustand.Laden();
            var inst = z.Finde(id);
            p(10, "Ausschalten");
            // Also stops the video when the id is no longer in the installed list but is still the
            // active video.
            if (inst?.Typ == SkinTyp.Video || id == z.AktivVideo) VideoLauf.Stoppen(id);
            p(40, "Original zurückholen");
            // All three revert steps run for this id whatever its type, on one ledger load that is
            // saved once afterwards.
            var ledger = LedgerFile.Load(Pfade.Ledger);
            IconSkin.Zuruecknehmen(ledger, id, r);
            Mauszeiger.Zuruecknehmen(ledger, id, r);
            Hintergrund.Zuruecknehmen(ledger, id, r);
            ledger.Save(Pfade.Ledger);
            if (inst?.Typ == SkinTyp.Icons)
            {
                // Drive icons go back only when the machine ledger names this skin as their user.
                if (LaufwerkeVon(u => u == id)) Erhoeht("--laufwerke-entfernen", r);
                IconSkin.ExplorerAuffrischen();
            }
            z = SkinZustand.Laden();
            // Active markers are cleared only when they point to this id.
            if (z.AktivIcons == id) z.AktivIcons = null;
            if (z.AktivVideo == id) { z.AktivVideo = null; z.VideoFassungId = null; }
            z.Speichern();
            r.Erledigt.Add((inst?.Titel ?? id) + " ausgeschaltet");
            p(100, "Fertig");
            return r;
        }

        public static Ergebnis Entfernen(string id, Action<int, string> p)
        {
            return Sicher("Entfernen " + id, () =>
            {
                // Being active covers the running video, the active icon skin and any ledger entry
                // that names the id.
                var inst = SkinZustand.Laden().Finde(id);
                if (inst == null) return Ergebnis.Fehler("Dieser Skin ist nicht geladen: " + id);
                // Ist er aktiv, kommt vorher der Zustand von vor DalveVik zurück.
                var r = SkinZustand.Laden().IstAktiv(id) ? Aus(id, p) : new Ergebnis();
                p(80, "Dateien löschen");
                // Deletes Designs\id as a whole, so every version of the skin goes, not only
                // inst.Ordner.
                string ordner = Path.Combine(Pfade.Designs, inst.Id);
                // A folder still in use only adds a hint; the entry is removed from the state
                // anyway.
                if (!Ordner.Loeschen(ordner)) r.Hinweise.Add("Einige Dateien sind noch in Benutzung und bleiben vorerst: " + ordner);
                var z = SkinZustand.Laden();
                z.Installiert.RemoveAll(x => x.Id == id);
                z.Speichern();
                r.Erledigt.Add(inst.Titel + " entfernt");
                p(100, "Fertig");
                return r;
            });
        }

        // Zurück zum Original: bewusst, also auch dort, wo inzwischen etwas anderes eingestellt ist.
        public static Ergebnis Original(Action<int, string> p)
        {
            return Sicher("Original", () => AllesZurueck(p));
        }

        /// <summary>
        /// Reverts for every user id found in the ledger, not only for the skins marked active in
        /// SkinZustand.
        /// </summary>
        static Ergebnis AllesZurueck(Action<int, string> p)
        {
            var r = new Ergebnis();
            var z = SkinZustand.Laden();
            p(10, "Video anhalten");
            if (!string.IsNullOrEmpty(z.AktivVideo)) VideoLauf.Stoppen(z.AktivVideo);
            p(30, "Original zurückholen");
            var ledger = LedgerFile.Load(Pfade.Ledger);
            // The ids are collected into a list before the loop, so Entries is not enumerated
            // while reverting.
            foreach (string u in ledger.Entries.SelectMany(e => e.Users).Distinct().ToList())
            {
                IconSkin.Zuruecknehmen(ledger, u, r);
                Mauszeiger.Zuruecknehmen(ledger, u, r);
                Hintergrund.Zuruecknehmen(ledger, u, r, true);
            }
            ledger.Save(Pfade.Ledger);
            p(70, "Laufwerke");
            if (IconSkin.MaschineBenutzt()) Erhoeht("--laufwerke-entfernen", r);
            IconSkin.ExplorerAuffrischen();
            z = SkinZustand.Laden();
            // Only the active markers are cleared; the installed list and HintergrundBild stay.
            z.AktivIcons = null; z.AktivVideo = null; z.VideoFassungId = null;
            z.Speichern();
            r.Erledigt.Add("Windows ist wieder wie vor DalveVik");
            p(100, "Fertig");
            return r;
        }

        // Deinstallation: alles zurück, dann alle Skins und Daten löschen. Bleibt ein Original
        // offen, wird nichts gelöscht, sonst ginge es verloren.
        public static Ergebnis AllesEntfernen(Action<int, string> p)
        {
            return Sicher("Alles entfernen", () =>
            {
                var r = AllesZurueck(p);
                // Anything left in the machine use or the user ledger means an original is still
                // held, so nothing is deleted and the result is marked failed.
                if (IconSkin.MaschineBenutzt() || LedgerFile.Load(Pfade.Ledger).Entries.Count > 0)
                {
                    r.Ok = false;
                    r.Hinweise.Add("Nicht alles konnte zurückgenommen werden. Die Skins bleiben, damit das Original nicht verloren geht.");
                    return r;
                }
                foreach (string d in new[] { Pfade.Designs, Pfade.SkinsDaten })
                    if (!Ordner.Loeschen(d)) r.Hinweise.Add("Einige Dateien sind noch in Benutzung und bleiben vorerst: " + d);
                Ordner.LeereEltern(Pfade.Designs, 1);
                return r;
            });
        }

        // Hat einer dieser Skins Laufwerkssymbole gesetzt (maschinenweit)?
        static bool LaufwerkeVon(Func<string, bool> wer)
        {
            // Loads the machine ledger on every call.
            return LedgerFile.Load(Pfade.MaschineLedger).Entries.Any(e => e.Users.Any(wer));
        }

        // Laufwerkssymbole gelten für alle Benutzer: der Schritt läuft erhöht in einem Hilfsprozess.
        static void Erhoeht(string args, Ergebnis r)
        {
            // Der Testlauf braucht sein eigenes Wurzelverzeichnis, sonst arbeitet der Hilfsprozess auf den produktiven Pfaden.
            if (Pfade.IstTestLauf) args += " \"/testordner=" + Pfade.TestWurzel + "\"";
            // -1 means the administrator prompt was declined, any other non-zero code a failure;
            // both only add a hint and leave r.Ok unchanged.
            int code = IconSkin.Erhoeht(args);
            if (code == -1) r.Hinweise.Add("Die Administratorabfrage wurde abgelehnt. Die Laufwerkssymbole bleiben, wie sie sind.");
            else if (code != 0) r.Hinweise.Add("Die Laufwerkssymbole konnten nicht geändert werden (Code " + code + ").");
        }

        static Ergebnis Sicher(string was, Func<Ergebnis> arbeit)
        {
            try { return arbeit(); }
            catch (OperationCanceledException)
            {
                Log.Schreiben(was + " abgebrochen");
                // Cancellation is reported as Abgebrochen and logged without the exception text.
                return new Ergebnis { Ok = false, Abgebrochen = true, Hinweise = { "Abgebrochen. Es wurde nichts behalten." } };
            }
            catch (Exception e)
            {
                Log.Schreiben(was + " Fehler: " + e);
                return Ergebnis.Fehler(e.Message);
            }
        }
    }
}
