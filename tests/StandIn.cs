using System;
using System.Diagnostics;
using System.IO;

namespace Jalterex.FirmwareUpdater.Tests
{
    /// <summary>
    /// Runs the device stand-in of stubs/ on /dev/ttyUSB<port>; the test process needs the
    /// preload library to open it, as the README's test command gives.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process _process;

        public StandIn(int port, string type, string version, string imei = "356307042441013")
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "device.py")))
                root = Path.GetDirectoryName(root);

            Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            PortName = "/dev/ttyUSB" + port;
            _process = Process.Start(new ProcessStartInfo("python3",
                $"{Path.Combine(root, "stubs", "device.py")} --type {type} --version {version} --imei {imei} --folder {Folder} --port {port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            _process.StandardOutput.ReadLine();
        }

        public string PortName { get; }

        public string Folder { get; }

        /// <summary>
        /// Pauses (kill -STOP) or resumes (kill -CONT) the stand-in, so it stops or starts answering.
        /// </summary>
        public void Signal(string signal) => Process.Start("kill", $"-{signal} {_process.Id}").WaitForExit();

        public void Dispose()
        {
            Signal("CONT");
            Signal("TERM");
            _process.WaitForExit();
        }
    }
}
