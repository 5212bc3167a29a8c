using XRechnung.Core.Common;
using XRechnung.Core.FileOperations;
using XRechnung.Core.XmlProcessing;

namespace XRechnung.Core.AttachmentHandling;

/// <summary>Eine geprüfte PDF-Datei mit ihrem Einbettungsnamen und der optionalen Beschreibung.</summary>
public sealed record AttachmentDraft(AttachmentSource Source, string FileName, string? Description);

/// <summary>
/// Plant die Einbettung: vergibt Dokumentkennungen, die gegen die vorhandenen Dokumentreferenzen
/// und untereinander eindeutig sind, und übernimmt Dateinamen und Beschreibungen.
/// </summary>
public static class AttachmentPlanner
{
    public static IReadOnlyList<PlannedAttachment> Plan(InvoiceAnalysis invoice, IReadOnlyList<AttachmentDraft> drafts)
    {
        if (drafts.Count == 0)
        {
            throw new XRechnungException("PLAN-NO-ATTACHMENTS", "Bitte mindestens eine geprüfte PDF-Datei hinzufügen.");
        }

        // IDs are compared trimmed and ignoring case, as the ADR-ID-UNIQUE check does.
        var takenIds = new HashSet<string>(
            invoice.DocumentReferences.Where(r => !string.IsNullOrWhiteSpace(r.Id)).Select(r => r.Id!.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var takenNames = new HashSet<string>(
            invoice.DocumentReferences.Where(r => r.FileName != null).Select(r => r.FileName!),
            StringComparer.OrdinalIgnoreCase);

        var planned = new List<PlannedAttachment>(drafts.Count);
        int number = 0;
        foreach (AttachmentDraft draft in drafts)
        {
            if (AttachmentFileNames.Validate(draft.FileName) is { } problem)
            {
                throw new XRechnungException("PLAN-FILE-NAME", $"Der Dateiname „{draft.FileName}“ ist für die Einbettung ungeeignet: {problem}");
            }

            if (!takenNames.Add(draft.FileName))
            {
                throw new XRechnungException("PLAN-FILE-NAME-TAKEN",
                    $"Der Dateiname „{draft.FileName}“ ist in der Rechnung bereits vergeben (BR-DE-22). Bitte die Anhänge neu hinzufügen.");
            }

            string id;
            do
            {
                id = "Anlage-" + ++number;
            }
            while (!takenIds.Add(id));

            // A blank description is left out of the output; the output check expects null then.
            planned.Add(new PlannedAttachment(draft.Source, id, draft.FileName, string.IsNullOrWhiteSpace(draft.Description) ? null : draft.Description));
        }

        return planned;
    }
}

/// <summary>Einbettungsnamen der PDF-Dateien.</summary>
public static class AttachmentFileNames
{
    private const string Extension = ".pdf";

    /// <summary>Dateiname der Quelldatei, bei Bedarf um „.pdf“ ergänzt.</summary>
    public static string FromSourcePath(string sourcePath)
    {
        string name = Path.GetFileName(sourcePath).Trim();
        return name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) ? name : name + Extension;
    }

    /// <summary>Der Name selbst oder die erste freie Variante „Name (2).pdf“ … (Vergleich wie im übergebenen Satz).</summary>
    public static string MakeUnique(string name, ISet<string> taken)
    {
        string stem = Path.GetFileNameWithoutExtension(name);
        string extension = Path.GetExtension(name);
        string candidate = name;
        for (int number = 2; taken.Contains(candidate); number++)
        {
            candidate = $"{stem} ({number}){extension}";
        }

        return candidate;
    }

    /// <summary>Grund, warum der Name nicht eingebettet werden kann, sonst <c>null</c>.</summary>
    public static string? Validate(string fileName) => PathRules.ValidateFileName(fileName, Extension);
}
