/*
 * Event data for GpsSerialPort's events. DeviceFound reports whether the first read after opening
 * got an IMEI, ImeiReceived and CodeVersionReceived carry each successful read, and
 * GpsSerialPortErrorEventArgs carries the exception that ended a read. Each class holds one
 * read-only value set in its constructor.
 */
using System;

namespace FirmwareUpdated.Protocol
{
    public sealed class DeviceFoundEventArgs : EventArgs
    {
        public DeviceFoundEventArgs(bool found)
        {
            Found = found;
        }

        /// <summary>
        /// False when the port did not open or the device gave an empty IMEI.
        /// </summary>
        public bool Found { get; }
    }

    public sealed class ImeiReceivedEventArgs : EventArgs
    {
        public ImeiReceivedEventArgs(string imei)
        {
            Imei = imei;
        }

        public string Imei { get; }
    }

    /// <summary>
    /// CodeVersion is the version text as the device reports it, e.g. "03.27.07".
    /// </summary>
    public sealed class CodeVersionReceivedEventArgs : EventArgs
    {
        public CodeVersionReceivedEventArgs(string codeVersion)
        {
            CodeVersion = codeVersion;
        }

        public string CodeVersion { get; }
    }

    public sealed class GpsSerialPortErrorEventArgs : EventArgs
    {
        public GpsSerialPortErrorEventArgs(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; }
    }
}
