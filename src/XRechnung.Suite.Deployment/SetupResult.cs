using System.IO;
using System.Text.Json;

namespace XRechnung.Suite.Deployment;

/// <summary>
/// Result of a quiet or elevated setup process, passed to the starting process as a JSON file,
/// since the exit code alone carries no text.
/// </summary>
public sealed record SetupResult(bool Success, string Message, string? InstalledPath = null)
{
    public void Write(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this));

    /// <summary>The result, or null for a missing, unreadable or incomplete file; never throws.</summary>
    public static SetupResult? TryRead(string path)
    {
        try
        {
            var result = File.Exists(path) ? JsonSerializer.Deserialize<SetupResult>(File.ReadAllText(path)) : null;
            return result?.Message is null ? null : result;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }
}
