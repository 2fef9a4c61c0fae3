/*
 * Builds one host_info response per call from fixed machine facts, then the current process's
 * memory, uptime and CPU share, then system memory parsed from /proc/meminfo. CPU share is a delta
 * against the sample the previous call left in two static fields, which are read and written under
 * a lock. A failed meminfo read is logged and leaves the system totals at zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Host machine and server process figures for host_info: cores, CPU use of this process since
    /// the previous call, process and system memory, uptime. Linux memory totals come from
    /// /proc/meminfo; elsewhere they stay 0.
    /// </summary>
    public static class HostInfoHelper
    {
        /// <summary>
        /// Guards _lastSampleUtc and _lastCpu, which must be read and replaced together so
        /// concurrent calls measure against one consistent sample.
        /// </summary>
        private static readonly object _sync = new object();
        private static DateTime _lastSampleUtc;
        private static TimeSpan _lastCpu;

        public static HostInfoResponse Read()
        {
            var resp = new HostInfoResponse
            {
                CpuCores = Environment.ProcessorCount,
                MachineName = Environment.MachineName ?? "",
                Os = RuntimeInformation.OSDescription ?? "",
                Runtime = RuntimeInformation.FrameworkDescription ?? "",
            };
            using (Process p = Process.GetCurrentProcess())
            {
                p.Refresh();
                // 1048576 bytes per MB, so 524288000 bytes gives 500.0.
                resp.ProcessRamMb = Math.Round(p.WorkingSet64 / 1048576.0, 1);
                TimeSpan uptime = DateTime.Now - p.StartTime;
                resp.ProcessUptimeSec = (long)uptime.TotalSeconds;
                // For example, 1 day 2 h 5 m gives "1d 2h 5m"; under a day the day part is left
                // out.
                resp.ProcessUptime = (uptime.Days > 0 ? uptime.Days + "d " : "") + uptime.Hours + "h " + uptime.Minutes + "m";
                DateTime now = DateTime.UtcNow;
                TimeSpan cpu = p.TotalProcessorTime;
                lock (_sync)
                {
                    // The first call has no earlier sample, so it reports the average over the
                    // whole process life.
                    double wallMs = _lastSampleUtc == default ? uptime.TotalMilliseconds : (now - _lastSampleUtc).TotalMilliseconds;
                    double cpuMs = _lastSampleUtc == default ? cpu.TotalMilliseconds : (cpu - _lastCpu).TotalMilliseconds;
                    // CPU time is divided by wall time times cores, so 2000 ms of CPU over 1000 ms
                    // on 4 cores gives 50.0; the result is capped at 100. With zero wall time
                    // CpuPct keeps its default.
                    if (wallMs > 0) resp.CpuPct = Math.Round(Math.Min(100.0, cpuMs / (wallMs * Environment.ProcessorCount) * 100.0), 1);
                    _lastSampleUtc = now;
                    _lastCpu = cpu;
                }
            }
            try
            {
                if (File.Exists("/proc/meminfo"))
                {
                    long totalKb = 0, availableKb = 0;
                    foreach (string line in File.ReadAllLines("/proc/meminfo"))
                    {
                        if (line.StartsWith("MemTotal:", StringComparison.Ordinal)) totalKb = ParseKb(line);
                        else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal)) availableKb = ParseKb(line);
                    }
                    resp.SystemRamTotalMb = Math.Round(totalKb / 1024.0, 1);
                    // Used means total minus available, so 16384000 kB total and 8192000 kB
                    // available give 8000.0 MB.
                    resp.SystemRamUsedMb = Math.Round((totalKb - availableKb) / 1024.0, 1);
                }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] host_info meminfo: " + ex.Message); }
            return resp;
        }

        private static long ParseKb(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // "MemTotal:   16384000 kB" splits into three tokens, and the second is parsed; a
            // malformed line yields 0.
            return parts.Length >= 2 && long.TryParse(parts[1], out long kb) ? kb : 0;
        }
    }
}
