/*
 * Orders preview items and loads them on a fixed number of worker threads. Reihenfolge puts cached
 * items first. Alle hands out list indexes through a shared counter, waits for every worker, and
 * returns how many loads succeeded.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DalveVik.Skins
{
    // Laedt Vorschaubilder nebenlaeufig mit einer festen Zahl von Threads.
    public static class VorschauLader
    {
        public const int Parallel = 6;

        // Die schon im Zwischenspeicher vorne, die uebrigen danach, dazwischen
        // je die Reihenfolge der Liste.
        public static List<T> Reihenfolge<T>(IEnumerable<T> alle, Func<T, bool> imZwischenspeicher)
        {
            var geladen = new List<T>();
            var fehlt = new List<T>();
            // A null input returns an empty list. Both groups keep the input order, so the result
            // is a stable partition.
            if (alle == null) return geladen;
            foreach (var s in alle)
            {
                bool istDa = false;
                // An item whose cache check throws is treated as not cached.
                try { istDa = imZwischenspeicher != null && imZwischenspeicher(s); }
                catch { }
                (istDa ? geladen : fehlt).Add(s);
            }
            geladen.AddRange(fehlt);
            return geladen;
        }

        // Startet hoechstens n Threads, die die Liste in der gegebenen Reihenfolge abarbeiten.
        public static int Alle<T>(IList<T> liste, int n, Action<T> laden)
        {
            if (liste == null || liste.Count == 0 || laden == null) return 0;
            // The thread count is limited to 1 through the item count. Example: 10 items with n 6
            // start six threads; n 0 still starts one.
            n = Math.Max(1, Math.Min(n, liste.Count));
            // Starts at -1 so that the first Increment hands out index 0. Each index is taken by
            // exactly one thread, and a thread ends once the counter passes the list.
            int naechster = -1;
            int gut = 0;
            var faeden = new Thread[n];
            for (int i = 0; i < n; i++)
            {
                faeden[i] = new Thread(() =>
                {
                    while (true)
                    {
                        int wo = Interlocked.Increment(ref naechster);
                        if (wo >= liste.Count) return;
                        try
                        {
                            laden(liste[wo]);
                            Interlocked.Increment(ref gut);
                        }
                        catch (Exception ex)
                        {
                            // Ein fehlerhaftes Bild bricht die uebrigen nicht ab.
                            try { Log.Schreiben("VORSCHAU fehler " + ex.GetType().Name + ": " + ex.Message); }
                            catch { }
                        }
                    }
                })
                { IsBackground = true, Name = "Vorschau" + i };
                faeden[i].Start();
            }
            // The call blocks until every worker has finished, so gut is final when it is
            // returned.
            foreach (var f in faeden) f.Join();
            return gut;
        }
    }
}
