/*
 * Declares the port abstraction that operations run against: open and close, text and byte writes
 * and reads, regex-matched reads, and running commands or operation objects. Members report
 * failure through a bool, a count or a Match.
 */
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jalterex.FirmwareUpdater.Operations;

namespace Jalterex.FirmwareUpdater.IO
{
    public interface IPortHandler : System.IDisposable
    {
        string Name { get; }

        DeviceType DeviceType { get; }


        bool TryOpen();

        bool TryOpen(int baudRate);

        bool TryClose();


        bool TryWrite(string text);

        int TryWrite(byte[] buffer, int offset, int count);

        bool TryWrite(string text, CancellationToken cancellationToken);


        bool TryRead(out string text);

        int TryRead(byte[] buffer, int offset, int count);

        Match TryRead(Regex regex, CancellationToken cancellationToken);


        Match TryExecute(string command, Regex regex, CancellationToken cancellationToken);

        /// <summary>
        /// Runs an operation object against this handler; FlashOperation drives each of its
        /// sub-steps through this overload.
        /// </summary>
        TResult TryExecute<TResult>(IOperation<TResult> operation);

        Task<TResult> TryExecuteAsync<TResult>(IOperation<TResult> operation);
    }
}
