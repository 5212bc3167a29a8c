/*
 * Holds the UBL namespace constants and loads the embedded UBL 2.1 and CII schemas into one
 * compiled XmlSchemaSet. Each main schema is read under a virtual base address, so its relative
 * includes and imports resolve to further addresses under that base. EmbeddedSchemaResolver maps
 * those addresses to embedded resources and refuses every other address. The compiled set is built
 * once on first access. It then serves SequenceOfType and SequenceOfElement, which turn a global
 * type or element into the ordered list of its sequence children.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Schema;

namespace XRechnung.Core.XmlProcessing;

/// <summary>Namensräume der UBL-Dokumente und ihrer Komponenten.</summary>
public static class UblNamespaces
{
    public const string Invoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    public const string CreditNote = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
    public const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    public const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    public const string Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    public const string UblDocumentPrefix = "urn:oasis:names:specification:ubl:schema:xsd:";

    /// <summary>
    /// Stabile Darstellung eines qualifizierten Namens für den schemagesteuerten Vergleich.
    /// Bekannte Namensräume erhalten ihr übliches Präfix; andere Namensräume bleiben
    /// eindeutig als Namensraum-URI mit Lokalnamen erhalten.
    /// </summary>
    internal static string Canonical(string namespaceUri, string localName) =>
        namespaceUri switch
        {
            Cac => "cac:" + localName,
            Cbc => "cbc:" + localName,
            Ext => "ext:" + localName,
            "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100" => "rsm:" + localName,
            "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100" => "ram:" + localName,
            "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100" => "udt:" + localName,
            "urn:un:unece:uncefact:data:standard:QualifiedDataType:100" => "qdt:" + localName,
            _ => "{" + namespaceUri + "}" + localName,
        };
}

/// <summary>Verwaltet die eingebetteten XRechnung-Schemadateien.</summary>
public static class InvoiceSchemas
{
    /// <summary>
    /// Addresses under this base are served only by EmbeddedSchemaResolver. The .invalid top-level
    /// domain is reserved and is not resolved on a network.
    /// </summary>
    internal const string VirtualBaseUri = "http://schemas.invalid/";
    private const string ResourcePrefix = "XRechnungCore/Schemas/";

    /// <summary>Dateien, die als Root verarbeitet werden.</summary>
    private static readonly string[] MainSchemas =
    [
        "ubl-2.1/maindoc/UBL-Invoice-2.1.xsd",
        "ubl-2.1/maindoc/UBL-CreditNote-2.1.xsd",
        "cii-d16b/CrossIndustryInvoice_100pD16B.xsd",
    ];

    /// <summary>
    /// ExecutionAndPublication runs LoadSchemaSet once, even under concurrent first access. A load
    /// error is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<XmlSchemaSet> SchemaSetLazy = new(LoadSchemaSet, LazyThreadSafetyMode.ExecutionAndPublication);

    public static XmlSchemaSet SchemaSet => SchemaSetLazy.Value;

    private static XmlSchemaSet LoadSchemaSet()
    {
        var resolver = new EmbeddedSchemaResolver();
        var schemas = new XmlSchemaSet { XmlResolver = resolver };
        foreach (var relativePath in MainSchemas)
        {
            var uri = new Uri(VirtualBaseUri + relativePath);
            using var stream = resolver.OpenResource(uri);
            // Passing the virtual URI as the reader's base URI is what makes relative
            // schemaLocation values in includes and imports resolve under the virtual base.
            using var reader = XmlReader.Create(stream, CreateSchemaReaderSettings(), uri.AbsoluteUri);
            // A null target namespace means the namespace declared in the schema file itself is
            // used.
            schemas.Add(null, reader);
        }

        // Compile must run before GlobalTypes, GlobalElements and ElementSchemaType are read,
        // because those are filled only by compilation.
        schemas.Compile();
        return schemas;
    }

    /// <summary>
    /// Einstellungen zum Lesen der eingebetteten Schemadateien. Externe Ressourcen werden
    /// dabei nicht aufgelöst, die Entity-Expansion ist begrenzt.
    /// </summary>
    internal static XmlReaderSettings CreateSchemaReaderSettings() => new()
    {
        DtdProcessing = DtdProcessing.Parse,
        XmlResolver = null,
        MaxCharactersFromEntities = 65536,
        IgnoreComments = true,
    };

    /// <summary>
    /// Löst Schemaverweise ausschließlich aus eingebetteten Ressourcen unter der virtuellen
    /// Basisadresse auf. Nie eine andere Fremd-URI.
    /// </summary>
    internal sealed class EmbeddedSchemaResolver : XmlResolver
    {
        /// <summary>
        /// Null, Stream and object requests all receive a stream. Any other requested type is
        /// refused with XmlException.
        /// </summary>
        public override object GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            // Nur Dokumentinhalt wird je URI benötigt. Keine HTTP-Anfrage.
            if (ofObjectToReturn is not null && ofObjectToReturn != typeof(Stream) && ofObjectToReturn != typeof(object))
            {
                throw new XmlException($"Nicht unterstützter Ressourcentyp: {ofObjectToReturn}.");
            }

            return OpenResource(absoluteUri);
        }

        /// <summary>Öffnet ausschließlich eingebettete Ressourcen (externer Zugriff verboten).</summary>
        public Stream OpenResource(Uri absoluteUri)
        {
            var uri = absoluteUri.AbsoluteUri;
            if (!uri.StartsWith(VirtualBaseUri, StringComparison.Ordinal))
            {
                throw new XmlException("Zugriff auf externe Ressource blockiert: " + uri);
            }

            // Strips the base. For example, a URI ending in
            // cii-d16b/CrossIndustryInvoice_100pD16B.xsd is looked up as
            // XRechnungCore/Schemas/cii-d16b/CrossIndustryInvoice_100pD16B.xsd.
            var relative = uri[VirtualBaseUri.Length..];
            // A null result from TryOpen becomes an XmlException that names the relative path.
            return EmbeddedResources.TryOpen(ResourcePrefix + relative) ?? throw new XmlException("Schemadatei nicht gefunden: " + relative);
        }
    }

    /// <summary>Globaler Schematyp als <see cref="ElementSequence"/>.</summary>
    internal static ElementSequence SequenceOfType(XmlQualifiedName typeName)
    {
        // The as-cast yields null both for an unknown name and for a simple type, and both cases
        // end in the same exception.
        var type = SchemaSet.GlobalTypes[typeName] as XmlSchemaComplexType
                   ?? throw new InvalidOperationException($"Der Schematyp {typeName} wurde nicht gefunden.");
        var children = SequenceElements(type, typeName);
        return new ElementSequence(typeName, children);
    }

    /// <summary>Globales Schemaelement (ohne lokale Typableitung) als <see cref="ElementSequence"/>.</summary>
    internal static ElementSequence SequenceOfElement(XmlQualifiedName elementName)
    {
        var element = SchemaSet.GlobalElements[elementName] as XmlSchemaElement
                      ?? throw new InvalidOperationException($"Das Schemaelement {elementName} hat eine unerwartete Struktur.");
        // ElementSchemaType is the compiled type of the element, whether that type is declared
        // inline or referenced by name.
        var type = element.ElementSchemaType as XmlSchemaComplexType
                   ?? throw new InvalidOperationException($"Das Schemaelement {elementName} hat eine unerwartete Struktur.");

        var children = SequenceElements(type, elementName);
        return new ElementSequence(elementName, children);
    }

    private static List<XmlQualifiedName> SequenceElements(XmlSchemaComplexType complexType, XmlQualifiedName owner)
    {
        // ContentTypeParticle is the compiled content. A choice, an all group or empty content is
        // not an XmlSchemaSequence and is rejected here.
        var sequence = complexType.ContentTypeParticle as XmlSchemaSequence
                       ?? throw new InvalidOperationException($"Der Inhalt von {owner} ist keine Sequenz.");
        var children = new List<XmlQualifiedName>();
        foreach (var particle in sequence.Items)
        {
            // Alle in der XRechnung-Schemadatei vorkommenden Sequenzkindelemente sind lokale
            // Elementdeklarationen mit festem Namespace. Gruppen, Choice oder Any erscheinen dort nicht.
            if (particle is not XmlSchemaElement element || element.QualifiedName.IsEmpty)
            {
                throw new InvalidOperationException($"Unerwarteter Partikel in der Sequenz von {owner}.");
            }

            // Names are appended in sequence order, so list positions match the order the schema
            // requires for the children.
            children.Add(element.QualifiedName);
        }

        return children;
    }
}
