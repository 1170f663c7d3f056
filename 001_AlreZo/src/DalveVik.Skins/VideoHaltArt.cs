/*
 * Maps stop reason, policy and app action to a halt kind using case-sensitive comparisons,
 * defaulting to "pause".
 */
namespace DalveVik.Skins
{
    public static class VideoHaltArt
    {
        public static string Name(string grund, string politik, string appAktion)
        {
            if (grund == "App" && appAktion == "stop") return "thread-ende";
            if (grund == "DisplayAus" && politik == "stop") return "engine-frei";
            return "pause";
        }
    }
}
