/*
 * Turns compiled schema sequences into position lookups for the UBL root elements and for three
 * CII levels, so a caller can ask at which position a child element belongs. InvoiceSchemas
 * supplies the ordered child names. ElementSequence and UblDocumentStructure index those names by
 * qualified name. UblSchemas and CiiDocumentStructure build each structure through Lazy on first
 * access. The constructors check that the reference elements they expose exist, together with the
 * CII path leading to them, and throw InvalidOperationException otherwise, so a structure that is
 * returned always carries non-negative reference indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace XRechnung.Core.XmlProcessing;

/// <summary>
/// Geordnete Kindelemente einer Schemasequenz.
/// </summary>
public sealed class ElementSequence
{
    private readonly Dictionary<XmlQualifiedName, int> _indexByName;

    internal ElementSequence(XmlQualifiedName owner, IReadOnlyList<XmlQualifiedName> children)
    {
        Owner = owner;
        Children = children;
        // Maps each child name to its zero-based position in schema order. ToDictionary throws
        // ArgumentException if a name appears twice in the sequence, so each name has exactly one
        // position.
        _indexByName = children.Select((name, index) => (name, index)).ToDictionary(x => x.name, x => x.index);
    }

    public XmlQualifiedName Owner { get; }

    public IReadOnlyList<XmlQualifiedName> Children { get; }

    /// <summary>
    /// Note the argument order: XmlQualifiedName takes the local name first. Returns -1 for a name
    /// that is not in the sequence, for example an element from a foreign namespace.
    /// </summary>
    public int IndexOf(string namespaceUri, string localName) =>
        _indexByName.TryGetValue(new XmlQualifiedName(localName, namespaceUri), out var index) ? index : -1;
}

/// <summary>Geordnete Elemente von Rechnung und Gutschrift.</summary>
public static class UblSchemas
{
    public const string UblVersion = "2.1";

    public static UblDocumentStructure GetStructure(UblDocumentKind kind) => kind switch
    {
        UblDocumentKind.Invoice => InvoiceStructure.Value,
        UblDocumentKind.CreditNote => CreditNoteStructure.Value,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Any kind other than Invoice, not only CreditNote, maps to the credit-note namespace.
    /// GetStructure is the only method here that rejects unknown kinds.
    /// </summary>
    public static string RootNamespace(UblDocumentKind kind) => kind != UblDocumentKind.Invoice
        ? UblNamespaces.CreditNote : UblNamespaces.Invoice;

    public static string RootLocalName(UblDocumentKind kind) => kind != UblDocumentKind.Invoice
        ? "CreditNote" : "Invoice";

    /// <summary>
    /// Each kind is derived once on first use. In the default Lazy mode a failing derivation is
    /// cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<UblDocumentStructure> InvoiceStructure = new(() => DeriveStructure(UblDocumentKind.Invoice));
    private static readonly Lazy<UblDocumentStructure> CreditNoteStructure = new(() => DeriveStructure(UblDocumentKind.CreditNote));

    private static UblDocumentStructure DeriveStructure(UblDocumentKind kind)
    {
        var root = new XmlQualifiedName(RootLocalName(kind), RootNamespace(kind));
        // Asks the compiled schema set for the root element's sequence and keeps only its ordered
        // child names, for example the children of Invoice in the Invoice-2 namespace.
        var sequence = InvoiceSchemas.SequenceOfElement(root);
        return new UblDocumentStructure(kind, root, sequence.Children);
    }
}

/// <summary>Schemabasierte Elementstruktur von Rechnung und Gutschrift.</summary>
public sealed class UblDocumentStructure
{
    private readonly Dictionary<XmlQualifiedName, int> _indexByName;

    internal UblDocumentStructure(
        UblDocumentKind kind,
        XmlQualifiedName root,
        IReadOnlyList<XmlQualifiedName> rootChildren)
    {
        Kind = kind;
        Root = root;
        RootChildren = rootChildren;
        _indexByName = rootChildren.Select((name, index) => (name, index)).ToDictionary(x => x.name, x => x.index);
        // Looked up only after the index map is filled, because IndexOf reads that map.
        AdditionalDocumentReferenceIndex = IndexOf(UblNamespaces.Cac, "AdditionalDocumentReference");
        // Fehlt diese Stelle, ist die eingebettete Schemafassung selbst nicht brauchbar.
        if (AdditionalDocumentReferenceIndex < 0)
        {
            throw new InvalidOperationException("AdditionalDocumentReference ist im Schema nicht vorgesehen.");
        }
    }

    public UblDocumentKind Kind { get; }

    public XmlQualifiedName Root { get; }

    public IReadOnlyList<XmlQualifiedName> RootChildren { get; }

    /// <summary>Position des ersten direkten <c>cac:AdditionalDocumentReference</c>-Kindes.</summary>
    public int AdditionalDocumentReferenceIndex { get; }

    public int IndexOf(string namespaceUri, string localName) =>
        _indexByName.TryGetValue(new XmlQualifiedName(localName, namespaceUri), out var index) ? index : -1;
}

/// <summary>CII-Dokumentstruktur und Kinder der beiden Typen mit kontrollierter Reihenfolge.</summary>
public sealed class CiiDocumentStructure
{
    public const string SchemaVersion = "D16B";
    /// <summary>
    /// All three sequences are read from the shared schema set when Instance is first read, and a
    /// schema mismatch surfaces there as InvalidOperationException.
    /// </summary>
    private static readonly Lazy<CiiDocumentStructure> InstanceLazy = new(() => new CiiDocumentStructure(
        InvoiceSchemas.SequenceOfElement(new XmlQualifiedName(
            "CrossIndustryInvoice",
            "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100")),
        InvoiceSchemas.SequenceOfType(new XmlQualifiedName(
            "SupplyChainTradeTransactionType",
            "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100")),
        InvoiceSchemas.SequenceOfType(new XmlQualifiedName(
            "HeaderTradeAgreementType",
            "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"))));

    private CiiDocumentStructure(ElementSequence root, ElementSequence transaction, ElementSequence agreement)
    {
        Root = root;
        Transaction = transaction;
        Agreement = agreement;
        AdditionalReferencedDocumentIndex = agreement.IndexOf(
            "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100",
            "AdditionalReferencedDocument");
        // Checks the whole path from the root through SupplyChainTradeTransaction and
        // ApplicableHeaderTradeAgreement to AdditionalReferencedDocument, so a caller can descend
        // these three levels without checking indices itself.
        if (AdditionalReferencedDocumentIndex < 0
            || root.IndexOf(
                "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100",
                "SupplyChainTradeTransaction") < 0
            || transaction.IndexOf(
                "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100",
                "ApplicableHeaderTradeAgreement") < 0)
        {
            throw new InvalidOperationException("Das CII-Schema hat eine unerwartete Struktur.");
        }
    }

    /// <summary>Gemeinsame Strukturbeschreibung der eingebetteten CII-Schemadatei.</summary>
    public static CiiDocumentStructure Instance => InstanceLazy.Value;

    public ElementSequence Root { get; }

    public ElementSequence Transaction { get; }

    public ElementSequence Agreement { get; }

    /// <summary>Position von <c>HeaderTradeAgreementType/ram:AdditionalReferencedDocument</c>.</summary>
    public int AdditionalReferencedDocumentIndex { get; }
}
