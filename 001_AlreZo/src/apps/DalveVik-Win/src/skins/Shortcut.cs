using System.IO;

namespace DalveVik.Skins
{
    /// <summary>
    /// Legt eine .lnk-Verknüpfung per COM IShellLink an.
    /// </summary>
    public static class Shortcut
    {
        public static void Create(string lnkPath, string target, string args, string icon, string description)
        {
            ShellLinkCo co = new ShellLinkCo();
            IShellLinkW link = (IShellLinkW)(object)co;
            link.SetPath(target);
            if (!string.IsNullOrEmpty(args)) link.SetArguments(args);
            link.SetWorkingDirectory(Path.GetDirectoryName(target));
            if (!string.IsNullOrEmpty(icon)) link.SetIconLocation(icon, 0);
            link.SetDescription(description);
            ((IPersistFile)(object)link).Save(lnkPath, true);
        }
    }
}
