namespace Jalterex.FirmwareUpdater.Operations
{
    /// <summary>
    /// Common base of every operation, whatever its result type.
    /// </summary>
    public interface IOperation
    {
    }
}
