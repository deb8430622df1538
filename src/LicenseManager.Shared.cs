/*
 * Defines the two extraction modes that TargetParser.NormalizeTarget switches on, and the status
 * codes of a license check, grouped in numeric bands.
 */
namespace DomainBasedEMailScraper
{
    public enum ExtractMode
    {
        HomePageOnly = 0,
        FullTargetUrl = 1
    }

    public enum LicenseCheckStatus
    {
        Valid = 0,
        MissingKeyFile = 1,
        InvalidKeyFile = 2,
        Expired = 100,
        MacMismatch = 1000,
        CpuMismatch = 1001,
        HardDiskMismatch = 1002,
        WrongPasscode = 1100
    }
}
