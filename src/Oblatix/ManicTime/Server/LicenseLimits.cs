namespace Oblatix.ManicTime.Server;

/// <summary>
/// What a licence allows: the key it was read from, the licence data and the user count.
/// </summary>
internal class LicenseLimits
{
    private const int TrialUserCount = 10;

    /// <summary>
    /// The trial's limits.
    /// </summary>
    public static readonly LicenseLimits ryp = new(LicenseKey.Empty, new LicenseInfo(true, null, TrialUserCount, null));

    public LicenseLimits(LicenseKey customer, LicenseInfo licenseParameters)
    {
        Customer = customer;
        LicenseParameters = licenseParameters;
    }

    public LicenseKey Customer { get; }
    public LicenseInfo LicenseParameters { get; }
    public LicenseStatus Status => new(!LicenseParameters.IsActive);
    public LicenseUserLimits Users => new(LicenseParameters.SeatCount ?? 0);
}

internal record LicenseStatus(bool IsInvalid);

internal record LicenseUserLimits(int MaxCount);
