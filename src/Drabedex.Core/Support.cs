using System.Text.Json;

namespace Drabedex.Core;

/// <summary>Times and counts as the screens and the log write them.</summary>
public static class Fmt
{
    /// <summary>Epoch seconds, from Clock.</summary>
    public static long Now => Clock.Unix;

    public static DateTime Local(long epoch) => DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;

    /// <summary>"1 document", "3 documents".</summary>
    public static string Count(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";
}

/// <summary>Objects kept as JSON text.</summary>
public static class Json
{
    public static string To(object value) => JsonSerializer.Serialize(value, value.GetType());

    /// <summary>Blank or missing text gives a new T: settings never saved, a document with no data.</summary>
    public static T From<T>(string text) where T : new() =>
        string.IsNullOrWhiteSpace(text) ? new T() : JsonSerializer.Deserialize<T>(text) ?? new T();
}

/// <summary>The log file in the data folder.</summary>
public static class Log
{
    /// <summary>Appends a dated line. Never throws: a log that cannot be written is not worth stopping for.</summary>
    public static void Write(string text)
    {
        try
        {
            Paths.EnsureDataDir();
            File.AppendAllText(Path.Combine(Paths.DataDir, "drabedex.log"), $"{Clock.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}

/// <summary>Where the data lives.</summary>
public static class Paths
{
    static readonly string Default = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Drabedex");

    public static string DataDir { get; private set; } = Default;

    public static string DbFile => Path.Combine(DataDir, "drabedex.db");

    /// <summary>Takes the command line: <c>--data FOLDER</c> keeps the data in that folder instead.</summary>
    public static void Init(string[] args)
    {
        int i = Array.IndexOf(args, "--data");
        DataDir = i >= 0 && i + 1 < args.Length ? Path.GetFullPath(args[i + 1]) : Default;
    }

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
