/*
 * Response kinds given to TransmitPacketOperation: AckWithC for the header, Ack otherwise.
 */
namespace Jalterex.FirmwareUpdater.Operations
{
    public enum PacketOperationResult
    {
        Ack = 0,
        AckWithC = 1
    }
}
