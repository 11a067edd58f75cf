/*
 * Changing which displays are on, for real.
 *
 * What's used is CCD, the Connecting and Configuring Displays API, the one behind Win+P: which
 * targets are in use, from which source, and where each source sits. "This PC only" keeps the path
 * the chosen target is on, with only the modes that path refers to, and puts its source at the
 * origin. Refresh rates get fixed after, per-monitor: each one goes to the highest rate it lists
 * for the resolution it already has.
 *
 * The way back, what the displays looked like before Bridge turned the others off, is kept in
 * memory and in a file in Bridge's folder with a timestamp. After a restart it's picked up again if
 * it's less than two minutes old, so the change can still be kept or put back.
 *
 * Turning every display back on adds a path with a source of its own for each connected target that
 * isn't in use, and falls back on Windows' own "Extend" when that isn't accepted.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Bridge.Kit.Storage;
using Bridge.MultiDisplays.Contracts;

namespace Bridge.Desktop;

internal static class DisplayTopology
{
    private static (PathInfo[] Paths, ModeInfo[] Modes)? _before;
    private const uint SDC_APPLY = 0x00000080, SDC_USE_SUPPLIED = 0x20, SDC_ALLOW_CHANGES = 0x00000400;
    private const uint SDC_SAVE = 0x00000200, SDC_TOPOLOGY_EXTEND = 0x00000008;
    private const uint INVALID = 0xFFFFFFFF;

    /// <summary>True while this class is changing which displays are on.</summary>
    public static volatile bool Busy;

    [DllImport("user32.dll")] private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
    [DllImport("user32.dll")] private static extern int QueryDisplayConfig(uint flags, ref uint np, [Out] PathInfo[] paths, ref uint nm, [Out] ModeInfo[] modes, nint topology);
    [DllImport("user32.dll")] private static extern int SetDisplayConfig(uint np, PathInfo[]? paths, uint nm, ModeInfo[]? modes, uint flags);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo(ref TargetDeviceName info);

    public static DisplayOutputs List()
    {
        var list = new List<DisplayOutput>();
        try
        {
            if (!Query(1/*QDC_ALL_PATHS*/, out var all, out _)) return new DisplayOutputs { Outputs = list };
            // If this query fails, paths stays empty and every display shows as off.
            Query(2/*QDC_ONLY_ACTIVE_PATHS*/, out var paths, out var modes);
            var seen = new HashSet<string>();
            foreach (var p in all)
            {
                if (p.targetInfo.targetAvailable == 0) continue;      // something nothing is plugged into
                var key = Key(p.targetInfo.adapterId, p.targetInfo.id);
                // The all-paths query gives the same target once per source that could drive it;
                // only its first entry counts.
                if (!seen.Add(key)) continue;
                // When the target isn't active this is the default struct, read only behind the
                // active check below.
                var on = paths.FirstOrDefault(a => Key(a.targetInfo.adapterId, a.targetInfo.id) == key);
                var active = paths.Any(a => Key(a.targetInfo.adapterId, a.targetInfo.id) == key);
                var isMain = active && modes.Any(m => m.infoType == 1/*SOURCE*/ && m.id == on.sourceInfo.id
                    && Same(m.adapterId, on.sourceInfo.adapterId) && m.x == 0 && m.y == 0);
                list.Add(new DisplayOutput { Key = key,
                    Name = TargetName(p.targetInfo.adapterId, p.targetInfo.id) ?? $"Display {list.Count + 1}",
                    Active = active, Main = isMain ? true : null });
            }
        }
        catch (Exception e) { Log.Warn("displays: listing: " + e.Message); }
        return new DisplayOutputs { Outputs = list };
    }

    /// <summary>Where "the way back" - what the displays look like before Bridge turns one off - is kept until it's
    /// used or dropped, as one small file in Bridge's own folder.</summary>
    private static string PendingFile => Path.Combine(Paths.Root, "displays-before.bin");

    private static void SavePending((PathInfo[] paths, ModeInfo[] modes) before)
    {
        try
        {
            // File layout: UTC ticks, path count, mode count, then the raw bytes of both arrays.
            // Reading it back relies on the same struct layouts.
            using var w = new BinaryWriter(File.Create(PendingFile));
            w.Write(DateTime.UtcNow.Ticks);
            w.Write(before.paths.Length);
            w.Write(before.modes.Length);
            w.Write(MemoryMarshal.AsBytes(before.paths.AsSpan()));
            w.Write(MemoryMarshal.AsBytes(before.modes.AsSpan()));
        }
        catch (Exception e) { Log.Warn("displays: keeping the way back: " + e.Message); }
    }

    private static void DropPending()
    {
        try { if (File.Exists(PendingFile)) File.Delete(PendingFile); }
        catch { }
    }

    /// <summary>After a restart: was one display left alone less than two minutes ago? Then it's still to be kept
    /// or put back; otherwise the file goes.</summary>
    public static void LoadPending()
    {
        try
        {
            if (!File.Exists(PendingFile)) return;
            using (var r = new BinaryReader(File.OpenRead(PendingFile)))
            {
                var when = new DateTime(r.ReadInt64(), DateTimeKind.Utc);
                var np = r.ReadInt32(); var nm = r.ReadInt32();
                // Counts are bounded before anything is allocated from them. A file older than two
                // minutes, or with no paths, isn't used.
                if (DateTime.UtcNow - when < TimeSpan.FromMinutes(2) && np > 0 && np < 64 && nm >= 0 && nm < 256)
                {
                    var paths = new PathInfo[np]; var modes = new ModeInfo[nm];
                    r.Read(MemoryMarshal.AsBytes(paths.AsSpan()));
                    r.Read(MemoryMarshal.AsBytes(modes.AsSpan()));
                    _before = (paths, modes);
                    Log.Info("displays: one display alone, still to be kept or put back");
                }
            }
            // A stale or unusable file is removed so it isn't read again.
            if (_before is null) DropPending();
        }
        catch (Exception e) { Log.Warn("displays: the way back: " + e.Message); DropPending(); }
    }

    public static Outcome Only(string? key)
    {
        Busy = true;
        try
        {
            if (key is null)
            {
                var every = EveryDisplay();
                Log.Info($"displays: every display ({every})");
                _before = null; DropPending();
                if (every == 0) Fastest();
                return every == 0 ? new Outcome { Ok = true }
                    : new Outcome { Ok = false,
                        Error = "Windows couldn't turn every display on. Check that they're all connected and switched on." };
            }
            if (!Query(2, out var paths, out var modes)) return new Outcome { Ok = false, Error = "Windows didn't say which displays are on." };
            // A way back kept from an earlier switch wins over the current layout. Going from one
            // display alone to another still puts back what was there before either switch.
            var before = _before ?? (paths, modes);
            if (!paths.Any(p => Key(p.targetInfo.adapterId, p.targetInfo.id) == key))
            {
                // That display is off: turn every display on first, without saving, and give Windows a moment.
                if (List().Outputs.All(o => o.Key != key)) return new Outcome { Ok = false, Error = "That display isn't connected." };
                // No SDC_SAVE, so this temporary everything-on layout isn't stored as the one
                // Windows remembers.
                EveryDisplay(save: false);
                Thread.Sleep(1500);
            }
            // Runs while every display is still on; Fastest does nothing once any is off.
            Fastest();
            var result = Alone(key);
            if (result == -1) return new Outcome { Ok = false, Error = "That display isn't connected." };
            if (result == 0)
            {
                Thread.Sleep(1500);            // then check that the others stayed off
                // More than one active path, or a single path to another target, means Windows
                // turned the others back on. It is retried only once.
                if (Query(2, out var p2, out var m2) && (p2.Length != 1 || Key(p2[0].targetInfo.adapterId, p2[0].targetInfo.id) != key))
                {
                    result = Alone(key);
                    Log.Info($"displays: the other displays came back on: one display only, again ({result})");
                }
            }
            if (result != 0)
                return new Outcome { Ok = false, Error = "Windows couldn't use only that display." };
            // The way back is kept only when one display alone worked.
            _before = before;
            SavePending(before);
            return new Outcome { Ok = true };
        }
        catch (Exception e) { Log.Error("displays: switching", e); return new Outcome { Ok = false, Error = "Windows couldn't change which displays are on." }; }
        finally { Busy = false; }
    }

    /// <summary>Keeps only the path the given target is on, with the modes that path refers to renumbered, and its
    /// source at the origin. -1 when that target isn't in use, otherwise SetDisplayConfig's result.</summary>
    private static int Alone(string key)
    {
        if (!Query(2/*QDC_ONLY_ACTIVE_PATHS*/, out var paths, out var modes)) return -1;
        var found = paths.Where(p => Key(p.targetInfo.adapterId, p.targetInfo.id) == key).Take(1).ToArray();
        if (found.Length == 0) return -1;
        var used = new List<ModeInfo>();
        // Paths point into the mode array by index, so the kept modes are renumbered in the order
        // they're met. Source index 3 and target index 5 become 0 and 1. INVALID passes through
        // untouched.
        uint Remap(uint idx)
        {
            if (idx == INVALID || idx >= modes.Length) return idx;
            used.Add(modes[idx]);
            return (uint)(used.Count - 1);
        }
        var path = found[0];
        path.sourceInfo.modeInfoIdx = Remap(path.sourceInfo.modeInfoIdx);
        path.targetInfo.modeInfoIdx = Remap(path.targetInfo.modeInfoIdx);
        var kept = used.ToArray();
        for (var i = 0; i < kept.Length; i++)
        {
            // A source at 0,0 is the main display, so the one kept display becomes main.
            if (kept[i].infoType == 1/*SOURCE*/) { kept[i].x = 0; kept[i].y = 0; }
        }
        var result = SetDisplayConfig(1, [path], (uint)kept.Length, kept, SDC_APPLY | SDC_USE_SUPPLIED | SDC_ALLOW_CHANGES);
        Log.Info($"displays: one display only ({result})");
        return result;
    }

    /// <summary>Once Windows has settled, puts each monitor at the highest refresh rate it lists for the resolution
    /// it already has. Left alone while any display is off.</summary>
    private static void Fastest()
    {
        // Waits first so Windows has settled after the last change.
        Thread.Sleep(1500);
        try
        {
            if (List().Outputs.Any(o => !o.Active)) return;       // a display is turned off: that's Win+P's call
            var modes = DisplayModes.Read();
            foreach (var m in Bridge.Kit.Monitors.All())
            {
                if (!modes.TryGetValue(m.Name, out var cur) || cur.Width <= 0) continue;
                // hz[0] is taken as the highest, so Options must list rates highest first.
                var hz = DisplayModes.Options(m.Name).FirstOrDefault(o => o.Width == cur.Width && o.Height == cur.Height).Hz;
                // With no option at the current resolution, the target is the current rate, and
                // the check below skips it.
                var target = hz?.Count > 0 ? hz[0] : cur.Hz;
                if (target <= cur.Hz) continue;                   // fixes it upward, never downward
                var was = DisplayModes.SetMode(m.Name, cur.Width, cur.Height, target);
                Log.Info($"displays: {m.Name} to its highest refresh rate, {target} Hz (from {cur.Hz}){(was is null ? "" : ": " + was)}");
            }
        }
        catch (Exception e) { Log.Warn("displays: refresh rates: " + e.Message); }
    }

    public static bool Waiting => _before is not null;

    /// <summary>
    /// true drops the way back and leaves the displays as they are; false puts the saved layout
    /// back. With nothing waiting, both succeed.
    /// </summary>
    public static Outcome Keep(bool keep)
    {
        if (_before is not { } before) return new Outcome { Ok = true };
        // Cleared before the attempt, so a failed put-back isn't offered again.
        _before = null; DropPending();
        if (keep) { Log.Info("displays: one display kept"); return new Outcome { Ok = true }; }
        Busy = true;
        try
        {
            var result = SetDisplayConfig((uint)before.Paths.Length, before.Paths, (uint)before.Modes.Length, before.Modes, SDC_APPLY | SDC_ALLOW_CHANGES | SDC_USE_SUPPLIED);
            Log.Info($"displays: put back as they were ({result})");
            // When the saved layout is refused, turning every display on counts as success.
            if (result != 0 && EveryDisplay() != 0)
                return new Outcome { Ok = false, Error = "Windows couldn't put the displays back. Use Every display, or Win+P." };
            Fastest();
            return new Outcome { Ok = true };
        }
        finally { Busy = false; }
    }

    /// <summary>Turns every connected display on: each target that isn't in use gets a path of its own, from a
    /// source no other path uses, next to the paths already in use. When Windows doesn't take that, or the
    /// displays can't be read, Windows' own Extend is used instead. Returns SetDisplayConfig's result.</summary>
    private static int EveryDisplay(bool save = true)
    {
        if (!Query(2/*QDC_ONLY_ACTIVE_PATHS*/, out var paths, out var modes) || !Query(1/*QDC_ALL_PATHS*/, out var all, out _))
            return SetDisplayConfig(0, null, 0, null, SDC_APPLY | SDC_TOPOLOGY_EXTEND);
        var pick = new List<PathInfo>(paths);
        var targets = paths.Select(p => Key(p.targetInfo.adapterId, p.targetInfo.id)).ToHashSet();
        var sources = paths.Select(p => Key(p.sourceInfo.adapterId, p.sourceInfo.id)).ToHashSet();
        foreach (var candidate in all)            // every output that can work
        {
            var t = candidate;
            if (t.targetInfo.targetAvailable == 0) continue;
            var tk = Key(t.targetInfo.adapterId, t.targetInfo.id);
            var sk = Key(t.sourceInfo.adapterId, t.sourceInfo.id);
            // Each added path needs a source no other path uses, so the new display gets a desktop
            // of its own instead of sharing one. The all-paths list repeats each target once per
            // possible source; the first free pairing wins.
            if (targets.Contains(tk) || sources.Contains(sk)) continue;   // already in the path list, or its source is taken
            t.flags |= 1;                                                 // DISPLAYCONFIG_PATH_ACTIVE: turn it on
            // INVALID mode indexes leave the new path's modes for Windows to pick, which
            // SDC_ALLOW_CHANGES permits.
            t.sourceInfo.modeInfoIdx = INVALID; t.targetInfo.modeInfoIdx = INVALID;
            pick.Add(t); targets.Add(tk); sources.Add(sk);
        }
        // Nothing to add: 0 without calling Windows.
        if (pick.Count == paths.Length) return 0;          // nothing to add
        // Active paths keep their indexes into the same, unchanged mode array.
        var result = SetDisplayConfig((uint)pick.Count, pick.ToArray(), (uint)modes.Length, modes,
            SDC_APPLY | SDC_USE_SUPPLIED | SDC_ALLOW_CHANGES | (save ? SDC_SAVE : 0));
        if (result != 0)
        {
            Log.Warn($"displays: every display, by paths ({result}); Windows' Extend instead");
            result = SetDisplayConfig(0, null, 0, null, SDC_APPLY | SDC_TOPOLOGY_EXTEND);
        }
        return result;
    }

    /// <summary>
    /// Low and high parts of the adapter id, then the target or source id, in hex: low 0x1a2b, high
    /// 0, id 0x1100 gives "1a2b-0-1100".
    /// </summary>
    private static string Key(Luid a, uint id) => $"{a.low:x}-{a.high:x}-{id:x}";
    private static bool Same(Luid a, Luid b) => a.low == b.low && a.high == b.high;

    /// <summary>GetDisplayConfigBufferSizes and QueryDisplayConfig are separate calls, and a display can appear in
    /// between: the query then says its buffers are too small, so the sizes are asked for again, up to three
    /// times.</summary>
    private static bool Query(uint flags, out PathInfo[] paths, out ModeInfo[] modes)
    {
        paths = []; modes = [];
        // Error 122 means the sizes changed between the two calls. Any other error stops at once,
        // and three 122s in a row give false.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (GetDisplayConfigBufferSizes(flags, out uint np, out uint nm) != 0) return false;
            paths = new PathInfo[np]; modes = new ModeInfo[nm];
            var r = QueryDisplayConfig(flags, ref np, paths, ref nm, modes, 0);
            // Windows writes back how many entries it filled, so the arrays are trimmed to that.
            if (r != 122/*ERROR_INSUFFICIENT_BUFFER*/) { if (r != 0) return false; Array.Resize(ref paths, (int)np); Array.Resize(ref modes, (int)nm); return true; }
        }
        return false;
    }

    private static string? TargetName(Luid adapter, uint id)
    {
        // The size must be the whole struct, or DisplayConfigGetDeviceInfo refuses it.
        var n = new TargetDeviceName { header = new DeviceInfoHeader
        {
            type = 2 /*DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME*/,
            size = (uint)Marshal.SizeOf<TargetDeviceName>(), adapterId = adapter, id = id,
        } };
        return DisplayConfigGetDeviceInfo(ref n) != 0 || string.IsNullOrWhiteSpace(n.monitorFriendlyDeviceName) ? null : n.monitorFriendlyDeviceName;
    }

    /// <summary>
    /// Sequential layouts must match Windows' own records field for field for the arrays to
    /// marshal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct DeviceInfoHeader { public uint type, size; public Luid adapterId; public uint id; }
    [StructLayout(LayoutKind.Sequential)] private struct Luid { public uint low; public int high; }
    /// <summary>
    /// Only the fields read here are declared; Size = 64 keeps each array element as big as
    /// Windows' own mode record. x and y at 28 and 32 are the position of a source mode, so they
    /// mean something only when infoType is 1.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)] private struct ModeInfo
    { [FieldOffset(0)] public uint infoType; [FieldOffset(4)] public uint id; [FieldOffset(8)] public Luid adapterId;
      [FieldOffset(28)] public int x; [FieldOffset(32)] public int y; }
    [StructLayout(LayoutKind.Sequential)] private struct PathInfo { public PathSourceInfo sourceInfo; public PathTargetInfo targetInfo; public uint flags; }
    [StructLayout(LayoutKind.Sequential)] private struct PathSourceInfo { public Luid adapterId; public uint id, modeInfoIdx, statusFlags; }
    [StructLayout(LayoutKind.Sequential)] private struct PathTargetInfo
    { public Luid adapterId; public uint id, modeInfoIdx, outputTechnology, rotation, scaling, refreshNum, refreshDen, scanLineOrdering;
      public int targetAvailable; public uint statusFlags; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct TargetDeviceName
    { public DeviceInfoHeader header; public uint flags, outputTechnology; public ushort edidManufactureId, edidProductCodeId;
      public uint connectorInstance; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath; }
}
