namespace DalveVik.Skins
{
    public static class SlotFolge
    {
        /// <summary>
        /// Ob eine Rolle nach ihrem Stopp wieder starten darf: nur wenn der Schluss noch
        /// nicht begonnen hat und ihr Beleg die Regel von JoinEntscheidung.Schluss erfüllt.
        /// </summary>
        public static string Erlaubnis(bool schlussBegonnen, bool stoppWeg, string freigabe,
            bool exitGelesen, uint exitCode, string rolle)
        {
            // Once the close has begun, no restart is allowed, whatever the proof says.
            if (schlussBegonnen) return "schluss";
            var beleg = JoinBeleg.Fuer(rolle, 1, stoppWeg, freigabe, exitGelesen, exitCode);
            // With zero counters and this single proof, a result of 0 means start; anything else
            // means wait.
            return JoinEntscheidung.Schluss(0, 0, new[] { beleg }) == 0 ? "starten" : "warten";
        }
    }
}
