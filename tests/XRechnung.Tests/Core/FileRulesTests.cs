/*
 * Tests HashingReadStream, which hashes every byte read while keeping only a fixed prefix, and the
 * PathRules checks for output names, input paths, unique output paths and path equality.
 */
using System.Security.Cryptography;
using XRechnung.Core.FileOperations;

namespace XRechnung.Tests.Core;

public sealed class FileRulesTests
{
    [Fact]
    public void Hashing_stream_keeps_only_the_prefix_and_hashes_the_whole_stream_after_draining()
    {
        // 200,000 bytes is far more than the 16-byte prefix and the 20 bytes read first.
        var data = RandomNumberGenerator.GetBytes(200_000);
        var inner = new MemoryStream(data);
        using (var stream = new HashingReadStream(inner, 16))
        {
            var buffer = new byte[10];
            stream.ReadExactly(buffer);
            stream.ReadExactly(buffer);

            // After 20 bytes have been read, Prefix holds only the first 16, while the hash so far
            // covers all 20.
            Assert.Equal(data[..16], stream.Prefix.ToArray());
            Assert.Equal(Convert.ToHexString(SHA256.HashData(data[..20])), stream.GetHashHex());

            // Draining reads the rest, so BytesRead and the hash then cover the whole stream.
            stream.DrainToEnd(CancellationToken.None);

            Assert.Equal(data.Length, stream.BytesRead);
            Assert.Equal(Convert.ToHexString(SHA256.HashData(data)), stream.GetHashHex());
        }

        // Disposing the wrapper must leave the inner stream open.
        Assert.True(inner.CanRead);
    }

    [Theory]
    [InlineData("rechnung.xml", null)]
    [InlineData("RECHNUNG.XML", null)]
    [InlineData("", "Bitte")]
    [InlineData("re:chnung.xml", "unzulässige Zeichen")]
    [InlineData("rechnung.xml.", "Punkt")]
    [InlineData("CON.xml", "reserviert")]
    [InlineData("rechnung.pdf", "„.xml“")]
    [InlineData(".xml", "„.xml“")]
    public void Output_file_names_follow_the_windows_rules(string name, string? problem)
    {
        // Null means valid, otherwise the message must contain the given fragment; the extension
        // check ignores case, as RECHNUNG.XML passes.
        var result = PathRules.ValidateFileName(name, ".xml");

        if (problem is null) Assert.Null(result);
        else Assert.Contains(problem, result);
    }

    [Fact]
    public void Input_paths_are_trimmed_and_must_be_complete()
    {
        var full = Path.Combine(Path.GetTempPath(), "rechnung.xml");

        // Surrounding spaces and quotes are removed from a full path; a relative or blank input
        // returns null and sets an error instead.
        Assert.Equal(full, PathRules.TryNormalizeInputPath($"  \"{full}\" ", out var none));
        Assert.Null(none);
        Assert.Null(PathRules.TryNormalizeInputPath("rechnung.xml", out var relative));
        Assert.NotNull(relative);
        Assert.Null(PathRules.TryNormalizeInputPath("  ", out var empty));
        Assert.NotNull(empty);
    }

    [Fact]
    public void Unique_output_paths_and_same_path_comparison()
    {
        using var folder = new TestFolder();
        var path = folder.File("neu.xml");

        Assert.Equal(path, PathRules.MakeUniqueFilePath(path));
        File.WriteAllText(path, "");
        File.WriteAllText(folder.File("neu (2).xml"), "");
        // neu.xml and neu (2).xml both exist, so the next free name is neu (3).xml.
        Assert.Equal(folder.File("neu (3).xml"), PathRules.MakeUniqueFilePath(path));

        // A "." path segment is normalised away before comparison.
        Assert.True(PathRules.AreSamePath(path, Path.Combine(folder.Path, ".", "neu.xml")));
        Assert.False(PathRules.AreSamePath(path, folder.File("neu (2).xml")));
        // The suggested output name differs from the input, so an output would not overwrite its
        // source.
        Assert.NotEqual("Rechnung.xml", PathRules.SuggestOutputFileName("Rechnung.xml"));
    }
}
