using System;
using FirmwareUpdated.Protocol;
using Jalterex.Firmware;
using Jalterex.FirmwareUpdater.Operations.Flash;

namespace FMUpdater
{
    /// <summary>
    /// Sends the data under the given name with the main program's FlashOperation, on
    /// GpsSerialPort's port and device type, and shows the main program's transmission dialog.
    /// </summary>
    public sealed class FileTransmissionForm : Jalterex.FirmwareUpdater.FileTransmissionForm
    {
        public FileTransmissionForm(byte[] data, string filename)
            : this(data, filename, new FlashOperationEvents())
        {
        }

        private FileTransmissionForm(byte[] data, string filename, FlashOperationEvents events)
            : base(GpsSerialPort.Instance.DeviceType, events)
        {
            var container = new FrameContainer(new string[0], new string[0], null, null, null, new ArraySegment<byte>(data));
            GpsSerialPort.Instance.Execute(new FlashOperation(filename, container, events));
        }
    }
}
