/*
 * Device families a port can report; NoDevice is the zero default.
 */
namespace Jalterex.FirmwareUpdater
{
    public enum DeviceType
    {
        NoDevice    = 0,
        FM          = 1,
        AT          = 2,
        TM          = 3,  
        FMB         = 4,
        TSM         = 5
    }
}
