using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bridge.MultiDisplays.Tests;

/// <summary>
/// The program started as the panel starts it, with a data folder of its own and the stand-in's
/// displays file in it: one call a line in, one answer a line out.
/// </summary>
internal sealed class Panel : IDisposable
{
    private readonly Process _program;
    private int _id;

    public Panel(string folder)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Bridge.MultiDisplays.dll")])
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["XDG_DATA_HOME"] = folder;
        start.Environment["USER32_DISPLAYS"] = Path.Combine(folder, "displays.txt");
        _program = Process.Start(start)!;
    }

    /// <summary>The answer's result as JSON.</summary>
    public string Result(string method, object? param = null) => Call(method, param)["result"]!.ToJsonString();

    public string? Error(string method, object? param = null) => (string?)Call(method, param)["error"];

    /// <summary>The names of the displays that are on, the main one marked with a star.</summary>
    public string Active() => string.Join(",", Call("displays.outputs")["result"]!["outputs"]!.AsArray()
        .Where(o => (bool)o!["active"]!).Select(o => (string)o!["name"]! + (o!["main"] is null ? "" : "*")));

    private JsonNode Call(string method, object? param = null)
    {
        _program.StandardInput.WriteLine(JsonSerializer.Serialize(new { id = ++_id, method, @params = param }));
        var answer = JsonNode.Parse(_program.StandardOutput.ReadLine()!)!;
        Assert.Equal(_id, (int)answer["id"]!);
        return answer;
    }

    public void Dispose()
    {
        _program.StandardInput.Close();
        _program.WaitForExit();
    }
}
