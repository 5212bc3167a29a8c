/*
 * Supplies the About page with a fixed product name plus the version, vendor and optional terms
 * given to the constructor; HasTerms is false when no terms are passed.
 */
using XRechnung.Suite.Platform;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>Die Seite „Über“: Version, Hersteller und Nutzungsbedingungen.</summary>
public sealed class AboutViewModel(string appVersion, string vendor, TermsInfo? terms)
{
    public string ProductName => "XRechnung PDF Embedder";

    public string Version { get; } = appVersion;

    public string Vendor { get; } = vendor;

    public TermsInfo? Terms { get; } = terms;

    public bool HasTerms => Terms is not null;
}
