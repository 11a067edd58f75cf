/*
 * Drives each display call through the program as the panel would, with the display layout kept in
 * a text file in a fresh folder per test. Each layout line is a name, two 1/0 flags for connected
 * and on, a position, the current mode and the listed modes. "displays.only" changes that file;
 * "displays.keep" with false writes back the saved layout, and "displays.waiting" reports whether
 * a saved layout is pending. The saved layout sits in its own file, which survives a restart.
 */
namespace Bridge.MultiDisplays.Tests;

/// <summary>
/// Each job through the program, on the stand-in's displays: three connected, one of them off and
/// one without a name, and one not connected.
/// </summary>
public sealed class DisplaysTests : IDisposable
{
    private const string Layout = """
        Left|1|1|0,0|2560x1440@60|2560x1440@144 2560x1440@60 1920x1080@240
        |1|1|2560,0|1920x1080@60|1920x1080@75 1920x1080@60
        Side|1|0|0,0|1920x1080@60|1920x1080@60
        Gone|0|0|0,0|1280x720@60|1280x720@60

        """;
    private const string Ok = """{"ok":true}""", Waiting = """{"waiting":true}""", NotWaiting = """{"waiting":false}""";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and layout, and
    /// Dispose removes them.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private string Displays => Path.Combine(_folder, "displays.txt");
    /// <summary>
    /// Sits under "Bridge" in the folder because Panel points XDG_DATA_HOME there, which .NET uses
    /// for local application data.
    /// </summary>
    private string WayBack => Path.Combine(_folder, "Bridge", "displays-before.bin");

    public DisplaysTests() => File.WriteAllText(Displays, Layout);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void AnswersWhatItDoesNotKnow()
    {
        using var panel = new Panel(_folder);
        Assert.Equal("That isn't something Bridge Multi-displays does.", panel.Error("displays.hide"));
        // A number where a string key is expected throws something other than Plain, so AppHost
        // hides the message.
        Assert.Equal("Something went wrong.", panel.Error("displays.only", new { key = 5 }));
        Assert.Equal(NotWaiting, panel.Result("displays.waiting"));
    }

    [Fact]
    public void ListsTheConnectedDisplays()
    {
        using var panel = new Panel(_folder);
        Assert.Equal("""{"outputs":[{"key":"7a31-0-1","name":"Left","active":true,"main":true},"""
            + """{"key":"7a31-0-2","name":"Display 2","active":true},{"key":"7a31-0-3","name":"Side","active":false}]}""",
            panel.Result("displays.outputs"));
    }

    [Fact]
    public void KeepsOneDisplayThenPutsTheLayoutBackOrKeepsIt()
    {
        using var panel = new Panel(_folder);
        Assert.Equal(Ok, panel.Result("displays.only", new { key = "7a31-0-2" }));
        // With only one display on, that display is also the main one, hence the star.
        Assert.Equal("Display 2*", panel.Active());
        Assert.Equal(Waiting, panel.Result("displays.waiting"));
        Assert.Equal(Ok, panel.Result("displays.keep", new { keep = false }));
        Assert.Equal(Layout, File.ReadAllText(Displays));
        Assert.Equal(NotWaiting, panel.Result("displays.waiting"));

        panel.Result("displays.only", new { key = "7a31-0-2" });
        Assert.Equal(Ok, panel.Result("displays.keep", new { keep = true }));
        Assert.Equal("Display 2*", panel.Active());
        Assert.Equal(NotWaiting, panel.Result("displays.waiting"));
    }

    [Fact]
    public void TurnsOnTheDisplayThatIsOffAlone()
    {
        using var panel = new Panel(_folder);
        Assert.Equal(Ok, panel.Result("displays.only", new { key = "7a31-0-3" }));
        Assert.Equal("Side*", panel.Active());
    }

    [Fact]
    public void TurnsEveryDisplayOnAtItsHighestRate()
    {
        using var panel = new Panel(_folder);
        Assert.Equal(Ok, panel.Result("displays.only"));
        Assert.Equal("Left*,Display 2,Side", panel.Active());
        Assert.Equal(NotWaiting, panel.Result("displays.waiting"));
        // Each connected display takes its highest listed rate: Left 144, the unnamed one 75, Side
        // 60. Gone is not connected, so its line stays at 60.
        Assert.Equal(["2560x1440@144", "1920x1080@75", "1920x1080@60", "1280x720@60"],
            File.ReadAllLines(Displays).Select(line => line.Split('|')[4]));
    }

    [Fact]
    public void RefusesADisplayThatIsNotConnected()
    {
        using var panel = new Panel(_folder);
        // A key nobody has comes back as a result with ok false, not as an error. The apostrophe
        // is escaped by System.Text.Json's default encoder.
        Assert.Equal("""{"ok":false,"error":"That display isn\u0027t connected."}""", panel.Result("displays.only", new { key = "7a31-0-9" }));
        Assert.Equal(Layout, File.ReadAllText(Displays));
        Assert.Equal(NotWaiting, panel.Result("displays.waiting"));
    }

    [Fact]
    public void PutsBackAfterARestartWithinTwoMinutes()
    {
        // Closing the first program while it still waits leaves the saved-layout file behind for
        // the next start.
        using (var panel = new Panel(_folder)) panel.Result("displays.only", new { key = "7a31-0-2" });
        var wayBack = File.ReadAllBytes(WayBack);
        using (var panel = new Panel(_folder))
        {
            Assert.Equal(Waiting, panel.Result("displays.waiting"));
            Assert.Equal(Ok, panel.Result("displays.keep", new { keep = false }));
            Assert.Equal(Layout, File.ReadAllText(Displays));
        }

        // The file's first eight bytes are made three minutes old, so the next start drops the
        // file instead of offering to put the layout back.
        BitConverter.GetBytes(DateTime.UtcNow.AddMinutes(-3).Ticks).CopyTo(wayBack, 0);
        File.WriteAllBytes(WayBack, wayBack);
        using (var panel = new Panel(_folder)) Assert.Equal(NotWaiting, panel.Result("displays.waiting"));
        Assert.False(File.Exists(WayBack));
    }
}
