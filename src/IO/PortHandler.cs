namespace Jalterex.FirmwareUpdater.IO
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO.Ports;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    using NLog;

    using Jalterex.FirmwareUpdater.Operations;

    /// <summary>
    /// Device port handler.
    /// </summary>
    internal sealed class PortHandler : IPortHandler
    {
        private readonly Logger _logger;
        private readonly DeviceType _deviceType;
        private readonly SerialPort _port;

        /// <summary>
        /// Creates instance of port handler.
        /// </summary>
        /// <param name="deviceType">Supported device type.</param>
        /// <param name="name">Device port name.</param>
        public PortHandler(DeviceType deviceType, string name)
        {
            // One logger per port, e.g. "PORT.COM3", so log lines can be filtered by port.
            _logger = LogManager.GetLogger($"PORT.{name}");
            _deviceType = deviceType;
            // 8N1 with no handshake, ASCII text and lines ending in CR. DTR and RTS are raised on
            // open. The 5000 ms timeouts bound blocking writes and reads. The baud rate set here
            // is only the initial one, because TryOpen assigns it again.
            _port = new SerialPort(name)
            {
                DataBits = 8,
                BaudRate = BaudRateFromDeviceType(deviceType),
                Parity = Parity.None,
                StopBits = StopBits.One,
                Encoding = Encoding.ASCII,
                Handshake = Handshake.None,
                NewLine = "\r",
                DtrEnable = true,
                RtsEnable = true,
                WriteTimeout = 5000,
                ReadTimeout = 5000
            };

            _logger.Info("Created port handler");
        }

        /// <summary>
        /// Device types without a case fall back to 115200, which TryOpen also uses as its fallback
        /// rate.
        /// </summary>
        private static int BaudRateFromDeviceType(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.FMB:
                    return 921600;
                case DeviceType.TSM:
                    return 19200;
                default:
                    return 115200;
            }
        }

        /// <summary>
        /// Gets device port name.
        /// </summary>
        public string Name => _port.PortName;

        /// <summary>
        /// Gets device type.
        /// </summary>
        public DeviceType DeviceType => _deviceType;

        /// <summary>
        /// Attempts to open port.
        /// </summary>
        /// <returns>true when port is opened successfully, otherwise false.</returns>
        public bool TryOpen()
        {
            // FMB tries 921600 and then 115200, and TSM tries 19200 and then 115200. Other types
            // try 115200 once, so the port is not opened twice at the same rate.
            var baudRate = BaudRateFromDeviceType(_deviceType);
            if (baudRate == 115200)
            {
                return TryOpen(115200);
            }
            return TryOpen(baudRate) || TryOpen(115200);
        }

        /// <summary>
        /// Attempts to open port with specified baud rate.
        /// </summary>
        /// <param name="baudRate">Baud rate.</param>
        /// <returns>true when port is opened successfully, otherwise false.</returns>
        public bool TryOpen(int baudRate)
        {
            // An already open port at the requested rate counts as success without reopening. At
            // another rate it is closed and reopened. A failed close leaves it open at the old
            // rate and returns false.
            if (_port.IsOpen)
            {
                if (_port.BaudRate == baudRate)
                {
                    return true;
                }

                try
                {
                    _port.Close();
                }
                catch (Exception e)
                {
                    _logger.Warn("Open({0}) {1}", baudRate, e);
                    return false;
                }
            }

            try
            {
                _logger.Debug("Open({0})", baudRate);
                // The rate is assigned before Open, so a failed Open leaves BaudRate changed and
                // the port closed.
                _port.BaudRate = baudRate;
                _port.Open();
                return true;
            }
            catch (Exception e)
            {
                _logger.Warn("Open({0}) {1}", baudRate, e);
                return false;
            }
        }

        /// <summary>
        /// Attempts to close port.
        /// </summary>
        /// <returns>true when port is closed successfully, otherwise false.</returns>
        public bool TryClose()
        {
            try
            {
                _logger.Debug("Close()");
                _port.Close();
                return !_port.IsOpen;
            }
            catch (InvalidOperationException e)
            {
                // InvalidOperationException counts as failure. Any other exception still reports
                // success when the port did end up closed.
                _logger.Debug("Close() {0}", e);
                return false;
            }
            catch (Exception e)
            {
                _logger.Debug(e, "Close()");
                return !_port.IsOpen;
            }
        }

        /// <summary>
        /// Try to write specified text to the port.
        /// </summary>
        /// <param name="text">Text to write.</param>
        /// <returns>true when text is written successfully, otherwise false.</returns>
        public bool TryWrite(string text)
        {
            // Does not wait: returns false while the port is closed or earlier output is still
            // queued, and leaves retrying to the caller.
            if (_port.IsOpen == false)
            {
                return false;
            }

            if (_port.BytesToWrite > 0)
            {
                return false;
            }

            _logger.Debug("Write: {0}", text);

            // Exceptions from Write, such as a timeout after WriteTimeout, are not caught here and
            // reach the caller.
            _port.Write(text);
            return true;
        }

        /// <summary>
        /// Try to write specified text to the port.
        /// </summary>
        /// <param name="buffer">Buffer of data to write.</param>
        /// <param name="offset">Offset in buffer to move with.</param>
        /// <param name="count">Count of bytes to write.</param>
        /// <returns>The number of bytes written to the buffer.</returns>
        public int TryWrite(byte[] buffer, int offset, int count)
        {
            // Returns 0, never a partial count, when it cannot write. Otherwise all count bytes
            // are handed to the port in one call.
            if (!_port.IsOpen)
            {
                return 0;
            }

            if (_port.BytesToWrite > 0)
            {
                return 0;
            }

            _logger.Debug("Write: [{0}]", count);

            _port.Write(buffer, offset, count);
            return count;
        }

        /// <summary>
        /// Try to write specified text until it is written or cancellation is requested.
        /// </summary>
        /// <param name="text">Text to write.</param>
        /// <param name="cancellationToken">Cancellation token to control waitng proccess.</param>
        /// <returns>true when text is written, false when cancellation was requested first.</returns>
        public bool TryWrite(string text, CancellationToken cancellationToken)
        {
            // Polls every 100 ms. A token that is already cancelled returns false without any
            // write attempt.
            while (!cancellationToken.IsCancellationRequested)
            {
                if (TryWrite(text))
                {
                    return true;
                }

                Thread.Sleep(100);
            }

            return false;
        }

        /// <summary>
        /// Try to read any available text from the port.
        /// </summary>
        /// <param name="text">Text available.</param>
        /// <returns>True when text is actually available, otherwise false.</returns>
        public bool TryRead(out string text)
        {
            if (!_port.IsOpen)
            {
                text = string.Empty;
                return false;
            }

            // Returns false when nothing is buffered, so polling callers never block for
            // ReadTimeout.
            var count = _port.BytesToRead;
            if (count == 0)
            {
                text = string.Empty;
                return false;
            }

            // read all text
            text = _port.ReadExisting();

            _logger.Debug("Read: {0}", text);

            return true;
        }

        /// <summary>
        /// Reads at most count bytes, and only from what is already buffered. The result may be
        /// smaller than count, and is 0 when the port is closed or empty.
        /// </summary>
        public int TryRead(byte[] buffer, int offset, int count)
        {
            if (!_port.IsOpen)
            {
                return 0;
            }

            var actualCount = _port.BytesToRead;
            if (actualCount == 0)
            {
                return 0;
            }

            var actualReadCount = Math.Min(count, actualCount);
            var result = _port.Read(buffer, offset, actualReadCount);

            _logger.Debug("Write: {0}", BitConverter.ToString(buffer, offset, result));

            return result;
        }

        /// <summary>
        /// Try to read all data until the specified regex match. 
        /// </summary>
        /// <param name="regex">Regex to match.</param>
        /// <param name="cancellationToken">Cancellation token to control wait process.</param>
        /// <returns>Regex match or null if no match.</returns>
        public Match TryRead(Regex regex, CancellationToken cancellationToken)
        {
            // All text read is accumulated, so a response that arrives in pieces still matches.
            // The token is checked after each attempt, so at least one read happens even when it
            // is already cancelled.
            var stringBuilder = new StringBuilder();
            do
            {
                string text;
                if (!TryRead(out text))
                {
                    // if read nothing wait 1 ms and try again.
                    Thread.Sleep(1);
                    // In a do-while, continue jumps to the condition, so cancellation is still
                    // checked after an empty read.
                    continue;
                }

                // appent buffer new bytes
                stringBuilder.Append(text);

                // check response
                var value = stringBuilder.ToString();

                // check if it is end of response
                var match = regex.Match(value);
                if (match.Success)
                {
                    return match;
                }
            }
            while (!cancellationToken.IsCancellationRequested);

            // Null means the token was cancelled before the accumulated text matched.
            return null;
        }

        /// <summary>
        /// Writes the specified command and reads all data until the specified regex match.
        /// </summary>
        /// <param name="command">Command text to write.</param>
        /// <param name="regex">Regex to match.</param>
        /// <param name="cancellationToken">Cancellation token to control wait process.</param>
        /// <returns>Regex match or null if no match.</returns>
        public Match TryExecute(string command, Regex regex, CancellationToken cancellationToken)
        {
            // Spins without delay until the write is accepted. If cancelled first, the read below
            // still makes one attempt.
            while (!cancellationToken.IsCancellationRequested)
            {
                if (TryWrite(command))
                {
                    break;
                }
            }

            return TryRead(regex, cancellationToken);
        }

        /// <summary>
        /// Try execute specified operation synchronously.
        /// </summary>
        /// <typeparam name="TResult">Return type.</typeparam>
        /// <param name="operation">Operation to execute.</param>
        public TResult TryExecute<TResult>(IOperation<TResult> operation)
        {
            // Locking on this serializes operations on one port. A busy port returns
            // default(TResult) at once instead of waiting, which callers cannot tell from an
            // operation that returned the default.
            if (!Monitor.TryEnter(this))
            {
                return default(TResult);
            }

            try
            {
                return operation.TryExecute(this);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Try execute specified operation asynchronously.
        /// </summary>
        /// <typeparam name="TResult">Return type.</typeparam>
        /// <param name="operation">Operation to execute.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "By design.")]
        public Task<TResult> TryExecuteAsync<TResult>(IOperation<TResult> operation)
        {
            // LongRunning gives the operation its own thread, because operations block in
            // Thread.Sleep and port I/O.
            return Task.Factory.StartNew(() => TryExecute(operation), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        /// <summary>
        /// Only for correct object disposing.
        /// </summary>
        ~PortHandler()
        {
            // Also releases the serial port when Dispose was never called.
            DoDispose();
        }

        /// <summary>
        /// Disposes port handler.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            DoDispose();
        }

        private void DoDispose()
        {
            _port.Dispose();
            _logger.Info("Disposing");
        }
    }
}
