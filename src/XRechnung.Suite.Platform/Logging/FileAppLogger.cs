using System.Globalization;

namespace XRechnung.Suite.Logging;

/// <summary>Stufe eines Protokolleintrags.</summary>
public enum LogLevel
{
    Info,
    Warning,
    Error
}

/// <summary>Anwendungsprotokoll.</summary>
public interface IAppLogger
{
    void Log(LogLevel level, string message, Exception? exception = null);

    void Info(string message) => Log(LogLevel.Info, message);

    void Warning(string message, Exception? exception = null) => Log(LogLevel.Warning, message, exception);

    void Error(string message, Exception? exception) => Log(LogLevel.Error, message, exception);
}

/// <summary>Hängt Zeilen mit Zeitstempel an eine Protokolldatei an; Schreibfehler werden ignoriert.</summary>
public sealed class FileAppLogger(string logFile) : IAppLogger
{
    private readonly Lock _lock = new();

    public void Log(LogLevel level, string message, Exception? exception = null)
    {
        var line = $"{DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)} [{level}] {message}";
        if (exception is not null)
        {
            line += " | " + exception.GetType().Name + ": " + exception.Message;
        }

        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile))!);
                File.AppendAllText(logFile, line + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log that cannot be written must not stop the program.
        }
    }
}
