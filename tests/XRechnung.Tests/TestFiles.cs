/*
 * Test fixtures. TestFolder gives each test its own temporary directory, copies invoice fixtures
 * from Data next to the test binaries, and writes generated PDFs. Disposing it deletes the folder
 * recursively. TestFiles.Pdf builds a small PDF as ASCII text and records each object's byte
 * offset so that the xref table points at it.
 */
using System.Text;

namespace XRechnung.Tests;

/// <summary>Test data: the invoices under Data/ and small PDFs written here, in a temporary folder.</summary>
internal sealed class TestFolder : IDisposable
{
    public TestFolder() => Path = Directory.CreateTempSubdirectory("xrpe-test-").FullName;

    public string Path { get; }

    /// <summary>
    /// File only combines a path and creates nothing on disk.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>Copies one of the invoices under Data/ into the folder.</summary>
    public string CopyData(string name)
    {
        var target = File(name);
        // File.Copy without overwrite throws if the target already exists.
        System.IO.File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "Data", name), target);
        return target;
    }

    public string WritePdf(string name, int pages = 1, string trailerExtra = "", bool brokenXref = false)
    {
        var target = File(name);
        // The file name becomes the page label, so PDFs with different names have different bytes
        // and hashes.
        System.IO.File.WriteAllBytes(target, TestFiles.Pdf(pages, trailerExtra, brokenXref, name));
        return target;
    }

    public void Dispose() => Directory.Delete(Path, true);
}

internal static class TestFiles
{
    /// <summary>A minimal PDF with a classic xref table (or a wrong startxref); each page draws the label and its number.</summary>
    public static byte[] Pdf(int pages = 1, string trailerExtra = "", bool brokenXref = false, string label = "PDF")
    {
        // Object 1 is the catalog and object 2 the page tree. Page i is object 3+2i and its
        // content is object 4+2i, so two pages give kids 3 and 5 with contents 4 and 6.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{3 + 2 * i} 0 R")) + $"] /Count {pages} /MediaBox [0 0 595 842] >>",
        };
        for (var i = 0; i < pages; i++)
        {
            var content = $"BT 72 720 Td ({label} Seite {i + 1}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /Contents {4 + 2 * i} 0 R /Resources << >> >>");
            // ASCII encoding gives one byte per character, so the character count is a valid
            // stream /Length.
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }

        var text = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The offset is taken before the object is appended, and StringBuilder length equals
            // the byte offset for the same one-byte reason.
            offsets.Add(text.Length);
            text.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = text.Length;
        // The subsection starts at object 0 with objects+1 entries, the first being the free entry
        // with generation 65535.
        text.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            // Each entry is a 10-digit offset, a 5-digit generation, 'n', a space and a newline,
            // making 20 bytes as the PDF format requires.
            text.Append($"{offset:D10} 00000 n \n");
        }

        // trailerExtra goes inside the trailer dictionary. With brokenXref, startxref points at
        // offset 7 inside the header instead of at the xref table.
        text.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R {trailerExtra}>>\nstartxref\n{(brokenXref ? 7 : xref)}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(text.ToString());
    }
}
