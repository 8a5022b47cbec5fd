/*
 * Names the flash steps in the order FlashOperation.TryExecute runs them; each notification's
 * State is one of these.
 */
namespace Jalterex.FirmwareUpdater.Operations.Flash
{
    public enum FlashOperationState
    {
        OpenPort            = 0,
        CreatePackets       = 1,
        EnterBootMode       = 2,
        Header              = 3,
        Transmit            = 4,
        EndOfTransmission   = 5,
        LastPacket          = 6,
        ClosePort           = 7,

        Disconnect          = 8
    }
}
