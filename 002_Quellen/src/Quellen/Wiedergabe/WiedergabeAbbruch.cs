using System;
using System.Collections.Generic;

namespace DalveVik.Skins
{
    // Der Laufvorgang kann kein MessageBox im Player öffnen, der Player ist ein STA-Thread
    // mitten in einem Frame. Die Meldung wandert deshalb über eine geprüfte Leitung und wird
    // erst im nächsten Pumpenschritt des Makros gezeigt, ob allein, als Sammelmeldung zu
    // mehreren oder gar nicht.
    //
    // Epochen verhindern doppelte Meldungen. Die innere Runde und die äußere Playlist dürfen
    // denselben Fehler melden, manche Decoder melden ihn auch zweimal, und ein noch offener
    // Abbruch darf einen Abbruch einer späteren Datei nicht überschreiben.
    public sealed class WiedergabeAbbruchMeldung
    {
        public int Epoche;
        public DateTime Zeit;
        // video oder vorschau
        public string Rolle = "";
        // defekt, datei-weg, stillstand oder haenger
        public string Grund = "";
        public string Text = "";
    }

    /// <summary>
    /// All state is static and shared between threads; every access goes through Gate.
    /// </summary>
    public static class WiedergabeAbbruch
    {
        static readonly object Gate = new object();
        static readonly List<WiedergabeAbbruchMeldung> offen = new List<WiedergabeAbbruchMeldung>();
        static readonly HashSet<int> gemeldet = new HashSet<int>();
        static int hoechste;

        // Eine anhängende Datei, ein abgestürzter Decoder oder ein beschädigtes
        // Medium können tausendfach melden. Mehr als wenige offene Abbrüche
        // interessieren den Nutzer nicht, und die Sammelmeldung braucht für die
        // Dateinamen gar nicht jeden einzelnen.
        public const int MaxOffen = 16;

        // Was seit dem letzten Zurücksetzen gemeldet wurde.
        public static int Gesamt { get; private set; }

        public static bool Melden(string rolle, int epoche, string grund, string text)
        {
            lock (Gate)
            {
                // Epochs of zero or below are never deduplicated, so each such report adds a
                // message.
                if (epoche > 0 && gemeldet.Contains(epoche)) return false;
                // When the list is full the report is dropped without remembering its epoch, so
                // that epoch can still be reported once space is free; Gesamt stays unchanged.
                if (offen.Count >= MaxOffen) return false;
                if (epoche > 0) { gemeldet.Add(epoche); if (epoche > hoechste) hoechste = epoche; }
                // Keeps the set bounded: past 512 epochs, those more than 256 below the highest
                // are forgotten. Example: highest 1000 keeps 744 to 1000. Forgotten epochs can be
                // reported again.
                if (gemeldet.Count > 512)
                    gemeldet.RemoveWhere(x => x < hoechste - 256);
                offen.Add(new WiedergabeAbbruchMeldung
                {
                    Rolle = rolle ?? "",
                    Epoche = epoche,
                    Grund = grund ?? "",
                    Text = text ?? "",
                    Zeit = DateTime.Now
                });
                Gesamt++;
                return true;
            }
        }

        // Eine Sammelmeldung, die nicht gezeigt werden konnte, kommt zurück nach vorn, vor alles
        // was in der Zwischenzeit dazugekommen ist. Sonst gingen die Abbrüche darunter verloren,
        // obwohl sie vorgemerkt sind.
        public static void Zuruecklegen(List<WiedergabeAbbruchMeldung> l)
        {
            if (l == null || l.Count == 0) return;
            // Messages put back skip the MaxOffen limit and the epoch check; their epochs are
            // still remembered, and Gesamt does not count them twice.
            lock (Gate) offen.InsertRange(0, l);
        }

        // Ob zu dieser Epoche schon ein Abbruch gemeldet wurde.
        public static bool SchonGemeldet(int epoche)
        {
            lock (Gate) return gemeldet.Contains(epoche);
        }

        public static List<WiedergabeAbbruchMeldung> Holen()
        {
            lock (Gate)
            {
                // Copy and clear happen under one lock, so a concurrent report lands either in
                // this list or in the next fetch.
                var d = new List<WiedergabeAbbruchMeldung>(offen);
                offen.Clear();
                return d;
            }
        }
        public static int Offen { get { lock (Gate) return offen.Count; } }

        public static void Zuruecksetzen()
        {
            lock (Gate) { offen.Clear(); gemeldet.Clear(); Gesamt = 0; hoechste = 0; }
        }

        // Zahl der gemerkten Epochen.
        public static int GemerkteEpochen { get { lock (Gate) return gemeldet.Count; } }

        // Entscheidet, was ein Abbruch im Ablauf bedeutet. Nur eine Meldung, deren
        // Epoche noch zum laufenden Slot gehört, darf eingreifen.
        public static WiedergabeAbbruchAktion Entscheiden(int meldungEpoche,
            int slotEpoche, bool playlistAktiv,
            string rolle, bool playlistEintragIstVideo,
            string playlistRolle, int playlistEpoche)
        {
            // A report with no epoch or from an earlier slot must not touch the current playback.
            if (meldungEpoche <= 0 || meldungEpoche != slotEpoche)
                return WiedergabeAbbruchAktion.Veraltet;
            // A preview never advances the playlist; the roles compare case-sensitively, with null
            // treated as empty.
            bool passendePlaylist = rolle != "vorschau"
                && playlistEpoche > 0 && playlistEpoche == meldungEpoche
                && string.Equals(playlistRolle ?? "", rolle ?? "", StringComparison.Ordinal);
            // Only when the playlist runs, matches this report and is on a video entry does it
            // move on; in every other case playback stops.
            return playlistAktiv && passendePlaylist && playlistEintragIstVideo
                ? WiedergabeAbbruchAktion.PlaylistWeiter
                : WiedergabeAbbruchAktion.Anhalten;
        }

        public static string Statustext(string titel, string grund)
        {
            // A blank title becomes a generic subject; any other title is trimmed and quoted.
            string t = string.IsNullOrWhiteSpace(titel) ? "Das Video" : "„" + titel.Trim() + "“";
            switch (grund)
            {
                case "datei-weg":
                    return "Video angehalten: " + t + " ist nicht mehr da (Datei entfernt oder Laufwerk getrennt).";
                case "stillstand":
                    return "Video angehalten: " + t + " lief nicht mehr weiter (Bild stand ohne Fehlermeldung).";
                case "haenger":
                    return "Video angehalten: Der Player für " + t + " reagierte nicht mehr.";
                case "player-beendet":
                    return "Video angehalten: Der Player für " + t + " wurde unerwartet beendet.";
                // "defekt" and any unknown reason share this text.
                default:
                    return "Video angehalten: " + t + " ließ sich nicht weiter abspielen (Datei beschädigt oder Decoderfehler).";
            }
        }
    }
}
