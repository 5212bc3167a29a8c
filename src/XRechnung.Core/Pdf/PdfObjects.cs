using System.Globalization;
using System.Text;

namespace XRechnung.Core.Pdf;

/// <summary>Ausgabestrom für das Serialisieren von PDF-Objekten.</summary>
internal sealed class PdfOutput
{
    private readonly MemoryStream _stream = new();

    public long Length => _stream.Length;

    public void Write(string ascii) => Write(Encoding.ASCII.GetBytes(ascii));

    public void Write(ReadOnlySpan<byte> bytes) => _stream.Write(bytes);

    public void Write(PdfObject value) => value.WriteTo(this);

    public byte[] ToArray() => _stream.ToArray();

    /// <summary>
    /// Invariant culture with up to four decimals, so 1.23456 becomes "1.2346" and 2.0 becomes "2",
    /// always with a dot separator.
    /// </summary>
    public static string Number(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);
}

/// <summary>Basis eines PDF-Objekts.</summary>
internal abstract class PdfObject
{
    /// <summary>Schreibt das Objekt in der PDF-Syntax.</summary>
    public abstract void WriteTo(PdfOutput output);
}

/// <summary>Das Null-Objekt.</summary>
internal sealed class PdfNull : PdfObject
{
    public static PdfNull Instance { get; } = new();

    public override void WriteTo(PdfOutput output) => output.Write("null");
}

/// <summary>Ein Boolean-Objekt.</summary>
internal sealed class PdfBoolean : PdfObject
{
    public PdfBoolean(bool value) => Value = value;

    public bool Value { get; }

    public override void WriteTo(PdfOutput output) => output.Write(Value ? "true" : "false");
}

/// <summary>Eine Zahl; die Original-Textdarstellung bleibt erhalten.</summary>
internal sealed class PdfNumber : PdfObject
{
    public PdfNumber(string raw)
    {
        Raw = raw;
        // Unparseable text yields Value 0, but Raw is still written out unchanged.
        Value = double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Raw is the rounded text and Value is re-parsed from it, so 0.123456 stores 0.1235.
    /// </summary>
    public PdfNumber(double value) : this(PdfOutput.Number(value))
    {
    }

    public string Raw { get; }

    public double Value { get; }

    /// <summary>Liest den Wert als ganze Zahl; false, wenn er nicht ganzzahlig ist oder nicht passt.</summary>
    public bool TryGetInt(out int value)
    {
        value = 0;
        // The range check comes before the cast to avoid overflow; a drift of up to 1e-9 still
        // counts as whole, so 3.0000000001 reads as 3 and 2.5 fails.
        if (Value < int.MinValue || Value > int.MaxValue || Math.Abs(Value - Math.Round(Value)) > 1e-9)
        {
            return false;
        }

        value = (int)Math.Round(Value);
        return true;
    }

    public override void WriteTo(PdfOutput output) => output.Write(Raw);
}

/// <summary>Ein Name; die Rohdarstellung (inklusive Escapes) bleibt erhalten.</summary>
internal sealed class PdfName : PdfObject, IEquatable<PdfName>
{
    /// <param name="value">Der dekodierte Name ohne Schrägstrich.</param>
    /// <param name="raw">Die ursprüngliche Darstellung, z. B. <c>/AcroForm</c>.</param>
    public PdfName(string value, byte[]? raw = null)
    {
        Value = value;
        Raw = raw ?? Encoding.ASCII.GetBytes("/" + value);
    }

    public string Value { get; }

    public byte[] Raw { get; }

    /// <summary>
    /// Only the decoded value is compared, so differently escaped forms of one name are equal; the
    /// ordinal hash matches this.
    /// </summary>
    public bool Equals(PdfName? other) => other is not null && other.Value == Value;

    public override bool Equals(object? obj) => obj is PdfName name && Equals(name);

    public override int GetHashCode() => Value.GetHashCode(StringComparison.Ordinal);

    public override void WriteTo(PdfOutput output) => output.Write(Raw);

    public override string ToString() => "/" + Value;
}
