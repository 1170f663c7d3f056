using System;
using System.Drawing;
using Xunit;

namespace DalveVik.Skins.Tests
{
    // Fenstergröße (Fenstermass.Anpassen), wie /fenster und das Hauptfenster sie rechnen.
    public class FensterTests
    {
        [Fact]
        public void ZuGrossesFensterWirdAufDieArbeitsflaecheVerkleinert()
        {
            Rectangle a = Fenstermass.Arbeitsflaeche();
            float s = Fenstermass.SystemSkala();
            try
            {
                int w = (int)(a.Width * 1.5f / s), h = (int)(a.Height * 1.2f / s);
                Fenstermass.Anpassen(w, h);
                float f = s * Draw.Faktor;
                Size g = new Size((int)Math.Round(w * f), (int)Math.Round(h * f));
                Assert.True(g.Width <= a.Width && g.Height <= a.Height, g + " in " + a);
                Assert.True(a.Contains(new Rectangle(Fenstermass.Mitte(g, a), g)));
                // Was passt, bleibt 1:1.
                Fenstermass.Anpassen((int)(a.Width / 2 / s), (int)(a.Height / 2 / s));
                Assert.Equal(1f, Draw.Faktor);
            }
            finally { Draw.Faktor = 1f; }
        }
    }
}
