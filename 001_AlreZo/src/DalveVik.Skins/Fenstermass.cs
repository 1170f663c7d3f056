using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalveVik.Skins
{
    // Fenstergröße: das Fenster ist w×h Punkte groß, mal Systemskala. Passt das nicht auf die
    // Arbeitsfläche, wird alles mit Draw.Faktor gleichmäßig kleiner, nie größer.
    public static class Fenstermass
    {
        private static float skala;

        public static void Anpassen(int w, int h)
        {
            Rectangle a = Arbeitsflaeche();
            float s = SystemSkala();
            // For example, a 1920×1040 work area, a 1200×900 window and a scale of 1.25 give
            // min(1.28, 0.924) = 0.924. The factor is capped at 1.
            Draw.Faktor = Math.Min(1f, Math.Min(a.Width / (w * s), a.Height / (h * s)));
        }

        public static Rectangle Arbeitsflaeche()
        {
            return Screen.PrimaryScreen.WorkingArea;
        }

        /// <summary>Mittig in der Fläche, die linke obere Ecke bleibt darin.</summary>
        public static Point Mitte(Size groesse, Rectangle flaeche)
        {
            // When the window is larger than the area, Math.Max(0, …) puts the top-left corner at
            // the area's corner instead of outside it.
            return new Point(flaeche.X + Math.Max(0, (flaeche.Width - groesse.Width) / 2),
                             flaeche.Y + Math.Max(0, (flaeche.Height - groesse.Height) / 2));
        }

        /// <summary>Bildschirm-DPI des Systems durch 96, einmal gelesen.</summary>
        public static float SystemSkala()
        {
            // Zero means the scale has not been read yet. The first call reads it and later calls
            // reuse it.
            if (skala <= 0f)
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    skala = g.DpiX / 96f;
            return skala;
        }

        /// <summary>Dunkle Rollleisten: bittet DWM um den dunklen Modus (Attribut 20) für das Fenster.</summary>
        public static void DunkleLeisten(Control c)
        {
            int an = 1;
            Native.DwmSetWindowAttribute(c.Handle, 20, ref an, 4);
        }
    }
}
