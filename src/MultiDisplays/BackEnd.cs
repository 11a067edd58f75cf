/*
 * Routes each front-end call by its method name to DisplayTopology, first turning any JSON object
 * parameter into the matching contract type. The list, only and keep calls run on the thread pool
 * and are awaited, while the waiting flag is wrapped and returned directly. Any other name throws
 * Plain.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Bridge.Desktop;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.MultiDisplays.Contracts;

namespace Bridge.MultiDisplays;

/// <summary>
/// All the calls the front end can make.
/// </summary>
internal sealed class BackEnd : IBackEnd
{
    public event Action<string, object?>? Notify;

    public BackEnd()
    {
        // Runs once for each instance, before any Call can reach it.
        DisplayTopology.LoadPending();
    }

    public async Task<object?> Call(string method, JsonElement? param)
    {
        switch (method)
        {
            case Methods.DisplaysOutputs:
                return await Task.Run(DisplayTopology.List);

            case Methods.DisplaysOnly:
            {
                var only = Read<DisplayOnly>(param);
                return await Task.Run(() => DisplayTopology.Only(only.Key));
            }

            case Methods.DisplaysKeep:
            {
                var keep = Read<DisplayKeep>(param);
                return await Task.Run(() => DisplayTopology.Keep(keep.Keep));
            }

            case Methods.DisplaysWaiting:
                return new DisplayWaiting { Waiting = DisplayTopology.Waiting };

            default:
                throw new Plain("That isn't something Bridge Multi-displays does.");
        }
    }

    /// <summary>
    /// A missing parameter, a non-object JSON value or a JSON null all give new T(), so Key may be
    /// null and Keep false.
    /// </summary>
    private static T Read<T>(JsonElement? param) where T : class, new() =>
        param is { ValueKind: JsonValueKind.Object } json
            ? JsonSerializer.Deserialize<T>(json, Rpc.Json) ?? new T()
            : new T();
}
