using System.Security.Cryptography;

namespace XRechnung.Core.FileOperations;

/// <summary>
/// Lesender Durchreich-Strom: hasht jedes gelesene Byte (SHA-256) und behält die ersten Bytes
/// für BOM- und Zeilenendeprüfungen. Der innere Strom wird nicht geschlossen.
/// </summary>
public sealed class HashingReadStream : Stream
{
    private readonly Stream _inner;
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private readonly byte[] _prefix;
    private int _prefixLength;

    public HashingReadStream(Stream inner, int prefixCapacity)
    {
        _inner = inner;
        _prefix = new byte[prefixCapacity];
    }

    /// <summary>Bisher gelesene Bytes.</summary>
    public long BytesRead { get; private set; }

    /// <summary>Die ersten gelesenen Bytes (höchstens die beim Anlegen genannte Anzahl).</summary>
    public ReadOnlySpan<byte> Prefix => _prefix.AsSpan(0, _prefixLength);

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => BytesRead;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        int read = _inner.Read(buffer);
        if (read > 0)
        {
            ReadOnlySpan<byte> data = buffer[..read];
            _hash.AppendData(data);
            int copy = Math.Min(read, _prefix.Length - _prefixLength);
            data[..copy].CopyTo(_prefix.AsSpan(_prefixLength));
            _prefixLength += copy;
            BytesRead += read;
        }

        return read;
    }

    /// <summary>Liest den Rest des inneren Stroms, damit der Hash die ganze Datei abdeckt.</summary>
    public void DrainToEnd(CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[64 * 1024];
        while (Read(buffer) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>SHA-256 der bisher gelesenen Bytes (Großschrift).</summary>
    public string GetHashHex() => Convert.ToHexString(_hash.GetCurrentHash());

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hash.Dispose();
        }

        base.Dispose(disposing);
    }
}
