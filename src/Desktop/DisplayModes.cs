/*
 * Each monitor's resolution and refresh rate, through user32's display settings calls: what it runs
 * at now, the modes it lists, and setting one of them.
 */
using System.Runtime.InteropServices;

namespace Bridge.Desktop;

internal static class DisplayModes
{
    private const int ENUM_CURRENT_SETTINGS = -1;
    private const uint DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000;
    private const uint CDS_UPDATEREGISTRY = 0x1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool EnumDisplaySettingsW(string name, int mode, ref DevMode devMode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int ChangeDisplaySettingsExW(string name, ref DevMode devMode, nint window, uint flags, nint param);

    /// <summary>The mode each monitor that is on runs at now, by its device name.</summary>
    public static Dictionary<string, (int Width, int Height, int Hz)> Read()
    {
        var now = new Dictionary<string, (int Width, int Height, int Hz)>();
        foreach (var m in Bridge.Kit.Monitors.All())
        {
            var mode = New();
            if (EnumDisplaySettingsW(m.Name, ENUM_CURRENT_SETTINGS, ref mode))
                now[m.Name] = ((int)mode.width, (int)mode.height, (int)mode.hz);
        }
        return now;
    }

    /// <summary>The resolutions the monitor lists, each with its refresh rates highest first.</summary>
    public static List<(int Width, int Height, List<int> Hz)> Options(string name)
    {
        var listed = new List<DevMode>();
        for (var i = 0; ; i++)
        {
            var mode = New();
            if (!EnumDisplaySettingsW(name, i, ref mode)) break;
            listed.Add(mode);
        }
        return listed.GroupBy(m => (m.width, m.height))
            .Select(g => ((int)g.Key.width, (int)g.Key.height, g.Select(m => (int)m.hz).Distinct().OrderDescending().ToList()))
            .ToList();
    }

    /// <summary>Sets the monitor to that mode: null when done, otherwise what Windows answered.</summary>
    public static string? SetMode(string name, int width, int height, int hz)
    {
        var mode = New();
        mode.fields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
        mode.width = (uint)width; mode.height = (uint)height; mode.hz = (uint)hz;
        var result = ChangeDisplaySettingsExW(name, ref mode, 0, CDS_UPDATEREGISTRY, 0);
        return result == 0 ? null : $"Windows answered {result}";
    }

    private static DevMode New() => new() { size = (ushort)Marshal.SizeOf<DevMode>() };

    /// <summary>DEVMODEW, with only the fields a display's mode needs.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 220)] private struct DevMode
    { [FieldOffset(68)] public ushort size; [FieldOffset(72)] public uint fields; [FieldOffset(172)] public uint width;
      [FieldOffset(176)] public uint height; [FieldOffset(184)] public uint hz; }
}
