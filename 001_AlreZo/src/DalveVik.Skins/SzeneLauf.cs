/*
 * Runs a single animated scene from a validated scene document and keeps its latest rendered frame
 * as both raw RGB bytes and PNG. Anwenden or Vorbereiten loads a document and draws the first
 * frame. A 100 ms timer, or direct Takt calls, then advance a wall clock that SzeneZeit maps onto
 * scene time, and each advance redraws the frame. Every piece of shared state sits behind the lock
 * Tor. Subscribers to Geaendert are notified after the lock is released, and their exceptions are
 * swallowed. Stop clears everything and closes the host.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace DalveVik.Skins
{
    public static class SzeneLauf
    {
        /// <summary>
        /// Guards every static field and property below; the private helpers UhrAus, Zeichnen,
        /// Zaehlen and Mass assume the caller already holds it.
        /// </summary>
        static readonly object Tor = new object();
        static readonly VideoPause Pause = new VideoPause();
        static Timer uhr;
        /// <summary>
        /// Generation counter that UhrAus bumps; a timer callback compares its captured value with
        /// this and does nothing once the timer it came from has been replaced or stopped.
        /// </summary>
        static int leben;
        static SzeneDokument dokument;
        static int mausX;

        public static bool An { get; private set; }
        public static int UhrMs { get; private set; }
        public static int ZeitMs { get; private set; }
        public static int EbenenSichtbar { get; private set; }
        public static int PartikelAktiv { get; private set; }
        public static string Id { get; private set; }

        /// <summary>
        /// The copies returned by these getters keep callers from mutating the shared frame buffers
        /// outside the lock.
        /// </summary>
        public static bool UhrLaeuft { get { lock (Tor) return uhr != null; } }
        public static byte[] LetztesPng { get { lock (Tor) return png == null ? null : (byte[])png.Clone(); } }
        public static string RahmenSha { get { lock (Tor) return SzeneBild.Sha(rahmen); } }
        public static event Action Geaendert;
        static int renderB, renderH;
        static byte[] png;
        static byte[] rahmen;

        /// <summary>
        /// The document must pass Pruefen and have its assets present before any state is touched;
        /// the frame is then drawn at the document's own target size, and a copy of it is handed to
        /// the host outside the lock.
        /// </summary>
        public static Ergebnis Anwenden(SzeneDokument d)
        {
            string err = SzeneDokument.Pruefen(d);
            if (err == null) err = SzeneSpeicher.AssetsDa(d);
            if (err != null) return Ergebnis.Fehler(err);
            lock (Tor)
            {
                // The running clock is stopped first, so no tick can draw with a half-replaced
                // document.
                UhrAus();
                dokument = d; An = true; UhrMs = 0; ZeitMs = 0; mausX = 0; Id = d.Id;
                renderB = d.ZielBreite; renderH = d.ZielHoehe;
                if (!Zeichnen("")) return Ergebnis.Fehler("Bild nicht zeichnenbar");
            }
            string hostFehler = SzeneHost.Zeigen(d, rahmen == null ? null : (byte[])rahmen.Clone());
            if (hostFehler != null) return Ergebnis.Fehler(hostFehler);
            Log.Schreiben("SZENE an id=" + d.Id + " ebenen=" + EbenenSichtbar + " partikel=" + PartikelAktiv + " dauerMs=" + d.DauerMs + " sha=" + RahmenSha
                + " domain=rgb8 komposition=" + d.ZielBreite + "x" + d.ZielHoehe + " render=" + renderB + "x" + renderH
                + " katalog=nein wallpaper=unberuehrt");
            var e = new Ergebnis(); e.Erledigt.Add("Szene läuft aus dem gespeicherten Dokument");
            GeaendertSicher();
            return e;
        }

        /// <summary>
        /// Loads the scene like Anwenden, but renders at the client size passed in and does not
        /// open the host; a width or height below 1 is rejected.
        /// </summary>
        public static Ergebnis Vorbereiten(SzeneDokument d, int breite, int hoehe)
        {
            string err = SzeneDokument.Pruefen(d);
            if (err == null) err = SzeneSpeicher.AssetsDa(d);
            if (err != null) return Ergebnis.Fehler(err);
            if (breite < 1 || hoehe < 1) return Ergebnis.Fehler("Clientgröße fehlt");
            lock (Tor)
            {
                UhrAus();
                dokument = d; An = true; UhrMs = 0; ZeitMs = 0; mausX = 0; Id = d.Id;
                renderB = breite; renderH = hoehe;
                if (!Zeichnen("")) return Ergebnis.Fehler("Bild nicht zeichnenbar");
            }
            Log.Schreiben("SZENE vorbereiten komposition=" + d.ZielBreite + "x" + d.ZielHoehe
                + " render=" + breite + "x" + hoehe + " abtastung=" + SzeneBild.LetzteAbtastung
                + " dauerMs=" + SzeneBild.LetzteDauerMs + " frameBytes=" + (rahmen == null ? 0 : rahmen.Length)
                + " fenster=noch-nicht domain=rgb8");
            GeaendertSicher();
            return new Ergebnis();
        }

        /// <summary>
        /// Renders a one-off frame at the document's target size; a null document becomes a 0x0
        /// request, which SzeneBild is left to reject.
        /// </summary>
        public static string Standbild(SzeneDokument d, int zeit, int maus)
        {
            return Standbild(d, zeit, maus, d == null ? 0 : d.ZielBreite, d == null ? 0 : d.ZielHoehe);
        }

        /// <summary>
        /// Draws a frame for any document, time and mouse value without changing the running
        /// document or its counters; it returns null on success and otherwise an error text. Only
        /// the stored png and rahmen are overwritten.
        /// </summary>
        public static string Standbild(SzeneDokument d, int zeit, int maus, int breite, int hoehe)
        {
            byte[] raw; string err;
            byte[] pn = SzeneBild.Png(d, zeit, maus, breite, hoehe, out raw, out err);
            if (pn == null) return err ?? "Bild nicht zeichnenbar";
            lock (Tor) { png = pn; rahmen = raw; }
            {
                // Tagged "ziel" only when the output size equals the document's target size
                // exactly, otherwise "vorschau".
                string art = d != null && breite == d.ZielBreite && hoehe == d.ZielHoehe ? "ziel" : "vorschau";
                Log.Schreiben("SZENE vorschau zeitMs=" + zeit + " maus=" + maus + " sha=" + SzeneBild.Sha(raw) + " domain=rgb8 ausgabe=" + breite + "x" + hoehe + " art=" + art + " abtastung=" + SzeneBild.LetzteAbtastung + " dauerMs=" + SzeneBild.LetzteDauerMs + " frameBytes=" + raw.Length + " uhr=" + (UhrLaeuft ? "laeuft" : "aus") + " gleiche-datei=ja wallpaper=unberuehrt hinweis=keine-vram-zahl");
            }
            GeaendertSicher();
            return null;
        }

        /// <summary>
        /// Always stops the current timer; a new one is started only when asked to and a scene is
        /// loaded. It fires every 100 ms and advances the scene by a fixed 100 ms per tick.
        /// </summary>
        public static void Uhr(bool an)
        {
            lock (Tor)
            {
                UhrAus();
                if (!an || !An) return;
                int mein = leben;
                uhr = new Timer(_ =>
                {
                    // A callback from a replaced timer fails this check and returns without
                    // ticking. Exceptions are logged so they never escape the timer thread.
                    try { if (mein == leben) Takt(100); }
                    catch (Exception ex) { Log.Schreiben("SZENE uhr " + ex.GetType().Name); }
                }, null, 100, 100);
            }
            Log.Schreiben("SZENE uhr an=" + (an ? "ja" : "nein") + " schrittMs=100");
        }

        public static void NutzerPause(bool an)
        {
            lock (Tor)
            {
                // A pause request with no scene loaded is only logged; the pause reasons stay
                // unchanged.
                if (!An) { Log.Schreiben("SZENE pause ohne lauf"); return; }
                if (an) Pause.Setzen(VideoGrund.Nutzer); else Pause.Loesen(VideoGrund.Nutzer);
                Log.Schreiben("SZENE pause nutzer=" + (an ? "an" : "aus") + " haelt=" + (Pause.Pausiert ? "ja" : "nein")
                    + " zeitMs=" + ZeitMs + " sha=" + SzeneBild.Sha(rahmen));
            }
        }

        /// <summary>
        /// Clamps to the range -200..200, so 350 becomes 200 and -500 becomes -200.
        /// </summary>
        public static void Maus(int x)
        {
            if (x < -200) x = -200;
            if (x > 200) x = 200;
            lock (Tor) mausX = x;
        }

        public static long LetzteZeichenMs { get; private set; }

        public static void Takt(int ms) { Takt(ms, false); }

        /// <summary>
        /// Advances the wall clock by ms and redraws. With still set, nothing is logged, and the
        /// frame is drawn as raw RGB only, which leaves png null.
        /// </summary>
        public static void Takt(int ms, bool still)
        {
            bool neuZeichnen = false;
            lock (Tor)
            {
                if (!An || dokument == null) { if (!still) Log.Schreiben("SZENE takt aus"); return; }
                // Each step is limited to 0..1000 ms, so a tick of 2500 advances the clock by only
                // 1000.
                if (ms < 0) ms = 0; if (ms > 1000) ms = 1000;
                // While paused the clock does not advance and the last frame stays in place.
                if (Pause.Pausiert)
                {
                    if (!still) Log.Schreiben("SZENE takt zeitMs=" + ZeitMs + " pausiert=ja sha=" + SzeneBild.Sha(rahmen)
                        + " domain=rgb8 bild=gehalten ebenen=" + EbenenSichtbar + " partikel=" + PartikelAktiv + " maus=" + mausX + Mass());
                    return;
                }
                UhrMs += ms;
                // UhrMs keeps growing, while ZeitMs is the mapped scene time that the drawing and
                // the layer counts use.
                ZeitMs = SzeneZeit.Abbilden(dokument.Zeitlauf, UhrMs, dokument.DauerMs);
                if (!Zeichnen("takt", !still)) return;
                neuZeichnen = true;
                if (!still)
                    Log.Schreiben("SZENE takt uhrMs=" + UhrMs + " zeitMs=" + ZeitMs + " zeitlauf=" + (dokument.Zeitlauf ?? "einmal") + " pausiert=nein sha=" + SzeneBild.Sha(rahmen)
                    + " domain=rgb8 ebenen=" + EbenenSichtbar + " partikel=" + PartikelAktiv + " maus=" + mausX + " schrittMs=" + ms
                    + " uhr=wand-delta" + Mass());
            }
            // Notifying outside the lock lets handlers on other threads read the properties
            // without waiting on this tick.
            if (neuZeichnen) GeaendertSicher();
        }

        public static void Stop()
        {
            lock (Tor)
            {
                // The pause loop below releases the main reason repeatedly until none is left, so
                // no pause survives into the next scene.
                UhrAus(); An = false; UhrMs = 0; ZeitMs = 0; EbenenSichtbar = 0; PartikelAktiv = 0;
                dokument = null; Id = null; mausX = 0; png = null; rahmen = null;
                SzeneBild.CacheLeeren();
                while (Pause.Pausiert && Pause.Hauptgrund.HasValue) Pause.Loesen(Pause.Hauptgrund.Value);
            }
            // The host is closed after the lock is released, as in Anwenden, where it is opened
            // outside the lock.
            SzeneHost.Schliessen();
            Log.Schreiben("SZENE stop ressourcen=0 uhr=nein bild=leer cache=" + SzeneBild.CacheZahl + " cacheBytes=" + SzeneBild.CacheBytes
                + " host=" + (SzeneHost.Offen ? "offen" : "zu") + " wallpaper=unberuehrt explorer=unberuehrt registry=nein katalog=nein");
            GeaendertSicher();
        }

        static void UhrAus()
        {
            // Increments even when no timer exists, so any callback already in flight sees a
            // changed generation.
            leben++;
            if (uhr != null) { uhr.Dispose(); uhr = null; }
        }

        static string Mass()
        {
            int b = dokument == null ? 0 : dokument.ZielBreite, h = dokument == null ? 0 : dokument.ZielHoehe;
            return " ausgabe=" + b + "x" + h + " abtastung=" + SzeneBild.LetzteAbtastung + " dauerMs=" + SzeneBild.LetzteDauerMs
                + " frameBytes=" + (rahmen == null ? 0 : rahmen.Length) + " cacheBytes=" + SzeneBild.CacheBytes + " hinweis=keine-vram-zahl";
        }

        public static byte[] LetztesRgb { get { lock (Tor) return rahmen == null ? null : (byte[])rahmen.Clone(); } }
        public static int BildBreite { get { lock (Tor) return renderB; } }
        public static int BildHoehe { get { lock (Tor) return renderH; } }

        static bool Zeichnen(string grund) { return Zeichnen(grund, true); }

        /// <summary>
        /// Times the render into LetzteZeichenMs. On failure it keeps the previous frame and
        /// counters and returns false; on success it replaces both buffers, with png set to null on
        /// the RGB-only path.
        /// </summary>
        static bool Zeichnen(string grund, bool pngSchreiben)
        {
            var sw = Stopwatch.StartNew();
            byte[] raw; string err;
            byte[] pn = null;
            if (pngSchreiben)
                pn = SzeneBild.Png(dokument, ZeitMs, mausX, renderB, renderH, out raw, out err);
            else
                raw = SzeneBild.Rgb(dokument, ZeitMs, mausX, renderB, renderH, out err);
            LetzteZeichenMs = sw.ElapsedMilliseconds;
            if (raw == null) { Log.Schreiben("SZENE bild fehler=" + err + " grund=" + grund); return false; }
            png = pn; rahmen = raw;
            Zaehlen();
            return true;
        }

        static void Zaehlen()
        {
            // A layer counts when it is visible and ZeitMs lies in its inclusive window; with
            // VonMs 0 and BisMs 500, a ZeitMs of 500 still counts it. Particle counts are summed
            // for every emitter regardless of time.
            if (dokument == null) { EbenenSichtbar = 0; PartikelAktiv = 0; return; }
            int e = 0, p = 0;
            foreach (var el in dokument.Ebenen)
                if (el.Sichtbar && ZeitMs >= el.VonMs && ZeitMs <= el.BisMs) e++;
            foreach (var pa in dokument.Partikel) p += pa.Anzahl;
            EbenenSichtbar = e; PartikelAktiv = p;
        }

        static void GeaendertSicher()
        {
            // Copying the delegate first avoids a race with unsubscription, and the empty catch
            // keeps a failing subscriber from breaking the caller.
            var cb = Geaendert;
            if (cb == null) return;
            try { cb(); } catch { }
        }
    }
}
