/*
 * Keeps one finished RGB frame in memory as the offscreen scene output and records its size,
 * logging when it opens and closes. Zeigen accepts a frame only if its length matches the
 * document's target size, and Schliessen drops the frame and resets every value to zero.
 */
namespace DalveVik.Skins
{
    public static class SzeneHost
    {
        private static byte[] rahmen;
        public static bool Offen { get; private set; }
        public static int Breite { get; private set; }
        public static int Hoehe { get; private set; }
        public static long FrameBytes { get; private set; }
        public static string Zeigen(SzeneDokument d, byte[] rgb)
        {
            if (d == null || rgb == null)
            {
                return "Host ohne Bild";
            }
            // The frame needs three bytes per pixel, so a 640x360 target needs exactly 691200
            // bytes.
            if (rgb.Length != d.ZielBreite * d.ZielHoehe * 3)
            {
                return "Hostgröße abweichend";
            }
            rahmen = rgb;
            Offen = true;
            Breite = d.ZielBreite;
            Hoehe = d.ZielHoehe;
            FrameBytes = rgb.Length;
            string art;
            // The result of ZielOk is ignored here; the call only fills the target-type label for
            // the log line.
            SzeneDokument.ZielOk(Breite, Hoehe, out art);
            Log.Schreiben("SZENE offscreen offen" +
                " ausgabe=" + Breite + "x" + Hoehe +
                " zielArt=" + art +
                " frameBytes=" + FrameBytes +
                " fenster=nein kein-desktop-host wallpaper=unberuehrt explorer=unberuehrt registry=nein");
            return null;
        }
        public static void Schliessen()
        {
            // Calling this when nothing is open returns early, so repeated calls write no extra
            // log lines.
            if (!Offen && rahmen == null)
            {
                return;
            }
            rahmen = null;
            Offen = false;
            Breite = 0;
            Hoehe = 0;
            FrameBytes = 0;
            Log.Schreiben("SZENE offscreen zu fenster=nein wallpaper=unberuehrt explorer=unberuehrt registry=nein");
        }
    }
}
