using System;

namespace Bridge.Kit.Storage;

/// <summary>
/// One line a message on standard error; standard output is the panel's.
/// </summary>
public static class Log
{
    public static void Info(string message) => Write("info", message);
    public static void Warn(string message) => Write("warn", message);
    public static void Error(string message, Exception e) => Write("error", $"{message}: {e.GetType().Name}: {e.Message}");

    private static void Write(string level, string message) =>
        Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {message.ReplaceLineEndings(" ")}");
}
