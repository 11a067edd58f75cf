using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bridge.Kit.Ipc;

/// <summary>
/// How calls and answers are written on the wire.
/// </summary>
public static class Rpc
{
    /// <summary>
    /// Null fields are left out of answers.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
