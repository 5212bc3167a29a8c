namespace XRechnung.Licensing.LicenseModels;

/// <summary>
/// Type of a license.
/// </summary>
public enum LicenseType
{
    /// <summary>Perpetual (lifetime) license.</summary>
    Perpetual,

    /// <summary>Time-limited subscription license.</summary>
    TimeLimited,

    /// <summary>Trial license.</summary>
    Trial
}
