/*
 * Answers writes synchronously: each write appends the script's reply to a pending buffer, and the
 * next read takes all of it and empties it. Nothing waits, so an operation expecting a reply the
 * script did not queue sees a failed read at once instead of timing out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.FirmwareUpdater.Operations;

namespace Jalterex.FirmwareUpdater.Tests
{
    /// <summary>
    /// Plays the device in the tests: each write gets the answer the script gives for it, and a
    /// read that the answers so far do not match gives up at once.
    /// </summary>
    internal sealed class ScriptedPort : IPortHandler
    {
        /// <summary>
        /// Reply for each text write; it gets the exact text, line endings included.
        /// </summary>
        private readonly Func<string, string> _answer;
        /// <summary>
        /// Reply for each binary write; it gets only the bytes this write actually took.
        /// </summary>
        private readonly Func<byte[], string> _answerBlock;
        /// <summary>
        /// Replies not read yet, kept in write order.
        /// </summary>
        private readonly StringBuilder _pending = new StringBuilder();

        public ScriptedPort(DeviceType deviceType, Func<string, string> answer, Func<byte[], string> answerBlock = null)
        {
            DeviceType = deviceType;
            _answer = answer;
            _answerBlock = answerBlock;
        }

        public List<string> Written { get; } = new List<string>();

        public List<byte[]> Blocks { get; } = new List<byte[]>();

        public string Name => "scripted";

        public DeviceType DeviceType { get; }

        public bool TryOpen() => true;

        public bool TryOpen(int baudRate) => true;

        public bool TryClose() => true;

        public bool TryWrite(string text)
        {
            Written.Add(text);
            _pending.Append(_answer(text));
            return true;
        }

        /// <summary>
        /// How many bytes a write takes at the most; as with a serial port, the bytes asked for
        /// must lie inside the buffer.
        /// </summary>
        public int MostPerWrite { get; set; } = int.MaxValue;

        public int TryWrite(byte[] buffer, int offset, int count)
        {
            // The ArraySegment throws if offset and count fall outside the buffer, and Take caps
            // the piece at MostPerWrite.
            var block = new ArraySegment<byte>(buffer, offset, count).Take(MostPerWrite).ToArray();
            // A write of nothing returns 0 with no reply and no log entry, which the zero-capacity
            // test relies on.
            if (block.Length == 0)
                return 0;
            Blocks.Add(block);
            _pending.Append(_answerBlock(block));
            return block.Length;
        }

        public bool TryWrite(string text, CancellationToken cancellationToken) => TryWrite(text);

        public bool TryRead(out string text)
        {
            // One read returns every pending reply joined together and clears them.
            text = _pending.ToString();
            _pending.Clear();
            return text.Length > 0;
        }

        public int TryRead(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// The cancellation token is ignored. A regex that doesn't match the pending text gives
        /// null, and that text is lost.
        /// </summary>
        public Match TryRead(Regex regex, CancellationToken cancellationToken)
        {
            string text;
            TryRead(out text);
            var match = regex.Match(text);
            return match.Success ? match : null;
        }

        public Match TryExecute(string command, Regex regex, CancellationToken cancellationToken)
        {
            TryWrite(command);
            return TryRead(regex, cancellationToken);
        }

        /// <summary>
        /// Runs the operation on the caller's thread against this port.
        /// </summary>
        public TResult TryExecute<TResult>(IOperation<TResult> operation) => operation.TryExecute(this);

        public Task<TResult> TryExecuteAsync<TResult>(IOperation<TResult> operation) => Task.Run(() => TryExecute(operation));

        public void Dispose()
        {
        }
    }
}
