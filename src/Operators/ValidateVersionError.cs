/*
 * Enumerates the reasons a version validation can fail, from Timeout at zero to a generic Error.
 */
namespace Jalterex.FirmwareUpdater.Operators
{
    public enum ValidateVersionError
    {
        Timeout             = 0,
        NotAllowedImei      = 1,
        NotAllowedVersion   = 2,
        NotCompatible       = 3,
        WrongVersion        = 4,
        WrongDeviceId       = 5,
        WrongSpecId         = 6,
        Error               = 7
    }
}
