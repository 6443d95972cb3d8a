/*
 * Reports whether the machine runs on battery. On Windows it asks the OS through a native call,
 * and on Linux it reads the sysfs power-supply folders. On any other system, or when reading fails
 * with an IO or access error, it answers false.
 */
using System.Runtime.InteropServices;

namespace FileSync.Sync.Services.Media;

/// <summary>Whether the machine runs on battery, where the OS tells; false otherwise.</summary>
public static class PowerStatus
{
    public static bool OnBattery()
    {
        try
        {
            // An ACLineStatus of 0 means the AC line is offline, so an unknown status, or a failed
            // call, gives false.
            if (OperatingSystem.IsWindows())
                return GetSystemPowerStatus(out var status) && status.ACLineStatus == 0;
            if (OperatingSystem.IsLinux())
                return OnBattery("/sys/class/power_supply");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return false;
    }

    /// <summary>
    /// Linux sysfs: on battery when a battery is discharging and no mains supply is online.
    /// </summary>
    internal static bool OnBattery(string powerSupplyDirectory)
    {
        if (!Directory.Exists(powerSupplyDirectory))
            return false;
        var discharging = false;
        // An online mains supply returns false at once, whatever order the folders come in.
        // Otherwise one discharging battery is enough, even beside a charging one.
        foreach (var supply in Directory.GetDirectories(powerSupplyDirectory))
        {
            var type = Read(supply, "type");
            if (type == "Mains" && Read(supply, "online") == "1")
                return false;
            if (type == "Battery" && Read(supply, "status") == "Discharging")
                discharging = true;
        }
        return discharging;
    }

    private static string? Read(string directory, string name)
    {
        var path = Path.Combine(directory, name);
        // A missing file gives null, which matches no compared value, so a supply without that
        // file is passed over.
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    /// <summary>
    /// Sequential layout matches the native struct field for field, so the out parameter is filled
    /// in place; only ACLineStatus is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
