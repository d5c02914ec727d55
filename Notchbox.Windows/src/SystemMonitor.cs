/*
 * Samples CPU load, physical memory and, optionally, CPU temperature on a pool thread, then
 * publishes the result as Current. CPU load is the difference between two GetSystemTimes readings,
 * so the counters persist between calls. Temperature comes from a hardware-monitor WMI namespace
 * at most every ten seconds and is reused in between. When calls come from one thread, the busy
 * flag keeps two refreshes from touching these fields at once.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Notchbox.Core;

namespace Notchbox.Windows;

internal sealed class SystemMonitor
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint Load;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    private ulong previousIdle, previousKernel, previousUser;
    private bool hasTicks, busy, hasSample;
    private DateTime lastSample, lastTemperature;
    private double? temperature;

    public SystemMetrics Current { get; private set; } = new();
    public bool HasSample => hasSample;

    public async Task RefreshAsync(bool readTemperature)
    {
        // A call made while a refresh is pending returns at once and leaves Current unchanged.
        if (busy) return;
        busy = true;
        try
        {
            Current = await Task.Run(() =>
            {
                var metrics = new SystemMetrics();
                if (GetSystemTimes(out var idle, out var kernel, out var user))
                {
                    // A delta is computed only when the stored counters are under 6 s old. The
                    // first call, or one after a long pause, leaves CpuUsage at its default and
                    // just stores the counters.
                    if (hasTicks && DateTime.UtcNow - lastSample < TimeSpan.FromSeconds(6))
                        metrics.CpuUsage = SystemMetrics.Usage(idle, kernel, user,
                            previousIdle, previousKernel, previousUser);
                    previousIdle = idle;
                    previousKernel = kernel;
                    previousUser = user;
                    hasTicks = true;
                    lastSample = DateTime.UtcNow;
                }
                // GlobalMemoryStatusEx needs Length set to the structure size, which is 64 bytes
                // here: two uints and seven ulongs.
                var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
                if (GlobalMemoryStatusEx(ref memory))
                {
                    metrics.TotalMemory = memory.TotalPhysical;
                    metrics.AvailableMemory = memory.AvailablePhysical;
                }
                // lastTemperature starts at DateTime.MinValue, so the first call with
                // readTemperature reads at once. Between reads, the cached value is reported.
                if (readTemperature && DateTime.UtcNow - lastTemperature > TimeSpan.FromSeconds(10))
                {
                    temperature = ReadCpuTemperature();
                    lastTemperature = DateTime.UtcNow;
                }
                metrics.CpuTemperature = temperature;
                return metrics;
            });
            // Set only after a refresh completes. An exception from the pooled work reaches the
            // caller after busy is reset.
            hasSample = true;
        }
        finally { busy = false; }
    }

    private static double? ReadCpuTemperature()
    {
        // The namespaces are tried in order, and the first one that yields any valid CPU sensor
        // wins; an error in one moves on to the next.
        foreach (var scope in new[] { @"root\LibreHardwareMonitor", @"root\OpenHardwareMonitor" })
        {
            try
            {
                var options = new System.Management.EnumerationOptions
                {
                    Timeout = TimeSpan.FromSeconds(1),
                    ReturnImmediately = false
                };
                using var searcher = new System.Management.ManagementObjectSearcher(scope,
                    "SELECT Name, Value, Identifier FROM Sensor WHERE SensorType='Temperature'", options);
                using var sensors = searcher.Get();
                var sum = 0d;
                var count = 0;
                foreach (System.Management.ManagementObject sensor in sensors)
                {
                    using (sensor)
                    {
                        var name = Convert.ToString(sensor["Name"]) ?? "";
                        var identifier = Convert.ToString(sensor["Identifier"]) ?? "";
                        if (name.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) < 0 &&
                            identifier.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        var value = Convert.ToDouble(sensor["Value"]);
                        // Readings outside the open range 0 to 130 are ignored, including a null
                        // value, which Convert turns into 0. Example: 45 and 55 average to 50.
                        if (value is > 0 and < 130) { sum += value; count++; }
                    }
                }
                if (count > 0) return sum / count;
            }
            catch (Exception exception) when (exception is System.Management.ManagementException
                or UnauthorizedAccessException or COMException or InvalidOperationException) { }
        }
        return null;
    }
}
