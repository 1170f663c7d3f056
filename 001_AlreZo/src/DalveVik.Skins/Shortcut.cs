/*
 * Creates a Windows shortcut file by creating the shell's ShellLink COM object and using it
 * through IShellLinkW. Create sets the target, optional arguments, the target's folder as working
 * directory, an optional icon at index 0 and a description. It then saves the link through
 * IPersistFile. COM calls go by vtable slot, so the interface methods must stay in the declared
 * order.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace DalveVik.Skins
{
    /// <summary>
    /// Legt eine .lnk-Verknüpfung per COM IShellLink an.
    /// </summary>
    public static class Shortcut
    {
        public static void Create(string lnkPath, string target, string args, string icon, string description)
        {
            // Instantiating a ComImport class creates the COM object registered under the class's
            // Guid.
            ShellLinkCo co = new ShellLinkCo();
            IShellLinkW link = (IShellLinkW)(object)co;
            link.SetPath(target);
            if (!string.IsNullOrEmpty(args)) link.SetArguments(args);
            // The working directory is always the folder containing the target.
            link.SetWorkingDirectory(Path.GetDirectoryName(target));
            // Only the first icon in the icon file (index 0) is used.
            if (!string.IsNullOrEmpty(icon)) link.SetIconLocation(icon, 0);
            link.SetDescription(description);
            ((IPersistFile)(object)link).Save(lnkPath, true);
        }
    }

    /// <summary>Die COM-Klasse ShellLink der Windows-Shell.</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    public class ShellLinkCo { }

    /// <summary>IShellLinkW in der Reihenfolge der Windows-Vtable.</summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellLinkW
    {
        /// <summary>
        /// Each method's position is its vtable slot; inserting, removing or reordering members
        /// makes calls such as SetPath reach the wrong native method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idl);
        void SetIDList(IntPtr idl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int max, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relPath, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
