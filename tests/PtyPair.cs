using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

// The jobs' tests set process-wide settings (SILABSER_PORT, USB_DEVICES_PATH), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Two linked pseudo-terminals made by socat: Device stands for the meter's end, Host for
    /// the end the library opens.
    /// </summary>
    class PtyPair : IDisposable
    {
        private Process socat;
        private string folder;
        public string Device { get; private set; }
        public string Host { get; private set; }

        public PtyPair()
        {
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Device = Path.Combine(folder, "device");
            Host = Path.Combine(folder, "host");
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + Device + " pty,raw,echo=0,link=" + Host);
            for (int i = 0; i < 100 && !(File.Exists(Device) && File.Exists(Host)); i++)
            {
                Thread.Sleep(50);
            }
        }
        public SerialPort Open(string name)
        {
            SerialPort port = new SerialPort(name);
            port.ReadTimeout = 5000;
            port.Open();
            return port;
        }
        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
