/*
 * Watches USB plug and unplug events and prints each one, optionally holding a serial port named
 * by the first argument. Main opens that port, registers usb_Inserted and usb_Removed with the
 * shared monitor, then blocks on standard input before removing the watcher. Both handlers print
 * through Print, and the removal handler also disconnects the open port through the same monitor.
 */
using System;
using System.IO.Ports;
using System.Management;
using usbMonitor;

namespace UsbMonitorExample
{
    /// <summary>
    /// Reports USB devices plugged in and out. A serial port named as the argument is opened, and
    /// closed safely when a device is removed. Enter or end of input stops watching.
    /// </summary>
    class Program
    {
        private static USBMonitor monitor = new USBMonitor();
        private static SerialPort port;

        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                port = new SerialPort(args[0]);
                port.Open();
                Console.WriteLine("Opened " + port.PortName);
            }
            bool watching = monitor.AddUSBEventWatcher(new EventArrivedEventHandler(usb_Inserted), new EventArrivedEventHandler(usb_Removed), TimeSpan.FromSeconds(1));
            Console.WriteLine("Watching USB: " + watching);
            // Console.ReadLine returns on Enter or at end of input, so the watcher is removed in
            // either case.
            Console.ReadLine();
            monitor.RemoveUSBEventWatcher();
        }

        private static void usb_Inserted(object sender, EventArrivedEventArgs e)
        {
            Print("Inserted", e);
        }

        private static void usb_Removed(object sender, EventArrivedEventArgs e)
        {
            Print("Removed", e);
            // Only an open port is handed to SafeDisconnect; without an argument the port stays
            // null and removals are only printed.
            if (port != null && port.IsOpen)
            {
                monitor.SafeDisconnect(port);
                Console.WriteLine("Closed " + port.PortName);
            }
        }

        private static void Print(string change, EventArrivedEventArgs e)
        {
            USBControllerDevice[] devices = USBMonitor.WhoUSBControllerDevice(e);
            // A null result prints nothing; otherwise only the first device is shown, with VID and
            // PID padded to four hex digits.
            if (devices != null)
            {
                Console.WriteLine("{0} VID={1:X4} PID={2:X4} {3}", change, devices[0].VID, devices[0].PID, devices[0].Dependent);
            }
        }
    }
}
