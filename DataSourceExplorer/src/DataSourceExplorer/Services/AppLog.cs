using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DataSourceExplorer.Services;

/// <summary>
/// The application log: one line per entry, appended to a daily file under the user's local
/// application data and kept in <see cref="InMemoryLogStore"/> for the log window. Messages take
/// their arguments by position, whether the holes are written {0} or {Name}; arguments without a
/// hole are appended.
/// </summary>
public static class AppLog
{
    private static readonly object Sync = new();
    private static readonly Regex Hole = new(@"\{[^{}]+\}", RegexOptions.Compiled);

    public static string LogFilePath { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataSourceExplorer", "logs",
        "dse-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

    public static void Initialize(string appVersion)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
        Write("INFO", "App", "Started version {0}", [appVersion]);
    }

    public static void Trace(string category, string format, params object?[] args) => Write("TRACE", category, format, args);

    public static void Info(string category, string format, params object?[] args) => Write("INFO", category, format, args);

    public static void Warn(string category, string format, params object?[] args) => Write("WARN", category, format, args);

    public static void Error(string category, Exception exception, string? format = null, params object?[] args) =>
        Write("ERROR", category, (format ?? exception.Message) + " | " + exception.GetType().Name + ": " + exception.Message, args);

    private static void Write(string level, string category, string format, object?[] args)
    {
        var next = 0;
        var message = Hole.Replace(format, match => next < args.Length ? Convert.ToString(args[next++], CultureInfo.InvariantCulture) ?? string.Empty : match.Value);
        if (next < args.Length) message += " " + string.Join(" ", args.Skip(next));
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {category}: {message}";
        InMemoryLogStore.Instance.Add(line);
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
            // A log file that cannot be written never stops the application; the entry stays in memory.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
