using System;

namespace Notchbox.Core;

/// <summary>
/// One sample of the compact metrics. CpuUsage stays unset until two samples of the system times
/// exist, and CpuTemperature while no sensor answers.
/// </summary>
public sealed class SystemMetrics
{
    public double? CpuUsage { get; set; }
    public ulong TotalMemory { get; set; }
    public ulong AvailableMemory { get; set; }
    public double? CpuTemperature { get; set; }

    /// <summary>
    /// The busy share in percent between two GetSystemTimes samples. Kernel time includes idle
    /// time, so the busy part is kernel plus user less idle. Null when no time passed or a counter
    /// went back.
    /// </summary>
    public static double? Usage(ulong idle, ulong kernel, ulong user, ulong previousIdle, ulong previousKernel, ulong previousUser)
    {
        if (idle < previousIdle || kernel < previousKernel || user < previousUser) return null;
        double total = (kernel - previousKernel) + (double)(user - previousUser);
        if (total <= 0) return null;
        return Math.Max(0, Math.Min(100, (total - (idle - previousIdle)) * 100 / total));
    }
}
