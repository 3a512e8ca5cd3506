/*
 * Collects machine statistics into one JSON object and sends volume keys on request. Json calls
 * each probe: CPU, memory and system-drive load, master volume, CPU and GPU temperatures, GPU
 * load, RAM bytes, network rates with ping, and the six largest processes. Probes keep their last
 * sample in static fields. CPU and network values are therefore deltas since the previous call,
 * while temperature, GPU and ping are refreshed only every few seconds and served from cache in
 * between. A source that fails or has no reading either leaves its key out or reports 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

internal static class Machine
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Previous GetSystemTimes counters; Cpu measures against them, and seen marks that a first
    /// sample exists.
    /// </summary>
    private static ulong idle0;
    private static ulong kernel0;
    private static ulong user0;
    private static bool seen;

    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);
    [DllImport("kernel32.dll", CharSet = CharSet.Auto)] private static extern bool GetDiskFreeSpaceEx(string directory, out ulong free, out ulong total, out ulong totalFree);

    /// <summary>
    /// Cached CPU temperature, -1 when none was found, and the time it was measured; CpuTemp reuses
    /// it for 6 seconds.
    /// </summary>
    private static double cpuC = -1;
    private static DateTime cpuCStamp = DateTime.MinValue;

    private static double CpuTemp()
    {
        if ((DateTime.UtcNow - cpuCStamp).TotalSeconds < 6) return cpuC;
        cpuCStamp = DateTime.UtcNow;
        cpuC = -1;
        try
        {
            using (ManagementObjectSearcher search = new ManagementObjectSearcher("root\\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
            using (ManagementObjectCollection found = search.Get())
            foreach (ManagementBaseObject entry in found)
            {
                double kelvin = Convert.ToDouble(entry["CurrentTemperature"]);
                // Readings above 200 are taken as tenths of kelvin, so 3031 becomes 303.1 - 273.15
                // = 29.95 °C; smaller values pass as Celsius. The hottest zone between 15 and 115
                // wins.
                double celsius = kelvin > 200.0 ? kelvin / 10.0 - 273.15 : kelvin;
                if (celsius > 15 && celsius < 115 && celsius > cpuC) cpuC = celsius;
            }
        }
        catch { }
        if (cpuC < 0) cpuC = ZoneTemp();
        return cpuC;
    }

    /// <summary>
    /// One entry of a PDH formatted counter array holding a double: instance name pointer, status
    /// and value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PdhItem { public IntPtr Name; public uint Status; public double Value; }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhOpenQueryW(string dataSource, IntPtr userData, out IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhAddEnglishCounterW(IntPtr query, string path, IntPtr userData, out IntPtr counter);
    [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint size, ref uint count, IntPtr buffer);
    /// <summary>
    /// zoneTried makes setup run once. A failed setup leaves zoneQuery zero, so later calls return
    /// -1 at once.
    /// </summary>
    private static IntPtr zoneQuery = IntPtr.Zero;
    private static IntPtr zoneCounter = IntPtr.Zero;
    private static bool zoneTried;

    private static double ZoneTemp()
    {
        if (!zoneTried)
        {
            zoneTried = true;
            if (PdhOpenQueryW(null, IntPtr.Zero, out zoneQuery) != 0) { zoneQuery = IntPtr.Zero; return -1; }
            if (PdhAddEnglishCounterW(zoneQuery, "\\Thermal Zone Information(*)\\Temperature", IntPtr.Zero, out zoneCounter) != 0) { zoneQuery = IntPtr.Zero; return -1; }
        }
        if (zoneQuery == IntPtr.Zero) return -1;
        if (PdhCollectQueryData(zoneQuery) != 0) return -1;
        uint size = 0, count = 0;
        // The first call, with no buffer, only reports the size needed. Sizes of 0 or above 1 MiB
        // are refused before allocating. 0x200 is the same format named DOUBLE in GpuPdh.
        PdhGetFormattedCounterArrayW(zoneCounter, 0x200, ref size, ref count, IntPtr.Zero);
        if (size == 0 || size > 1048576) return -1;
        IntPtr block = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArrayW(zoneCounter, 0x200, ref size, ref count, block) != 0) return -1;
            int itemSize = Marshal.SizeOf(typeof(PdhItem));
            double best = -1;
            for (int index = 0; index < (int)count; index++)
            {
                PdhItem item = (PdhItem)Marshal.PtrToStructure(IntPtr.Add(block, index * itemSize), typeof(PdhItem));
                if (item.Status != 0) continue;
                // Values above 200 are taken as kelvin, so 300 gives 26.85. Entries with a nonzero
                // status are skipped.
                double celsius = item.Value > 200.0 ? item.Value - 273.15 : item.Value;
                if (celsius > 15 && celsius < 115 && celsius > best) best = celsius;
            }
            return best;
        }
        finally { Marshal.FreeHGlobal(block); }
    }

    private static void MemoryBytes(out ulong used, out ulong total)
    {
        MEMORYSTATUSEX status = new MEMORYSTATUSEX();
        // GlobalMemoryStatusEx requires dwLength to be set to the struct size before the call.
        status.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
        used = 0; total = 0;
        if (!GlobalMemoryStatusEx(ref status) || status.ullTotalPhys == 0) return;
        total = status.ullTotalPhys;
        // Used is total minus available, clamped at 0; 16 GiB total with 6 GiB available gives 10
        // GiB.
        used = status.ullTotalPhys > status.ullAvailPhys ? status.ullTotalPhys - status.ullAvailPhys : 0;
    }

    /// <summary>
    /// Last GPU load and temperature, -1 when unknown; Gpu returns them unchanged for 4 seconds
    /// after gpuStamp.
    /// </summary>
    private static double gpuU = -1, gpuT = -1;
    private static DateTime gpuStamp = DateTime.MinValue;

    private static void Gpu(out double util, out double temp)
    {
        util = gpuU; temp = gpuT;
        if ((DateTime.UtcNow - gpuStamp).TotalSeconds < 4) return;
        gpuStamp = DateTime.UtcNow;
        string[] candidates = { @"C:\Windows\System32\nvidia-smi.exe", @"C:\Program Files\NVIDIA Corporation\NVSMI\nvidia-smi.exe" };
        foreach (string candidate in candidates)
        {
            if (!File.Exists(candidate)) continue;
            // The output is split on commas into load and temperature, so "37, 52" gives 37 and
            // 52. A missing path, empty output or an unparsable field moves on to the next path.
            string answer = Run(candidate, "--query-gpu=utilization.gpu,temperature.gpu --format=csv,noheader,nounits", 1500);
            string[] part = answer.Split(',');
            if (part.Length < 2) continue;
            double parsedUtil;
            double parsedTemp;
            if (!double.TryParse(part[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedUtil) ||
                !double.TryParse(part[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsedTemp)) continue;
            // Load is clamped to 0..100, and a temperature outside 0 to 120 counts as unknown.
            gpuU = parsedUtil < 0 ? 0 : parsedUtil > 100 ? 100 : parsedUtil;
            gpuT = parsedTemp > 0 && parsedTemp < 120 ? parsedTemp : -1;
            util = gpuU; temp = gpuT;
            return;
        }
        // Without usable tool output, the load comes from PDH and the temperature is reported as
        // unknown.
        gpuU = GpuPdh();
        gpuT = -1;
        util = gpuU; temp = gpuT;
    }

    private static IntPtr gpuQuery = IntPtr.Zero;
    private static IntPtr gpuCounter = IntPtr.Zero;
    private static bool gpuPdhTried;

    private static double GpuPdh()
    {
        if (!gpuPdhTried)
        {
            gpuPdhTried = true;
            if (PdhOpenQueryW(null, IntPtr.Zero, out gpuQuery) != 0) { gpuQuery = IntPtr.Zero; return -1; }
            if (PdhAddEnglishCounterW(gpuQuery, "\\GPU Engine(*)\\Utilization Percentage", IntPtr.Zero, out gpuCounter) != 0) { gpuQuery = IntPtr.Zero; return -1; }
        }
        if (gpuQuery == IntPtr.Zero) return -1;
        // After setup, collection failures return the previous load rather than -1.
        if (PdhCollectQueryData(gpuQuery) != 0) return gpuU;
        uint size = 0, count = 0;
        const uint DOUBLE = 0x00000200;
        PdhGetFormattedCounterArrayW(gpuCounter, DOUBLE, ref size, ref count, IntPtr.Zero);
        if (size == 0 || size > 1048576) return gpuU;
        IntPtr block = Marshal.AllocHGlobal((int)size);
        try
        {
            uint status = PdhGetFormattedCounterArrayW(gpuCounter, DOUBLE, ref size, ref count, block);
            if (status != 0) return gpuU;
            int itemSize = Marshal.SizeOf(typeof(PdhItem));
            double best = -1;
            for (int index = 0; index < (int)count; index++)
            {
                PdhItem item = (PdhItem)Marshal.PtrToStructure(IntPtr.Add(block, index * itemSize), typeof(PdhItem));
                string name = item.Name == IntPtr.Zero ? "" : Marshal.PtrToStringUni(item.Name) ?? "";
                // Only instances named as 3D engines count, and the busiest one is reported. If
                // none is found the result is 0, and values are capped at 100.
                if (name.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (item.Status != 0) continue;
                if (item.Value > best) best = item.Value;
            }
            if (best < 0) return 0;
            if (best > 100) best = 100;
            return best;
        }
        finally { Marshal.FreeHGlobal(block); }
    }

    /// <summary>
    /// Byte totals and time of the previous Network call; the computed rates persist between calls.
    /// </summary>
    private static long down0;
    private static long up0;
    private static DateTime netStamp;
    private static bool netSeen;
    private static double downRate;
    private static double upRate;

    private static void Network(out double down, out double up, out double ms)
    {
        long received = 0, sent = 0;
        foreach (NetworkInterface card in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Sums bytes over every interface that is up, except loopback; interfaces whose
            // statistics throw are left out.
            if (card.OperationalStatus != OperationalStatus.Up || card.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            try
            {
                IPv4InterfaceStatistics stats = card.GetIPv4Statistics();
                received += stats.BytesReceived;
                sent += stats.BytesSent;
            }
            catch { }
        }
        DateTime now = DateTime.UtcNow;
        if (netSeen)
        {
            double span = (now - netStamp).TotalSeconds;
            // The first call only records a baseline and leaves the rates at 0. Spans of 0.4 s or
            // less, or totals that went down, keep the previous rates. 5,000,000 new bytes over 2
            // s give 2,500,000 bytes per second.
            if (span > 0.4 && received >= down0 && sent >= up0)
            {
                downRate = (received - down0) / span;
                upRate = (sent - up0) / span;
            }
        }
        down0 = received; up0 = sent; netStamp = now; netSeen = true;
        // The ping runs at most every 8 seconds with a 1 second timeout. Only a successful reply
        // updates pingMs, so a failure keeps the last value.
        if ((now - pingStamp).TotalSeconds > 8)
        {
            pingStamp = now;
            try
            {
                using (Ping probe = new Ping())
                {
                    PingReply reply = probe.Send("1.1.1.1", 1000);
                    if (reply != null && reply.Status == IPStatus.Success) pingMs = reply.RoundtripTime;
                }
            }
            catch { }
        }
        down = downRate; up = upRate; ms = pingMs;
    }

    private static double pingMs = -1;
    private static DateTime pingStamp = DateTime.MinValue;

    public static string Json()
    {
        string extra = "";
        double volume = Volume();
        // Mute state is not measured; muted is always sent as false.
        if (volume >= 0) extra += ",\"vol\":" + F(volume) + ",\"muted\":false";
        double cpuTemp = -1, gpu = -1, gpuTemp = -1, down = 0, up = 0, ping = -1;
        ulong memUsed = 0, memTotal = 0;
        // Each probe is guarded on its own, so a failing source only drops or zeroes its own keys.
        try { cpuTemp = CpuTemp(); } catch { }
        try { Gpu(out gpu, out gpuTemp); } catch { }
        try { MemoryBytes(out memUsed, out memTotal); } catch { }
        try { Network(out down, out up, out ping); } catch { }
        string extraStats = "";
        if (cpuTemp >= 0) extraStats += ",\"cpuC\":" + F1(cpuTemp);
        if (gpu >= 0) extraStats += ",\"gpu\":" + F1(gpu);
        if (gpuTemp >= 0) extraStats += ",\"gpuC\":" + F1(gpuTemp);
        if (memTotal > 0) extraStats += ",\"memU\":" + memUsed.ToString(CultureInfo.InvariantCulture) + ",\"memT\":" + memTotal.ToString(CultureInfo.InvariantCulture);
        extraStats += ",\"netDn\":" + down.ToString("0", CultureInfo.InvariantCulture) + ",\"netUp\":" + up.ToString("0", CultureInfo.InvariantCulture);
        if (ping >= 0) extraStats += ",\"netMs\":" + F1(ping);
        return "{\"t\":\"stats\",\"cpu\":" + F(Cpu()) + ",\"mem\":" + F(Memory()) + ",\"disk\":" + F(Disk()) + extra + extraStats + ",\"procs\":" + Processes() + "}";
    }

    private static string F1(double value) { return value.ToString("0.0", CultureInfo.InvariantCulture); }

    [DllImport("winmm.dll")] private static extern int waveOutGetVolume(IntPtr device, out uint volume);
    [DllImport("user32.dll")] private static extern void keybd_event(byte key, byte scan, uint flags, UIntPtr extra);

    public static void VolumeCommand(string op)
    {
        // up and down each pick their own key code, and any other op sends a third one. Each key
        // is sent as a pair of events that differ only in the flags argument.
        byte key = op == "up" ? (byte)0xAF : op == "down" ? (byte)0xAE : (byte)0xAD;
        keybd_event(key, 0, 0, UIntPtr.Zero);
        keybd_event(key, 0, 2, UIntPtr.Zero);
    }

    private static double Volume()
    {
        uint dword;
        if (waveOutGetVolume(IntPtr.Zero, out dword) != 0) return -1;
        // Only the low 16 bits are scaled to a percentage, so 0x8000 gives 50.0.
        return 100.0 * (dword & 0xFFFF) / 0xFFFF;
    }

    private static string Processes()
    {
        Process[] all;
        try { all = Process.GetProcesses(); }
        catch { return "[]"; }
        List<Process> list = new List<Process>();
        foreach (Process process in all)
        {
            try
            {
                // Idle and names starting with the prefix shown are skipped, as are processes with
                // no working set. Processes that throw on access are dropped.
                if (process.ProcessName == "Idle" || process.ProcessName.StartsWith("Tippdeck")) continue;
                if (process.WorkingSet64 <= 0) continue;
                list.Add(process);
            }
            catch { }
        }
        // Sorts by working set, largest first; a size that cannot be read counts as 0.
        list.Sort(delegate(Process left, Process right)
        {
            long rightSize = 0, leftSize = 0;
            try { rightSize = right.WorkingSet64; } catch { }
            try { leftSize = left.WorkingSet64; } catch { }
            return rightSize.CompareTo(leftSize);
        });
        StringBuilder answer = new StringBuilder("[");
        int shown = 0;
        foreach (Process process in list)
        {
            if (shown >= 6) break;
            string name;
            long bytes;
            try { name = process.ProcessName; bytes = process.WorkingSet64; }
            catch { continue; }
            if (shown > 0) answer.Append(',');
            // Each entry has the name, c fixed at -1, and m in MiB with one decimal, so 524288000
            // bytes give 500.0. At most six entries are written, and one whose name or size now
            // throws is skipped without counting.
            answer.Append("{\"n\":\"").Append(Escape(name)).Append("\",\"c\":-1,\"m\":");
            answer.Append((bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture)).Append('}');
            shown++;
        }
        answer.Append(']');
        // Every process of the snapshot lets go of its handle now, not at finalization.
        foreach (Process process in all) process.Dispose();
        return answer.ToString();
    }

    private static string Escape(string value) { return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

    /// <summary>
    /// Clamps to 0..100 and formats with one decimal in invariant culture, so the decimal separator
    /// is always a dot.
    /// </summary>
    private static string F(double value)
    {
        if (value < 0) value = 0;
        if (value > 100) value = 100;
        return value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    private static double Cpu()
    {
        ulong idle, kernel, user;
        if (!GetSystemTimes(out idle, out kernel, out user)) return 0;
        // The first call only stores the baseline and reports 0.
        if (!seen) { idle0 = idle; kernel0 = kernel; user0 = user; seen = true; return 0; }
        ulong idleDiff = idle - idle0;
        // Kernel time already includes idle time, so busy is kernel plus user minus idle. Deltas
        // of 600 kernel, 400 user and 500 idle give 50%.
        ulong total = (kernel - kernel0) + (user - user0);
        idle0 = idle; kernel0 = kernel; user0 = user;
        if (total == 0) return 0;
        ulong busy = total - idleDiff;
        if (busy < 0) busy = 0;
        return 100.0 * busy / total;
    }

    private static double Memory()
    {
        MEMORYSTATUSEX status = new MEMORYSTATUSEX();
        status.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
        if (!GlobalMemoryStatusEx(ref status)) return 0;
        // dwMemoryLoad is already the percentage of physical memory in use.
        return status.dwMemoryLoad;
    }

    private static double Disk()
    {
        ulong free, total, totalFree;
        string root = Environment.GetEnvironmentVariable("SystemDrive");
        if (string.IsNullOrEmpty(root)) root = "C:";
        // free is the space available to the caller; 500 GB total with 125 GB free gives 75.0.
        if (!GetDiskFreeSpaceEx(root + "\\", out free, out total, out totalFree) || total == 0) return 0;
        return 100.0 * (total - free) / total;
    }

    private static string Run(string path, string arguments, int milliseconds)
    {
        try
        {
            ProcessStartInfo info = new ProcessStartInfo(path, arguments);
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                if (process == null) return "";
                // A process that does not exit in time is killed and yields "", as does any start
                // or read failure.
                if (!process.WaitForExit(milliseconds)) { try { process.Kill(); } catch { } return ""; }
                return process.StandardOutput.ReadToEnd();
            }
        }
        catch { return ""; }
    }
}
