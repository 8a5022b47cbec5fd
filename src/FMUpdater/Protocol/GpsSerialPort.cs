using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jalterex.FirmwareUpdater;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.FirmwareUpdater.Operations;

namespace FirmwareUpdated.Protocol
{
    /// <summary>
    /// The older version's connection to the device, over the main program's port handler and
    /// DeviceInfoOperation: once connected it reads the IMEI and version every second on a
    /// thread of its own.
    /// </summary>
    public sealed class GpsSerialPort
    {
        private const int Period = 1000;

        /// <summary>
        /// Held for each reading and for a whole transfer, so the two never share the port.
        /// </summary>
        private readonly object _sync = new object();

        private IPortHandler _handler;
        private CancellationTokenSource _reading;
        private volatile bool _answered;

        public static GpsSerialPort Instance { get; } = new GpsSerialPort();

        public event EventHandler<DeviceFoundEventArgs> DeviceFound;
        public event EventHandler ConnectPressed;
        public event EventHandler DisconnectPressed;
        public event EventHandler<ImeiReceivedEventArgs> ImeiReceived;
        public event EventHandler<CodeVersionReceivedEventArgs> CodeVersionReceived;
        public event EventHandler<GpsSerialPortErrorEventArgs> Error;
        public event EventHandler Timeout;

        public string PortName { get; set; }

        public DeviceType DeviceType { get; private set; }

        public bool IsOpen => _handler != null;

        /// <summary>
        /// True while the port is not open or its last query went unanswered.
        /// </summary>
        public bool IsBusy => !IsOpen || !_answered;

        public void UpdatePortByFileName(string filename)
        {
            DeviceType = DeviceTypeDetector.FromFileName(Path.GetFileName(filename));
        }

        public void OnConnectPressed() => ConnectPressed?.Invoke(this, EventArgs.Empty);

        public void OnDisconnectPressed() => DisconnectPressed?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Opens the port and reads the device once; when it answers, keeps reading it.
        /// </summary>
        /// <returns>false when the port does not open or the device does not answer.</returns>
        public bool GetPeriodicInfo()
        {
            Close();
            var handler = PortHandlerFactory.Default.Create(DeviceType, PortName ?? string.Empty);
            if (!handler.TryOpen())
            {
                handler.Dispose();
                DeviceFound?.Invoke(this, new DeviceFoundEventArgs(false));
                return false;
            }

            _handler = handler;
            try
            {
                Read(handler);
            }
            catch (Exception e)
            {
                Error?.Invoke(this, new GpsSerialPortErrorEventArgs(e));
                return false;
            }

            DeviceFound?.Invoke(this, new DeviceFoundEventArgs(_answered));
            if (!_answered)
                return false;

            var reading = _reading = new CancellationTokenSource();
            new Thread(() => KeepReading(handler, reading.Token)) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// Stops the reading and closes the port without waiting for the reading thread, so a
        /// handler that the thread raised may call it.
        /// </summary>
        public bool Close()
        {
            Interlocked.Exchange(ref _reading, null)?.Cancel();
            var handler = Interlocked.Exchange(ref _handler, null);
            _answered = false;
            if (handler == null)
                return true;

            var closed = handler.TryClose();
            handler.Dispose();
            return closed;
        }

        /// <summary>
        /// Runs the operation on the connected port, with the reading paused until it ends.
        /// </summary>
        public Task<bool> Execute(IOperation<bool> operation)
        {
            var handler = _handler ?? PortHandlerFactory.Default.Create(DeviceType, PortName ?? string.Empty);
            return Task.Factory.StartNew(() =>
            {
                lock (_sync)
                {
                    return handler.TryExecute(operation);
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private void KeepReading(IPortHandler handler, CancellationToken token)
        {
            while (!token.WaitHandle.WaitOne(Period))
            {
                var answered = _answered;
                try
                {
                    lock (_sync)
                    {
                        if (token.IsCancellationRequested)
                            return;
                        // A transfer closes the port when it ends; the reading opens it again.
                        handler.TryOpen();
                        Read(handler);
                    }
                }
                catch (Exception e)
                {
                    if (!token.IsCancellationRequested)
                        Error?.Invoke(this, new GpsSerialPortErrorEventArgs(e));
                    return;
                }

                if (answered && !_answered && !token.IsCancellationRequested)
                    Timeout?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Read(IPortHandler handler)
        {
            var device = handler.TryExecute(new DeviceInfoOperation());
            _answered = device != null && device.Imei.Length > 0;
            if (!_answered)
                return;

            ImeiReceived?.Invoke(this, new ImeiReceivedEventArgs(device.Imei));
            CodeVersionReceived?.Invoke(this, new CodeVersionReceivedEventArgs(device.VersionText));
        }
    }
}
