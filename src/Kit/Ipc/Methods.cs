namespace Bridge.Kit.Ipc;

/// <summary>
/// The base of each program's list of call names.
/// </summary>
public class Methods
{
    protected Methods() { }
}
