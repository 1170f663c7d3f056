/*
 * Measures one process's GPU use from the Windows performance counters and returns it as one line
 * of space-separated key=value pairs. Engine counters whose instance names carry the process id
 * are sorted into video-decode and 3D. Each counter gets a first sample, the thread sleeps one
 * second, and a second sample gives the values: the highest utilization per kind and the summed
 * dedicated and shared memory. Every collected counter is disposed in the finally block, whatever
 * path the method takes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace DalveVik.Skins
{
    public static class GpuZaehler
    {
        // Misst Videodekodierung, 3D-Last und GPU-Speicher des Prozesses über eine Sekunde.
        public static string Messen(int pid)
        {
            System.Collections.Generic.List<PerformanceCounter> gesammelt = new System.Collections.Generic.List<PerformanceCounter>();
            try
            {
                int anzahlDecode = 0;
                int anzahl3d = 0;
                // A category that cannot be read yields no instance names here, which leads to the
                // all-N/A line below.
                foreach (string instanz in Namen("GPU Engine"))
                {
                    string art = Art(instanz, pid);
                    if (art == null)
                    {
                        continue;
                    }
                    // The counters are opened read-only. The first NextValue only sets the
                    // starting sample, because a utilization percentage needs two samples.
                    PerformanceCounter p = new PerformanceCounter("GPU Engine", "Utilization Percentage", instanz, true);
                    p.NextValue();
                    gesammelt.Add(p);
                    if (art == "decode")
                    {
                        anzahlDecode++;
                    }
                    else
                    {
                        anzahl3d++;
                    }
                }
                int anzahlSpeicher = 0;
                foreach (string s in Namen("GPU Process Memory"))
                {
                    if (!EigenePid(s, pid))
                    {
                        continue;
                    }
                    // Each matching memory instance adds two counters, so anzahlSpeicher counts
                    // counters, not instances.
                    foreach (string z in new[] { "Dedicated Usage", "Shared Usage" })
                    {
                        PerformanceCounter p = new PerformanceCounter("GPU Process Memory", z, s, true);
                        p.NextValue();
                        gesammelt.Add(p);
                        anzahlSpeicher++;
                    }
                }
                // No matching instances means nothing to wait for, so the method returns at once
                // without the one-second sleep.
                if (gesammelt.Count == 0)
                {
                    return "gpuVideoDecode=N/A gpu3d=N/A gpuDedicatedBytes=N/A gpuSharedBytes=N/A gpuInstanzen=0 gpuQuelle=Windows-Leistungszaehler nvidiaSmi=nicht-verwendet hardwareNachweis=nein nullIstKeinNachweis=ja";
                }
                // The one-second gap between the two samples is the interval over which the
                // utilization is computed.
                Thread.Sleep(1000);
                float decode = 0f;
                float dreiD = 0f;
                float dedicated = 0f;
                float shared = 0f;
                bool hatDecode = false;
                bool hat3d = false;
                bool hatDedicated = false;
                bool hatShared = false;
                foreach (PerformanceCounter p in gesammelt)
                {
                    float wert = p.NextValue();
                    if (p.CategoryName == "GPU Engine")
                    {
                        // The instance name is classified again; any engine counter that Art does
                        // not call "decode" was counted as 3D in the first loop.
                        if (Art(p.InstanceName, pid) == "decode")
                        {
                            hatDecode = true;
                            if (wert > decode)
                            {
                                decode = wert;
                            }
                        }
                        else
                        {
                            hat3d = true;
                            if (wert > dreiD)
                            {
                                dreiD = wert;
                            }
                        }
                    }
                    else if (p.CounterName == "Dedicated Usage")
                    {
                        // The memory values are summed over all of the process's instances, while
                        // the engine values keep only the highest reading.
                        dedicated += wert;
                        hatDedicated = true;
                    }
                    else if (p.CounterName == "Shared Usage")
                    {
                        shared += wert;
                        hatShared = true;
                    }
                }
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Numbers are formatted with the invariant culture so the decimal point stays '.'
                // whatever the system locale. Each value reads "N/A" when no counter of its kind
                // was found.
                return "gpuVideoDecode=" + (hatDecode ? decode.ToString("0.###", inv) : "N/A") +
                       " gpuVideoDecodeAnzahl=" + anzahlDecode +
                       " gpu3d=" + (hat3d ? dreiD.ToString("0.###", inv) : "N/A") +
                       " gpu3dAnzahl=" + anzahl3d +
                       " gpuDedicatedBytes=" + (hatDedicated ? ((long)dedicated).ToString(inv) : "N/A") +
                       " gpuSharedBytes=" + (hatShared ? ((long)shared).ToString(inv) : "N/A") +
                       " gpuSpeicherZaehler=" + anzahlSpeicher +
                       " gpuQuelle=Windows-Leistungszaehler nvidiaSmi=nicht-verwendet hardwareNachweis=nein nullIstKeinNachweis=ja";
            }
            catch (Exception ex)
            {
                // A failure anywhere in the measurement is reported only by the exception type
                // name.
                return "gpuLesen=" + ex.GetType().Name + " gpuQuelle=Windows-Leistungszaehler nvidiaSmi=nicht-verwendet hardwareNachweis=nein nullIstKeinNachweis=ja";
            }
            finally
            {
                foreach (PerformanceCounter p in gesammelt)
                {
                    try
                    {
                        p.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static string[] Namen(string kategorie)
        {
            try
            {
                // A missing category or a read error gives an empty array instead of an exception.
                return new PerformanceCounterCategory(kategorie).GetInstanceNames();
            }
            catch
            {
                return new string[0];
            }
        }

        // Sucht pid_<PID>_ in der Instanz; das abschließende _ verhindert, dass pid_12 auch pid_123 trifft.

        private static bool EigenePid(string instanz, int pid)
        {
            // The digits are formatted with the invariant culture, and the match ignores case.
            return instanz != null &&
                   instanz.IndexOf("pid_" + pid.ToString(CultureInfo.InvariantCulture) + "_",
                       StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Ordnet eine GPU-Engine des Prozesses als Videodekodierung oder 3D ein.

        private static string Art(string instanz, int pid)
        {
            if (!EigenePid(instanz, pid))
            {
                return null;
            }
            // Video decode is tested first. An instance whose name matches neither engine type
            // gives null and is left out of the measurement.
            if (instanz.IndexOf("engtype_videodecode", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "decode";
            }
            if (instanz.IndexOf("engtype_3d", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "3d";
            }
            return null;
        }
    }
}
