using Jalterex.FirmwareUpdater.IO;

namespace Jalterex.FirmwareUpdater.Operations
{
    /// <summary>
    /// Base class for all operations implementing boilerplate code.
    /// </summary>
    public abstract class Operation<TResult> : IOperation<TResult>
    {
        /// <summary>
        /// Implementations report failure through their result value rather than by throwing.
        /// </summary>
        public abstract TResult TryExecute(IPortHandler handler);
    }
}
