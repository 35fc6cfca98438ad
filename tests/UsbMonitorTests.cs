using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Threading;
using usbMonitor;
using Xunit;

namespace Tests
{
    public class UsbMonitorTests
    {
        /// <summary>
        /// Makes a device folder beside the watched one and moves it in whole.
        /// </summary>
        static void Plug(string folder, string name)
        {
            string made = folder + "-" + name;
            Directory.CreateDirectory(made);
            File.WriteAllText(Path.Combine(made, "idVendor"), "10c4\n");
            File.WriteAllText(Path.Combine(made, "idProduct"), "ea60\n");
            Directory.Move(made, Path.Combine(folder, name));
        }

        [Fact]
        public void AddUSBEventWatcher_ReportsDevicesPluggedInAndOut()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("USB_DEVICES_PATH", folder);
            USBMonitor monitor = new USBMonitor();
            BlockingCollection<USBControllerDevice> inserted = new BlockingCollection<USBControllerDevice>();
            BlockingCollection<USBControllerDevice> removed = new BlockingCollection<USBControllerDevice>();
            try
            {
                Assert.True(monitor.AddUSBEventWatcher((s, e) => inserted.Add(USBMonitor.WhoUSBControllerDevice(e)[0]),
                    (s, e) => removed.Add(USBMonitor.WhoUSBControllerDevice(e)[0]), TimeSpan.FromMilliseconds(100)));
                Plug(folder, "1-1");
                USBControllerDevice device;
                Assert.True(inserted.TryTake(out device, 5000));
                Assert.Equal(new[] { 0x10C4, 0xEA60 }, new[] { device.VID, device.PID });

                // The remove watcher polls on its own: it must see the device before it goes.
                Thread.Sleep(500);
                Directory.Delete(Path.Combine(folder, "1-1"), true);
                Assert.True(removed.TryTake(out device, 5000));
                Assert.Equal(new[] { 0x10C4, 0xEA60 }, new[] { device.VID, device.PID });

                monitor.RemoveUSBEventWatcher();
                Plug(folder, "1-2");
                Assert.False(inserted.TryTake(out device, 500));
            }
            finally
            {
                monitor.RemoveUSBEventWatcher();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AddUSBEventWatcher_FalseWhenTheDeviceFolderIsMissing()
        {
            Environment.SetEnvironmentVariable("USB_DEVICES_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            EventArrivedEventHandler handler = (s, e) => { };
            Assert.False(new USBMonitor().AddUSBEventWatcher(handler, handler, TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void SafeDisconnect_ClosesAnOpenPort()
        {
            using (PtyPair pty = new PtyPair())
            {
                USBMonitor monitor = new USBMonitor();
                SerialPort port = pty.Open(pty.Host);
                monitor.SafeDisconnect(port);
                Assert.False(port.IsOpen);

                port = pty.Open(pty.Host);
                monitor.SafeDisconnect(port, port.BaseStream);
                Assert.False(port.IsOpen);
            }
        }
    }
}
