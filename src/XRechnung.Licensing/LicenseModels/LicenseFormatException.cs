namespace XRechnung.Licensing.LicenseModels;

/// <summary>Die Lizenzdatei ist formal unbrauchbar.</summary>
public sealed class LicenseFormatException : Exception
{
    /// <summary>
    /// The verifier shows this message directly as the rejection text.
    /// </summary>
    public LicenseFormatException(string message)
        : base(message)
    {
    }
}
