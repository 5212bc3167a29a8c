/*
 * Turns any exception into a UserFacingError for display, with a title built from the operation, a
 * German message naming the affected file, technical details and an error code. Domain exceptions
 * keep their own message, details and code, and cancellation gets a fixed notice. File-system
 * exceptions are sorted by type. An IOException is further sorted by its Win32 HRESULT into
 * locked-file, disk-full or generic I/O cases. Anything else falls back to the full exception
 * text.
 */
using System.Security;
using XRechnung.Core.Common;

namespace XRechnung.Core.FileOperations;

/// <summary>Fehler in der Form, in der er dem Anwender gezeigt wird.</summary>
public sealed record UserFacingError(string Title, string Message, string? TechnicalDetails, string? ErrorCode);

/// <summary>Übersetzt Ausnahmen in deutsche Fehlermeldungen für den Anwender.</summary>
public static class FileErrorTranslator
{
    public static UserFacingError Translate(Exception exception, string? path, string? operation)
    {
        string title = operation is null ? "Fehler" : operation + " fehlgeschlagen";
        // Only the type name and message are kept here; the unexpected case uses
        // exception.ToString() instead, which includes the stack trace.
        string technical = exception.GetType().Name + ": " + exception.Message;
        // A FileNotFoundException carrying its own FileName takes precedence over the passed path.
        // For example, path null and FileName "a.pdf" gives „a.pdf“, and with neither present the
        // message says „die Datei“.
        string file = exception is FileNotFoundException { FileName: { } missing } ? missing : path ?? string.Empty;
        string subject = file.Length > 0 ? $"„{file}“" : "die Datei";

        // Arm order matters: FileNotFoundException, DirectoryNotFoundException and
        // PathTooLongException derive from IOException, so they must precede the IOException arms.
        return exception switch
        {
            XRechnungException x => new UserFacingError(title, x.UserMessage, x.TechnicalDetails, x.ErrorCode),
            OperationCanceledException => new UserFacingError(
                "Abgebrochen", "Der Vorgang wurde abgebrochen. Es wurde nichts gespeichert.", null, "CANCELLED"),
            FileNotFoundException or DirectoryNotFoundException => new UserFacingError(
                title, $"Die Datei bzw. der Ordner {subject} wurde nicht gefunden.", technical, "FILE-NOT-FOUND"),
            UnauthorizedAccessException or SecurityException => new UserFacingError(
                title, $"Kein Zugriff auf {subject}. Bitte die Berechtigungen prüfen oder einen anderen Ort wählen.", technical, "ACCESS-DENIED"),
            PathTooLongException => new UserFacingError(
                title, $"Der Pfad {subject} ist zu lang. Bitte einen kürzeren Ordner oder Dateinamen wählen.", technical, "PATH-TOO-LONG"),
            IOException io when IsWin32(io, 0x20) || IsWin32(io, 0x21) => new UserFacingError(
                title, $"Auf {subject} kann nicht zugegriffen werden, weil sie von einem anderen Programm verwendet wird.", technical, "FILE-LOCKED"),
            IOException io when IsWin32(io, 0x70) || IsWin32(io, 0x27) => new UserFacingError(
                title, "Auf dem Datenträger ist nicht genügend Speicherplatz frei.", technical, "DISK-FULL"),
            IOException => new UserFacingError(
                title, $"Beim Zugriff auf {subject} ist ein Ein-/Ausgabefehler aufgetreten.", technical, "IO-ERROR"),
            _ => new UserFacingError(
                title, "Ein unerwarteter Fehler ist aufgetreten.", exception.ToString(), "UNEXPECTED"),
        };
    }

    /// <summary>Win32-Fehlercodes kommen nur unter Windows als HRESULT <c>0x8007xxxx</c> an.</summary>
    private static bool IsWin32(IOException exception, int code) => exception.HResult == unchecked((int)0x80070000) + code;
}
