using System;
using System.Collections.Generic;
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Kit;

/// <summary>
/// Runs a back end for the panel: one JSON call a line on standard input, one answer a line on
/// standard output, and nothing else on it.
/// </summary>
public static class AppHost
{
    /// <summary>
    /// Answers the panel's calls one after another until standard input ends, then returns 0.
    /// </summary>
    public static int Run(string[] args, Func<IBackEnd> create)
    {
        var backEnd = create();
        var gate = new object();
        void Send(Dictionary<string, object?> message)
        {
            var line = JsonSerializer.Serialize(message, Rpc.Json);
            lock (gate) Console.Out.WriteLine(line);
        }
        backEnd.Notify += (name, value) => Send(new() { ["method"] = name, ["params"] = value });

        while (Console.In.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var answer = new Dictionary<string, object?>();
            try
            {
                using var call = JsonDocument.Parse(line);
                var root = call.RootElement;
                if (root.TryGetProperty("id", out var id)) answer["id"] = id.Clone();
                JsonElement? param = root.TryGetProperty("params", out var p) ? p.Clone() : null;
                answer["result"] = backEnd.Call(root.GetProperty("method").GetString()!, param).GetAwaiter().GetResult();
            }
            catch (Plain e) { answer["error"] = e.Message; }
            catch (Exception e)
            {
                // Only a Plain message is for the user; the rest goes to the log.
                Log.Error("a call from the panel", e);
                answer["error"] = "Something went wrong.";
            }
            Send(answer);
        }
        return 0;
    }
}
