using System.Buffers.Binary;

namespace XRechnung.Licensing.Distribution;

/// <summary>
/// Parsed content of a distribution trailer.
/// </summary>
/// <param name="SubjectPublicKeyInfo">Public key bytes stored in the trailer.</param>
/// <param name="StartOffset">Byte offset where the trailer block begins.</param>
/// <param name="EndOffset">Byte offset where the trailer block ends.</param>
public sealed record TrailerInfo(
    byte[] SubjectPublicKeyInfo,
    long StartOffset,
    long EndOffset);
