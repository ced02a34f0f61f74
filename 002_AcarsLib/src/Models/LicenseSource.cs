namespace AcarsLib.Models
{
    /// <summary>
    /// Which licence service issued a LicenseData.
    /// </summary>
    public enum LicenseSource
    {
        Vacentral,
        Whmcs
    }
}
