using System.Buffers;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using XRechnung.Core.AttachmentHandling;
using XRechnung.Core.Common;
using XRechnung.Core.FileOperations;

namespace XRechnung.Core.XmlProcessing;

/// <summary>
/// Bettet geprüfte Anhänge (PDF) als Base64 in eine XRechnung (UBL oder CII) ein.
/// </summary>
/// <remarks>
/// <para>
/// Die Quelldatei wird tokenweise gelesen und per XML-Schreiber geschrieben; der
/// Inhalt einer XRechnung wird niemals vollständig in den Speicher geladen.
/// </para>
/// <para>
/// Nach dem Kopieren wird der SHA-256-Hash der gelesenen Quelldatei mit dem beim Laden
/// ermittelten Hash verglichen; eine zwischenzeitlich veränderte Rechnung wird erkannt.
/// </para>
/// </remarks>
public sealed class AttachmentEmbedder
{
    private const int CharBufferSize = 32 * 1024;
    private const int ByteBufferSize = 48 * 1024;

    /// <summary>
    /// Erzeugt eine um Anhänge erweiterte XRechnung im gewählten Ausgabeformat.
    /// </summary>
    /// <param name="source">Geprüfte XRechnung (UBL oder CII) als Eingabe.</param>
    /// <param name="attachments">Einzubettende Anhänge (mindestens einer).</param>
    /// <param name="output">
    /// Zielstrom. Der Strom bleibt offen; Positionieren und Abschneiden eines nicht
    /// leeren Zielstroms ist nicht Aufgabe dieser Komponente.
    /// </param>
    /// <param name="bytesProcessed">
    /// Optionaler Fortschritt in Bytes. Gemeldet werden gelesene Rechnungsbytes zuzüglich
    /// der geschriebenen Anhangsbytes.
    /// </param>
    /// <param name="cancellationToken">Abbruch. Eine abgebrochene Einbettung ist zu verwerfen.</param>
    /// <returns>Statistik der Einbettung; die Anzahl enthält nur tatsächlich eingebettete Anhänge.</returns>
    /// <exception cref="OperationCanceledException">Die Operation wurde über <paramref name="cancellationToken"/> abgebrochen.</exception>
    /// <exception cref="InvoiceStructureException">
    /// Die Rechnung ist zum Einbetten ungeeignet (Eingangsprüfung fehlgeschlagen,
    /// Syntax unbekannt), die Quelldatei wurde seit ihrer Prüfung verändert oder die
    /// Struktur weicht unerwartet vom Schema ab.
    /// </exception>
    /// <exception cref="XRechnungException">
    /// <para>
    /// Wenn <paramref name="attachments"/> leer ist, wird <see cref="XRechnungException"/>
    /// geworfen. Die Eigenschaft <see cref="XRechnungException.ErrorCode"/> ist dann <c>EMBED-NOTHING</c>.
    /// </para>
    /// <para>Ein Anhang wurde seit seiner Prüfung verändert.</para>
    /// </exception>
    public EmbeddingResult Embed(
        InvoiceAnalysis source,
        IReadOnlyList<PlannedAttachment> attachments,
        Stream output,
        IProgress<long>? bytesProcessed = null,
        CancellationToken cancellationToken = default)
    {
        // All three conditions have to hold. An unsupported invoice is reported before an empty
        // attachment list.
        if (!source.CanEmbed || source.Syntax is not { } syntax || source.TextFormat is not { } format)
        {
            throw new InvoiceStructureException(
                "EMBED-UNSUPPORTED",
                "Die Rechnung kann nicht um Anhänge erweitert werden, da die Eingangsprüfung Fehler ergeben hat.");
        }

        if (attachments.Count == 0)
        {
            throw new XRechnungException(
                "EMBED-NOTHING",
                "Es wurden keine Anhänge zum Einbetten übergeben.");
        }

        InsertionTarget target = syntax == InvoiceSyntax.Cii
            ? InsertionTarget.ForCii()
            : InsertionTarget.ForUbl(UblSchemas.GetStructure(source.Kind!.Value));

        using FileStream input = new(
            source.FilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            64 * 1024,
            FileOptions.SequentialScan);
        // A length mismatch is detected before anything is read or written.
        if (input.Length != source.FileSize)
        {
            throw SourceChanged(source);
        }

        using HashingReadStream sourceHash = new(input, 64 * 1024);
        using XmlReader reader = SecureXml.CreateReader(sourceHash);

        // Indent is off, so the writer adds no formatting and the source whitespace is reproduced
        // as read. CloseOutput is off, so the caller's stream stays open.
        XmlWriterSettings settings = new()
        {
            Encoding = new UTF8Encoding(format.HasUtf8Bom),
            OmitXmlDeclaration = !format.HasXmlDeclaration,
            Indent = false,
            NewLineHandling = NewLineHandling.Entitize,
            CheckCharacters = true,
            CloseOutput = false,
            ConformanceLevel = ConformanceLevel.Document,
        };

        CopyState state = new(reader, target, format.NewLineStyle, attachments, bytesProcessed, sourceHash, cancellationToken);

        using (XmlWriter writer = XmlWriter.Create(output, settings))
        {
            // The writer exists only after CopyState has been created, so it is attached here.
            state.Writer = writer;
            Copy(state);

            writer.WriteEndDocument();
            writer.Flush();
        }

        // Den Rest der Quelldatei lesen, damit der Hash die ganze Datei abdeckt.
        sourceHash.DrainToEnd(cancellationToken);

        // This check runs only after the whole output has been written. On failure the output
        // already holds a complete document, and it has to be discarded.
        if (!FileHashing.HashEquals(sourceHash.GetHashHex(), source.Sha256))
        {
            throw SourceChanged(source);
        }

        // A changed source is reported before a missing insertion position, because both can occur
        // for the same file.
        if (!state.Inserted)
        {
            throw new InvoiceStructureException(
                "EMBED-NO-POSITION",
                "Für die Anhänge konnte keine schemakonforme Position ermittelt werden. Die Rechnung ist strukturell unvollständig.");
        }

        output.Flush();
        // The length is -1 when the output cannot seek. The count is the number of attachments
        // passed in, all of which were written if this line is reached.
        return new EmbeddingResult(output.CanSeek ? output.Length : -1, attachments.Count, state.InsertionLine);
    }

    private static InvoiceStructureException SourceChanged(InvoiceAnalysis source) => new(
        "EMBED-SOURCE-CHANGED",
        $"Die XRechnung „{source.FileName}“ wurde verändert, nachdem sie geladen wurde. Bitte die Rechnung neu laden.");

    /// <summary>
    /// Kopiert die Rechnung knotenweise und fügt die Anhänge an der schemakonformen
    /// Position im Container-Element ein (UBL: Wurzelelement; CII:
    /// <c>ram:ApplicableHeaderTradeAgreement</c>). Whitespace, Kommentare und
    /// Verarbeitungsanweisungen zwischen den Container-Kindelementen werden zurückgestellt
    /// und vor dem nächsten Kindelement bzw. dem Container-Ende ausgegeben.
    /// </summary>
    private static void Copy(CopyState state)
    {
        XmlReader reader = state.Reader;
        XmlWriter writer = state.Writer;

        // Puffer für das tranchenweise Übernehmen von Textinhalten.
        char[] chunk = ArrayPool<char>.Shared.Rent(CharBufferSize + 1);
        int iteration = 0;

        try
        {
            while (reader.Read())
            {
                // Cancellation and progress are checked every 1024 nodes, not on every node.
                if ((++iteration & 0x3FF) == 0)
                {
                    state.CancellationToken.ThrowIfCancellationRequested();
                    state.ReportProgress();
                }

                int depth = reader.Depth;

                switch (reader.NodeType)
                {
                    case XmlNodeType.XmlDeclaration:
                        writer.WriteProcessingInstruction("xml", BuildDeclaration(reader));
                        break;
                    case XmlNodeType.Element:
                        // The container child is handled before its start tag is written, so
                        // attachments inserted here precede the element.
                        if (state.IsContainerChildLevel(depth))
                        {
                            OnContainerChildStart(state);
                        }

                        writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                        // defattr: false copies only attributes present in the source, without
                        // schema defaults.
                        writer.WriteAttributes(reader, defattr: false);
                        if (reader.IsEmptyElement)
                        {
                            writer.WriteEndElement();
                        }

                        // Runs after the start tag is written. An empty element produces no
                        // EndElement node, so isEmpty has to be considered here.
                        state.Target.OnElementStart(state, depth, reader.NamespaceURI, reader.LocalName, reader.IsEmptyElement);
                        break;
                    case XmlNodeType.EndElement:
                        // The container end is handled before its end tag is written, so
                        // references inserted at the end still land inside the container.
                        if (state.InContainer && depth == state.Target.ContainerDepth)
                        {
                            OnContainerEnd(state);
                        }

                        state.Target.OnElementEnd(state, depth, reader.NamespaceURI, reader.LocalName);
                        // WriteFullEndElement keeps the source's explicit start/end pair.
                        // Self-closing source elements are already closed through IsEmptyElement.
                        writer.WriteFullEndElement();
                        break;
                    case XmlNodeType.Text:
                        // Only whitespace, comments and processing instructions are deferred
                        // between container children. Any text there is rejected.
                        if (state.IsContainerChildLevel(depth))
                        {
                            // Text zwischen den Kindelementen des Containers ist schemawidrig.
                            throw new InvoiceStructureException(
                                "EMBED-ROOT-TEXT",
                                $"Unerwarteter Text zwischen den Elementen ({SecureXml.DescribePosition(reader)}).");
                        }

                        CopyTextValue(state, chunk);
                        break;
                    case XmlNodeType.CDATA:
                        if (state.IsContainerChildLevel(depth))
                        {
                            throw new InvoiceStructureException(
                                "EMBED-ROOT-TEXT",
                                $"Unerwarteter CDATA-Abschnitt zwischen den Elementen ({SecureXml.DescribePosition(reader)}).");
                        }

                        // CDATA is copied in one piece and is not split into chunks like element
                        // text.
                        writer.WriteCData(reader.Value);
                        break;
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        // Significant whitespace is stored as plain whitespace. DetermineIndent
                        // looks only for the Whitespace type.
                        if (state.IsContainerChildLevel(depth))
                        {
                            // Whitespace zwischen den Container-Kindelementen wird zurückgestellt
                            // und gibt die Einrückung der einzufügenden Anhänge vor.
                            state.PendingTrivia.Add(new Trivia(XmlNodeType.Whitespace, null, reader.Value));
                        }
                        else
                        {
                            WriteWhitespace(state, reader.Value);
                        }

                        break;
                    case XmlNodeType.Comment:
                        if (state.IsContainerChildLevel(depth))
                        {
                            state.PendingTrivia.Add(new Trivia(XmlNodeType.Comment, null, reader.Value));
                        }
                        else
                        {
                            writer.WriteComment(ApplyNewLineStyle(state, reader.Value));
                        }

                        break;
                    case XmlNodeType.ProcessingInstruction:
                        if (state.IsContainerChildLevel(depth))
                        {
                            state.PendingTrivia.Add(new Trivia(XmlNodeType.ProcessingInstruction, reader.Name, reader.Value));
                        }
                        else
                        {
                            writer.WriteProcessingInstruction(reader.Name, reader.Value);
                        }

                        break;
                    // Any node type not listed here stops the embedding. It is never silently
                    // dropped.
                    default:
                        throw new InvoiceStructureException(
                            "EMBED-NODE",
                            $"Nicht unterstützter XML-Knotentyp „{reader.NodeType}“ ({SecureXml.DescribePosition(reader)}).");
                }
            }
        }
        finally
        {
            ArrayPool<char>.Shared.Return(chunk);
        }
    }

    /// <summary>
    /// Baut die XML-Deklaration auf: Ein von UTF-8 abweichendes <c>encoding</c> wird durch
    /// <c>encoding="UTF-8"</c> ersetzt, da die Ausgabe UTF-8 ist; ohne <c>encoding</c> oder
    /// mit UTF-8 wird die Deklaration unverändert übernommen.
    /// </summary>
    private static string BuildDeclaration(XmlReader reader)
    {
        string? encoding = reader.GetAttribute("encoding");
        // If the declaration has no encoding or declares UTF-8, it already matches the UTF-8
        // output and is copied verbatim.
        if (encoding is null || encoding.Equals("UTF-8", StringComparison.OrdinalIgnoreCase))
        {
            return reader.Value;
        }

        // For example, version="1.0" encoding="ISO-8859-1" standalone="yes" becomes version="1.0"
        // encoding="UTF-8" standalone="yes".
        string? standalone = reader.GetAttribute("standalone");
        string version = reader.GetAttribute("version") ?? "1.0";
        return standalone is null
            ? $"version=\"{version}\" encoding=\"UTF-8\""
            : $"version=\"{version}\" encoding=\"UTF-8\" standalone=\"{standalone}\"";
    }

    private static void OnContainerChildStart(CopyState state)
    {
        XmlReader reader = state.Reader;
        InsertionTarget target = state.Target;
        int childIndex = target.IndexOf(reader.NamespaceURI, reader.LocalName);

        if (childIndex < 0)
        {
            throw new InvoiceStructureException(
                "EMBED-UNEXPECTED",
                $"Unerwartetes Element „{reader.Name}“ in „{target.ContainerLabel}“ ({SecureXml.DescribePosition(reader)}).");
        }

        // Equal indices are allowed so that a schema element may repeat. Only going back to an
        // earlier index violates the schema order.
        if (childIndex < state.LastChildIndex)
        {
            throw new InvoiceStructureException(
                "EMBED-ORDER",
                $"Die Elementreihenfolge der Rechnung entspricht nicht dem {target.SchemaLabel} ({SecureXml.DescribePosition(reader)}).");
        }

        // The indent is taken once, from the whitespace before the first container child. It is
        // reused for every later insertion.
        state.ChildIndent ??= DetermineIndent(state.PendingTrivia);

        // References go in before the first child whose schema index is greater than the reference
        // index. Children with the reference index itself, which are existing references, are kept
        // in front of the new ones.
        if (!state.Inserted && childIndex > target.ReferenceIndex)
        {
            // In UBL the references may not be the first root child. If no child has been seen
            // yet, the result would lack required elements.
            if (target.RequiresPrecedingElement && state.LastChildIndex < 0)
            {
                // Es gibt keine schemakonforme Einfügeposition; das Ergebnis wäre wegen
                // fehlender Pflicht-Unterelemente kein gültiges Dokument.
                throw new InvoiceStructureException(
                    "EMBED-NO-POSITION",
                    "Vor der Einfügeposition fehlen Pflichtelemente der Rechnung.");
            }

            // This records the line of the child before which the references are inserted, or 0 if
            // the reader has no line information.
            state.InsertionLine = reader is IXmlLineInfo info ? info.LineNumber : 0;
            WriteAttachments(state);
            state.Inserted = true;
        }

        // Attachments are written before the pending trivia. The whitespace and comments that
        // preceded this child therefore stay directly in front of it, and the references follow
        // the previous child.
        FlushTrivia(state);
        state.LastChildIndex = childIndex;
    }

    private static void OnContainerEnd(CopyState state)
    {
        if (!state.Inserted)
        {
            // For UBL, reaching the end of the root without a later child means that the elements
            // required after the references are missing.
            if (!state.Target.CanInsertAtEnd)
            {
                // Nach den Dokumentreferenzen müssen Pflichtelemente folgen; fehlen sie,
                // ist die Rechnung unvollständig.
                throw new InvoiceStructureException(
                    "EMBED-NO-POSITION",
                    "Die Rechnung enthält nach der Position für Dokumentreferenzen " +
                    "keine Pflichtelemente (z. B. Verkäufer, Käufer, Gesamtbeträge). Sie ist unvollständig.");
            }

            // The closing-tag variant applies only if no child has set the indent yet, which means
            // the container had no child elements.
            state.ChildIndent ??= DetermineIndent(state.PendingTrivia, closingTag: true);
            state.InsertionLine = state.Reader is IXmlLineInfo info ? info.LineNumber : 0;
            WriteAttachments(state);
            state.Inserted = true;
        }

        FlushTrivia(state);
        state.InContainer = false;
    }

    private static void FlushTrivia(CopyState state)
    {
        foreach (Trivia trivia in state.PendingTrivia)
        {
            switch (trivia.Type)
            {
                case XmlNodeType.Comment:
                    state.Writer.WriteComment(ApplyNewLineStyle(state, trivia.Value!));
                    break;
                case XmlNodeType.ProcessingInstruction:
                    state.Writer.WriteProcessingInstruction(trivia.Name!, trivia.Value);
                    break;
                case XmlNodeType.Whitespace:
                    WriteWhitespace(state, trivia.Value!);
                    break;
            }
        }

        state.PendingTrivia.Clear();
    }

    /// <summary>
    /// Ermittelt die Einrückung der Container-Kindelemente aus dem letzten zurückgestellten
    /// Whitespace: maßgeblich ist der Teil ab dessen letztem Zeilenumbruch. Ohne
    /// Zeilenumbruch oder ohne Whitespace ist die Einrückung leer. Vor dem schließenden Tag
    /// des Containers wird eine Einrückungseinheit (Tab oder zwei Leerzeichen) ergänzt.
    /// </summary>
    private static string DetermineIndent(List<Trivia> pending, bool closingTag = false)
    {
        for (int index = pending.Count - 1; index >= 0; index--)
        {
            if (pending[index].Type != XmlNodeType.Whitespace)
            {
                continue;
            }

            string whitespace = pending[index].Value!;
            int cut = whitespace.LastIndexOf('\n');
            if (cut < 0)
            {
                return string.Empty;
            }

            // The slice keeps the newline. For "\n    " the indent is "\n    ", so writing it
            // starts a new line.
            string lineIndent = whitespace[cut..];
            if (!closingTag)
            {
                return lineIndent;
            }

            // Whitespace before the container's end tag is one level shallower than the children.
            // For "\n  " this gives "\n    ", and for "\n\t" it gives "\n\t\t".
            string unit = lineIndent.Contains('\t') ? "\t" : "  ";
            return lineIndent + unit;
        }

        return string.Empty;
    }

    /// <summary>
    /// Ermittelt die Einrückungseinheit aus der Einrückung einer Zeile auf Ebene
    /// <paramref name="level"/>.
    /// </summary>
    internal static string DetermineIndentUnit(string lineIndent, int level)
    {
        // An indent of only "\n" reaches this point as empty after TrimStart, so the nested
        // elements still get one step of two spaces.
        if (lineIndent.Length == 0)
        {
            return "  ";
        }

        // The level is ContainerDepth + 1 (UBL 1, CII 3). For CII, "      " at level 3 splits into
        // three equal "  " units. "     " cannot be split and falls back to "  ".
        if (level > 1 && lineIndent.Length % level == 0)
        {
            string unit = lineIndent[..(lineIndent.Length / level)];
            if (string.Concat(Enumerable.Repeat(unit, level)) == lineIndent)
            {
                return unit;
            }
        }

        if (level == 1)
        {
            return lineIndent;
        }

        return lineIndent.Contains('\t') ? "\t" : "  ";
    }

    /// <summary>
    /// Schreibt je Anhang eine Dokumentreferenz im Namensraum der Syntax, eingerückt wie
    /// die Container-Kindelemente.
    /// </summary>
    private static void WriteAttachments(CopyState state)
    {
        string indent0 = state.ChildIndent ?? string.Empty;
        // Without a newline in the source whitespace, the references are written without any line
        // breaks or indentation, matching a single-line invoice.
        string unit = indent0.Length == 0
            ? string.Empty
            : DetermineIndentUnit(indent0.TrimStart('\n'), state.Target.ContainerDepth + 1);
        string indent1 = indent0.Length == 0 ? string.Empty : indent0 + unit;
        string indent2 = indent1.Length == 0 ? string.Empty : indent1 + unit;

        foreach (PlannedAttachment attachment in state.Attachments)
        {
            state.CancellationToken.ThrowIfCancellationRequested();
            if (state.Target.Syntax == InvoiceSyntax.Cii)
            {
                WriteCiiReference(state, attachment, indent0, indent1);
            }
            else
            {
                WriteUblReference(state, attachment, indent0, indent1, indent2);
            }
        }
    }

    private static void WriteUblReference(
        CopyState state, PlannedAttachment attachment, string indent0, string indent1, string indent2)
    {
        const string CacNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        const string CbcNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        XmlWriter writer = state.Writer;
        // The prefix the document already binds to the namespace is reused. The fallback prefix is
        // declared on the new element by the writer.
        string cac = writer.LookupPrefix(CacNamespace) ?? "cac";
        string cbc = writer.LookupPrefix(CbcNamespace) ?? "cbc";

        WriteWhitespace(state, indent0);
        writer.WriteStartElement(cac, "AdditionalDocumentReference", CacNamespace);
        WriteWhitespace(state, indent1);
        writer.WriteStartElement(cbc, "ID", CbcNamespace);
        writer.WriteString(attachment.DocumentId);
        writer.WriteEndElement();

        string? description = attachment.Description;
        if (!string.IsNullOrEmpty(description))
        {
            WriteWhitespace(state, indent1);
            writer.WriteStartElement(cbc, "DocumentDescription", CbcNamespace);
            writer.WriteString(description);
            writer.WriteEndElement();
        }

        WriteWhitespace(state, indent1);
        writer.WriteStartElement(cac, "Attachment", CacNamespace);
        WriteWhitespace(state, indent2);
        writer.WriteStartElement(cbc, "EmbeddedDocumentBinaryObject", CbcNamespace);
        writer.WriteAttributeString("mimeCode", "application/pdf");
        writer.WriteAttributeString("filename", attachment.FileName);
        WritePdfAsBase64(state, attachment);
        writer.WriteEndElement(); // EmbeddedDocumentBinaryObject
        WriteWhitespace(state, indent1);
        writer.WriteEndElement(); // Attachment

        WriteWhitespace(state, indent0);
        writer.WriteEndElement(); // AdditionalDocumentReference
    }

    /// <summary>
    /// Schreibt einen <c>ram:AdditionalReferencedDocument</c> mit <c>IssuerAssignedID</c>,
    /// <c>TypeCode</c> 916, optionalem <c>Name</c> und <c>AttachmentBinaryObject</c>
    /// (mit <c>mimeCode</c> und <c>filename</c>).
    /// </summary>
    private static void WriteCiiReference(
        CopyState state, PlannedAttachment attachment, string indent0, string indent1)
    {
        const string RamNamespace = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

        XmlWriter writer = state.Writer;
        string ram = writer.LookupPrefix(RamNamespace) ?? "ram";

        WriteWhitespace(state, indent0);
        writer.WriteStartElement(ram, "AdditionalReferencedDocument", RamNamespace);
        WriteWhitespace(state, indent1);
        writer.WriteStartElement(ram, "IssuerAssignedID", RamNamespace);
        writer.WriteString(attachment.DocumentId);
        writer.WriteEndElement();
        WriteWhitespace(state, indent1);
        writer.WriteStartElement(ram, "TypeCode", RamNamespace);
        writer.WriteString("916");
        writer.WriteEndElement();

        string? description = attachment.Description;
        if (!string.IsNullOrEmpty(description))
        {
            WriteWhitespace(state, indent1);
            writer.WriteStartElement(ram, "Name", RamNamespace);
            writer.WriteString(description);
            writer.WriteEndElement();
        }

        WriteWhitespace(state, indent1);
        writer.WriteStartElement(ram, "AttachmentBinaryObject", RamNamespace);
        writer.WriteAttributeString("mimeCode", "application/pdf");
        writer.WriteAttributeString("filename", attachment.FileName);
        WritePdfAsBase64(state, attachment);
        writer.WriteEndElement(); // AttachmentBinaryObject

        WriteWhitespace(state, indent0);
        writer.WriteEndElement(); // AdditionalReferencedDocument
    }

    /// <summary>
    /// Schreibt das PDF tokenweise per Base64 (ohne vollständige Kopie des Inhalts im
    /// Speicher); nach dem Lesen folgt die Prüfung der Gesamtzahl gelesener Bytes und des
    /// SHA-256-Hashes, so dass eine Änderung nach der Anhangsprüfung erkannt wird.
    /// </summary>
    private static void WritePdfAsBase64(CopyState state, PlannedAttachment attachment)
    {
        AttachmentSource source = attachment.Source;
        byte[] bytes = ArrayPool<byte>.Shared.Rent(ByteBufferSize);

        try
        {
            using FileStream pdf = new(
                source.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024,
                FileOptions.SequentialScan);
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            int read;
            // Each full read is 49,152 bytes, a multiple of 3, so every chunk except the last maps
            // to whole Base64 groups. ReadAtLeast fills the buffer completely except at end of
            // file.
            while ((read = pdf.ReadAtLeast(bytes.AsSpan(0, ByteBufferSize), ByteBufferSize, throwOnEndOfStream: false)) > 0)
            {
                state.CancellationToken.ThrowIfCancellationRequested();
                hash.AppendData(bytes, 0, read);
                state.Writer.WriteBase64(bytes, 0, read);
                total += read;
                state.AttachmentBytesWritten += read;

                // Reports about once per MiB of attachment data. A chunk is at most 48 KiB, so the
                // masked total drops below the chunk size only in the step that crosses a 1 MiB
                // boundary. For example, going from 1,040,000 to 1,089,152 bytes gives 40,576 <
                // 49,152, so progress is reported.
                if ((state.AttachmentBytesWritten & 0xFFFFF) < read)
                {
                    state.ReportProgress();
                }
            }

            // The length is compared as well as the hash, so a PDF that was truncated or extended
            // since its check is rejected.
            if (total != source.Length
                || !FileHashing.HashEquals(Convert.ToHexString(hash.GetCurrentHash()), source.Sha256))
            {
                throw new XRechnungException(
                    "EMBED-PDF-CHANGED",
                    $"Die PDF-Datei „{Path.GetFileName(source.FilePath)}“ wurde verändert, nachdem sie hinzugefügt wurde. Bitte die Datei entfernen und erneut hinzufügen.");
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(bytes);
        }
    }

    /// <summary>
    /// Übernimmt den Textinhalt eines Elements in Tranchen, ohne ihn vollständig in den
    /// Speicher zu laden.
    /// </summary>
    private static void CopyTextValue(CopyState state, char[] buffer)
    {
        XmlReader reader = state.Reader;

        if (!reader.CanReadValueChunk)
        {
            WriteText(state, reader.Value.AsSpan());
            return;
        }

        int carried = 0;
        int read;
        // At most CharBufferSize - carried chars are read after a carried surrogate, so carried
        // plus read never exceeds CharBufferSize.
        while ((read = reader.ReadValueChunk(buffer, carried, CharBufferSize - carried)) > 0)
        {
            int length = carried + read;
            carried = 0;

            // Ein Ersatzzeichenpaar darf nicht getrennt werden.
            if (char.IsHighSurrogate(buffer[length - 1]))
            {
                length--;
                carried = 1;
            }

            WriteText(state, buffer.AsSpan(0, length));

            if (carried == 1)
            {
                // This runs only after WriteText has consumed the chunk, because index 0 is about
                // to be overwritten with the held-back surrogate.
                buffer[0] = buffer[length];
            }
        }

        if (carried == 1)
        {
            WriteText(state, buffer.AsSpan(0, 1));
        }
    }

    /// <summary>
    /// Schreibt Text des Dokuments: ein im Text enthaltenes CR wird als Zeichenreferenz
    /// geschrieben, Zeilenumbrüche im Zeilenendestil der Quelldatei.
    /// </summary>
    private static void WriteText(CopyState state, ReadOnlySpan<char> text)
    {
        XmlWriter writer = state.Writer;

        while (!text.IsEmpty)
        {
            int index = text.IndexOfAny('\r', '\n');
            if (index < 0)
            {
                WriteChars(writer, text);
                return;
            }

            if (index > 0)
            {
                WriteChars(writer, text[..index]);
            }

            // The parser turns literal CRs into LF, so a CR here can only come from a character
            // reference. It is written back as a reference so that it survives re-parsing.
            if (text[index] == '\r')
            {
                writer.WriteCharEntity('\r');
            }
            else if (state.NewLineStyle == NewLineStyle.CrLf)
            {
                // WriteRaw bypasses the writer's NewLineHandling, so the CRLF is written literally
                // rather than with CR entitized.
                writer.WriteRaw("\r\n");
            }
            else
            {
                writer.WriteRaw("\n");
            }

            text = text[(index + 1)..];
        }
    }

    private static void WriteChars(XmlWriter writer, ReadOnlySpan<char> text)
    {
        // The rented array may be longer than the text, so only text.Length chars are passed on.
        char[] buffer = ArrayPool<char>.Shared.Rent(text.Length);
        try
        {
            text.CopyTo(buffer);
            writer.WriteChars(buffer, 0, text.Length);
        }
        finally
        {
            ArrayPool<char>.Shared.Return(buffer);
        }
    }

    private static void WriteWhitespace(CopyState state, string whitespace)
    {
        if (whitespace.Length == 0)
        {
            return;
        }

        if (state.NewLineStyle == NewLineStyle.CrLf && whitespace.Contains('\n'))
        {
            // The reader delivers line ends as LF. In CrLf style they are restored as raw CRLF so
            // that the writer does not entitize the CR.
            state.Writer.WriteRaw(whitespace.Replace("\n", "\r\n", StringComparison.Ordinal));
        }
        else
        {
            state.Writer.WriteWhitespace(whitespace);
        }
    }

    /// <summary>
    /// Comment text arrives with LF line ends and is converted to CRLF only for CrLf sources.
    /// </summary>
    private static string ApplyNewLineStyle(CopyState state, string value) =>
        state.NewLineStyle == NewLineStyle.CrLf ? value.Replace("\n", "\r\n", StringComparison.Ordinal) : value;

    /// <summary>Zurückgestellter Whitespace, Kommentar oder Verarbeitungsanweisung auf Container-Kindebene.</summary>
    private readonly record struct Trivia(XmlNodeType Type, string? Name, string? Value);

    /// <summary>
    /// Laufzustand des Kopiervorgangs: Ausgabeschreiber, Einfügeposition, zurückgestellter
    /// Whitespace und Fortschritt.
    /// </summary>
    private sealed class CopyState
    {
        private readonly IProgress<long>? _progress;
        private readonly HashingReadStream _sourceStream;

        public CopyState(
            XmlReader reader,
            InsertionTarget target,
            NewLineStyle newLineStyle,
            IReadOnlyList<PlannedAttachment> attachments,
            IProgress<long>? progress,
            HashingReadStream sourceStream,
            CancellationToken cancellationToken)
        {
            _progress = progress;
            _sourceStream = sourceStream;
            Reader = reader;
            Target = target;
            NewLineStyle = newLineStyle;
            Attachments = attachments;
            CancellationToken = cancellationToken;
            PendingTrivia = [];
            LastChildIndex = -1;
        }

        public XmlReader Reader { get; }
        public XmlWriter Writer { get; set; } = null!;
        public InsertionTarget Target { get; }
        public NewLineStyle NewLineStyle { get; }
        public IReadOnlyList<PlannedAttachment> Attachments { get; }
        public CancellationToken CancellationToken { get; }
        public List<Trivia> PendingTrivia { get; }

        /// <summary>Einrückung der Container-Kindelemente (abgeleitet aus zurückgestelltem Whitespace)</summary>
        public string? ChildIndent { get; set; }

        /// <summary>Index des zuletzt geschriebenen Container-Kindes; <c>-1</c> für keines</summary>
        public int LastChildIndex { get; set; }

        /// <summary>Ob sich der Reader innerhalb des Container-Elements befindet</summary>
        public bool InContainer { get; set; }

        /// <summary>
        /// Ob sich der Reader innerhalb der CII-Geschäftstransaktion
        /// (<c>rsm:SupplyChainTradeTransaction</c>) befindet
        /// </summary>
        public bool InCiiTransaction { get; set; }

        /// <summary>Ob die Anhänge bereits eingefügt wurden</summary>
        public bool Inserted { get; set; }

        /// <summary>Zeilennummer der Einfügeposition; 0 ohne Positionskenntnis</summary>
        public int InsertionLine { get; set; }

        /// <summary>Bisher geschriebene Bytes aller Anhänge (aus den PDF-Dateien)</summary>
        public long AttachmentBytesWritten { get; set; }

        /// <summary>
        /// Ob der Reader ein direktes Kindelement des Container-Elements liest.
        /// </summary>
        public bool IsContainerChildLevel(int depth) => InContainer && depth == Target.ContainerDepth + 1;

        /// <summary>
        /// Meldet die gelesenen Bytes der Quelldatei zuzüglich der geschriebenen
        /// Anhangsbytes.
        /// </summary>
        public void ReportProgress() =>
            _progress?.Report(_sourceStream.BytesRead + AttachmentBytesWritten);
    }

    /// <summary>
    /// Syntaxabhängige Eigenschaften der Einfügeposition.
    /// </summary>
    private sealed class InsertionTarget
    {
        private readonly Func<string, string, int> _indexOf;

        private InsertionTarget(
            InvoiceSyntax syntax,
            int containerDepth,
            Func<string, string, int> indexOf,
            int referenceIndex,
            bool requiresPrecedingElement,
            bool canInsertAtEnd,
            string containerLabel,
            string schemaLabel)
        {
            Syntax = syntax;
            ContainerDepth = containerDepth;
            _indexOf = indexOf;
            ReferenceIndex = referenceIndex;
            RequiresPrecedingElement = requiresPrecedingElement;
            CanInsertAtEnd = canInsertAtEnd;
            ContainerLabel = containerLabel;
            SchemaLabel = schemaLabel;
        }

        public InvoiceSyntax Syntax { get; }

        /// <summary>
        /// Tiefe des Container-Elements: UBL <c>0</c> (Wurzelelement),
        /// CII <c>2</c> (<c>ram:ApplicableHeaderTradeAgreement</c>).
        /// </summary>
        public int ContainerDepth { get; }

        /// <summary>Index eines Container-Kindes in der Schema-Reihenfolge; negativ, wenn das Element unbekannt ist</summary>
        public int IndexOf(string namespaceUri, string localName) => _indexOf(namespaceUri, localName);

        /// <summary>
        /// Index der Dokumentreferenzen (UBL: <c>AdditionalDocumentReference</c>, CII:
        /// <c>AdditionalReferencedDocument</c>); eingefügt wird vor dem ersten Kindelement
        /// mit größerem Index.
        /// </summary>
        public int ReferenceIndex { get; }

        /// <summary>
        /// Ob vor der Einfügeposition mindestens ein Kindelement stehen muss (UBL).
        /// </summary>
        public bool RequiresPrecedingElement { get; }

        /// <summary>
        /// Ob am Ende des Containers eingefügt werden darf, wenn kein Kindelement nach den
        /// Dokumentreferenzen folgt (CII).
        /// </summary>
        public bool CanInsertAtEnd { get; }

        /// <summary>Bezeichnung des Container-Elements für Fehlermeldungen</summary>
        public string ContainerLabel { get; }

        /// <summary>Bezeichnung des Schemas für Fehlermeldungen zur Reihenfolge</summary>
        public string SchemaLabel { get; }

        public static InsertionTarget ForUbl(UblDocumentStructure structure) => new(
            InvoiceSyntax.Ubl,
            0,
            structure.IndexOf,
            structure.AdditionalDocumentReferenceIndex,
            requiresPrecedingElement: true,
            canInsertAtEnd: false,
            containerLabel: structure.Root.Name,
            schemaLabel: "UBL-Schema");

        public static InsertionTarget ForCii()
        {
            CiiDocumentStructure structure = CiiDocumentStructure.Instance;
            return new InsertionTarget(
                InvoiceSyntax.Cii,
                2,
                structure.Agreement.IndexOf,
                structure.AdditionalReferencedDocumentIndex,
                requiresPrecedingElement: false,
                canInsertAtEnd: true,
                "ram:ApplicableHeaderTradeAgreement",
                "CII-Schema");
        }

        /// <summary>
        /// Syntaxabhängige Verfolgung des Element-Starts; bestimmt, wann der Reader
        /// das Container-Element betritt.
        /// </summary>
        public void OnElementStart(CopyState state, int depth, string namespaceUri, string localName, bool isEmpty)
        {
            if (Syntax == InvoiceSyntax.Ubl)
            {
                if (depth == 0)
                {
                    // An empty root leaves InContainer false. No position is found, and Embed then
                    // throws EMBED-NO-POSITION.
                    state.InContainer = !isEmpty;
                }
            }
            else
            {
                if (depth == 1)
                {
                    // The agreement counts as container only inside
                    // rsm:SupplyChainTradeTransaction. The flag is set at depth 1 and cleared when
                    // any depth-1 element ends.
                    state.InCiiTransaction = !isEmpty &&
                        namespaceUri == "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100" &&
                        localName == "SupplyChainTradeTransaction";
                    return;
                }

                if (depth == 2 && state.InCiiTransaction &&
                    namespaceUri == "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100" &&
                    localName == "ApplicableHeaderTradeAgreement")
                {
                    if (isEmpty)
                    {
                        throw new InvoiceStructureException(
                            "EMBED-NO-POSITION",
                            "Der Abschnitt mit den Vertragsdaten (ram:ApplicableHeaderTradeAgreement) ist leer; " +
                            "Verkäufer und Käufer fehlen. Die Rechnung ist unvollständig.");
                    }

                    state.InContainer = true;
                }
            }
        }

        public void OnElementEnd(CopyState state, int depth, string namespaceUri, string localName)
        {
            // Every end at depth 1 closes the transaction scope, including the end of the
            // transaction element itself.
            if (Syntax == InvoiceSyntax.Cii && depth == 1)
            {
                state.InCiiTransaction = false;
            }
        }
    }
}
