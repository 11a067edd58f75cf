/*
 * Holds the method names BackEnd switches on; the private constructor stops instances, so the
 * names are used only as constants.
 */
using Bridge.Kit.Ipc;

namespace Bridge.MultiDisplays;

/// <summary>
/// The calls Bridge Multi-displays answers.
/// </summary>
public sealed class Methods : Bridge.Kit.Ipc.Methods
{
    public const string DisplaysOutputs = "displays.outputs";
    public const string DisplaysOnly    = "displays.only";
    public const string DisplaysKeep    = "displays.keep";
    public const string DisplaysWaiting = "displays.waiting";

    private Methods() { }
}
