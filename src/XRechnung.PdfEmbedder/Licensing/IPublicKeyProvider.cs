
namespace XRechnung.PdfEmbedder.Licensing;

/// <summary>Supplies the vendor's product key, if one is present.</summary>
public interface IPublicKeyProvider
{
    /// <summary>
    /// Null means no product key is present, as with the neutral template.
    /// </summary>
    ProductKeyInfo? TryGetProductKey();
}
