using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridge.MultiDisplays.Contracts;

/// <summary>
/// Every monitor as it's laid out right now.
/// </summary>
public sealed class DisplayOutputs
{
    [JsonPropertyName("outputs")]
    public List<DisplayOutput> Outputs { get; set; } = new List<DisplayOutput>();
}

/// <summary>
/// Which screen to keep on.
/// </summary>
public sealed class DisplayOnly
{
    /// <summary>
    /// Compared against DisplayOutput.Key. Without a value in the body, it stays null.
    /// </summary>
    [JsonPropertyName("key")] public string? Key { get; set; }
}

/// <summary>
/// Whether it stays off past Bridge.
/// </summary>
public sealed class DisplayKeep
{
    /// <summary>
    /// Without a value in the body, it is false, so screens only stay off past Bridge when asked.
    /// </summary>
    [JsonPropertyName("keep")] public bool Keep { get; set; }
}

/// <summary>
/// Every screen there is, so the panel can tell them apart.
/// </summary>
public sealed class DisplaysList
{
    [JsonPropertyName("displays")] public List<DisplayInfo> Displays { get; set; } = new List<DisplayInfo>();
}

/// <summary>
/// One screen. `name` is what the system calls it, and the other fields say
/// how big and how fast it is.
/// </summary>
public sealed class DisplayInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";

    /// <summary>The name as it reads, where there is one.</summary>
    [JsonPropertyName("label")] public string Label { get; set; } = "";

    /// <summary>
    /// Size as laid out, which with scaling can differ from the pixel size below.
    /// </summary>
    [JsonPropertyName("width")]   public double Width { get; set; }
    [JsonPropertyName("height")]  public double Height { get; set; }
    /// <summary>
    /// The nullable fields are left out of the answer when unknown, rather than sent as false or
    /// zero.
    /// </summary>
    [JsonPropertyName("primary")] public bool? Primary { get; set; }

    [JsonPropertyName("current")] public bool? Current { get; set; }
    [JsonPropertyName("monitor")]     public string? Monitor { get; set; }
    [JsonPropertyName("pixelWidth")]  public double? PixelWidth { get; set; }
    [JsonPropertyName("pixelHeight")] public double? PixelHeight { get; set; }
    [JsonPropertyName("hz")]          public double? Hz { get; set; }
    [JsonPropertyName("scale")]       public double? Scale { get; set; }

    /// <summary>
    /// Whether this screen can show HDR at all. Absent when it can't be told.
    /// </summary>
    [JsonPropertyName("hdrSupported")] public bool? HdrSupported { get; set; }

    /// <summary>Whether HDR is on right now.</summary>
    [JsonPropertyName("hdr")] public bool? Hdr { get; set; }

    /// <summary>
    /// Null when the modes or scales couldn't be read, as opposed to an empty list.
    /// </summary>
    [JsonPropertyName("modes")]  public List<DisplayResolution>? Modes { get; set; }
    [JsonPropertyName("scales")] public List<double>? Scales { get; set; }
}

/// <summary>
/// Anything about a screen left out stays as it is.
/// </summary>
public sealed class DisplayChange
{
    /// <summary>
    /// Picks the screen by its system name; null fields after it leave that setting unchanged.
    /// </summary>
    [JsonPropertyName("name")]  public string Name { get; set; } = "";
    [JsonPropertyName("width")] public double? Width { get; set; }
    [JsonPropertyName("height")]public double? Height { get; set; }
    [JsonPropertyName("hz")]    public double? Hz { get; set; }

    /// <summary>
    /// Whether to run this screen in HDR. Left out keeps it as it is.
    /// </summary>
    [JsonPropertyName("hdr")]   public bool? Hdr { get; set; }
    [JsonPropertyName("scale")] public double? Scale { get; set; }
}

/// <summary>
/// Whether a switch-off is still waiting to be put back.
/// </summary>
public sealed class DisplayWaiting
{
    /// <summary>
    /// True while a screen switched off by Only still has to be turned back on.
    /// </summary>
    [JsonPropertyName("waiting")] public bool Waiting { get; set; }
}

/// <summary>
/// Whether a change went through, and why not when it didn't.
/// </summary>
public sealed class Outcome
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }

    /// <summary>Left out when it went through.</summary>
    [JsonPropertyName("error")] public string? Error { get; set; }
}

/// <summary>
/// One connected screen. `key` is what DisplayOnly takes to keep it on.
/// </summary>
public sealed class DisplayOutput
{
    [JsonPropertyName("key")]    public string Key { get; set; } = "";
    [JsonPropertyName("name")]   public string Name { get; set; } = "";
    [JsonPropertyName("active")] public bool Active { get; set; }

    /// <summary>Only there for the screen at the origin, left out for the others.</summary>
    [JsonPropertyName("main")]   public bool? Main { get; set; }
}

/// <summary>
/// One resolution a screen lists, with its refresh rates, highest first.
/// </summary>
public sealed class DisplayResolution
{
    [JsonPropertyName("width")]  public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
    [JsonPropertyName("hz")]     public List<int> Hz { get; set; } = new List<int>();
}
