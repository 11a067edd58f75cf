using System;
using System.IO;

namespace Bridge.Kit.Storage;

/// <summary>
/// Where Bridge keeps its own files.
/// </summary>
public static class Paths
{
    /// <summary>
    /// Bridge's per-user folder under local application data, created when missing.
    /// </summary>
    public static string Root => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "Bridge")).FullName;
}
