using System;
using Bridge.Kit;
using Bridge.Kit.Packages;

namespace Bridge.MultiDisplays;

/// <summary>
/// Starts the back end that keeps one monitor on.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Keeps the main thread single-threaded apartment, as the desktop host requires.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) =>
        AppHost.Run(args, () => new BackEnd());
}
