// Replaces the outside link library CEMSilabser (the meter's serial link), which no registry
// serves: a System.IO.Ports serial port named by SILABSER_PORT, with only the members the
// multimeter part calls.
using System;
using System.IO.Ports;

namespace CEMSilabser
{
    public class Silabser
    {
        private SerialPort port;
        public delegate void SilabserChangedEventHandler(byte[] data);
        public event SilabserChangedEventHandler DataChanged;

        /// <summary>
        /// Opens the port named by SILABSER_PORT (default /dev/ttyUSB0); each chunk of bytes that
        /// arrives is raised through DataChanged.
        /// </summary>
        public void InitPort()
        {
            port = new SerialPort(Environment.GetEnvironmentVariable("SILABSER_PORT") ?? "/dev/ttyUSB0");
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            port.Open();
        }
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data = new byte[port.BytesToRead];
            int count = port.Read(data, 0, data.Length);
            Array.Resize(ref data, count);
            if (DataChanged != null)
            {
                DataChanged(data);
            }
        }
        public void sendCommand(byte[] data)
        {
            port.Write(data, 0, data.Length);
        }
        public void closeDev()
        {
            port.Close();
        }
    }
}
