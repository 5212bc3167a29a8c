using System.Text;

namespace XRechnung.Core.AttachmentHandling;

/// <summary>Schätzt die Größe der neuen XRechnung vor dem Einbetten.</summary>
public static class OutputSizeEstimator
{
    /// <summary>Elemente, Attribute und Einrückung einer Dokumentreferenz ohne die variablen Texte.</summary>
    private const int ReferenceOverheadBytes = 512;

    /// <summary>Rechnungsgröße plus je Anhang Base64-Größe (4 × ⌈n / 3⌉), Dateiname, Beschreibung und XML-Rahmen.</summary>
    public static long EstimateOutputBytes(long invoiceBytes, IEnumerable<(long Length, string FileName, string? Description)> attachments)
    {
        long total = invoiceBytes;
        foreach (var (length, fileName, description) in attachments)
        {
            total += 4 * ((length + 2) / 3)
                     + Encoding.UTF8.GetByteCount(fileName)
                     + Encoding.UTF8.GetByteCount(description ?? string.Empty)
                     + ReferenceOverheadBytes;
        }

        return total;
    }
}
