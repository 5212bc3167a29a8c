/*
 * Keeps the run history as a JSON Lines file, with one compactly serialized HistoryEntry per line.
 * Append adds a line under an instance lock and flushes it to disk. Reading parses the file line
 * by line, counts unparseable lines in LastSkippedLines and logs them. Prune reads under the same
 * lock, drops entries older than the retention threshold and rewrites the whole file, which also
 * discards corrupt lines. ExportCsv is static and independent of the file; it formats any entry
 * sequence as semicolon-separated CSV, escaping each cell through Quote.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using XRechnung.Core.Common;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Storage;

namespace XRechnung.PdfEmbedder.History;

/// <summary>
/// Append-only JSON-Lines history. Corrupt lines are skipped with a
/// warning instead of aborting a load or a new write.
/// </summary>
public sealed class HistoryStore
{
    private readonly string _path;
    private readonly IAppLogger _logger;
    /// <summary>
    /// One lock per instance serializes Append, ReadAll, Prune and Clear within the process. Two
    /// instances on the same path do not share it.
    /// </summary>
    private readonly Lock _lock = new();

    public HistoryStore(string path, IAppLogger logger)
    {
        _path = path;
        _logger = logger;
    }

    public string FilePath => _path;

    /// <summary>
    /// Set by every read, including the one inside Prune. It is 0 when the file does not exist.
    /// Clear leaves it unchanged.
    /// </summary>
    public int LastSkippedLines { get; private set; }

    public void Append(HistoryEntry entry)
    {
        // Serialization runs before the lock is taken, so only the file work happens under it.
        // Each entry is terminated by "\n".
        var line = JsonSerializer.Serialize(entry, JsonDefaults.Compact) + "\n";
        using var guard = _lock.EnterScope();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Append mode writes at the end of the file. FileShare.Read lets other handles read while
        // this one writes.
        using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
        var bytes = Encoding.UTF8.GetBytes(line);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>Reads all valid entries, oldest first.</summary>
    public IReadOnlyList<HistoryEntry> ReadAll()
    {
        using var guard = _lock.EnterScope();
        return ReadAllUnlocked();
    }

    /// <summary>
    /// Callers must already hold `_lock`. Prune relies on this to read and rewrite without an
    /// Append slipping in between.
    /// </summary>
    private List<HistoryEntry> ReadAllUnlocked()
    {
        var entries = new List<HistoryEntry>();
        var skipped = 0;

        if (!File.Exists(_path))
        {
            LastSkippedLines = 0;
            return entries;
        }

        // FileShare.ReadWrite allows reading while another handle has the file open for appending.
        using (var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank lines, such as a trailing newline, are ignored and not counted as skipped.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    // A line containing the JSON literal null deserializes to null and is counted
                    // as skipped. Only JsonException is caught, so I/O errors propagate.
                    var entry = JsonSerializer.Deserialize<HistoryEntry>(line, JsonDefaults.Compact);
                    if (entry != null)
                    {
                        entries.Add(entry);
                    }
                    else
                    {
                        skipped++;
                    }
                }
                catch (JsonException)
                {
                    skipped++;
                }
            }
        }

        LastSkippedLines = skipped;
        if (skipped > 0)
        {
            _logger.Warning($"Verlauf: {skipped} beschädigte Zeile(n) übersprungen.");
        }

        return entries;
    }

    /// <summary>Removes entries older than the retention period by rewriting the file atomically.</summary>
    public int Prune(int retentionDays, DateTimeOffset now)
    {
        // A non-positive retention returns before the lock is taken or the file is read.
        if (retentionDays <= 0)
        {
            return 0;
        }

        // With 30 days, the threshold is now minus 30 days. An entry stamped exactly at the
        // threshold is kept, because the comparison is >=.
        var threshold = now.AddDays(-retentionDays);
        using var guard = _lock.EnterScope();
        var all = ReadAllUnlocked();
        var kept = all.Where(e => e.Timestamp >= threshold).ToList();
        var removed = all.Count - kept.Count;

        // A rewrite also happens when nothing expired but corrupt lines were found, so those lines
        // are dropped. The return value counts only expired entries.
        if (removed > 0 || LastSkippedLines > 0)
        {
            Rewrite(kept);
        }

        return removed;
    }

    /// <summary>Deletes the whole history file.</summary>
    public void Clear()
    {
        using var guard = _lock.EnterScope();
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }

    private void Rewrite(IEnumerable<HistoryEntry> entries)
    {
        var builder = new StringBuilder();
        foreach (var entry in entries)
        {
            builder.Append(JsonSerializer.Serialize(entry, JsonDefaults.Compact)).Append('\n');
        }

        AtomicFile.WriteAllText(_path, builder.ToString());
    }

    /// <summary>Writes a CSV export with German headers, DE formatting and a BOM for Excel.</summary>
    public static void ExportCsv(IEnumerable<HistoryEntry> entries, string targetPath)
    {
        // German formatting applies throughout: DurationSeconds 2.25 is written as "2,3", and
        // dates as dd.MM.yyyy.
        var culture = CultureInfo.GetCultureInfo("de-DE");
        var builder = new StringBuilder();
        string[] headers =
        [
            "Datum", "Uhrzeit", "Benutzer", "Rechner", "Ursprungsdatei", "Rechnungsnummer",
            "Dokumentart", "Anzahl PDF", "PDF-Dateien", "PDF-Größe gesamt (Bytes)", "Ausgabedatei",
            "Ausgabepfad", "Ausgabegröße (Bytes)", "Ergebnis", "Testversion", "Validierung",
            "Löschstatus", "Fehler", "Warnungen", "Dauer (s)", "SHA-256 Eingabe", "SHA-256 Ausgabe",
        ];
        // Every header and cell is quoted, separated by ';', and each row ends with CRLF.
        builder.AppendJoin(';', headers.Select(Quote)).Append("\r\n");

        foreach (var entry in entries)
        {
            // Timestamps are shown in the local time zone of the machine doing the export.
            var local = entry.Timestamp.ToLocalTime();
            string[] cells =
            [
                local.ToString("dd.MM.yyyy", culture), local.ToString("HH:mm:ss", culture),
                entry.User, entry.Machine, entry.SourceFileName, entry.InvoiceNumber ?? string.Empty,
                entry.DocumentFormat ?? string.Empty, entry.Attachments.Count.ToString(culture),
                string.Join(" | ", entry.Attachments.Select(a => a.FileName + " (" + ByteSize.Format(a.Size) + ")")),
                entry.TotalPdfBytes.ToString(culture), entry.OutputFileName ?? string.Empty,
                entry.OutputDirectory ?? string.Empty, entry.OutputSize?.ToString(culture) ?? string.Empty,
                HistoryEntry.ResultDisplayName(entry.Result), entry.TrialVersion ? "Ja (Wasserzeichen)" : "Nein",
                entry.ValidationSummary ?? string.Empty,
                HistoryEntry.DeletionDisplayName(entry.Deletion)
                    + (string.IsNullOrEmpty(entry.DeletionDetails) ? string.Empty : " – " + entry.DeletionDetails),
                string.Join(" | ", entry.Errors), string.Join(" | ", entry.Warnings),
                entry.DurationSeconds.ToString("0.0", culture), entry.SourceSha256 ?? string.Empty,
                entry.OutputSha256 ?? string.Empty,
            ];
            builder.AppendJoin(';', cells.Select(Quote)).Append("\r\n");
        }

        // The UTF-8 encoding is created with the byte order mark enabled.
        AtomicFile.WriteAllText(targetPath, builder.ToString(), false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>
    /// CR and LF become spaces, so each record stays on one line. A cell starting with =, +, -, @
    /// or a tab gets a leading apostrophe unless it parses as a number: "=SUM(A1)" becomes
    /// "'=SUM(A1)", while "-12.5" is unchanged. Inner quotes are doubled, and an empty value yields
    /// "".
    /// </summary>
    internal static string Quote(string value)
    {
        var safe = value.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
        if (safe.Length > 0 && "=+-@\t".Contains(safe[0], StringComparison.Ordinal) && !IsNumber(safe))
        {
            safe = "'" + safe;
        }

        return "\"" + safe.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Parsing uses the invariant culture with NumberStyles.Number, which allows a leading sign, a
    /// '.' decimal point, thousands separators and surrounding whitespace.
    /// </summary>
    private static bool IsNumber(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
}
