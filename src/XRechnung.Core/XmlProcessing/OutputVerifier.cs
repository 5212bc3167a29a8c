/*
 * Checks that an output XML invoice matches its source except for newly inserted document
 * references, and that each inserted reference embeds exactly the planned PDF. Verify walks both
 * files in step through two SignificantNodeCursor instances and compares each significant node by
 * type, depth, name, attributes and value. When the output cursor stands on a reference start with
 * no counterpart in the source, the UBL or CII verifier reads that subtree again and decodes and
 * hashes its Base64 content. The output cursor then resumes on the node that follows the
 * reference. The first difference ends the walk, and all findings are returned in an
 * IntegrityResult.
 */
using System.Security.Cryptography;
using System.Xml;

namespace XRechnung.Core.XmlProcessing;

/// <param name="DocumentId">Anhangskennung wie im Plan vorgesehen.</param>
/// <param name="FileName">Dateiname wie im Plan vorgesehen.</param>
/// <param name="Found">Die Dokumentreferenz wurde in der Ausgabe tatsächlich gefunden.</param>
/// <param name="ContentMatches">Inhalt und Metadaten entsprechen dem Plan.</param>
/// <param name="DecodedLength">Dekodierte Länge des eingebetteten Inhalts in Bytes.</param>
/// <param name="DecodedSha256">SHA-256 des aus der Ausgabedatei dekodierten Inhalts.</param>
/// <param name="Problem">Beschreibung des festgestellten Problems, sonst <c>null</c>.</param>
public sealed record EmbeddedAttachmentCheck(
    string DocumentId,
    string FileName,
    bool Found,
    bool ContentMatches,
    long DecodedLength,
    string? DecodedSha256,
    string? Problem);

/// <param name="InvoiceDataUnchanged">Die Invoice-Daten entsprechen bis auf die neuen Dokumentreferenzen der Ausgangsdatei.</param>
/// <param name="FirstDifference">Beschreibung der ersten festgestellten Abweichung, sonst <c>null</c>.</param>
/// <param name="NewAttachments">Prüfergebnis je geplantem Anhang.</param>
/// <param name="ComparedNodes">Anzahl der bis zum Abschluss verglichenen Strukturereignisse.</param>
public sealed record IntegrityResult(
    bool InvoiceDataUnchanged,
    string? FirstDifference,
    IReadOnlyList<EmbeddedAttachmentCheck> NewAttachments,
    long ComparedNodes)
{
    /// <summary>
    /// <c>true</c>, wenn mindestens ein Anhang geprüft wurde und jeder davon gefunden und
    /// vollständig verifiziert wurde.
    /// </summary>
    public bool AllAttachmentsVerified =>
        NewAttachments.Count > 0 && NewAttachments.All(a => a.Found && a.ContentMatches);

    /// <summary>
    /// Both conditions must hold. A run that finds no difference but misses a planned attachment,
    /// or has an empty plan, is not a success, because AllAttachmentsVerified needs at least one
    /// check and every check found and matching.
    /// </summary>
    public bool IsSuccess => InvoiceDataUnchanged && AllAttachmentsVerified;
}

/// <summary>
/// Holds no state, so each call to Verify is independent of any earlier call.
/// </summary>
public sealed class OutputVerifier
{
    /// <summary>
    /// Vergleicht Ausgangs- und Ausgabedatei Knoten für Knoten und verifiziert jeden neu
    /// eingebetteten Inhalt vollständig.
    /// </summary>
    public IntegrityResult Verify(
        string originalPath,
        string outputPath,
        IReadOnlyList<AttachmentHandling.PlannedAttachment> planned,
        CancellationToken cancellationToken = default)
    {
        using FileStream originalStream = new(
            originalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.SequentialScan);
        using FileStream outputStream = new(
            outputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.SequentialScan);
        using XmlReader originalReader = SecureXml.CreateReader(originalStream);
        using XmlReader outputReader = SecureXml.CreateReader(outputStream);
        // The using declarations dispose the readers and then the streams only after this call has
        // returned its result.
        return Verify(originalReader, outputReader, planned, cancellationToken);
    }

    /// <summary>
    /// Expects two fresh readers that have not yet been read. The new references must appear in the
    /// output in the same order as planned, because the n-th new reference found is checked against
    /// planned[n].
    /// </summary>
    internal IntegrityResult Verify(
        XmlReader originalReader,
        XmlReader outputReader,
        IReadOnlyList<AttachmentHandling.PlannedAttachment> planned,
        CancellationToken cancellationToken)
    {
        // Each cursor tracks the syntax and the CII agreement state of its own reader, so the two
        // files are classified independently.
        var original = new SignificantNodeCursor(originalReader);
        var output = new SignificantNodeCursor(outputReader);
        var checks = new List<EmbeddedAttachmentCheck>();
        // Counts how many planned entries have been consumed. It is also the index of the plan
        // entry the next new reference is checked against.
        var verifiedNew = 0;
        long compared = 0;

        try
        {
            while (true)
            {
                // Cancellation is polled only when the lower ten bits of compared are zero, that
                // is at 0, 1024, 2048 and so on. This keeps the check off the per-node path.
                if ((compared & 0x3FF) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // Both cursors advance on every pass. When a new reference is consumed from the
                // output, the original cursor keeps its current node, so that node is compared
                // against the output node that follows the reference.
                var originalHas = original.MoveNext();
                var outputHas = output.MoveNext();

                // Neu ist jede Dokumentreferenz der Ausgabe, der in der Ausgangsdatei an derselben
                // Stelle keine Dokumentreferenz gegenübersteht.
                while (outputHas && output.IsAtReferenceStart &&
                       (!originalHas || !original.IsAtReferenceStart))
                {
                    // A new reference beyond the planned count is never checked. It ends the walk
                    // as a structural difference instead.
                    if (verifiedNew >= planned.Count)
                    {
                        return Fail(
                            "Die Ausgabe enthält eine unerwartete zusätzliche Dokumentreferenz (" +
                            SecureXml.DescribePosition(outputReader) + ").",
                            checks, compared);
                    }

                    // The syntax comes from the output root element. A CII root routes to the CII
                    // verifier; any other root routes to the UBL verifier.
                    var check = output.Syntax == InvoiceSyntax.Cii
                        ? VerifyNewCiiAttachment(outputReader, planned[verifiedNew], cancellationToken)
                        : VerifyNewAttachment(outputReader, planned[verifiedNew], cancellationToken);
                    checks.Add(check);
                    verifiedNew++;

                    // The verifier has already moved the reader onto the node after the reference.
                    // Without the pending flag, MoveNext would read past that node and skip it in
                    // the comparison.
                    output.MarkCurrentAsPending();
                    outputHas = output.MoveNext();
                }

                // Both files are exhausted at the same time, so every node has been matched.
                if (!originalHas && !outputHas)
                {
                    break;
                }

                // Exactly one side has ended. The message names whichever file still has content.
                if (originalHas != outputHas)
                {
                    return Fail(
                        originalHas
                            ? "Die Ausgabe endet vorzeitig; in der Ausgangsdatei folgt noch „" +
                              originalReader.Name + "“ (" + SecureXml.DescribePosition(originalReader) + ")."
                            : "Die Ausgabe enthält zusätzliche Inhalte (" + SecureXml.DescribePosition(outputReader) + ").",
                        checks, compared);
                }

                // A node is counted only after it has compared equal, so ComparedNodes in a
                // failure result does not include the differing node.
                var difference = CompareCurrent(originalReader, outputReader);
                if (difference is not null)
                {
                    return Fail(difference, checks, compared);
                }

                compared++;
            }
        }
        catch (XmlException ex)
        {
            // Any XmlException from either reader, including one raised while decoding an
            // attachment, ends the walk as a failure that keeps the checks gathered so far.
            return Fail("Die Ausgabedatei konnte nicht vollständig gelesen werden: " + ex.Message, checks, compared);
        }

        // Planned attachments that were never reached are reported as not found. The invoice data
        // still counts as unchanged, but IsSuccess becomes false through AllAttachmentsVerified.
        for (var i = verifiedNew; i < planned.Count; i++)
        {
            checks.Add(new EmbeddedAttachmentCheck(
                planned[i].DocumentId, planned[i].FileName, false, false, 0, null,
                "Der Anhang wurde in der Ausgabedatei nicht gefunden."));
        }

        // This result is reached only after both files were consumed without any difference.
        return new IntegrityResult(true, null, checks, compared);
    }

    /// <summary>
    /// On failure, only the checks made so far are returned. Planned attachments not yet reached
    /// get no entry in the list.
    /// </summary>
    private static IntegrityResult Fail(
        string difference,
        List<EmbeddedAttachmentCheck> checks,
        long compared)
    {
        return new IntegrityResult(false, difference, checks, compared);
    }

    private static string? CompareCurrent(XmlReader original, XmlReader output)
    {
        // The position text is built before any comparison so that every message reports both
        // locations the same way.
        var position = "Ausgangsdatei " + SecureXml.DescribePosition(original) + ", Ausgabe " +
                       SecureXml.DescribePosition(output);
        // After normalisation, CDATA and plain text with the same value compare equal, as do
        // significant and ordinary whitespace.
        var originalType = Normalize(original.NodeType);
        var outputType = Normalize(output.NodeType);
        if (originalType != outputType || original.Depth != output.Depth)
        {
            return $"Unterschiedliche Struktur: „{Describe(original)}“ gegenüber „{Describe(output)}“ ({position}).";
        }

        switch (originalType)
        {
            case XmlNodeType.Element:
                // Names compare by local name and namespace URI, so a changed prefix alone does
                // not count as a renamed element.
                if (original.LocalName != output.LocalName || original.NamespaceURI != output.NamespaceURI)
                {
                    return $"Element „{original.Name}“ wurde zu „{output.Name}“ ({position}).";
                }
                // The self-closing form and the empty start/end pair are reported as different,
                // because the empty pair produces an extra EndElement node.
                if (original.IsEmptyElement != output.IsEmptyElement)
                {
                    return $"Inhalt von „{original.Name}“ unterscheidet sich ({position}).";
                }
                // Attributes are compared only on start tags, because the reader reports
                // attributes only there.
                return CompareAttributes(original, output, position);

            case XmlNodeType.EndElement:
                return original.LocalName == output.LocalName && original.NamespaceURI == output.NamespaceURI
                    ? null
                    : $"Endtag „{original.Name}“ wurde zu „{output.Name}“ ({position}).";

            case XmlNodeType.Text:
            case XmlNodeType.Comment:
            case XmlNodeType.Whitespace:
                // Values compare ordinally, so a change in case or Unicode form counts as a
                // difference.
                return string.Equals(original.Value, output.Value, StringComparison.Ordinal)
                    ? null
                    : "Inhalt unterscheidet sich (" + position + ").";

            // The string == operator used here also compares ordinally.
            case XmlNodeType.ProcessingInstruction:
                return original.Name == output.Name && original.Value == output.Value
                    ? null
                    : "Verarbeitungsanweisung unterscheidet sich (" + position + ").";
        }

        // Any other node type with equal type and depth is accepted without looking at its
        // content.
        return null;
    }

    private static string? CompareAttributes(XmlReader original, XmlReader output, string position)
    {
        var left = ReadAttributes(original);
        var right = ReadAttributes(output);
        // A differing count settles the result before any lookups. This covers an added or removed
        // attribute that the key loop alone would miss on the larger side.
        if (left.Count != right.Count)
        {
            return $"Attribute von „{original.Name}“ unterscheiden sich ({position}).";
        }

        // Attribute order is ignored because both sides are keyed by namespace and local name.
        // Namespace declarations appear as attributes in the xmlns namespace, so they are compared
        // as well.
        foreach (var kvp in left)
        {
            if (!right.TryGetValue(kvp.Key, out var value) || !string.Equals(value, kvp.Value, StringComparison.Ordinal))
            {
                return $"Attribut „{kvp.Key.Local}“ von „{original.Name}“ unterscheidet sich ({position}).";
            }
        }

        return null;
    }

    private static Dictionary<(string Namespace, string Local), string> ReadAttributes(XmlReader reader)
    {
        var result = new Dictionary<(string Namespace, string Local), string>();
        // An element without attributes leaves the reader where it is and yields an empty map.
        if (reader.MoveToFirstAttribute())
        {
            do
            {
                result[(reader.NamespaceURI, reader.LocalName)] = reader.Value;
            }
            while (reader.MoveToNextAttribute());
            // Returns the reader to the owning element so that the caller's next Read continues
            // from the element and not from an attribute.
            reader.MoveToElement();
        }
        return result;
    }

    /// <summary>
    /// Maps the node kinds that CompareCurrent treats as interchangeable onto one kind each.
    /// </summary>
    private static XmlNodeType Normalize(XmlNodeType type) => type switch
    {
        XmlNodeType.CDATA => XmlNodeType.Text,
        XmlNodeType.SignificantWhitespace => XmlNodeType.Whitespace,
        _ => type
    };

    /// <summary>
    /// Used only to build readable structure-difference messages.
    /// </summary>
    private static string Describe(XmlReader reader) => reader.NodeType switch
    {
        XmlNodeType.Element => "<" + reader.Name + ">",
        XmlNodeType.EndElement => "</" + reader.Name + ">",
        _ => reader.NodeType.ToString()
    };

    /// <summary>
    /// Liest die neue Dokumentreferenz ein zweites Mal und prüft sie feldweise gegen den
    /// vorab geplanten Anhang.
    /// </summary>
    private static EmbeddedAttachmentCheck VerifyNewAttachment(
        XmlReader reader,
        AttachmentHandling.PlannedAttachment planned,
        CancellationToken cancellationToken)
    {
        // Each field stays null or zero when the element is missing, and the null then fails the
        // matching plan comparison below.
        string? id = null;
        string? mime = null;
        string? filename = null;
        string? description = null;
        long decodedLength = 0;
        string? decodedSha256 = null;
        // Counted so that a reference with zero or several binary objects can be rejected as
        // malformed.
        var binaryObjects = 0;
        List<string>? unexpectedChildren = null;

        using (var sub = reader.ReadSubtree())
        {
            sub.Read(); // cac:AdditionalDocumentReference
            // The second Read moves onto the first child, so the loop sees children at depth 1 and
            // grandchildren at depth 2, relative to the reference.
            sub.Read();
            while (!sub.EOF)
            {
                if (sub.NodeType != XmlNodeType.Element)
                {
                    sub.Read();
                    continue;
                }

                var name = UblNamespaces.Canonical(sub.NamespaceURI, sub.LocalName);
                var depth = sub.Depth;
                // Only direct children are accepted for ID and description. The same name at any
                // other depth falls through to the unexpected branch.
                if (depth == 1 && name == "cbc:ID")
                {
                    id = InvoiceAnalyzer.ReadText(sub);
                }
                else if (depth == 1 && name == "cbc:DocumentDescription")
                {
                    description = InvoiceAnalyzer.ReadText(sub);
                }
                else if (depth == 1 && name == "cac:Attachment")
                {
                    // The Attachment wrapper is entered and not skipped, so its children are
                    // visited next at depth 2.
                    sub.Read();
                }
                else if (depth == 2 && name == "cbc:EmbeddedDocumentBinaryObject")
                {
                    // The attributes are read before decoding because decoding moves the reader
                    // off this element.
                    binaryObjects++;
                    mime = sub.GetAttribute("mimeCode");
                    filename = sub.GetAttribute("filename");
                    (decodedLength, decodedSha256) = DecodeAndHash(sub, cancellationToken);
                }
                else
                {
                    unexpectedChildren ??= [];
                    unexpectedChildren.Add(name);
                    // Skipping the unexpected element keeps its descendants out of the walk, so
                    // only its own name is recorded.
                    sub.Skip();
                }
            }
        }

        // Leaves the outer reader on the node after the reference, which the caller's pending
        // cursor evaluates next.
        reader.Read(); // Copy/ReadSubtree lässt das Reader-Ende auf dem eingebetteten Element stehen.

        // The checks run in a fixed order and only the first mismatch is reported. A wrong ID is
        // reported even when the content hash would also differ.
        string? problem = null;
        if (id != planned.DocumentId)
        {
            problem = $"Dokument-ID „{id}“ statt „{planned.DocumentId}“.";
        }
        else if (filename != planned.FileName)
        {
            problem = $"Dateiname „{filename}“ statt „{planned.FileName}“.";
        }
        else if (mime != "application/pdf")
        {
            problem = $"MIME-Typ „{mime}“ statt „application/pdf“.";
        }
        else if (description != planned.Description)
        {
            problem = "Die Beschreibung weicht vom Plan ab.";
        }
        else if (binaryObjects != 1 || unexpectedChildren is not null)
        {
            problem = "Die Dokumentreferenz hat einen unerwarteten Aufbau.";
        }
        else if (decodedLength != planned.Source.Length ||
                 !FileOperations.FileHashing.HashEquals(decodedSha256, planned.Source.Sha256))
        {
            problem = "Der eingebettete Inhalt stimmt nicht mit der PDF-Datei überein (SHA-256-Abweichung).";
        }

        // Found is always true here because this method runs only for a reference that the walk
        // located.
        return new EmbeddedAttachmentCheck(
            planned.DocumentId, planned.FileName, true, problem is null,
            decodedLength, decodedSha256, problem);
    }

    /// <summary>
    /// Liest einen neu eingebetteten ZUGFeRD/CII-Nachweis erneut und prüft Kennung,
    /// Dokumentart 916, Datei, MIME-Typ, Beschreibung sowie dekodierte Größe und Hash gegen den Plan.
    /// </summary>
    private static EmbeddedAttachmentCheck VerifyNewCiiAttachment(
        XmlReader reader,
        AttachmentHandling.PlannedAttachment planned,
        CancellationToken cancellationToken)
    {
        string? id = null;
        string? documentType = null;
        string? description = null;
        string? mime = null;
        string? filename = null;
        long decodedLength = 0;
        string? decodedSha256 = null;
        var binaryObjects = 0;
        List<string>? unexpectedChildren = null;

        using (var sub = reader.ReadSubtree())
        {
            // As in the UBL path, the two reads leave the subtree reader on the first child of the
            // reference, at depth 1.
            sub.Read(); // ram:AdditionalReferencedDocument
            sub.Read();
            while (!sub.EOF)
            {
                if (sub.NodeType != XmlNodeType.Element)
                {
                    sub.Read();
                    continue;
                }

                var name = UblNamespaces.Canonical(sub.NamespaceURI, sub.LocalName);
                // Unlike the UBL layout, every expected element is a direct child, so any nested
                // element makes the structure unexpected.
                if (sub.Depth != 1)
                {
                    unexpectedChildren ??= [];
                    unexpectedChildren.Add(name);
                    sub.Skip();
                    continue;
                }

                switch (name)
                {
                    // An element that repeats overwrites the earlier value, so only its last
                    // occurrence is compared.
                    case "ram:IssuerAssignedID":
                        id = InvoiceAnalyzer.ReadText(sub);
                        break;
                    case "ram:TypeCode":
                        documentType = InvoiceAnalyzer.ReadText(sub);
                        break;
                    case "ram:Name":
                        description = InvoiceAnalyzer.ReadText(sub);
                        break;
                    case "ram:AttachmentBinaryObject":
                        binaryObjects++;
                        mime = sub.GetAttribute("mimeCode");
                        filename = sub.GetAttribute("filename");
                        (decodedLength, decodedSha256) = DecodeAndHash(sub, cancellationToken);
                        break;
                    default:
                        unexpectedChildren ??= [];
                        unexpectedChildren.Add(name);
                        sub.Skip();
                        break;
                }
            }
        }

        reader.Read(); // Copy/ReadSubtree lässt das Reader-Ende auf dem eingebetteten Element stehen.

        string? problem = null;
        if (id != planned.DocumentId)
        {
            problem = $"Dokument-ID „{id}“ statt „{planned.DocumentId}“.";
        }
        else if (documentType != "916")
        {
            problem = $"Dokumentart „{documentType}“ statt „916“.";
        }
        else if (filename != planned.FileName)
        {
            problem = $"Dateiname „{filename}“ statt „{planned.FileName}“.";
        }
        else if (mime != "application/pdf")
        {
            problem = $"MIME-Typ „{mime}“ statt „application/pdf“.";
        }
        else if (description != planned.Description)
        {
            problem = "Die Beschreibung weicht vom Plan ab.";
        }
        else if (binaryObjects != 1 || unexpectedChildren is not null)
        {
            problem = "Die Dokumentreferenz hat einen unerwarteten Aufbau.";
        }
        else if (decodedLength != planned.Source.Length ||
                 !FileOperations.FileHashing.HashEquals(decodedSha256, planned.Source.Sha256))
        {
            problem = "Der eingebettete Inhalt stimmt nicht mit der PDF-Datei überein (SHA-256-Abweichung).";
        }

        return new EmbeddedAttachmentCheck(
            planned.DocumentId, planned.FileName, true, problem is null,
            decodedLength, decodedSha256, problem);
    }

    /// <summary>
    /// Expects the reader on the binary element itself. On return the reader has moved past that
    /// element, so callers must read the attributes first.
    /// </summary>
    private static (long Length, string Sha256) DecodeAndHash(XmlReader reader, CancellationToken cancellationToken)
    {
        // Ein leeres Binärobjekt wird nicht Base64-dekodiert, sondern als leerer Inhalt gehasht.
        if (reader.IsEmptyElement)
        {
            // Moves past the self-closing element, as the Base64 path does after its final chunk.
            reader.Read();
            return (0, Convert.ToHexString(SHA256.HashData(ReadOnlySpan<byte>.Empty)));
        }

        // Pool arrays may be larger than requested, so the loop uses buffer.Length and not the
        // requested 49152 bytes.
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(3 * 4096 * 4); // 48 KiB value
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long length = 0;
            int read;
            // A return value of 0 marks the end of the content and leaves the reader after the end
            // tag. Each chunk is hashed as it arrives, so the whole PDF is never held in memory.
            while ((read = reader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                length += read;
                // Checked once per decoded chunk, so long embedded content can still be cancelled.
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Convert.ToHexString produces uppercase hex digits. Comparison with the planned hash
            // is left to HashEquals.
            return (length, Convert.ToHexString(hash.GetCurrentHash()));
        }
        finally
        {
            // The rented buffer is returned even when decoding throws or is cancelled.
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Liefert nacheinander die für den Vergleich bedeutsamen Knoten. Leerraum auf oberster Ebene
    /// und – bei CII – unmittelbar in ram:ApplicableHeaderTradeAgreement wird übergangen, weil dort
    /// neue Dokumentreferenzen eingefügt werden.
    /// </summary>
    private sealed class SignificantNodeCursor
    {
        /// <summary>
        /// This reader is shared with Verify, which reads new references from it directly and then
        /// hands control back through MarkCurrentAsPending.
        /// </summary>
        private readonly XmlReader _reader;
        private bool _pending;
        /// <summary>
        /// True only while the reader is inside a non-empty CII header trade agreement. It is set
        /// and cleared at depth 2.
        /// </summary>
        private bool _inCiiAgreement;

        public SignificantNodeCursor(XmlReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Set when the root element is observed. Until then it keeps the default enum value.
        /// </summary>
        public InvoiceSyntax Syntax { get; private set; }

        /// <summary>
        /// Der aktuelle Knoten ist der Beginn eines Dokumentreferenz-Elements
        /// (UBL cac bzw. CII/ZUGFeRD ram).
        /// </summary>
        public bool IsAtReferenceStart =>
            _reader.NodeType == XmlNodeType.Element &&
            (Syntax == InvoiceSyntax.Cii
                ? _reader.Depth == 3 && _inCiiAgreement &&
                  _reader.LocalName == "AdditionalReferencedDocument" &&
                  _reader.NamespaceURI == "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"
                : _reader.Depth == 1 && _reader.LocalName == "AdditionalDocumentReference" &&
                  _reader.NamespaceURI == "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");

        /// <summary>
        /// Der nächste Aufruf von <see cref="MoveNext"/> prüft zuerst den aktuellen Knoten, ohne
        /// weiterzulesen (z. B. nachdem ein neuer Anhang eigenständig gelesen wurde).
        /// </summary>
        public void MarkCurrentAsPending()
        {
            // Only one node can be pending. The flag is cleared by the next MoveNext.
            _pending = true;
        }

        /// <summary>
        /// Bestimmt am Wurzelelement die Syntax und verfolgt, ob sich der Reader innerhalb von
        /// ram:ApplicableHeaderTradeAgreement befindet.
        /// </summary>
        private void Observe()
        {
            // The root decides the syntax once. The CII namespace selects Cii, and any other root
            // namespace is treated as Ubl.
            if (_reader.NodeType == XmlNodeType.Element && _reader.Depth == 0)
            {
                Syntax = _reader.NamespaceURI == "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"
                    ? InvoiceSyntax.Cii
                    : InvoiceSyntax.Ubl;
                return;
            }

            if (_reader.NodeType == XmlNodeType.Element && _reader.Depth == 2)
            {
                // Every depth-2 start element resets the flag, so leaving the agreement for a
                // sibling element also clears it. An empty agreement never sets it because it has
                // no children where references could be inserted.
                _inCiiAgreement = Syntax == InvoiceSyntax.Cii && !_reader.IsEmptyElement &&
                                         _reader.LocalName == "ApplicableHeaderTradeAgreement" &&
                                         _reader.NamespaceURI == "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
            }
            else if (_reader.NodeType == XmlNodeType.EndElement && _reader.Depth == 2)
            {
                // Any depth-2 end tag clears the flag. Inside the agreement, that end tag can only
                // be the agreement's own closing tag.
                _inCiiAgreement = false;
            }
        }

        public bool MoveNext()
        {
            if (_pending)
            {
                _pending = false;
                // A reader at EOF has no current node to re-evaluate.
                if (_reader.EOF)
                {
                    return false;
                }

                // Re-observing the current node keeps the agreement flag correct when the node
                // after a reference is the agreement's end tag.
                Observe();
                // A pending node that is not significant, such as whitespace next to the
                // reference, falls through to normal reading.
                if (IsSignificant())
                {
                    return true;
                }
            }

            while (_reader.Read())
            {
                Observe();
                if (IsSignificant())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whitespace directly inside the root, at depth 1 or above it, is always ignored, as is
        /// whitespace between the agreement's children at depth 3 in CII. Inserting a reference
        /// changes the layout there. All other whitespace must still match.
        /// </summary>
        private bool IsSignificant() =>
            _reader.NodeType switch
            {
                XmlNodeType.None or XmlNodeType.XmlDeclaration => false,
                XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace => _reader.Depth > 1 &&
                    (_reader.Depth != 3 || !_inCiiAgreement),
                _ => true
            };
    }
}
