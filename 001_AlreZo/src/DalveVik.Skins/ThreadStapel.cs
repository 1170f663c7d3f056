using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace DalveVik.Skins
{
    /// <summary>
    /// Nachlaufprobe: hält einen Thread dieses Prozesses kurz an, liest Kontext und
    /// Stapelworte und schreibt die Worte, die in ein geladenes Modul zeigen, als Zeilen
    /// ins Protokoll. Die Modulliste wird vorher geholt, nicht während der Thread hängt.
    /// </summary>
    public static class ThreadStapel
    {
        public const int Worte = 512;
        static int zeilen;

        /// <summary>Gezählte Stapelzeilen seit ZeilenZurueck.</summary>
        public static int Zeilen { get { return Volatile.Read(ref zeilen); } }
        public static void ZeilenZurueck() { Interlocked.Exchange(ref zeilen, 0); }

        /// <summary>Die geladenen Module: Name, Anfang und Ende.</summary>
        public sealed class Module
        {
            public readonly List<string> Namen = new List<string>();
            public readonly List<long> Anfang = new List<long>();
            public readonly List<long> Ende = new List<long>();

            public string Finde(long adresse)
            {
                for (int i = 0; i < Namen.Count; i++)
                    if (adresse >= Anfang[i] && adresse < Ende[i])
                        return Namen[i] + "+0x" + (adresse - Anfang[i]).ToString("X");
                return null;
            }
        }

        public static Module Vorbereiten()
        {
            var m = new Module();
            try
            {
                foreach (ProcessModule p in Process.GetCurrentProcess().Modules)
                {
                    m.Namen.Add(p.ModuleName);
                    m.Anfang.Add(p.BaseAddress.ToInt64());
                    m.Ende.Add(p.BaseAddress.ToInt64() + p.ModuleMemorySize);
                }
            }
            catch (Exception ex) { Log.Schreiben("STAPEL module fehler " + ex.GetType().Name); }
            return m;
        }

        public static void Lesen(uint osTid, Module module)
        {
            if (module == null) module = Vorbereiten();
            // THREAD_SUSPEND_RESUME | THREAD_GET_CONTEXT | THREAD_QUERY_INFORMATION
            IntPtr h = OpenThread(0x0002 | 0x0008 | 0x0040, false, osTid);
            if (h == IntPtr.Zero) { Log.Schreiben("STAPEL tid=" + osTid + " offen=nein fehler=" + Marshal.GetLastWin32Error()); return; }
            bool x64 = IntPtr.Size == 8;
            // CONTEXT: Größe, Lage der Flags, von Stapel- und Befehlszeiger; CONTEXT_CONTROL
            int groesse = x64 ? 1232 : 716, flags = x64 ? 0x30 : 0, sp = x64 ? 0x98 : 0xC4, ip = x64 ? 0xF8 : 0xB8;
            // Alles vorher anlegen: solange der Thread steht, wird nichts angelegt und nichts protokolliert.
            IntPtr roh = Marshal.AllocHGlobal(groesse + 16);
            IntPtr prozess = Process.GetCurrentProcess().Handle;
            var worte = new List<long>(Worte + 1);
            byte[] wort = new byte[IntPtr.Size];
            string fehler = null;
            try
            {
                IntPtr ctx = new IntPtr((roh.ToInt64() + 15) & ~15L);
                for (int i = 0; i < groesse; i++) Marshal.WriteByte(ctx, i, 0);
                Marshal.WriteInt32(ctx, flags, x64 ? 0x100001 : 0x10001);
                if (SuspendThread(h) == uint.MaxValue) fehler = "anhalten=nein";
                else
                {
                    try
                    {
                        if (!GetThreadContext(h, ctx)) fehler = "kontext=nein";
                        else
                        {
                            long zeiger = x64 ? Marshal.ReadInt64(ctx, sp) : (uint)Marshal.ReadInt32(ctx, sp);
                            worte.Add(x64 ? Marshal.ReadInt64(ctx, ip) : (uint)Marshal.ReadInt32(ctx, ip));
                            IntPtr gelesen;
                            for (int i = 0; i < Worte; i++)
                            {
                                if (!ReadProcessMemory(prozess, new IntPtr(zeiger + i * IntPtr.Size), wort, new IntPtr(wort.Length), out gelesen)) break;
                                worte.Add(x64 ? BitConverter.ToInt64(wort, 0) : BitConverter.ToUInt32(wort, 0));
                            }
                        }
                    }
                    finally { ResumeThread(h); }
                }
            }
            finally { Marshal.FreeHGlobal(roh); CloseHandle(h); }
            if (fehler != null) { Log.Schreiben("STAPEL tid=" + osTid + " " + fehler); return; }
            for (int i = 0; i < worte.Count; i++)
            {
                string ort = module.Finde(worte[i]);
                if (ort == null) continue;
                Log.Schreiben("STAPEL tid=" + osTid + " wort=" + i + " " + ort);
                Interlocked.Increment(ref zeilen);
            }
            Log.Schreiben("STAPEL tid=" + osTid + " worte=" + worte.Count + " zeilen=" + Zeilen);
        }

        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenThread(uint zugriff, bool erben, uint tid);
        [DllImport("kernel32.dll")] static extern uint SuspendThread(IntPtr h);
        [DllImport("kernel32.dll")] static extern uint ResumeThread(IntPtr h);
        [DllImport("kernel32.dll")] static extern bool GetThreadContext(IntPtr h, IntPtr kontext);
        [DllImport("kernel32.dll")] static extern bool ReadProcessMemory(IntPtr prozess, IntPtr adresse, byte[] puffer, IntPtr groesse, out IntPtr gelesen);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    }
}
