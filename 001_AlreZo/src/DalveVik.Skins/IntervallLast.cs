/*
 * Judges one measurement interval from two counter snapshots and turns it into a verdict. Each
 * snapshot must first pass a field check. The interval is then discarded if the clock frequency
 * differs, time runs backwards, it is shorter than one second, the process, session, phase or
 * image changes, or a counter goes back. Only after all checks are the deltas and CPU percentages
 * computed, each rounded down, with range checks that give "ungueltig". A verdict whose Status is
 * not "intervall" always carries -1 in both percentages. The memory figures and any deltas reached
 * before the stop are kept.
 */
using System;

namespace DalveVik.Skins
{
    /// <summary>
    /// Das Urteil über einen Messabschnitt. Kommazahlen kommen nie heraus: es sind immer ganze
    /// Zahlen, abgerundet.
    /// </summary>
    public static class IntervallLast
    {
        /// <summary>
        /// Bildet die Last eines Messabschnitts aus dem Zählerstand am Anfang und am Ende.
        /// </summary>
        public static IntervallUrteil Pruefen(ZaehlerStand anfang, ZaehlerStand ende, int logischeProzessoren)
        {
            // Neu copies the working-set and private byte counts first, so every verdict carries
            // them, including invalid ones.
            var u = Neu(anfang, ende);
            string fehler = UngueltigesFeld(anfang, "anfang");
            if (fehler != null) return Ungueltig(u, fehler);
            fehler = UngueltigesFeld(ende, "ende");
            if (fehler != null) return Ungueltig(u, fehler);

            // Beide Stände müssen mit derselben Uhrfrequenz gemessen sein.
            if (anfang.WandFrequenz != ende.WandFrequenz)
                return Ungueltig(u, "frequenz-gemischt");
            // A wall clock that runs backwards discards the interval rather than marking it
            // invalid.
            if (ende.WandTicks < anfang.WandTicks)
                return Verwerfen(u, "verwerfen-zeit", "");

            // Floor(260.000 * 1.000 / 2.600.000) = 100 ms.
            decimal wandDelta = (decimal)ende.WandTicks - anfang.WandTicks;
            decimal wandMs = decimal.Floor(wandDelta * 1000 / anfang.WandFrequenz);
            // WandMs is set before the length check below, so a discarded short interval still
            // reports its duration.
            if (wandMs < long.MinValue || wandMs > long.MaxValue)
                return Ungueltig(u, "ueberlauf-wand");
            u.WandMs = (long)wandMs;
            // Kürzer als eine Sekunde: zu kurz für ein belastbares Verhältnis.
            if (wandDelta < anfang.WandFrequenz) return Verwerfen(u, "verwerfen-kurz", "");

            // Prozess, Sitzung, Phase und Bild müssen über den Abschnitt gleich bleiben.
            if (anfang.Pid != ende.Pid || anfang.StartTicks != ende.StartTicks)
                return Verwerfen(u, "verwerfen-prozess", "");
            if (anfang.Epoche != ende.Epoche) return Verwerfen(u, "verwerfen-sitzung", "");
            if (anfang.Phase != ende.Phase || anfang.PhasenWechsel != ende.PhasenWechsel)
                return Verwerfen(u, "verwerfen-phase", "");
            if (!string.Equals(anfang.Format, ende.Format, StringComparison.Ordinal)
                || anfang.QuelleBreite != ende.QuelleBreite || anfang.QuelleHoehe != ende.QuelleHoehe
                || anfang.AusgabeBreite != ende.AusgabeBreite || anfang.AusgabeHoehe != ende.AusgabeHoehe
                || anfang.Stride != ende.Stride)
                return Verwerfen(u, "verwerfen-bild", "");
            // Any counter that ends lower than it started means a reset, and the interval is
            // discarded.
            if (ende.Cpu100ns < anfang.Cpu100ns || ende.ReadAnzahl < anfang.ReadAnzahl
                || ende.PresentAnzahl < anfang.PresentAnzahl)
                return Verwerfen(u, "verwerfen-ruecklauf", "");

            long cpuDelta;
            try
            {
                cpuDelta = checked(ende.Cpu100ns - anfang.Cpu100ns);
                // ReadDelta and PresentDelta are set here and stay in the verdict even if a later
                // range check fails.
                u.ReadDelta = checked(ende.ReadAnzahl - anfang.ReadAnzahl);
                u.PresentDelta = checked(ende.PresentAnzahl - anfang.PresentAnzahl);
            }
            catch (OverflowException) { return UngueltigMitWerten(u, "ueberlauf-delta"); }

            // 345.679 CPU-Ticks zu 100 ns → 34 ms.
            decimal cpuMs = decimal.Floor((decimal)cpuDelta / 10000);
            if (cpuMs < long.MinValue || cpuMs > long.MaxValue)
                return UngueltigMitWerten(u, "ueberlauf-CpuDeltaMs");
            u.CpuDeltaMs = (long)cpuMs;

            // CPU-Zeit geteilt durch Wandzeit, in Prozent eines Kerns, abgerundet. Das
            // Zwischenprodukt läuft in decimal, damit es nicht überläuft.
            decimal ein;
            try
            {
                // cpuDelta is in 100 ns ticks and wandDelta / frequency is in seconds, hence the
                // 10,000,000. Example: cpuDelta 10,000,000 (1 s CPU), frequency 2,600,000 and
                // wandDelta 5,200,000 (2 s) give 2.6e15 / 5.2e13 = 50 percent. With several busy
                // cores the result can exceed 100.
                ein = decimal.Floor(
                    (decimal)cpuDelta * (decimal)anfang.WandFrequenz * 100 / (wandDelta * 10000000m));
            }
            catch (OverflowException) { return UngueltigMitWerten(u, "ueberlauf-ProzentEinKern"); }
            if (ein < int.MinValue || ein > int.MaxValue) return UngueltigMitWerten(u, "ueberlauf-ProzentEinKern");
            u.ProzentEinKern = (int)ein;

            // Auf alle logischen Prozessoren verteilt; ohne gültige Anzahl -1.
            if (logischeProzessoren >= 1)
            {
                // Example: 50 percent of one core on 8 logical processors gives Floor(6.25) = 6.
                decimal norm = decimal.Floor((decimal)u.ProzentEinKern / logischeProzessoren);
                if (norm < int.MinValue || norm > int.MaxValue)
                    return UngueltigMitWerten(u, "ueberlauf-ProzentNormiert");
                u.ProzentNormiert = (int)norm;
            }
            else u.ProzentNormiert = -1;

            u.Status = "intervall";
            u.Grund = "";
            return u;
        }

        static IntervallUrteil Neu(ZaehlerStand a, ZaehlerStand e) => new IntervallUrteil
        {
            Status = "", Grund = "", ProzentEinKern = -1, ProzentNormiert = -1,
            ArbeitAnfang = a.ArbeitBytes, ArbeitEnde = e.ArbeitBytes,
            PrivatAnfang = a.PrivatBytes, PrivatEnde = e.PrivatBytes,
        };

        /// <summary>
        /// Name des ersten ungültigen Felds eines Zählerstands, mit Präfix; null, wenn alles gültig ist.
        /// </summary>
        static string UngueltigesFeld(ZaehlerStand s, string prefix)
        {
            // Fields are checked in this fixed order, and the first failure is named, e.g.
            // "ende.Pid". Phase must be 0 to 3. Stride is rejected only when it is 0, so a
            // negative stride passes.
            if (!s.Gueltig) return prefix + ".Gueltig";
            if (s.StartTicks <= 0) return prefix + ".StartTicks";
            if (s.Pid <= 0) return prefix + ".Pid";
            if (s.WandFrequenz <= 0) return prefix + ".WandFrequenz";
            if (s.Epoche < 1) return prefix + ".Epoche";
            if (s.Phase < 0 || s.Phase > 3) return prefix + ".Phase";
            if (s.PhasenWechsel < 0) return prefix + ".PhasenWechsel";
            if (s.Cpu100ns < 0) return prefix + ".Cpu100ns";
            if (s.ArbeitBytes < 0) return prefix + ".ArbeitBytes";
            if (s.PrivatBytes < 0) return prefix + ".PrivatBytes";
            if (s.ReadAnzahl < 0) return prefix + ".ReadAnzahl";
            if (s.PresentAnzahl < 0) return prefix + ".PresentAnzahl";
            if (string.IsNullOrEmpty(s.Format)) return prefix + ".Format";
            if (s.QuelleBreite <= 0) return prefix + ".QuelleBreite";
            if (s.QuelleHoehe <= 0) return prefix + ".QuelleHoehe";
            if (s.AusgabeBreite <= 0) return prefix + ".AusgabeBreite";
            if (s.AusgabeHoehe <= 0) return prefix + ".AusgabeHoehe";
            if (s.Stride == 0) return prefix + ".Stride";
            return null;
        }

        /// <summary>Setzt den Status auf "ungueltig" und die Prozentwerte auf -1.</summary>
        static IntervallUrteil Ungueltig(IntervallUrteil u, string grund)
        {
            // Status "ungueltig" marks bad input or an overflow, not an interval that was merely
            // discarded.
            u.Status = "ungueltig"; u.Grund = grund;
            u.ProzentEinKern = -1; u.ProzentNormiert = -1;
            return u;
        }

        static IntervallUrteil UngueltigMitWerten(IntervallUrteil u, string grund)
        {
            u.Status = "ungueltig"; u.Grund = grund;
            u.ProzentEinKern = -1; u.ProzentNormiert = -1;
            return u;
        }

        /// <summary>
        /// Status holds the "verwerfen-…" reason itself, and Grund is passed in; every call here
        /// passes an empty string.
        /// </summary>
        static IntervallUrteil Verwerfen(IntervallUrteil u, string status, string grund)
        {
            u.Status = status; u.Grund = grund;
            u.ProzentEinKern = -1; u.ProzentNormiert = -1;
            return u;
        }
    }
}
