/*
 * Tracks one reader's lifetime around a single lock object. Callbacks run inside that lock and
 * count themselves, the loop flags when it is inside the reader, and counters record delivered,
 * refused and late samples. Release happens in two phases: FreigabeVersuch first sets ruhig under
 * the lock, which makes DarfZustellen refuse deliveries. It then runs the optional drain outside
 * the lock and sets freigegeben only after a second check.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace DalveVik.Skins
{
    /// <summary>
    /// Der Lebensstrang des Lesers: Callback-Tor, Lese-Markierung und
    /// Zaehler. Die Freigabe gelingt erst, wenn weder ein Callback noch ein
    /// Lesen offen ist.
    /// </summary>
    public sealed class LeserLeben
    {
        private readonly object tor = new object();
        private int inCallback;
        private int geschlossen;
        private int ruhig;
        private int lesenOffen;

        private int zustellungen;
        private int nichtZugestellt;
        private int sampleHalt;
        private int abgaben;
        private int beruehrtNachRuhe;
        private int freigegeben;

        public int InCallback { get { lock (tor) return inCallback; } }
        public int Zustellungen { get { lock (tor) return zustellungen; } }
        public int NichtZugestellt { get { lock (tor) return nichtZugestellt; } }
        public int SampleHalt { get { lock (tor) return sampleHalt; } }
        public int Abgaben { get { lock (tor) return abgaben; } }
        public int BeruehrtNachRuhe { get { lock (tor) return beruehrtNachRuhe; } }
        public bool IstFreigegeben { get { lock (tor) return freigegeben != 0; } }
        public bool IstRuhig { get { lock (tor) return ruhig != 0; } }
        public bool LesenOffen { get { lock (tor) return lesenOffen != 0; } }

        public void GeschlossenSetzen()
        {
            Interlocked.Exchange(ref geschlossen, 1);
        }

        /// <summary>Markiert, dass der Loop jetzt im Leser liegt.</summary>
        public void LesenBeginnt()
        {
            lock (tor) lesenOffen = 1;
        }

        public void LesenEndet()
        {
            lock (tor) lesenOffen = 0;
        }

        /// <summary>Arbeit unter dem Callback-Tor.</summary>
        public void ImCallback(Action arbeit)
        {
            lock (tor)
            {
                // Monitor is reentrant, so work that calls ImCallback again on the same thread
                // nests and raises the count to 2. The finally keeps the count right even when the
                // work throws.
                inCallback++;
                try { if (arbeit != null) arbeit(); }
                finally { inCallback--; }
            }
        }

        public bool DarfZustellen(bool fensterLebt)
        {
            // This check comes first, so after release a call only raises beruehrtNachRuhe. Once
            // ruhig is set, refused calls land in nichtZugestellt instead.
            if (freigegeben != 0) { beruehrtNachRuhe++; return false; }
            if (ruhig != 0 || !VideoLeserTakt.Zustellen(geschlossen != 0, fensterLebt))
            {
                nichtZugestellt++; return false;
            }
            zustellungen++;
            return true;
        }

        public void SampleGehalten() { Interlocked.Increment(ref sampleHalt); }

        public void SampleAbgegeben()
        {
            // Every return is counted. The compare-and-swap loop then lowers the held count by one
            // but never below zero, so with sampleHalt at 0 a stray return leaves it at 0.
            Interlocked.Increment(ref abgaben);
            int alt;
            do
            {
                alt = sampleHalt;
                if (alt <= 0) return;
            }
            while (Interlocked.CompareExchange(ref sampleHalt, alt - 1, alt) != alt);
        }

        /// <summary>Die Probe des Tors ohne Freigabe.</summary>
        public bool TorFrei()
        {
            bool frei = false;
            // With a zero timeout this fails at once while another thread holds the lock. On a
            // thread that already holds it, the attempt succeeds.
            Monitor.TryEnter(tor, 0, ref frei);
            if (!frei) return false;
            Monitor.Exit(tor);
            return true;
        }

        /// <summary>
        /// Versucht die Freigabe, ohne blockierend auf das Tor zu warten.
        /// "frei" nur unter dem gehaltenen Tor; vorher bis zu
        /// <paramref name="warteMs"/> Wartezeit.
        /// </summary>
        public string FreigabeVersuch(int warteMs, Func<bool> drain)
        {
            // A negative wait counts as 0, which means exactly one attempt.
            if (warteMs < 0) warteMs = 0;
            Stopwatch wartezeit = Stopwatch.StartNew();
            for (;;)
            {
                string offen = "callback-offen";
                bool frei = false;
                Monitor.TryEnter(tor, 0, ref frei);
                if (frei)
                {
                    try
                    {
                        // ruhig is set only under the lock and only when both conditions pass. It
                        // stays set even if the drain later fails.
                        if (VideoLeserTakt.FreigabeDarf(inCallback) && lesenOffen == 0)
                        {
                            ruhig = 1;
                            offen = null;
                        }
                        else offen = lesenOffen != 0 ? "lesen-offen" : "callback-offen";
                    }
                    finally { Monitor.Exit(tor); }
                }
                if (offen == null) break;
                // The loop polls about once per millisecond and returns the last reason it saw,
                // for example lesen-offen.
                if (wartezeit.ElapsedMilliseconds >= warteMs) return offen;
                Thread.Sleep(1);
            }
            // The drain runs without the lock so that callbacks can still finish. A false result
            // stops here with freigegeben still 0.
            if (drain != null && !drain()) return "queue-offen";
            bool torGenommen = false;
            Monitor.TryEnter(tor, 0, ref torGenommen);
            if (!torGenommen) return "callback-offen";
            try
            {
                // A callback or a read may have begun while the drain ran, so both conditions are
                // checked again.
                if (!VideoLeserTakt.FreigabeDarf(inCallback) || lesenOffen != 0)
                {
                    return lesenOffen != 0 ? "lesen-offen" : "callback-offen";
                }
                freigegeben = 1;
                return "frei";
            }
            finally { Monitor.Exit(tor); }
        }
    }
}
