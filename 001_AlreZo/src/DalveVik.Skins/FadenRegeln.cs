/*
 * Threading rules for stopping, joining and judging a playback thread, kept as pure functions over
 * plain values. One-shot gates rely on Interlocked compare-exchange against an int that the caller
 * owns and passes by ref. The final verdicts reduce counts and per-player JoinBeleg records to
 * exit code 0 or 10. DarfNeueEpoche delegates the last check to SlotFolge.Erlaubnis, and
 * VideoStartTor collects video events into sticky flags.
 */
using System;
using System.Globalization;
using System.Threading;

namespace DalveVik.Skins
{
    public static class StoppNachricht
    {
        public static bool Zustellen(uint message)
        {
            // Every message except WM_TIMER and WM_QUIT is delivered.
            return message != NativeMf.WM_TIMER && message != NativeMf.WM_QUIT;
        }
    }

    public static class Threadzeit
    {
        public static string DeltaMs(bool gelesen, ulong anfang, ulong ende)
        {
            // A reversed pair is reported as unread, because unsigned subtraction would otherwise
            // wrap to a huge value.
            if (!gelesen || ende < anfang) return "nicht-gelesen";
            // Dividing by 10000 turns 100-nanosecond ticks into milliseconds: a difference of
            // 25,000,000 gives "2500".
            return ((ende - anfang) / 10000UL).ToString(CultureInfo.InvariantCulture);
        }

        public static string Lesung(bool anfang, bool ende)
        {
            // A failed start reading is reported first, even if the end reading failed too.
            if (!anfang) return "anfang-nein";
            return ende ? "ja" : "ende-nein";
        }
    }

    public static class QueueStand
    {
        public const uint Maske = 1279u;
        public const uint PostMessage = 8u;

        public static uint Hoch(uint wert)
        {
            // Splits a 32-bit value into 16-bit halves. For 0x00080008, Hoch and Niedrig are both
            // 8, and Text gives "hoch=0x0008 niedrig=0x0008".
            return wert >> 16;
        }

        public static uint Niedrig(uint wert)
        {
            return wert & 0xFFFFu;
        }

        public static bool Aktuell(uint wert)
        {
            // True whenever the high half is nonzero, regardless of the low half.
            return Hoch(wert) != 0u;
        }

        public static string Text(uint wert)
        {
            return "hoch=0x" + Hoch(wert).ToString("X4") + " niedrig=0x" + Niedrig(wert).ToString("X4");
        }
    }

    public static class PilotWarte
    {
        public static string Art(bool joinWarte, bool sta)
        {
            // WaitOne is chosen only when a join wait is pending and the thread is STA; any other
            // combination sleeps.
            return joinWarte && HauptSta.SchlafPumpt(sta) ? "WaitOne" : "Sleep";
        }
    }

    public static class StartTor
    {
        /// <summary>
        /// The shared int starts at 0. Start writes 1 and stop writes 2, and only the first
        /// compare-exchange to find 0 wins. After that, every call of either method returns false.
        /// </summary>
        public static bool StartGewinnt(ref int stand)
        {
            return Interlocked.CompareExchange(ref stand, 1, 0) == 0;
        }

        public static bool StoppGewinnt(ref int stand)
        {
            return Interlocked.CompareExchange(ref stand, 2, 0) == 0;
        }
    }

    public static class SchlussTor
    {
        public static bool Erstes(ref int sperre)
        {
            // Same one-shot pattern: only the first caller to see 0 gets true, and the value stays
            // 1.
            return Interlocked.CompareExchange(ref sperre, 1, 0) == 0;
        }
    }

    public static class SchlussUrteil
    {
        /// <summary>
        /// Any one failed condition gives 10, checked in order. Because unvollVor &gt; 0 returns
        /// first, the growth check only fires when unvollNach &gt; 0 and nothing was unfinished
        /// before. Example: (0, true, 1, false, "") gives 10.
        /// </summary>
        public static int Code(int unvollVor, bool alleStopsWeg, int unvollNach, bool joinNeu, string freigabe)
        {
            if (unvollVor > 0) return 10;
            if (!alleStopsWeg) return 10;
            if (unvollNach > unvollVor) return 10;
            if (joinNeu && freigabe != "thread-ende") return 10;
            return 0;
        }
    }

    public struct JoinBeleg
    {
        /// <summary>
        /// A default JoinBeleg has HatPlayer false and means no player; Fuer always sets it to
        /// true.
        /// </summary>
        public bool HatPlayer;
        public string Rolle;
        public int Epoche;
        public bool StoppWeg;
        public string Freigabe;
        public bool ExitGelesen;
        public uint ExitCode;

        public static JoinBeleg Fuer(string rolle, int epoche, bool stoppWeg, string freigabe, bool exitGelesen, uint exitCode)
        {
            return new JoinBeleg
            {
                HatPlayer = true, Rolle = rolle, Epoche = epoche, StoppWeg = stoppWeg,
                Freigabe = freigabe, ExitGelesen = exitGelesen, ExitCode = exitCode
            };
        }
    }

    public static class JoinEntscheidung
    {
        public static bool DarfNeueEpoche(bool schlussBegonnen, JoinBeleg beleg, string rolle, int gestoppteEpoche)
        {
            // Once closing has begun, no new epoch starts. With gestoppteEpoche 0, a start is
            // allowed only if no player is recorded.
            if (schlussBegonnen) return false;
            if (gestoppteEpoche == 0) return !beleg.HatPlayer;
            // The record must belong to exactly the stopped epoch and the same role, compared
            // ordinally, before the slot rule is asked.
            if (!beleg.HatPlayer || beleg.Epoche != gestoppteEpoche) return false;
            if (!string.Equals(beleg.Rolle, rolle, StringComparison.Ordinal)) return false;
            return SlotFolge.Erlaubnis(false, beleg.StoppWeg, beleg.Freigabe, beleg.ExitGelesen, beleg.ExitCode, rolle) == "starten";
        }

        public static int Schluss(int unvollVor, int unvollNach, JoinBeleg[] belege)
        {
            // A null array fails, while an empty array passes when the counts are fine.
            if (unvollVor > 0 || unvollNach > unvollVor || belege == null) return 10;
            foreach (var b in belege)
            {
                // Records without a player are skipped. Each player needs its stop gone, a
                // "thread-ende" release, a read exit code, and that code equal to 0.
                if (!b.HatPlayer) continue;
                if (!b.StoppWeg || b.Freigabe != "thread-ende" || !b.ExitGelesen || b.ExitCode != 0u) return 10;
            }
            return 0;
        }
    }

    public static class FensterSitzung
    {
        public const int AufsichtMs = 55000;

        public static string Grund(int prozessAlterMs, int joins, int unvollstaendig, bool signal, int epoche, int epocheBeimStart)
        {
            // Order matters: unfinished joins win over age. With 60000 ms of age and one
            // unfinished join, the result is "join", not "aufsicht".
            if (unvollstaendig > 0) return "join";
            if (prozessAlterMs > AufsichtMs) return "aufsicht";
            // A switch needs the epoch to have advanced since start, a signal, and at least one
            // finished join.
            if (epoche > epocheBeimStart && signal && joins > 0) return "wechsel";
            return "weiter";
        }
    }

    public static class FensterKlasse
    {
        public static string Name(string basis, int epoche)
        {
            // An empty or null base falls back to "fenster"; ("", 3) gives "fenster3".
            return (string.IsNullOrEmpty(basis) ? "fenster" : basis) + epoche.ToString(CultureInfo.InvariantCulture);
        }

        public static bool Getrennt(string a, string b)
        {
            // False when a is empty; otherwise true whenever b differs ordinally, including when b
            // is null.
            return !string.IsNullOrEmpty(a) && !string.Equals(a, b, StringComparison.Ordinal);
        }
    }

    public static class StoppOrt
    {
        public static bool JoinAufPoolthread(bool poolThread)
        {
            return poolThread;
        }
    }

    public static class JoinWohnung
    {
        public static bool Pumpt(string apartment)
        {
            // Exact, case-sensitive match, so "sta" does not pump.
            return apartment == "STA";
        }

        public static string Freigabe(bool gejoint, bool lebt)
        {
            // "thread-ende" requires both a completed join and a thread that is no longer alive.
            return gejoint && !lebt ? "thread-ende" : "unvollstaendig";
        }

        public static string ExitText(bool abgefragt, uint code)
        {
            if (!abgefragt) return "nicht-gelesen";
            return code.ToString(CultureInfo.InvariantCulture);
        }
    }

    public static class HauptSta
    {
        public static bool SchlafPumpt(bool sta)
        {
            return sta;
        }
    }

    public static class WechselUebergang
    {
        public static string Engine(bool neueDatei, bool engineNeu)
        {
            // A new file takes precedence over an engine recreation.
            if (neueDatei) return "play-alt=nein grund=wechsel";
            if (engineNeu) return "play-alt=ja grund=dieselbe-engine";
            return "play-alt=nein grund=pause-bleibt";
        }
    }

    public static class PauseProtokoll
    {
        public static string Wirkung(bool freigabe, bool neu)
        {
            return "freigabe=" + (freigabe ? "ja" : "nein") + " neu=" + (neu ? "ja" : "nein");
        }
    }

    public sealed class VideoStartTor
    {
        public bool Bereit;
        public bool Fehler;
        public int TimeUpdates;
        public string Letztes = "keins";

        public void Anwenden(uint code)
        {
            // TimeUpdate events are counted before classification, and Letztes is updated for
            // every code.
            if (code == VideoEreignis.TimeUpdate) TimeUpdates++;
            Letztes = VideoEreignis.Name(code);
            // An error returns before the ready check, so a code that is both error and ready
            // never sets Bereit. The flags are never cleared here.
            if (VideoEreignis.IstFehler(code))
            {
                Fehler = true;
                return;
            }
            if (VideoEreignis.IstBereit(code)) Bereit = true;
        }
    }
}
