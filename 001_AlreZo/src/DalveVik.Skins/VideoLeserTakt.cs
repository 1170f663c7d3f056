/*
 * Stateless decision helpers for the reader loop. They turn flags into a bool, an action word or a
 * wait in milliseconds.
 */
namespace DalveVik.Skins
{
	public static class VideoLeserTakt
	{
		public static bool Zustellen(bool geschlossen, bool fensterLebt)
		{
			return !geschlossen && fensterLebt;
		}

		// Freigabe nur, wenn kein Rueckruf im Gange ist: callbacks == 0.
		public static bool FreigabeDarf(int callbacks)
		{
			return callbacks == 0;
		}

		public static bool Annehmen(int paketEpoche, int sitzungEpoche, bool geschlossen)
		{
			return !geschlossen && paketEpoche == sitzungEpoche;
		}

		public static string Naechster(bool stoppAngenommen, bool pause, bool lesenOffen,
			bool faellig)
		{
			// A stop, a pause or a read still open each block a new read; otherwise faellig picks
			// between reading now and waiting.
			if (stoppAngenommen || pause || lesenOffen)
				return "kein-lesen";
			return faellig ? "lesen" : "warten";
		}

		public static bool Zeigen(bool stoppAngenommen, bool pause)
		{
			return !stoppAngenommen && !pause;
		}

		public static string Auftrag(bool stoppAngenommen, bool pause, bool dateiende, bool schleife)
		{
			// Stop comes before end of file, and end of file comes before pause, so a paused
			// stream at its end still yields "suchen" or "ende".
			if (stoppAngenommen) return "freigeben-stopp";
			if (dateiende && schleife) return "suchen";
			if (dateiende) return "ende";
			if (pause) return "freigeben-pause";
			return "zeigen";
		}

		public static string VerwurfFolge(bool stoppAngenommen, bool pause, bool lesenOffen)
		{
			if (stoppAngenommen || pause || lesenOffen) return "kein-lesen";
			return "sofort";
		}

		public static int WarteMs(long dauer100ns)
		{
			if (dauer100ns <= 0) return 42;
			// Truncates 100-ns units to whole ms and clamps the result to 1..1000. For example,
			// 400000 gives 40, 5000 gives 0 and then 1, and zero or negative input gives 42.
			long ms = dauer100ns / 10000L;
			if (ms < 1L) return 1;
			if (ms > 1000L) return 1000;
			return (int)ms;
		}
	}
}
