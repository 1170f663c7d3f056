namespace DalveVik.Skins
{
    public static class ReglerText
    {
        /// <summary>0 kommt ohne Vorzeichen.
        /// Das Minus ist das typografische Minus – nicht der Bindestrich der Tastatur.</summary>
        private const string Minus = "\u2212";

        public static string Vorzeichen(int v)
        {
            // Positive values get an explicit plus; -5 comes out as "−5" with U+2212.
            if (v > 0) return "+" + v;
            else if (v < 0) return Minus + (-v);
            else return "0";
        }

        public static string Prozent(int v) { return v + " %"; }

        public static string ProzentVorzeichen(int v) { return Vorzeichen(v) + " %"; }
        public static string Grad(int v) { return Vorzeichen(v) + "°"; }

        /// <summary>Zeitreglerwert: 0 ist "aus", unter einer Minute Sekunden, dann Minuten,
        /// ab einer Stunde Stunden und Minuten.</summary>
        public static string Sekunden(int s)
        {
            if (s <= 0) return "Aus";
            if (s < 60) return s + " s";
            int min = s / 60, r = s % 60;
            // For example, 90 gives "1 min 30 s".
            if (min < 60) return r != 0 ? min + " min " + r + " s" : min + " min";
            int std = min / 60, mr = min % 60;
            // From one hour on, seconds are dropped: 3725 gives "1 h 2 min".
            return mr != 0 ? std + " h " + mr + " min" : std + " h";
        }

        public static string Lautstaerke(int v, bool stumm) { return stumm ? "Stumm" : v + " %"; }
    }

    public static class ReglerWert
    {
        /// <summary>Der Wert rastet ein: begrenzt auf [min, max], auf Schritten ab min.</summary>
        public static int Rasten(int wert, int min, int max, int schritt)
        {
            // Inverted bounds are swapped rather than rejected.
            if (max < min) { int t = min; min = max; max = t; }
            if (schritt < 1) schritt = 1;
            if (wert <= min) return min;
            if (wert >= max) return max;
            // Steps count from min, and halves round away from zero.
            int ras = (int)System.Math.Round((wert - min) / (double)schritt, System.MidpointRounding.AwayFromZero);
            // The last step can overshoot max: min 0, max 10, step 6 and wert 9 round 1.5 up to
            // 12, which is clamped to 10.
            return System.Math.Min(max, min + ras * schritt);
        }

        public static int AusPosition(int x, int links, int breite, int min, int max, int schritt)
        {
            // A zero-width track yields min.
            if (breite <= 0) return min;
            // Positions left or right of the track clamp to its ends before snapping.
            double anteil = System.Math.Max(0, System.Math.Min(1, (x - links) / (double)breite));
            return Rasten((int)System.Math.Round(min + anteil * (max - min)), min, max, schritt);
        }

        public static double Anteil(int wert, int min, int max)
        {
            // An empty range yields 0 instead of dividing by zero.
            return max > min ? System.Math.Max(0, System.Math.Min(1, (wert - min) / (double)(max - min))) : 0;
        }

        /// <summary>0, wenn der Bereich die 0 umschließt, sonst das Minimum.</summary>
        public static int Anker(int min, int max, int standard)
        {
            if (min < 0 && max > 0) return 0;
            return standard >= min && standard <= max ? min : min;
        }
    }
}
