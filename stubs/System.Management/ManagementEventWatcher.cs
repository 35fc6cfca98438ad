// Stands in for WMI's event watching on Linux: WMI is a Windows service, and the System.Management
// package only throws PlatformNotSupportedException off Windows. Devices are read from the Linux USB
// device folder named by USB_DEVICES_PATH (default /sys/bus/usb/devices); only the members that
// usbMonitor calls are here.
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.Management
{
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ConnectionOptions Options { get; private set; }
        public ManagementScope(string path)
        {
            Options = new ConnectionOptions();
        }
    }

    /// <summary>
    /// The condition is not read: every instance the watcher reports is a Win32_USBControllerDevice.
    /// </summary>
    public class WqlEventQuery
    {
        internal string EventClassName;
        internal TimeSpan WithinInterval;
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            EventClassName = eventClassName;
            WithinInterval = withinInterval;
        }
    }

    public class ManagementPath
    {
        public string ClassName { get; private set; }
        internal ManagementPath(string className)
        {
            ClassName = className;
        }
    }

    public class ManagementBaseObject
    {
        private Dictionary<string, object> properties = new Dictionary<string, object>();
        public ManagementPath ClassPath { get; private set; }
        internal ManagementBaseObject(string className)
        {
            ClassPath = new ManagementPath(className);
        }
        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            internal set { properties[propertyName] = value; }
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; private set; }
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Each subfolder of the device folder that holds idVendor and idProduct is a device. A device
    /// that appears raises EventArrived for __InstanceCreationEvent, one that goes away for
    /// __InstanceDeletionEvent.
    /// </summary>
    public class ManagementEventWatcher
    {
        private WqlEventQuery query;
        private Dictionary<string, ManagementBaseObject> devices;
        private Timer timer;
        private object gate = new object();
        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Reads the device folder at once, so a missing folder throws here, then every WithinInterval.
        /// </summary>
        public void Start()
        {
            devices = ReadDevices();
            timer = new Timer(Poll, null, query.WithinInterval, query.WithinInterval);
        }

        public void Stop()
        {
            lock (gate)
            {
                if (timer != null) { timer.Dispose(); timer = null; }
            }
        }

        private void Poll(object state)
        {
            lock (gate)
            {
                Dictionary<string, ManagementBaseObject> now;
                try
                {
                    now = ReadDevices();
                }
                catch (IOException)
                {
                    // A device went away while it was read; the next poll sees it gone.
                    return;
                }
                Dictionary<string, ManagementBaseObject> before = devices;
                devices = now;
                if (query.EventClassName == "__InstanceCreationEvent")
                {
                    Raise(now, before);
                }
                else if (query.EventClassName == "__InstanceDeletionEvent")
                {
                    Raise(before, now);
                }
            }
        }

        /// <summary>
        /// Raises EventArrived for each device in found that is not in known; stops once Stop ran.
        /// </summary>
        private void Raise(Dictionary<string, ManagementBaseObject> found, Dictionary<string, ManagementBaseObject> known)
        {
            foreach (KeyValuePair<string, ManagementBaseObject> device in found)
            {
                if (timer != null && !known.ContainsKey(device.Key) && EventArrived != null)
                {
                    ManagementBaseObject newEvent = new ManagementBaseObject(query.EventClassName);
                    newEvent["TargetInstance"] = device.Value;
                    EventArrived(this, new EventArrivedEventArgs(newEvent));
                }
            }
        }

        /// <summary>
        /// Folder 1-1 with idVendor 10c4 and idProduct ea60 gives Antecedent
        /// \\localhost\root\cimv2:Win32_USBController.DeviceID="usb1" and Dependent
        /// \\localhost\root\cimv2:Win32_PnPEntity.DeviceID="USB\\VID_10C4&amp;PID_EA60\\1-1".
        /// </summary>
        private static Dictionary<string, ManagementBaseObject> ReadDevices()
        {
            string folder = Environment.GetEnvironmentVariable("USB_DEVICES_PATH") ?? "/sys/bus/usb/devices";
            Dictionary<string, ManagementBaseObject> found = new Dictionary<string, ManagementBaseObject>();
            foreach (string path in Directory.GetDirectories(folder))
            {
                string vendor = Path.Combine(path, "idVendor");
                string product = Path.Combine(path, "idProduct");
                if (File.Exists(vendor) && File.Exists(product))
                {
                    string name = Path.GetFileName(path);
                    string bus = name.StartsWith("usb") ? name.Substring(3) : name.Split('-')[0];
                    ManagementBaseObject device = new ManagementBaseObject("Win32_USBControllerDevice");
                    device["Antecedent"] = @"\\localhost\root\cimv2:Win32_USBController.DeviceID=""usb" + bus + @"""";
                    device["Dependent"] = @"\\localhost\root\cimv2:Win32_PnPEntity.DeviceID=""USB\\VID_" + ReadId(vendor) + "&PID_" + ReadId(product) + @"\\" + name + @"""";
                    found[name] = device;
                }
            }
            return found;
        }

        private static string ReadId(string file)
        {
            return File.ReadAllText(file).Trim().ToUpperInvariant();
        }
    }
}
