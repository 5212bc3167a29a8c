/*
 * Reads one XML invoice in a single forward pass and produces an InvoiceAnalysis with header
 * fields, line count, document references, format details, a SHA-256 hex string and a list of
 * issues. Analyze wraps the input in a HashingReadStream and finds the root element. It classifies
 * the root as UBL Invoice, UBL CreditNote or CII and hands the reader to ParseUbl or ParseCii,
 * which walk the remaining nodes once while keeping a stack of canonical element tokens. A private
 * Context object carries all mutable results between these helpers, and the header is replaced
 * through record with-expressions rather than mutated. Field readers must leave the reader just
 * past the element they consume, because the walking loops rely on that position, and broken XML
 * or bad Base64 ends the walk early through exceptions that Analyze turns into issues.
 */
using System.Buffers;
using System.Text;
using System.Xml;
using XRechnung.Core.Common;
using XRechnung.Core.FileOperations;

namespace XRechnung.Core.XmlProcessing;

/// <summary>
/// Analyzes a UBL or CII invoice document: reads the header fields, checks the element
/// structure against the expected sequences and detects document references.
/// </summary>
public sealed class InvoiceAnalyzer
{
    /// <summary>Upper bound for stored element values.</summary>
    private const int MaxTextLength = 4096;

    /// <summary>Window of decoded attachment bytes examined for the PDF signature.</summary>
    private const int PdfHeaderWindow = 1024;

    /// <summary>
    /// Slash-joined canonical tokens in the same form the parsers build from their path stacks, so
    /// they compare directly with a field path. For example CiiSummation expands to three segments
    /// under the transaction element, which is depth 3 and therefore recorded in the CII seen-path
    /// set.
    /// </summary>
    private const string CiiTransaction = "rsm:SupplyChainTradeTransaction";
    private const string CiiAgreement = CiiTransaction + "/ram:ApplicableHeaderTradeAgreement";
    private const string CiiSettlement = CiiTransaction + "/ram:ApplicableHeaderTradeSettlement";
    private const string CiiSummation = CiiSettlement + "/ram:SpecifiedTradeSettlementHeaderMonetarySummation";
    private const string CiiReference = CiiAgreement + "/ram:AdditionalReferencedDocument";

    /// <summary>Analyzes the file at <paramref name="path"/>.</summary>
    public InvoiceAnalysis Analyze(string path, CancellationToken cancellationToken = default)
    {
        // Resolves the path once, so the stream, the timestamp lookup and the reported FilePath
        // all use the same absolute path.
        string fullPath = Path.GetFullPath(path);
        // Opened read-only with FileShare.Read, a 64 KiB buffer and a sequential-scan hint,
        // matching the single forward pass the analysis makes.
        using var fileStream = new FileStream(
            fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        // Read after the file is open; the size passed on comes from the open stream's Length
        // rather than from a separate lookup.
        DateTime lastWriteUtc = File.GetLastWriteTimeUtc(fullPath);
        return Analyze(fileStream, fullPath, fileStream.Length, lastWriteUtc, cancellationToken);
    }

    /// <summary>
    /// Analyzes an open document. On return the stream is consumed to its end.
    /// </summary>
    /// <param name="stream">The document bytes, positioned at the beginning.</param>
    /// <param name="filePath">The source file path (for reporting only).</param>
    /// <param name="fileSize">The file size in bytes.</param>
    /// <param name="lastWriteTimeUtc">The file's last-modification time (UTC).</param>
    public InvoiceAnalysis Analyze(
        Stream stream, string filePath, long fileSize, DateTime lastWriteTimeUtc, CancellationToken cancellationToken = default)
    {
        // One Context per call and no instance fields on the analyzer, so calls share no
        // per-document state.
        var context = new Context(cancellationToken);

        // Every byte the XML reader pulls goes through this wrapper, which also keeps the prefix
        // examined later for the BOM and the line endings.
        using var hashingStream = new HashingReadStream(stream, 64 * 1024);
        // The two catches below are the only places where parse failures become issues; any other
        // exception, including OperationCanceledException from the cancellation checks, leaves
        // Analyze.
        try
        {
            using XmlReader reader = SecureXml.CreateReader(hashingStream);
            ParseDocument(reader, context);
        }
        catch (XmlException ex)
        {
            // Clearing WellFormed suppresses TextFormat and the specification issues further down;
            // header values read before the error stay in the result.
            context.WellFormed = false;
            context.Issues.Add(Issue.Error("XML-WELLFORMED", SecureXml.DescribeXmlError(ex), null, ex.Message));
        }
        catch (AnalysisAbortedException abort)
        {
            // Raised by ReadEmbeddedDocument for invalid Base64. WellFormed stays true, but the
            // mandatory-element check is skipped, because the exception leaves ParseUbl or
            // ParseCii before it.
            context.Issues.Add(abort.Issue);
        }

        // Make sure the remainder of the stream is hashed even if the reader stopped early.
        hashingStream.DrainToEnd(cancellationToken);

        // Details are only reported for well-formed input; the declaration fields come from
        // ParseDocument, while the BOM and newline style come from the raw byte prefix, not from
        // decoded text.
        XmlTextFormat? textFormat = context.WellFormed
            ? new XmlTextFormat(
                context.HasDeclaration,
                context.DeclaredEncoding,
                context.Standalone,
                HasUtf8Bom(hashingStream.Prefix),
                DetectNewLineStyle(hashingStream.Prefix))
            : null;

        // No issue is added when there is no declaration or no encoding attribute, because
        // DeclaredEncoding is then null; the comparison ignores case, so "utf-8" also passes.
        if (textFormat?.DeclaredEncoding is { } declaredEncoding
            && !declaredEncoding.Equals("UTF-8", StringComparison.OrdinalIgnoreCase))
        {
            context.Issues.Add(Issue.Info(
                "XML-ENCODING",
                $"Die Datei ist als „{declaredEncoding}“ deklariert. Die neue XRechnung wird in UTF-8 gespeichert (Inhalt unverändert)."));
        }

        // Classification runs for every input, even when no CustomizationId was read, so
        // Specification is always set in the result.
        SpecificationInfo specification = SpecificationIdentifier.Classify(context.Header.CustomizationId);
        // The pattern combinators bind tighter than &&, so this reads as: the format is one of the
        // three invoice kinds, and the document is well-formed.
        if (context.Format is DocumentFormat.UblInvoice or DocumentFormat.UblCreditNote or DocumentFormat.Cii && context.WellFormed)
        {
            AddSpecificationIssues(specification, context.Format == DocumentFormat.Cii, context.Issues);
        }

        return new InvoiceAnalysis
        {
            FilePath = filePath,
            FileSize = fileSize,
            Sha256 = hashingStream.GetHashHex(),
            LastWriteTimeUtc = lastWriteTimeUtc,
            Format = context.Format,
            RootNamespace = context.RootNamespace,
            RootLocalName = context.RootLocalName,
            IsWellFormed = context.WellFormed,
            TextFormat = textFormat,
            Header = context.Header with { LineCount = context.LineCount },
            Specification = specification,
            DocumentReferences = context.References,
            Issues = context.Issues
        };
    }

    /// <summary>
    /// Reads forward to the first element, recording the XML declaration on the way, then
    /// dispatches on the root element. Each branch, unless aborted, reads on to the end of the
    /// document, so XML errors anywhere in the file still surface as XML-WELLFORMED.
    /// </summary>
    private static void ParseDocument(XmlReader reader, Context context)
    {
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.XmlDeclaration)
            {
                context.HasDeclaration = true;
                // The declaration node exposes its pseudo-attributes through GetAttribute; an
                // absent one yields null.
                context.DeclaredEncoding = reader.GetAttribute("encoding");
                context.Standalone = reader.GetAttribute("standalone");
                continue;
            }

            if (reader.NodeType == XmlNodeType.Element)
            {
                break;
            }
        }

        // Reaching here without an element means Read returned false before any start tag.
        if (reader.NodeType != XmlNodeType.Element)
        {
            context.WellFormed = false;
            context.Issues.Add(Issue.Error("XML-NOROOT", "Die Datei enthält kein XML-Wurzelelement."));
            return;
        }

        context.RootNamespace = reader.NamespaceURI;
        context.RootLocalName = reader.LocalName;
        // Namespace and local name decide the classification; the prefix shown in reader.Name
        // plays no role.
        context.Format = ClassifyRoot(reader.NamespaceURI, reader.LocalName);

        switch (context.Format)
        {
            case DocumentFormat.UblInvoice:
                ParseUbl(reader, UblSchemas.GetStructure(UblDocumentKind.Invoice), context);
                break;
            case DocumentFormat.UblCreditNote:
                ParseUbl(reader, UblSchemas.GetStructure(UblDocumentKind.CreditNote), context);
                break;
            case DocumentFormat.Cii:
                ParseCii(reader, context);
                break;
            case DocumentFormat.OtherUblDocument:
                context.Issues.Add(Issue.Error("FORMAT-UBL-OTHER",
                    $"Die Datei ist ein UBL-Dokument vom Typ „{reader.LocalName}“ und keine Rechnung. Unterstützt werden UBL Invoice und CreditNote sowie CII CrossIndustryInvoice."));
                // Unsupported roots are still read to the end, so that well-formedness errors
                // later in the file are reported too.
                ReadToEnd(reader, context);
                break;
            default:
                context.Issues.Add(Issue.Error("FORMAT-UNKNOWN",
                    $"Die Datei ist keine unterstützte elektronische Rechnung (Wurzelelement „{reader.Name}“{(string.IsNullOrEmpty(reader.NamespaceURI) ? " ohne Namespace" : $" im Namespace „{reader.NamespaceURI}“")})."));
                ReadToEnd(reader, context);
                break;
        }
    }

    /// <summary>
    /// Exact ordinal matches on namespace and local name decide the three supported formats. A root
    /// in the Invoice-2 namespace but named CreditNote matches none of the first three checks and
    /// is also excluded from OtherUblDocument, so it ends as Unknown; any other namespace starting
    /// with the UBL schema prefix gives OtherUblDocument whatever its local name.
    /// </summary>
    internal static DocumentFormat ClassifyRoot(string namespaceUri, string localName)
    {
        const string invoiceNamespace = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        const string creditNoteNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";

        if (namespaceUri == invoiceNamespace && localName == "Invoice")
        {
            return DocumentFormat.UblInvoice;
        }

        if (namespaceUri == creditNoteNamespace && localName == "CreditNote")
        {
            return DocumentFormat.UblCreditNote;
        }

        if (namespaceUri == "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100" && localName == "CrossIndustryInvoice")
        {
            return DocumentFormat.Cii;
        }

        if (namespaceUri.StartsWith("urn:oasis:names:specification:ubl:schema:xsd:", StringComparison.Ordinal)
            && namespaceUri != invoiceNamespace
            && namespaceUri != creditNoteNamespace)
        {
            return DocumentFormat.OtherUblDocument;
        }

        return DocumentFormat.Unknown;
    }

    private static void ReadToEnd(XmlReader reader, Context context)
    {
        // Cancellation is polled once every 1024 nodes: the mask keeps the low ten bits, which are
        // zero at 1024, 2048 and so on.
        long read = 0;
        while (reader.Read())
        {
            if ((++read & 1023) == 0)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
            }
        }
    }

    // ------------------------------------------------------------------ UBL

    private static void ParseUbl(XmlReader reader, UblDocumentStructure structure, Context context)
    {
        // A self-closing root has no children, so one STRUCT-EMPTY issue is reported instead of a
        // list of missing mandatory elements, and the mandatory check is skipped.
        if (reader.IsEmptyElement)
        {
            context.Issues.Add(Issue.Error("STRUCT-EMPTY", "Das Rechnungsdokument enthält keine Daten."));
            ReadToEnd(reader, context);
            return;
        }

        // Stack of canonical element tokens for the path based field matching.
        var path = new List<string>(capacity: 16);
        // Indices into structure.RootChildren of every recognized root child seen, used only by
        // CheckMandatoryElements after the walk.
        var seenSchemaChildren = new HashSet<int>();
        // Highest schema index seen so far; an element whose index is lower than this is out of
        // order.
        int lastSchemaIndex = -1;
        // Gives each reference a 1-based position in document order.
        int referencePosition = 0;
        long tickCounter = 0;
        ReferenceBuilder? reference = null;

        // Chosen once, so only line elements matching the document kind are counted.
        string lineToken = structure.Kind == UblDocumentKind.Invoice ? "cac:InvoiceLine" : "cac:CreditNoteLine";

        // Moves off the root start tag; each loop iteration then handles the current node and
        // advances at the bottom, except when a field reader has already advanced.
        reader.Read();
        while (!reader.EOF)
        {
            // Same 1024-step cancellation polling as ReadToEnd.
            if ((++tickCounter & 1023) == 0)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
            }

            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                {
                    // Depth counts from the root at 0, so depth 1 is a direct root child; on
                    // entering an element, path holds exactly Depth entries.
                    int depth = reader.Depth;
                    string token = UblNamespaces.Canonical(reader.NamespaceURI, reader.LocalName);

                    if (depth == 1)
                    {
                        int childIndex = structure.IndexOf(reader.NamespaceURI, reader.LocalName);
                        if (childIndex < 0)
                        {
                            context.Issues.Add(Issue.Error("STRUCT-UNEXPECTED",
                                $"Unerwartetes Element „{reader.Name}“ auf der obersten Ebene ({SecureXml.DescribePosition(reader)}). Das Element ist im UBL-Schema an dieser Stelle nicht vorgesehen.",
                                token));
                        }
                        else
                        {
                            // Example: root children with schema indices 2, 5 and 3 in that order
                            // report the 3 as following the element at index 5, and
                            // lastSchemaIndex stays 5. A repeated element such as a second line
                            // has an equal index and is accepted.
                            if (childIndex < lastSchemaIndex)
                            {
                                context.Issues.Add(Issue.Error("STRUCT-ORDER",
                                    $"Die Elementreihenfolge entspricht nicht dem UBL-Schema: „{reader.Name}“ folgt auf „{structure.RootChildren[lastSchemaIndex].Name}“ ({SecureXml.DescribePosition(reader)}).",
                                    token));
                            }

                            lastSchemaIndex = Math.Max(lastSchemaIndex, childIndex);
                            seenSchemaChildren.Add(childIndex);
                        }

                        // A builder is opened at each top-level reference element and stays
                        // current until that element ends, so field paths below it can fill it in.
                        if (token == "cac:AdditionalDocumentReference")
                        {
                            // 0 stands for an unknown line when the reader does not expose line
                            // information.
                            int lineNumber = (reader as IXmlLineInfo)?.LineNumber ?? 0;
                            reference = new ReferenceBuilder(++referencePosition, lineNumber);
                        }
                        else if (token == lineToken)
                        {
                            context.LineCount++;
                        }
                    }

                    // Only the first four levels are matched as fields; deeper elements get a null
                    // path and are walked but never read. Example: RegistrationName under
                    // AccountingSupplierParty/Party/PartyLegalEntity is at depth 4, path holds its
                    // three ancestors, and the joined result equals a case label in TryReadField.
                    string? fieldPath = depth <= 4
                        ? path.Count == 0 ? token : string.Join('/', path) + "/" + token
                        : null;

                    bool consumed = fieldPath != null && TryReadField(reader, fieldPath, context, reference);
                    // Skipping the Read at the bottom matters here: the field reader has already
                    // moved past the element, and another Read would jump over the following node.
                    if (consumed)
                    {
                        // The reader is already positioned after the consumed element.
                        continue;
                    }

                    // A self-closing element is not pushed, because no EndElement will arrive to
                    // pop it and the stack would fall out of step with the depth.
                    if (reader.IsEmptyElement)
                    {
                        // Empty elements produce no EndElement node.
                        if (depth == 1 && reference != null)
                        {
                            // A self-closing reference has no end tag, so its builder is completed
                            // at once with only position and line number.
                            context.References.Add(reference.Build());
                            reference = null;
                        }
                    }
                    else
                    {
                        path.Add(token);
                    }

                    break;
                }

                case XmlNodeType.EndElement:
                    // The root's own end tag is at depth 0 and the root was never pushed, so it is
                    // excluded from popping.
                    if (reader.Depth >= 1)
                    {
                        string closingToken = path[^1];
                        path.RemoveAt(path.Count - 1);
                        // Requiring depth 1 as well as the token keeps a nested element of the
                        // same name from closing the reference.
                        if (reader.Depth == 1 && reference != null && closingToken == "cac:AdditionalDocumentReference")
                        {
                            context.References.Add(reference.Build());
                            reference = null;
                        }
                    }

                    break;

                case XmlNodeType.Text or XmlNodeType.CDATA:
                    // Text nodes at depth 1 sit directly inside the root element; whitespace
                    // arrives with its own node type and is not reported.
                    if (reader.Depth == 1)
                    {
                        context.Issues.Add(Issue.Error("STRUCT-TEXT",
                            "Direkt unterhalb des Wurzelelements steht Text (" + SecureXml.DescribePosition(reader) + "). Das ist im UBL-Schema nicht zulässig."));
                    }

                    break;
            }

            reader.Read();
        }

        // Runs only when the walk reached EOF; an abort exception skips it.
        CheckMandatoryElements(structure, seenSchemaChildren, context);
    }

    /// <summary>
    /// Each required root child is looked up in the structure and must appear in the seen index
    /// set; which line element is required depends on whether the structure describes an invoice or
    /// a credit note.
    /// </summary>
    private static void CheckMandatoryElements(UblDocumentStructure structure, HashSet<int> seenIndices, Context context)
    {
        ReadOnlySpan<(string Namespace, string LocalName, string Label)> required =
        [
            ("urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2", "ID", "Rechnungsnummer (cbc:ID)"),
            ("urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2", "IssueDate", "Rechnungsdatum (cbc:IssueDate)"),
            ("urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2", "AccountingSupplierParty", "Verkäufer (cac:AccountingSupplierParty)"),
            ("urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2", "AccountingCustomerParty", "Käufer (cac:AccountingCustomerParty)"),
            ("urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2", "LegalMonetaryTotal", "Gesamtbeträge (cac:LegalMonetaryTotal)"),
            ("urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
                structure.Kind == UblDocumentKind.Invoice ? "InvoiceLine" : "CreditNoteLine",
                "Rechnungsposition (cac:" + (structure.Kind == UblDocumentKind.Invoice ? "InvoiceLine" : "CreditNoteLine") + ")")
        ];

        // A required child missing from the structure yields a negative index. A negative index is
        // never added to the set, so such an element is always reported as missing.
        foreach ((string namespaceUri, string localName, string label) in required)
        {
            int index = structure.IndexOf(namespaceUri, localName);
            if (!seenIndices.Contains(index))
            {
                context.Issues.Add(Issue.Error("STRUCT-MANDATORY",
                    $"Pflichtangabe fehlt: {label}. Die Rechnung ist unvollständig und kann nicht verarbeitet werden.",
                    UblNamespaces.Canonical(namespaceUri, localName)));
            }
        }
    }

    /// <summary>
    /// Handles a field element; returns false if the element is not a known header field
    /// (the caller then descends into it).
    /// </summary>
    private static bool TryReadField(XmlReader reader, string path, Context context, ReferenceBuilder? reference)
    {
        // Snapshot of the header record; each case stores a new record built from it with one or
        // two properties replaced, so the record itself is never mutated.
        InvoiceHeader header = context.Header;
        // Matching is on the full path below the root, so cbc:ID matches only the invoice number
        // directly under the root; IDs nested deeper arrive with longer paths.
        switch (path)
        {
            case "cbc:CustomizationID":
                context.Header = header with { CustomizationId = ReadText(reader) };
                return true;
            case "cbc:ProfileID":
                context.Header = header with { ProfileId = ReadText(reader) };
                return true;
            case "cbc:ID":
                // A repeated top-level field of this kind overwrites the earlier value, unlike the
                // party names below, where the first value is kept.
                context.Header = header with { InvoiceNumber = ReadText(reader) };
                return true;
            case "cbc:IssueDate":
                context.Header = header with { IssueDate = ReadText(reader) };
                return true;
            case "cbc:DueDate":
                context.Header = header with { DueDate = ReadText(reader) };
                return true;
            case "cbc:InvoiceTypeCode" or "cbc:CreditNoteTypeCode":
                context.Header = header with { TypeCode = ReadText(reader) };
                return true;
            case "cbc:DocumentCurrencyCode":
                context.Header = header with { DocumentCurrencyCode = ReadText(reader) };
                return true;
            case "cbc:BuyerReference":
                context.Header = header with { BuyerReference = ReadText(reader) };
                return true;
            case "cac:AccountingSupplierParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName":
                // The first RegistrationName wins; later matches are skipped and still count as
                // consumed. Also runs the assignment and then returns true, letting the assignment
                // sit inside the conditional expression.
                return header.SellerName is null ? true.Also(() => context.Header = header with { SellerName = ReadText(reader) }) : SkipElement(reader);
            case "cac:AccountingSupplierParty/cac:Party/cac:PartyName/cbc:Name":
                return header.SellerTradingName is null ? true.Also(() => context.Header = header with { SellerTradingName = ReadText(reader) }) : SkipElement(reader);
            case "cac:AccountingCustomerParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName":
                return header.BuyerName is null ? true.Also(() => context.Header = header with { BuyerName = ReadText(reader) }) : SkipElement(reader);
            case "cac:AccountingCustomerParty/cac:Party/cac:PartyName/cbc:Name":
                return header.BuyerTradingName is null ? true.Also(() => context.Header = header with { BuyerTradingName = ReadText(reader) }) : SkipElement(reader);
            case "cac:LegalMonetaryTotal/cbc:TaxExclusiveAmount":
                context.Header = header with { TaxExclusiveAmount = ReadText(reader) };
                return true;
            case "cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount":
            {
                // The attribute is read before ReadText, because ReadText moves the reader off the
                // start tag where the attributes are available.
                string? currency = reader.GetAttribute("currencyID");
                context.Header = header with { TaxInclusiveAmount = ReadText(reader), TaxInclusiveCurrency = currency };
                return true;
            }
            case "cac:LegalMonetaryTotal/cbc:PayableAmount":
            {
                string? currency = reader.GetAttribute("currencyID");
                context.Header = header with { PayableAmount = ReadText(reader), PayableCurrency = currency };
                return true;
            }

            default:
                // Reference fields are only looked at while a reference element is open; otherwise
                // an unknown path makes the caller descend into the element.
                if (reference is null)
                {
                    return false;
                }

                switch (path)
                {
                    case "cac:AdditionalDocumentReference/cbc:ID":
                        reference.Id = ReadText(reader);
                        return true;
                    case "cac:AdditionalDocumentReference/cbc:DocumentTypeCode":
                        reference.DocumentTypeCode = ReadText(reader);
                        return true;
                    case "cac:AdditionalDocumentReference/cbc:DocumentDescription":
                        // Every description is counted, but only the first one's text is kept,
                        // through the null-coalescing assignment.
                        reference.DescriptionCount++;
                        string description = ReadText(reader);
                        reference.Description ??= description;
                        return true;
                    case "cac:AdditionalDocumentReference/cac:Attachment/cac:ExternalReference/cbc:URI":
                        reference.ExternalUri = ReadText(reader);
                        return true;
                    case "cac:AdditionalDocumentReference/cac:Attachment/cbc:EmbeddedDocumentBinaryObject":
                        // Counted before decoding, so a reference with several embedded objects
                        // reports their number, while size, MIME code, file name and signature
                        // result come from the last one read.
                        reference.EmbeddedCount++;
                        ReadEmbeddedDocument(reader, reference, context);
                        return true;
                    default:
                        return false;
                }
        }
    }

    // ------------------------------------------------------------------ CII

    private static void ParseCii(XmlReader reader, Context context)
    {
        // Same handling of a self-closing root as in ParseUbl.
        if (reader.IsEmptyElement)
        {
            context.Issues.Add(Issue.Error("STRUCT-EMPTY", "Das Rechnungsdokument enthält keine Daten."));
            ReadToEnd(reader, context);
            return;
        }

        CiiDocumentStructure cii = CiiDocumentStructure.Instance;
        var path = new List<string>(capacity: 16);
        // Field paths of every element at depth 1 to 3, used only by CheckCiiMandatoryElements;
        // unlike the UBL walk, presence is tracked by path rather than by schema index.
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);
        // One counter per checked parent, never reset, so children of a second occurrence of that
        // parent are compared against indices left by the first.
        int rootLastIndex = -1;
        int transactionLastIndex = -1;
        int agreementLastIndex = -1;
        int referencePosition = 0;
        long tickCounter = 0;
        ReferenceBuilder? reference = null;

        reader.Read();
        while (!reader.EOF)
        {
            if ((++tickCounter & 1023) == 0)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
            }

            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                {
                    int depth = reader.Depth;
                    string token = UblNamespaces.Canonical(reader.NamespaceURI, reader.LocalName);

                    if (depth == 1)
                    {
                        // Membership and order are checked on three levels only: root children,
                        // transaction children and agreement children.
                        CheckCiiOrder(reader, token, cii.Root, ref rootLastIndex, "rsm:CrossIndustryInvoice", context);
                    }
                    else if (depth == 2 && path[0] == CiiTransaction)
                    {
                        // At depth 2, path[0] is the enclosing root child, so this branch covers
                        // the transaction's direct children.
                        CheckCiiOrder(reader, token, cii.Transaction, ref transactionLastIndex, CiiTransaction, context);
                        if (token == "ram:IncludedSupplyChainTradeLineItem")
                        {
                            context.LineCount++;
                        }
                    }
                    else if (depth == 3 && IsInCiiAgreement(path))
                    {
                        // IsInCiiAgreement confirms the depth-3 element's parents are the
                        // transaction and then the agreement.
                        CheckCiiOrder(reader, token, cii.Agreement, ref agreementLastIndex, "ram:ApplicableHeaderTradeAgreement", context);
                        if (token == "ram:AdditionalReferencedDocument")
                        {
                            int lineNumber = (reader as IXmlLineInfo)?.LineNumber ?? 0;
                            reference = new ReferenceBuilder(++referencePosition, lineNumber);
                        }
                    }

                    // Five levels are matched here, one more than for UBL, because fields such as
                    // the due date's DateTimeString or a party's TradingBusinessName sit five
                    // elements deep.
                    string? fieldPath = depth <= 5
                        ? path.Count == 0 ? token : string.Join('/', path) + "/" + token
                        : null;
                    // Recorded before the field reader runs, so consumed fields such as
                    // rsm:ExchangedDocument/ram:ID still count as present.
                    if (fieldPath != null && depth <= 3)
                    {
                        seenPaths.Add(fieldPath);
                    }

                    bool consumed = fieldPath != null && TryReadCiiField(reader, fieldPath, context, reference);
                    if (consumed)
                    {
                        // The reader is already positioned after the consumed element.
                        continue;
                    }

                    if (reader.IsEmptyElement)
                    {
                        // A self-closing referenced document produces a reference with only
                        // position and line number, since no end tag follows.
                        if (depth == 3 && reference != null && token == "ram:AdditionalReferencedDocument")
                        {
                            context.References.Add(reference.Build());
                            reference = null;
                        }
                    }
                    else
                    {
                        path.Add(token);
                    }

                    break;
                }

                case XmlNodeType.EndElement:
                    if (reader.Depth >= 1)
                    {
                        string closingToken = path[^1];
                        path.RemoveAt(path.Count - 1);
                        // Depth 3 plus the token keeps nested elements of the same name from
                        // closing the reference.
                        if (reader.Depth == 3 && reference != null && closingToken == "ram:AdditionalReferencedDocument")
                        {
                            context.References.Add(reference.Build());
                            reference = null;
                        }
                    }

                    break;

                case XmlNodeType.Text or XmlNodeType.CDATA:
                    // Text at depth 1 lies inside the root, and text at depth 3 with the agreement
                    // stack is a direct child of the agreement; text elsewhere is read by field
                    // readers or ignored.
                    if (reader.Depth == 1 || (reader.Depth == 3 && IsInCiiAgreement(path)))
                    {
                        context.Issues.Add(Issue.Error("STRUCT-TEXT",
                            "An einer Stelle, an der nur Elemente zulässig sind, steht Text (" + SecureXml.DescribePosition(reader) + "). Das ist im CII-Schema nicht zulässig."));
                    }

                    break;
            }

            reader.Read();
        }

        CheckCiiMandatoryElements(seenPaths, context);
    }

    /// <summary>
    /// True only while the stack holds exactly the transaction and agreement tokens, that is, while
    /// positioned on a direct child of the agreement.
    /// </summary>
    private static bool IsInCiiAgreement(List<string> stack)
    {
        return stack.Count == 2 && stack[0] == CiiTransaction && stack[1] == "ram:ApplicableHeaderTradeAgreement";
    }

    private static void CheckCiiOrder(
        XmlReader reader, string token, ElementSequence sequence, ref int lastIndex, string parentLabel, Context context)
    {
        // An unknown element reports STRUCT-UNEXPECTED and returns without touching lastIndex, so
        // it does not affect later order checks.
        int index = sequence.IndexOf(reader.NamespaceURI, reader.LocalName);
        if (index < 0)
        {
            context.Issues.Add(Issue.Error("STRUCT-UNEXPECTED",
                $"Unerwartetes Element „{reader.Name}“ in „{parentLabel}“ ({SecureXml.DescribePosition(reader)}). Das Element ist im CII-Schema an dieser Stelle nicht vorgesehen.",
                token));
            return;
        }

        if (index < lastIndex)
        {
            context.Issues.Add(Issue.Error("STRUCT-ORDER",
                $"Die Elementreihenfolge entspricht nicht dem CII-Schema: „{reader.Name}“ folgt auf „{sequence.Children[lastIndex].Name}“ ({SecureXml.DescribePosition(reader)}).",
                token));
        }

        // lastIndex only grows, so after one out-of-order element the following ones are still
        // compared with the highest index seen.
        lastIndex = Math.Max(lastIndex, index);
    }

    private static void CheckCiiMandatoryElements(HashSet<string> seen, Context context)
    {
        ReadOnlySpan<(string Path, string Label)> required =
        [
            ("rsm:ExchangedDocumentContext", "Dokumentkontext (rsm:ExchangedDocumentContext)"),
            ("rsm:ExchangedDocument/ram:ID", "Rechnungsnummer (rsm:ExchangedDocument/ram:ID)"),
            ("rsm:ExchangedDocument/ram:IssueDateTime", "Rechnungsdatum (rsm:ExchangedDocument/ram:IssueDateTime)"),
            (CiiAgreement, "Vertragsdaten (ram:ApplicableHeaderTradeAgreement)"),
            (CiiTransaction + "/ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty", "Verkäufer (ram:SellerTradeParty)"),
            (CiiTransaction + "/ram:ApplicableHeaderTradeAgreement/ram:BuyerTradeParty", "Käufer (ram:BuyerTradeParty)"),
            (CiiTransaction + "/ram:ApplicableHeaderTradeDelivery", "Lieferdaten (ram:ApplicableHeaderTradeDelivery)"),
            (CiiSettlement, "Zahlungsdaten (ram:ApplicableHeaderTradeSettlement)"),
            (CiiSummation, "Gesamtbeträge (ram:SpecifiedTradeSettlementHeaderMonetarySummation)"),
            (CiiTransaction + "/ram:IncludedSupplyChainTradeLineItem", "Rechnungsposition (ram:IncludedSupplyChainTradeLineItem)")
        ];

        foreach ((string path, string label) in required)
        {
            if (!seen.Contains(path))
            {
                // Reports the last path segment as the element; for a single-segment path
                // LastIndexOf returns -1 and the whole path is kept, as with
                // rsm:ExchangedDocumentContext.
                string localPath = path[(path.LastIndexOf('/') + 1)..];
                context.Issues.Add(Issue.Error("STRUCT-MANDATORY",
                    $"Pflichtangabe fehlt: {label}. Die Rechnung ist unvollständig und kann nicht verarbeitet werden.",
                    localPath));
            }
        }
    }

    /// <summary>Handles a known CII field element; returns false if it is not a header field.</summary>
    private static bool TryReadCiiField(XmlReader reader, string path, Context context, ReferenceBuilder? reference)
    {
        // Same snapshot-and-replace pattern as TryReadField; here some fields keep their first
        // value by skipping repeats, while others, such as the party names, take the last value.
        InvoiceHeader header = context.Header;
        switch (path)
        {
            case "rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID":
                // Only the first guideline ID is kept; a later one is skipped but still reported
                // as consumed.
                if (header.CustomizationId != null)
                {
                    return SkipElement(reader);
                }

                context.Header = header with { CustomizationId = ReadText(reader) };
                return true;
            case "rsm:ExchangedDocumentContext/ram:BusinessProcessSpecifiedDocumentContextParameter/ram:ID":
                if (header.ProfileId != null)
                {
                    return SkipElement(reader);
                }

                context.Header = header with { ProfileId = ReadText(reader) };
                return true;
            case "rsm:ExchangedDocument/ram:ID":
                context.Header = header with { InvoiceNumber = ReadText(reader) };
                return true;
            case "rsm:ExchangedDocument/ram:TypeCode":
                context.Header = header with { TypeCode = ReadText(reader) };
                return true;
            case "rsm:ExchangedDocument/ram:IssueDateTime/udt:DateTimeString":
                context.Header = header with { IssueDate = ReadText(reader) };
                return true;
            case CiiTransaction + "/ram:ApplicableHeaderTradeAgreement/ram:BuyerReference":
                context.Header = header with { BuyerReference = ReadText(reader) };
                return true;
            case CiiTransaction + "/ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty/ram:Name":
                context.Header = header with { SellerName = ReadText(reader) };
                return true;
            case CiiTransaction + "/ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty/ram:SpecifiedLegalOrganization/ram:TradingBusinessName":
                context.Header = header with { SellerTradingName = ReadText(reader) };
                return true;
            case CiiTransaction + "/ram:ApplicableHeaderTradeAgreement/ram:BuyerTradeParty/ram:Name":
                context.Header = header with { BuyerName = ReadText(reader) };
                return true;
            case CiiTransaction + "/ram:ApplicableHeaderTradeAgreement/ram:BuyerTradeParty/ram:SpecifiedLegalOrganization/ram:TradingBusinessName":
                context.Header = header with { BuyerTradingName = ReadText(reader) };
                return true;
            case CiiTransaction + "/ram:ApplicableHeaderTradeSettlement/ram:InvoiceCurrencyCode":
                context.Header = header with { DocumentCurrencyCode = ReadText(reader) };
                return true;
            case CiiTransaction + "/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradePaymentTerms/ram:DueDateDateTime/udt:DateTimeString":
                if (header.DueDate != null)
                {
                    return SkipElement(reader);
                }

                context.Header = header with { DueDate = ReadText(reader) };
                return true;
            case CiiTransaction + "/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:TaxBasisTotalAmount":
                if (header.TaxExclusiveAmount != null)
                {
                    return SkipElement(reader);
                }

                context.Header = header with { TaxExclusiveAmount = ReadText(reader) };
                return true;
            case CiiTransaction + "/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:GrandTotalAmount":
            {
                if (header.TaxInclusiveAmount != null)
                {
                    return SkipElement(reader);
                }

                // Read before ReadText moves the reader off the start tag.
                string? currency = reader.GetAttribute("currencyID");
                context.Header = header with { TaxInclusiveAmount = ReadText(reader), TaxInclusiveCurrency = currency };
                return true;
            }
            case CiiTransaction + "/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:DuePayableAmount":
            {
                if (header.PayableAmount != null)
                {
                    return SkipElement(reader);
                }

                string? currency = reader.GetAttribute("currencyID");
                context.Header = header with { PayableAmount = ReadText(reader), PayableCurrency = currency };
                return true;
            }

            default:
                if (reference is null)
                {
                    return false;
                }

                switch (path)
                {
                    // Reference fields are matched by their full path below the open referenced
                    // document.
                    case CiiReference + "/ram:IssuerAssignedID":
                        reference.Id = ReadText(reader);
                        return true;
                    case CiiReference + "/ram:TypeCode":
                        reference.DocumentTypeCode = ReadText(reader);
                        return true;
                    case CiiReference + "/ram:Name":
                        reference.DescriptionCount++;
                        string name = ReadText(reader);
                        reference.Description ??= name;
                        return true;
                    case CiiReference + "/ram:URIID":
                        reference.ExternalUri = ReadText(reader);
                        return true;
                    case CiiReference + "/ram:AttachmentBinaryObject":
                        reference.EmbeddedCount++;
                        ReadEmbeddedDocument(reader, reference, context);
                        return true;
                    default:
                        return false;
                }
        }
    }

    /// <summary>
    /// Skip moves the reader past the element's end tag, so returning true tells the walking loop
    /// not to read again.
    /// </summary>
    private static bool SkipElement(XmlReader reader)
    {
        reader.Skip();
        return true;
    }

    // ------------------------------------------------------------------ common

    /// <summary>
    /// Reads the element's character content (up to <see cref="MaxTextLength"/> characters)
    /// and consumes the element.
    /// The reader is positioned on the element's start tag; on return it is positioned after
    /// the element's end tag. Child elements are skipped without buffering.
    /// </summary>
    internal static string ReadText(XmlReader reader)
    {
        // A self-closing element has no content and no end tag; one Read moves past it.
        if (reader.IsEmptyElement)
        {
            reader.Read();
            return string.Empty;
        }

        // The element's own depth identifies its matching end tag, since nested end tags lie
        // deeper.
        int depth = reader.Depth;
        var builder = new StringBuilder();

        reader.Read(); // move to the content
        while (reader.NodeType != XmlNodeType.EndElement || reader.Depth != depth)
        {
            // Stops once the reader has reached its end, so the loop cannot spin on a finished
            // reader.
            if (reader.EOF)
            {
                break;
            }

            switch (reader.NodeType)
            {
                case XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace:
                    // Text is capped at MaxTextLength characters. Example: with 4000 characters
                    // kept, a 200-character node adds only its first 96, and later nodes add
                    // nothing.
                    if (builder.Length < MaxTextLength)
                    {
                        string value = reader.Value;
                        builder.Append(value, 0, Math.Min(value.Length, MaxTextLength - builder.Length));
                    }

                    break;
                case XmlNodeType.Element:
                    // Skip leaves the reader on the node after the child, so the loop continues
                    // without another Read; text inside child elements is not collected.
                    reader.Skip();
                    continue;
            }

            reader.Read();
        }

        reader.Read(); // move past the end tag
        return builder.ToString();
    }

    /// <summary>
    /// Consumes an <em>eingebettetes Dokument</em> (cbc:EmbeddedDocumentBinaryObject /
    /// ram:AttachmentBinaryObject): records size and format, decodes the Base64 body to detect
    /// whether a PDF attachment actually starts with the PDF signature.
    /// </summary>
    private static void ReadEmbeddedDocument(XmlReader reader, ReferenceBuilder reference, Context context)
    {
        // The attributes are read while the reader is still on the start tag, before decoding
        // moves it.
        reference.HasEmbeddedDocument = true;
        reference.MimeCode = reader.GetAttribute("mimeCode");
        reference.FileName = reader.GetAttribute("filename");

        if (reader.IsEmptyElement)
        {
            reader.Read();
            // An empty attachment has no bytes and so no PDF signature; DecodedSize stays 0.
            reference.HasPdfSignature = false;
            return;
        }

        // Rent may hand out a larger array, and the loop uses its full length.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(48 * 1024);
        // Only the first PdfHeaderWindow decoded bytes are kept for the signature test; the rest
        // is decoded just to count the size.
        byte[] head = new byte[PdfHeaderWindow];
        int headFilled = 0;
        long decodedSize = 0;
        try
        {
            int read;
            // ReadElementContentAsBase64 returns 0 once the content is exhausted and leaves the
            // reader past the end tag, which is the position the walking loops expect after a
            // consumed field.
            while ((read = reader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
            {
                if (headFilled < head.Length)
                {
                    // Example: a first chunk of 49152 bytes copies 1024 bytes and fills head, so
                    // later chunks copy nothing.
                    int take = Math.Min(head.Length - headFilled, read);
                    Buffer.BlockCopy(buffer, 0, head, headFilled, take);
                    headFilled += take;
                }

                decodedSize += read;
                context.CancellationToken.ThrowIfCancellationRequested();
            }
        }
        catch (Exception ex) when (ex is XmlException or FormatException)
        {
            // Names the attachment by file name, then Id, then its 1-based position.
            string documentName = reference.FileName ?? reference.Id ?? $"Nr. {reference.Position}";
            // Wrapping the error stops the whole walk; Analyze catches it and records this issue
            // without marking the XML as ill-formed.
            throw new AnalysisAbortedException(Issue.Error("ATT-BASE64",
                $"Der vorhandene eingebettete Anhang „{documentName}“ enthält ungültige Base64-Daten. Die Rechnung ist beschädigt und kann nicht verarbeitet werden.",
                reference.Id, ex.Message));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        reference.DecodedSize = decodedSize;
        // The signature may appear anywhere within the first 1024 decoded bytes, not only at
        // offset 0.
        reference.HasPdfSignature = head.AsSpan(0, headFilled).IndexOf(PdfMagic) >= 0;
    }

    /// <summary>
    /// Raw ASCII bytes of the signature; the u8 literal yields them without any runtime text
    /// encoding.
    /// </summary>
    private static readonly byte[] PdfMagic = "%PDF-"u8.ToArray();

    /// <summary>
    /// Adds at most one issue per call; families without a case add nothing, and a current,
    /// supported XRechnung version adds nothing either.
    /// </summary>
    private static void AddSpecificationIssues(SpecificationInfo specification, bool isCii, List<Issue> issues)
    {
        string syntax = isCii ? "CII" : "UBL";
        switch (specification.Family)
        {
            case SpecificationFamily.Missing:
                issues.Add(Issue.Warning("SPEC-MISSING",
                    $"Die Rechnung enthält keine Spezifikationskennung (BT-24, {(isCii ? "ram:GuidelineSpecifiedDocumentContextParameter/ram:ID" : "cbc:CustomizationID")}). Sie ist damit nicht EN-16931-konform; Anhänge können trotzdem eingebettet werden."));
                break;
            case SpecificationFamily.XRechnung or SpecificationFamily.XRechnungExtension or SpecificationFamily.XRechnungCvd:
                if (specification.IsOutdated)
                {
                    issues.Add(Issue.Warning("SPEC-OUTDATED",
                        $"Die Rechnung verwendet die veraltete Version {specification.DisplayName}. Viele Empfänger akzeptieren nur noch XRechnung 3.0."));
                }
                else if (!specification.IsSupportedXRechnungVersion)
                {
                    issues.Add(Issue.Warning("SPEC-UNTESTED",
                        $"Die Rechnung verwendet {specification.DisplayName}. Getestet ist die Verarbeitung für XRechnung 3.0; die Einbettung erfolgt nach denselben {syntax}-Regeln."));
                }

                break;
            case SpecificationFamily.PeppolBis:
                issues.Add(Issue.Info("SPEC-PEPPOL",
                    "Die Rechnung ist eine Peppol-BIS-Billing-3.0-Rechnung (keine XRechnung). Die Anhänge werden EN-16931-konform eingebettet."));
                break;
            case SpecificationFamily.En16931Other:
                issues.Add(Issue.Info("SPEC-EN16931",
                    "Die Rechnung folgt einer EN-16931-Spezifikation, die keine XRechnung ist. Die Anhänge werden EN-16931-konform eingebettet."));
                break;
            case SpecificationFamily.Unknown:
                issues.Add(Issue.Warning("SPEC-UNKNOWN",
                    $"Die Spezifikationskennung „{specification.CustomizationId}“ ist unbekannt. Die Datei wird als {syntax}-Rechnung verarbeitet."));
                break;
        }
    }

    private static bool HasUtf8Bom(ReadOnlySpan<byte> prefix)
    {
        // EF BB BF is the UTF-8 byte order mark; a prefix shorter than three bytes cannot hold it.
        return prefix.Length >= 3 && prefix[0] == 0xEF && prefix[1] == 0xBB && prefix[2] == 0xBF;
    }

    /// <summary>Determines the raw end-of-line convention from the captured byte prefix.</summary>
    internal static NewLineStyle DetectNewLineStyle(ReadOnlySpan<byte> prefix)
    {
        // Only the first LF byte decides. Without any LF in the prefix the result defaults to Lf.
        for (int index = 0; index < prefix.Length; index++)
        {
            byte value = prefix[index];
            if (value != 0x0A)
            {
                continue;
            }

            // Besides a CR directly before, a CR two bytes back with a zero between matches the
            // UTF-16LE layout. Example: bytes 0D 0A give CrLf, bytes 0D 00 0A 00 give CrLf, and 3E
            // 00 0A 00 gives Lf.
            bool isCrBefore = (index >= 1 && prefix[index - 1] == 0x0D)
                              || (index >= 2 && prefix[index - 1] == 0x00 && prefix[index - 2] == 0x0D);
            return isCrBefore ? NewLineStyle.CrLf : NewLineStyle.Lf;
        }

        return NewLineStyle.Lf;
    }

    // ------------------------------------------------------------------

    private sealed class Context(CancellationToken cancellationToken)
    {
        /// <summary>
        /// Mutable state shared by all parse helpers for one document and read out once by Analyze
        /// at the end.
        /// </summary>
        public CancellationToken CancellationToken { get; } = cancellationToken;
        /// <summary>
        /// Starts true and is only cleared by a well-formedness error or a missing root.
        /// </summary>
        public bool WellFormed { get; set; } = true;
        public bool HasDeclaration { get; set; }
        public string? DeclaredEncoding { get; set; }
        public string? Standalone { get; set; }
        public DocumentFormat Format { get; set; }
        public string? RootNamespace { get; set; }
        public string? RootLocalName { get; set; }
        /// <summary>
        /// Replaced as a whole through with-expressions by the field readers.
        /// </summary>
        public InvoiceHeader Header { get; set; } = new();
        public int LineCount { get; set; }
        /// <summary>
        /// References are appended as their elements close, so the list is in document order.
        /// </summary>
        public List<DocumentReferenceInfo> References { get; } = [];
        public List<Issue> Issues { get; } = [];
    }

    /// <summary>Accumulates the pieces of a document reference (invoice attachment).</summary>
    private sealed class ReferenceBuilder(int position, int lineNumber)
    {
        private readonly int _lineNumber = lineNumber;
        public int Position { get; } = position;
        public string? Id { get; set; }
        public string? DocumentTypeCode { get; set; }
        public string? Description { get; set; }
        public int DescriptionCount { get; set; }
        public bool HasEmbeddedDocument { get; set; }
        public int EmbeddedCount { get; set; }
        public string? MimeCode { get; set; }
        public string? FileName { get; set; }
        public long DecodedSize { get; set; }
        /// <summary>
        /// Null when no embedded object was read, false for an empty one, otherwise the result of
        /// the signature search.
        /// </summary>
        public bool? HasPdfSignature { get; set; }
        public string? ExternalUri { get; set; }

        /// <summary>
        /// Copies the accumulated values into the result; EmbeddedCount is raised to 1 when an
        /// embedded document was seen but none was counted.
        /// </summary>
        public DocumentReferenceInfo Build() => new()
        {
            Position = Position,
            LineNumber = _lineNumber,
            Id = Id,
            DocumentTypeCode = DocumentTypeCode,
            Description = Description,
            DescriptionCount = DescriptionCount,
            HasEmbeddedDocument = HasEmbeddedDocument,
            EmbeddedCount = Math.Max(EmbeddedCount, HasEmbeddedDocument ? 1 : 0),
            MimeCode = MimeCode,
            FileName = FileName,
            DecodedSize = DecodedSize,
            HasPdfSignature = HasPdfSignature,
            ExternalUri = ExternalUri
        };
    }

    /// <summary>
    /// Carries one issue out of the nested parse helpers to Analyze, unwinding the walk without
    /// marking the document as ill-formed.
    /// </summary>
    private sealed class AnalysisAbortedException(Issue issue) : Exception
    {
        public Issue Issue { get; } = issue;
    }
}

/// <summary>Small helper for fluent sub-computations inside pattern matches.</summary>
file static class BoolExtensions
{
    /// <summary>
    /// Runs the action first and then returns the value unchanged, letting a side effect sit inside
    /// a conditional expression that needs a bool.
    /// </summary>
    public static bool Also(this bool value, Action action)
    {
        action();
        return value;
    }
}
