/*
 * Reports an event at most once per interval and remembers whether any event was suppressed since
 * the last report. Melden and Schluss share one lock, so callers on different threads see a
 * consistent state.
 */
using System;

namespace DalveVik.Skins
{
    // Meldet hoechstens einmal je Abstand; was dazwischen faellt, zeigt
    // Schluss als noch offen an.
    public sealed class AuffrischTakt
    {
        readonly int abstandMs;
        bool jeGemeldet;
        bool offen;
        int letzte;
        readonly object tor = new object();

        public AuffrischTakt(int abstandMs)
        {
            this.abstandMs = Math.Max(0, abstandMs);
        }

        public bool Melden(int jetztMs)
        {
            lock (tor)
            {
                // The very first call always reports. Example with abstandMs 1000: calls at 5000
                // and 6000 return true, while a call at 5400 returns false and leaves offen set
                // until the next report or Schluss clears it.
                if (!jeGemeldet || jetztMs - letzte >= abstandMs)
                {
                    jeGemeldet = true;
                    letzte = jetztMs;
                    offen = false;
                    return true;
                }
                offen = true;
                return false;
            }
        }

        public bool Schluss()
        {
            lock (tor)
            {
                // Reading and clearing happen under the same lock, so one suppressed event is
                // reported to only one Schluss caller.
                bool warOffen = offen;
                offen = false;
                return warOffen;
            }
        }
    }
}
