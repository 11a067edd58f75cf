using System;

namespace Bridge.Kit.Ipc;

/// <summary>
/// An error whose message is shown to the user as it stands.
/// </summary>
public sealed class Plain(string message) : Exception(message);
