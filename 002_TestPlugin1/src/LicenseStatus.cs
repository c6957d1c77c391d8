namespace ExportSolidPlugin
{
    /// <summary>
    /// The BIM SOLID license state.
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>Initial state before validation has run.</summary>
        Unknown,

        /// <summary>License valid and within validUntil date.</summary>
        Valid,

        /// <summary>License previously valid, but validUntil date has passed.</summary>
        Expired,

        /// <summary>Machine not registered with the server.</summary>
        NotRegistered,

        /// <summary>Machine registered but not yet approved.</summary>
        NotVerified,

        /// <summary>License bound to a different machine.</summary>
        WrongDevice,

        /// <summary>Server unreachable.</summary>
        NoInternet,

        /// <summary>No license registered.</summary>
        NoLicense,
    }
}
