using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Bridge.Kit;

/// <summary>
/// The monitors on the desktop right now, as user32 lists them.
/// </summary>
public static class Monitors
{
    private const uint DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool EnumDisplayDevicesW(string? device, uint index, ref DisplayDevice info, uint flags);

    /// <summary>
    /// Each monitor that is on, by the device name Windows gives it (\\.\DISPLAY1 and so on).
    /// </summary>
    public static List<MonitorInfo> All()
    {
        var all = new List<MonitorInfo>();
        var device = new DisplayDevice { cb = (uint)Marshal.SizeOf<DisplayDevice>() };
        for (uint i = 0; EnumDisplayDevicesW(null, i, ref device, 0); i++)
            if ((device.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0) all.Add(new MonitorInfo(device.DeviceName));
        return all;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct DisplayDevice
    { public uint cb; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString; public uint StateFlags;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey; }
}

/// <summary>
/// One monitor that is on.
/// </summary>
public sealed record MonitorInfo(string Name);
