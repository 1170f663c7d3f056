using System;

namespace DalveVik.Skins
{
    // Erkennt ein stehendes Bild oder einen Player, dessen Puls ausbleibt. Beides zählt
    // erst, wenn dieselbe Epoche schon die Grenze lang läuft.
    public sealed class VideoStillstand
    {
        public int GrenzeMs = 20000;

        int epoche = -1;
        long seitMs;
        long stehtMs;
        long pulsAlterMs;

        public string Pruefen(long jetztMs, int ep, bool erwartet, long steht,
            long pulsAlter, bool lebt)
        {
            // Standing time only counts while a picture is expected; StehtMs reports the larger of
            // it and the pulse age.
            stehtMs = erwartet ? steht : 0;
            pulsAlterMs = pulsAlter;
            // A new epoch restarts the timer and never reports in the same call.
            if (ep != epoche) { epoche = ep; seitMs = jetztMs; return null; }
            if (jetztMs - seitMs < GrenzeMs) return null;
            // A hang is checked before a standstill, so it wins when both hold.
            if (lebt && erwartet && pulsAlter >= GrenzeMs) return "haenger";
            if (erwartet && steht >= GrenzeMs) return "stillstand";
            return null;
        }

        public long StehtMs { get { return Math.Max(stehtMs, pulsAlterMs); } }

        // Der Puls wird höchstens alle 400 ms erneuert, und sofort, wenn die Uhr zurückspringt.
        public static bool PulsFaellig(long jetztMs, long letzterMs)
        {
            // long.MinValue means no pulse yet. Example: last pulse at 1000, then 1399 is not due
            // and 1400 is.
            return letzterMs == long.MinValue || jetztMs < letzterMs || jetztMs - letzterMs >= 400;
        }
    }

    // Dieselbe Datei darf nach einem Stillstand erst nach der Sperrzeit wieder neu
    // gestartet werden.
    public sealed class StillstandNeustart
    {
        public long SperreMs = 120000;

        readonly System.Collections.Generic.Dictionary<string, long> zuletzt
            = new System.Collections.Generic.Dictionary<string, long>(
                StringComparer.OrdinalIgnoreCase);

        public bool Darf(string datei, long jetztMs)
        {
            if (string.IsNullOrEmpty(datei)) return false;
            long letzter;
            // A refused start does not refresh the time, so the lock runs from the last allowed
            // start; names compare case-insensitively.
            if (zuletzt.TryGetValue(datei, out letzter) && jetztMs - letzter < SperreMs) return false;
            zuletzt[datei] = jetztMs;
            // Beyond 32 files everything is forgotten, which also ends every running lock.
            if (zuletzt.Count > 32) zuletzt.Clear();
            return true;
        }
    }
}
