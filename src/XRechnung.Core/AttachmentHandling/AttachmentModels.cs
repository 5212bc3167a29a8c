namespace XRechnung.Core.AttachmentHandling;

/// <summary>Eine geprüfte PDF-Datei: Länge und SHA-256 wie beim Hinzufügen ermittelt.</summary>
public sealed record AttachmentSource(string FilePath, long Length, string Sha256, DateTime LastWriteTimeUtc);

/// <summary>
/// Ein einzubettender Anhang: <see cref="DocumentId"/> wird <c>cbc:ID</c> bzw.
/// <c>ram:IssuerAssignedID</c>, <see cref="FileName"/> das Attribut <c>filename</c>,
/// <see cref="Description"/> <c>cbc:DocumentDescription</c> bzw. <c>ram:Name</c> (<c>null</c> statt leer).
/// </summary>
public sealed record PlannedAttachment(AttachmentSource Source, string DocumentId, string FileName, string? Description);
