/*
 * Operation run against a port handler, covariant in its result type.
 */
using Jalterex.FirmwareUpdater.IO;

namespace Jalterex.FirmwareUpdater.Operations
{
    public interface IOperation<out TResult> : IOperation
    {
        TResult TryExecute(IPortHandler handler);
    }
}
