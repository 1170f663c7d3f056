/*
 * Keeps one scene document in memory and edits it through static methods: background, layers,
 * particles, keyframes, and a mesh per layer with nodes, triangles, bones, weights and bone
 * keyframes. Almost every method returns null on success and a short German message on failure, so
 * callers check the string and not exceptions. Before most changes, Merken pushes a serialized
 * snapshot of the document onto the undo list. The mesh edits and KnochenSetzen check the result
 * with SzeneNetz.Pruefen and, if the check fails, restore that snapshot. Vorschau and Anwenden
 * first save to disk and read the scene back, so preview and display both use the stored data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalveVik.Skins
{
    public static class SzeneEditor
    {
        /// <summary>
        /// Undo snapshots as serialized JSON bytes of the document, with the newest at the end;
        /// Merken keeps at most 32.
        /// </summary>
        private static readonly List<byte[]> zurueck = new List<byte[]>();
        /// <summary>
        /// Redo snapshots, filled by Rueckgaengig and emptied by every new change that goes through
        /// Merken.
        /// </summary>
        private static readonly List<byte[]> vor = new List<byte[]>();
        public static SzeneDokument Arbeit { get; private set; }
        /// <summary>
        /// Copies an image into the scene store, using the file's lower-cased name as its key;
        /// LetztesBild changes only when the store reports no error.
        /// </summary>
        public static string BildAusDatei(string pfad)
        {
            if (string.IsNullOrEmpty(pfad) || !File.Exists(pfad))
            {
                return "Bild fehlt";
            }
            var name = Path.GetFileName(pfad).ToLowerInvariant();
            byte[] daten;
            // Any read failure, whatever the exception type, becomes the same message instead of
            // an exception.
            try
            {
                daten = File.ReadAllBytes(pfad);
            }
            catch
            {
                return "Bild nicht lesbar";
            }
            var fehler = SzeneSpeicher.BildAblegen(name, daten);
            if (fehler == null)
            {
                LetztesBild = name;
                Log.Schreiben("SZENE editor bild=" + name + " netzwerk=nein");
            }
            return fehler;
        }
        public static string LetztesBild { get; private set; }
        /// <summary>
        /// Creates a fresh document with format 3 and the fixed id "nacht"; a blank or whitespace
        /// title becomes "Nacht", and other titles are trimmed.
        /// </summary>
        public static string Neu(string titel, int dauer, string hintergrund)
        {
            Arbeit = new SzeneDokument
            {
                Format = 3,
                Id = "nacht",
                Titel = string.IsNullOrWhiteSpace(titel) ? "Nacht" : titel.Trim(),
                DauerMs = dauer,
                Zeitlauf = "einmal",
                Hintergrund = hintergrund,
                Ebenen = new List<SzeneEbene>(),
                Partikel = new List<SzenePartikel>()
            };
            // Both history lists are cleared, because their snapshots belong to the previous
            // document and would bring it back.
            zurueck.Clear();
            vor.Clear();
            return null;
        }
        /// <summary>
        /// With no document loaded, this starts a new 8000 ms scene titled "Nacht" with the given
        /// background, so it never fails.
        /// </summary>
        public static string Hintergrund(string asset)
        {
            if (Arbeit == null)
            {
                Neu("Nacht", 8000, asset);
            }
            else
            {
                Arbeit.Hintergrund = asset;
            }
            return null;
        }
        /// <summary>
        /// Inserts or updates a layer, matched by exact ordinal name; an existing layer keeps its
        /// keyframes, Ablauf and mesh, and only the fields below are overwritten.
        /// </summary>
        public static string Ebene(string name, string asset, int x, int y,
            double skala, int reihe, bool sichtbar, double parallax,
            int von, int bis)
        {
            if (Arbeit == null)
            {
                return "Keine Szene";
            }
            Merken();
            var e = Arbeit.Ebenen.FirstOrDefault(v =>
                string.Equals(v.Name, name, StringComparison.Ordinal));
            if (e == null)
            {
                if (Arbeit.Ebenen.Count >= SzeneDokument.MaxEbenen)
                {
                    return "Zu viele Ebenen";
                }
                // A new layer starts with an empty keyframe list and the play mode "einmal".
                e = new SzeneEbene
                {
                    Schluessel = new List<SzeneSchluessel>(),
                    Ablauf = "einmal"
                };
                Arbeit.Ebenen.Add(e);
            }
            e.Name = name;
            e.Asset = asset;
            e.X = x;
            e.Y = y;
            e.Skala = skala;
            e.Reihenfolge = reihe;
            e.Sichtbar = sichtbar;
            e.Parallax = parallax;
            e.VonMs = von;
            e.BisMs = bis;
            return null;
        }
        /// <summary>
        /// Replaces the whole particle list with this single entry, so each scene holds at most one
        /// particle setting from here.
        /// </summary>
        public static string Partikel(string asset, int anzahl, int tempo)
        {
            if (Arbeit == null)
            {
                return "Keine Szene";
            }
            Merken();
            Arbeit.Partikel.Clear();
            Arbeit.Partikel.Add(new SzenePartikel
            {
                Asset = asset,
                Anzahl = anzahl,
                Tempo = tempo
            });
            return null;
        }
        public static string Sichern()
        {
            if (Arbeit == null)
            {
                return "Keine Szene";
            }
            // The format number is set to 3 before every write, including for a document that was
            // loaded with another format.
            Arbeit.Format = 3;
            var fehler = SzeneSpeicher.Schreiben(Arbeit);
            if (fehler == null)
            {
                Log.Schreiben("SZENE editor speichern festplatte=ja ebenen=" +
                    Arbeit.Ebenen.Count + " partikel=" +
                    Arbeit.Partikel.Count);
            }
            return fehler;
        }
        /// <summary>
        /// Loads the stored scene; on failure the current document and its history stay as they
        /// were, and on success both history lists are cleared.
        /// </summary>
        public static string Laden()
        {
            string fehler;
            var d = SzeneSpeicher.Lesen(out fehler);
            if (d == null)
            {
                return fehler;
            }
            Arbeit = d;
            zurueck.Clear();
            vor.Clear();
            Log.Schreiben("SZENE editor laden id=" + d.Id +
                " format=" + d.Format +
                " ebenen=" + d.Ebenen.Count +
                " partikel=" + d.Partikel.Count +
                " festplatte=ja");
            return null;
        }
        /// <summary>
        /// Saves and reads the scene back, then renders one still frame at 640x360 for the given
        /// time and mouse values.
        /// </summary>
        public static string Vorschau(int zeit, int maus)
        {
            var sichern = Sichern();
            if (sichern != null)
            {
                return sichern;
            }
            string fehler;
            var d = SzeneSpeicher.Lesen(out fehler);
            if (d == null)
            {
                return fehler;
            }
            return SzeneLauf.Standbild(d, zeit, maus, 640, 360);
        }
        /// <summary>
        /// Saves and reads the scene back, then hands it to the window host; status 0 means
        /// success, 17 and 19 get their own messages, and any other code is returned as
        /// "Szenenhost" plus the number.
        /// </summary>
        public static string Anwenden()
        {
            var sichern = Sichern();
            if (sichern != null)
            {
                return sichern;
            }
            string fehler;
            var d = SzeneSpeicher.Lesen(out fehler);
            if (d == null)
            {
                return fehler;
            }
            var status = SzeneFensterHost.Start(d);
            if (status == 17)
            {
                return "Kein WorkerW. Explorer, Icons und Wallpaper bleiben.";
            }
            if (status == 19)
            {
                return "Client zu groß oder der Probetakt passt nicht ins Intervall. Nichts wird still verkleinert.";
            }
            if (status != 0)
            {
                return "Szenenhost " + status;
            }
            Log.Schreiben("SZENE editor anwenden fenster=ja gleiche-daten=ja");
            return null;
        }
        /// <summary>
        /// Adds or replaces the keyframe at the given time on a named layer; all checks come before
        /// Merken, so a refused call leaves the history untouched.
        /// </summary>
        public static string SchluesselSetzen(string name, int zeit,
            int x, int y, double skala, double deck, double dreh,
            string ablauf, bool spiegel)
        {
            if (Arbeit == null)
            {
                return "Keine Szene";
            }
            var e = Arbeit.Ebenen.FirstOrDefault(v =>
                string.Equals(v.Name, name, StringComparison.Ordinal));
            if (e == null)
            {
                return "Keine Ebene";
            }
            // Only the three play modes "einmal", "loop" and "pendel" are accepted, compared
            // case-sensitively.
            if (ablauf != "einmal" && ablauf != "loop" && ablauf != "pendel")
            {
                return "Ablauf nur einmal, loop oder pendel";
            }
            var neu = new SzeneSchluessel
            {
                ZeitMs = zeit,
                X = x,
                Y = y,
                Skala = skala,
                Deckkraft = deck,
                Drehung = dreh
            };
            // The value check takes the scene duration, so whether a keyframe time is valid
            // depends on DauerMs.
            var fehler = SzeneZeit.PruefWert(neu, Arbeit.DauerMs);
            if (fehler != null)
            {
                return fehler;
            }
            if (e.Schluessel == null)
            {
                e.Schluessel = new List<SzeneSchluessel>();
            }
            // A keyframe at an existing time replaces the old one and does not count toward
            // MaxSchluessel, so a full list can still be edited in place.
            var ersetzt = e.Schluessel.Any(k => k != null && k.ZeitMs == zeit);
            if (!ersetzt && e.Schluessel.Count >= SzeneDokument.MaxSchluessel)
            {
                return "Zu viele Schlüssel";
            }
            Merken();
            // Play mode and mirroring are stored on the layer, so they apply to all of its
            // keyframes and not just the new one.
            e.Ablauf = ablauf;
            e.Spiegeln = spiegel;
            if (ersetzt)
            {
                e.Schluessel.RemoveAll(k => k != null && k.ZeitMs == zeit);
            }
            e.Schluessel.Add(neu);
            // The list stays sorted by time; with keys at 0 and 1000, a new key at 500 ends up
            // between them.
            e.Schluessel.Sort((a, b) => a.ZeitMs.CompareTo(b.ZeitMs));
            Log.Schreiben("SZENE schluessel name=" + name + " zeitMs=" + zeit +
                " ersetzt=" + (ersetzt ? "ja" : "nein") +
                " ablauf=" + ablauf +
                " spiegel=" + (spiegel ? "ja" : "nein") +
                " anzahl=" + e.Schluessel.Count);
            return null;
        }
        /// <summary>
        /// Removes every keyframe at exactly that time; a missing layer and a missing time both
        /// return "Schlüssel fehlt".
        /// </summary>
        public static string SchluesselWeg(string name, int zeit)
        {
            if (Arbeit == null)
            {
                return "Keine Szene";
            }
            var e = Arbeit.Ebenen.FirstOrDefault(v =>
                string.Equals(v.Name, name, StringComparison.Ordinal));
            if (e == null || e.Schluessel == null)
            {
                return "Schlüssel fehlt";
            }
            if (!e.Schluessel.Any(k => k != null && k.ZeitMs == zeit))
            {
                return "Schlüssel fehlt";
            }
            Merken();
            e.Schluessel.RemoveAll(k => k != null && k.ZeitMs == zeit);
            Log.Schreiben("SZENE schluessel weg name=" + name +
                " zeitMs=" + zeit +
                " anzahl=" + e.Schluessel.Count);
            return null;
        }
        /// <summary>
        /// Builds a 2x3 grid mesh from the size of the layer's image and replaces any mesh the
        /// layer already had.
        /// </summary>
        public static string NetzAnlegen(string name)
        {
            if (Arbeit == null)
            {
                return "Keine Szene";
            }
            var e = Arbeit.Ebenen.FirstOrDefault(v =>
                string.Equals(v.Name, name, StringComparison.Ordinal));
            if (e == null)
            {
                return "Keine Ebene";
            }
            var pfad = Path.Combine(SzeneSpeicher.Ordner, e.Asset);
            if (!File.Exists(pfad))
            {
                return "Bild fehlt";
            }
            var daten = File.ReadAllBytes(pfad);
            int w, h;
            string fehler;
            // A null result from the PNG reader means the image could not be decoded, and the
            // reader's own message is returned if it gave one.
            if (SzenePng.Lesen(daten, out w, out h, out fehler) == null)
            {
                return fehler ?? "Bild nicht lesbar";
            }
            if (w < 2 || h < 2)
            {
                return fehler ?? "Bild nicht lesbar";
            }
            // For a 100x50 image, mitte is 50 and the nodes are (0,0), (50,0), (99,0) on top and
            // (0,49), (50,49), (99,49) at the bottom.
            var mitte = w / 2;
            Merken();
            e.Netz = new SzeneNetzDaten
            {
                Knoten = new List<SzenePunkt>
                {
                    Punkt(0, 0), Punkt(mitte, 0), Punkt(w - 1, 0),
                    Punkt(0, h - 1), Punkt(mitte, h - 1), Punkt(w - 1, h - 1)
                },
                Dreiecke = new List<SzeneDreieck>
                {
                    Dreieck(0, 1, 3), Dreieck(1, 3, 4),
                    Dreieck(1, 2, 4), Dreieck(2, 4, 5)
                },
                Knochen = new List<SzeneKnochen>
                {
                    new SzeneKnochen()
                    {
                        // Both bones rest at half height: "anker" on the left edge and "mitte" in
                        // the center column.
                        Name = "anker",
                        Eltern = -1,
                        RuheX = 0,
                        RuheY = h / 2
                    },
                    new SzeneKnochen()
                    {
                        Name = "mitte",
                        Eltern = -1,
                        RuheX = mitte,
                        RuheY = h / 2
                    }
                },
                Einfluss = new List<SzeneEinfluss>
                {
                    Einfl(0), Einfl(1), Einfl(1), Einfl(0), Einfl(1), Einfl(1)
                }
            };
            Log.Schreiben("SZENE netz name=" + name +
                " knoten=6 knochen=2 puppet=nein");
            return null;
        }
        /// <summary>
        /// Sets or replaces one keyframe of a bone, chosen by index within the layer's mesh, then
        /// checks the whole mesh.
        /// </summary>
        public static string KnochenSetzen(string name, int knochen,
            int zeit, int x, int y, double drehung)
        {
            if (Arbeit == null)
            {
                return "Keine Szene";
            }
            var e = Arbeit.Ebenen.FirstOrDefault(v =>
                string.Equals(v.Name, name, StringComparison.Ordinal));
            if (e == null || e.Netz == null || knochen < 0 ||
                knochen >= e.Netz.Knochen.Count)
            {
                return "Knochen fehlt";
            }
            // Rotation must be a number from -360 to 360 inclusive; NaN is refused explicitly
            // because comparisons with NaN are always false.
            if (double.IsNaN(drehung) || drehung < -360 || drehung > 360)
            {
                return "Knochendrehung ungültig";
            }
            var k = e.Netz.Knochen[knochen];
            if (k.Schluessel == null)
            {
                k.Schluessel = new List<SzeneKnochenSchluessel>();
            }
            var ersetzt = k.Schluessel.Any(s =>
                s != null && s.ZeitMs == zeit);
            // As with layer keyframes, a key at an existing time replaces the old one and does not
            // count toward SzeneNetz.MaxSchluessel.
            if (!ersetzt && k.Schluessel.Count >= SzeneNetz.MaxSchluessel)
            {
                return "Zu viele Knochenschlüssel";
            }
            Merken();
            if (ersetzt)
            {
                k.Schluessel.RemoveAll(s => s != null && s.ZeitMs == zeit);
            }
            k.Schluessel.Add(new SzeneKnochenSchluessel
            {
                ZeitMs = zeit,
                X = x,
                Y = y,
                Drehung = drehung
            });
            k.Schluessel.Sort((a, b) => a.ZeitMs.CompareTo(b.ZeitMs));
            // The bone list was changed in place, so if the mesh check fails, the snapshot pushed
            // by Merken is deserialized as the new document and removed from undo, which brings
            // back the state from before this call.
            var fehler = SzeneNetz.Pruefen(e.Netz, Arbeit.DauerMs);
            if (fehler != null)
            {
                Arbeit = SzeneDokument.Heben(Json.AusBytes<SzeneDokument>(
                    zurueck[zurueck.Count - 1]));
                zurueck.RemoveAt(zurueck.Count - 1);
                return fehler;
            }
            Log.Schreiben("SZENE knochen name=" + k.Name +
                " zeitMs=" + zeit +
                " x=" + x +
                " y=" + y +
                " drehung=" + drehung.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
            return null;
        }
        /// <summary>
        /// Replaces the layer's mesh with the smallest valid start: one triangle over three nodes,
        /// one bone, and every node bound fully to that bone. No image is needed.
        /// </summary>
        public static string NetzBeginnen(string name)
        {
            if (Arbeit == null)
            {
                return "Keine Szene";
            }
            var e = Arbeit.Ebenen.FirstOrDefault(v =>
                string.Equals(v.Name, name, StringComparison.Ordinal));
            if (e == null)
            {
                return "Keine Ebene";
            }
            Merken();
            e.Netz = new SzeneNetzDaten
            {
                Knoten = new List<SzenePunkt>
                {
                    Punkt(0, 0), Punkt(1, 0), Punkt(0, 1)
                },
                Dreiecke = new List<SzeneDreieck>
                {
                    Dreieck(0, 1, 2)
                },
                Knochen = new List<SzeneKnochen>
                {
                    new SzeneKnochen()
                    {
                        Name = "anker",
                        Eltern = -1,
                        RuheX = 0,
                        RuheY = 0
                    }
                },
                Einfluss = new List<SzeneEinfluss>
                {
                    Einfl0(), Einfl0(), Einfl0()
                }
            };
            Log.Schreiben("SZENE netz-beginn name=" + name +
                " knoten=3 dreiecke=1 knochen=1");
            return null;
        }
        /// <summary>
        /// Moves an existing node or appends one; an index equal to the node count appends, and
        /// anything beyond is refused through Aendern's rollback.
        /// </summary>
        public static string PunktSetzen(string name, int index,
            int x, int y)
        {
            return Aendern(name, e =>
            {
                if (index < 0 || index > e.Netz.Knoten.Count)
                {
                    throw new InvalidOperationException("Punktindex");
                }
                if (index == e.Netz.Knoten.Count)
                {
                    // An influence entry is appended together with each new node, so Knoten and
                    // Einfluss keep the same length and index; with 3 nodes, index 3 appends and
                    // index 4 fails with "Punktindex".
                    e.Netz.Knoten.Add(new SzenePunkt { X = x, Y = y });
                    e.Netz.Einfluss.Add(Einfl0());
                }
                else
                {
                    e.Netz.Knoten[index].X = x;
                    e.Netz.Knoten[index].Y = y;
                }
            }, "punkt=" + index + " x=" + x + " y=" + y);
        }
        /// <summary>
        /// Replaces or appends a triangle by index with the same append-at-count rule; the node
        /// indices are not checked here and are left to SzeneNetz.Pruefen in Aendern.
        /// </summary>
        public static string DreieckSetzen(string name, int index,
            int a, int b, int c)
        {
            return Aendern(name, e =>
            {
                var d = new SzeneDreieck { A = a, B = b, C = c };
                if (index < 0 || index > e.Netz.Dreiecke.Count)
                {
                    throw new InvalidOperationException("Dreiecksindex");
                }
                if (index == e.Netz.Dreiecke.Count)
                {
                    e.Netz.Dreiecke.Add(d);
                }
                else
                {
                    e.Netz.Dreiecke[index] = d;
                }
            }, "dreieck=" + index + " a=" + a + " b=" + b + " c=" + c);
        }
        public static string KnochenAnlegen(string name,
            string knochenName, int eltern, int ruheX, int ruheY)
        {
            // The name check runs before Aendern, so a blank name fails without creating an undo
            // snapshot.
            if (string.IsNullOrWhiteSpace(knochenName))
            {
                return "Knochenname fehlt";
            }
            // The parent index is not checked here; whether it fits is left to the mesh check that
            // Aendern runs after the change.
            return Aendern(name, e =>
                e.Netz.Knochen.Add(new SzeneKnochen
                {
                    Name = knochenName.Trim(),
                    Eltern = eltern,
                    RuheX = ruheX,
                    RuheY = ruheY,
                    Schluessel = new List<SzeneKnochenSchluessel>()
                }), "knochen-neu=" + knochenName + " eltern=" + eltern);
        }
        /// <summary>
        /// Replaces all weights of one node with one weight, or with two weights when knochen2 is
        /// zero or more; a negative knochen2 means "one bone only".
        /// </summary>
        public static string GewichtSetzen(string name, int punkt,
            int knochen, double wert, int knochen2, double wert2)
        {
            return Aendern(name, e =>
            {
                if (punkt < 0 || punkt >= e.Netz.Einfluss.Count)
                {
                    throw new InvalidOperationException("Punktindex");
                }
                var liste = new List<SzeneGewicht>
                {
                    new SzeneGewicht { Knochen = knochen, Wert = wert }
                };
                if (knochen2 >= 0)
                {
                    liste.Add(new SzeneGewicht
                    {
                        Knochen = knochen2,
                        Wert = wert2
                    });
                }
                e.Netz.Einfluss[punkt] = new SzeneEinfluss
                {
                    Gewichte = liste
                };
            }, "gewicht punkt=" + punkt);
        }
        /// <summary>
        /// Runs the mesh check without changing anything; null means the layer's mesh passes.
        /// </summary>
        public static string NetzMeldung(string name)
        {
            if (Arbeit == null)
            {
                return "Keine Szene";
            }
            var e = Arbeit.Ebenen.FirstOrDefault(v =>
                string.Equals(v.Name, name, StringComparison.Ordinal));
            if (e == null || e.Netz == null)
            {
                return "Zuerst Netz";
            }
            return SzeneNetz.Pruefen(e.Netz, Arbeit.DauerMs);
        }
        /// <summary>
        /// Shared path for mesh edits: find the layer, require a mesh, take a snapshot, apply the
        /// change, then check the result.
        /// </summary>
        private static string Aendern(string name,
            Action<SzeneEbene> aenderung, string text)
        {
            if (Arbeit == null)
            {
                return "Keine Szene";
            }
            var e = Arbeit.Ebenen.FirstOrDefault(v =>
                string.Equals(v.Name, name, StringComparison.Ordinal));
            if (e == null || e.Netz == null)
            {
                return "Zuerst Netz";
            }
            Merken();
            try
            {
                aenderung(e);
            }
            catch (InvalidOperationException f)
            {
                Arbeit = SzeneDokument.Heben(Json.AusBytes<SzeneDokument>(
                    zurueck[zurueck.Count - 1]));
                zurueck.RemoveAt(zurueck.Count - 1);
                return f.Message;
            }
            // The check runs on the edited mesh; a failure rolls back the same way, so only edits
            // that pass the check stay in the document and in undo.
            var fehler = SzeneNetz.Pruefen(e.Netz, Arbeit.DauerMs);
            if (fehler != null)
            {
                Arbeit = SzeneDokument.Heben(Json.AusBytes<SzeneDokument>(
                    zurueck[zurueck.Count - 1]));
                zurueck.RemoveAt(zurueck.Count - 1);
                return fehler;
            }
            Log.Schreiben("SZENE netz-edit name=" + name + " " + text);
            return null;
        }
        /// <summary>
        /// Toggles visibility by list position rather than by name; an empty list and an
        /// out-of-range index give the same message.
        /// </summary>
        public static string SichtbarSchalten(int index)
        {
            if (Arbeit == null || Arbeit.Ebenen.Count == 0)
            {
                return "Keine Ebene";
            }
            if (index < 0 || index >= Arbeit.Ebenen.Count)
            {
                return "Keine Ebene";
            }
            Merken();
            Arbeit.Ebenen[index].Sichtbar = !Arbeit.Ebenen[index].Sichtbar;
            return null;
        }
        /// <summary>
        /// Pushes the current state onto the redo list, then makes the newest undo snapshot the
        /// document; if that snapshot cannot be rebuilt, Arbeit becomes null and a message is
        /// returned.
        /// </summary>
        public static string Rueckgaengig()
        {
            if (Arbeit == null || zurueck.Count == 0)
            {
                return "Nichts zurückzunehmen";
            }
            vor.Add(Json.Bytes(Arbeit));
            Arbeit = SzeneDokument.Heben(Json.AusBytes<SzeneDokument>(
                zurueck[zurueck.Count - 1]));
            zurueck.RemoveAt(zurueck.Count - 1);
            return Arbeit == null ? "Szene nicht lesbar" : null;
        }
        /// <summary>
        /// Mirrors Rueckgaengig: the current state goes back onto undo without going through
        /// Merken, so the rest of the redo list is kept.
        /// </summary>
        public static string Wiederholen()
        {
            if (Arbeit == null || vor.Count == 0)
            {
                return "Nichts zu wiederholen";
            }
            zurueck.Add(Json.Bytes(Arbeit));
            Arbeit = SzeneDokument.Heben(Json.AusBytes<SzeneDokument>(
                vor[vor.Count - 1]));
            vor.RemoveAt(vor.Count - 1);
            return Arbeit == null ? "Szene nicht lesbar" : null;
        }
        /// <summary>
        /// Every new change clears redo and snapshots the current document; when a 33rd snapshot
        /// arrives, the oldest one is dropped to keep 32.
        /// </summary>
        private static void Merken()
        {
            if (Arbeit == null)
            {
                return;
            }
            vor.Clear();
            zurueck.Add(Json.Bytes(Arbeit));
            if (zurueck.Count > 32)
            {
                zurueck.RemoveAt(0);
            }
        }
        private static SzenePunkt Punkt(int x, int y)
        {
            return new SzenePunkt { X = x, Y = y };
        }
        private static SzeneDreieck Dreieck(int a, int b, int c)
        {
            return new SzeneDreieck { A = a, B = b, C = c };
        }
        /// <summary>
        /// One influence entry that binds a node fully to one bone with weight 1.
        /// </summary>
        private static SzeneEinfluss Einfl(int knochen)
        {
            return new SzeneEinfluss
            {
                Gewichte = new List<SzeneGewicht>
                {
                    new SzeneGewicht { Knochen = knochen, Wert = 1 }
                }
            };
        }
        private static SzeneEinfluss Einfl0()
        {
            return Einfl(0);
        }
    }
}
