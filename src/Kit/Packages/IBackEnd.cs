using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace Bridge.Kit.Packages;

/// <summary>
/// What AppHost runs: the calls one program answers, and what it tells the panel unasked.
/// </summary>
public interface IBackEnd
{
    /// <summary>Goes to the panel as {"method": name, "params": value}.</summary>
    event Action<string, object?>? Notify;

    /// <summary>Answers one named call; its result goes back to the panel as it is.</summary>
    Task<object?> Call(string method, JsonElement? param);
}
