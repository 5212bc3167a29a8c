namespace XRechnung.Licensing.LicenseVerification;

/// <summary>
/// Specific rejection reason for an invalid license.
/// </summary>
public enum LicenseRejection
{
    /// <summary>No rejection (valid license).</summary>
    None,

    /// <summary>License format error.</summary>
    Format,

    /// <summary>Foreign key.</summary>
    ForeignKey,

    /// <summary>Invalid signature.</summary>
    Signature,

    /// <summary>License for a different product.</summary>
    Product,

    /// <summary>Installation ID does not match.</summary>
    InstallationMismatch,

    /// <summary>Inconsistent license data.</summary>
    InconsistentData
}
