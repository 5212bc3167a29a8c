namespace XRechnung.Licensing.LicenseVerification;

/// <summary>
/// Status of a license verification.
/// </summary>
public enum LicenseStatus
{
    /// <summary>No status (unverified).</summary>
    None,

    /// <summary>License is valid and active.</summary>
    Active,

    /// <summary>License is valid as a trial.</summary>
    Trial,

    /// <summary>License expires soon.</summary>
    ExpiringSoon,

    /// <summary>License is expired.</summary>
    Expired,

    /// <summary>License is invalid (see rejection reason).</summary>
    Invalid,

    /// <summary>License is not yet valid.</summary>
    NotYetValid,

    /// <summary>System clock rollback detected.</summary>
    ClockRollback
}
