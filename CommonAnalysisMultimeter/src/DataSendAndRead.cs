/*
 * Connects a multimeter over a Silabser port in both directions. The constructor creates the frame
 * parser first, then the port, and then opens the port. Every chunk the port reports goes to
 * MultimeterAnalysis.AddBytes, and every parsed frame comes back through DataChange and is passed
 * on as GetMultimeterData. In the other direction, SendCommand turns a Command into a byte frame
 * with getCommand and hands it to the port. CloseBle closes the device, and InitBlePort calls
 * InitPort again on the same Silabser object.
 */
using System.Collections.Generic;
using CEMSilabser;

namespace CommonAnalysisMultimeter
{
    /// <summary>
    /// Values are command codes, but only SwitchMODE, GetSerialNumber and GetFirmwareVersion are
    /// sent by casting the value; the button cases write the same code as a literal, so changing a
    /// value here alters only those three frames.
    /// </summary>
    public enum Command
    {
        RealtimeData = 0xC3,
        LowElectricity = 0xC5,
        HOLD = 0x90,
        MAXMIN = 0x91,
        SwitchMODE = 0xAD,
        VEL_TEMP_TYPE_K = 0xA2,
        Backlight = 0xA3,
        UP = 0xA4,
        Down = 0xA5,
        SwitchSoundMode = 0xA6,
        Shutdown = 0xA7,
        GetSerialNumber = 0xAE,
        GetFirmwareVersion = 0xAF
    }
    public class DataSendAndRead
    {
        private Silabser silabser;
        private MultimeterAnalysis multimeterdataanalysis;
        public delegate void MultimeterDataDelegate(MultimeterData multimeterdata);
        public event MultimeterDataDelegate GetMultimeterData;
        /// <summary>
        /// Returns the port object created in the constructor; the getter neither creates nor opens
        /// one.
        /// </summary>
        public Silabser Silabsers
        {
            get
            {
                return silabser;
            }
        }
        /// <summary>
        /// The analyser exists before the port is opened, so bytes that arrive at once have
        /// somewhere to go.
        /// </summary>
        public DataSendAndRead()
        {
            multimeterdataanalysis = new MultimeterAnalysis();
            multimeterdataanalysis.DataChange += new MultimeterAnalysis.DataChangeDelegate(multimeterdataanalysis_DataChange);
            LoadBlue4();
        }

        private void multimeterdataanalysis_DataChange(MultimeterData data)
        {
            // With no subscriber a parsed frame is dropped, not queued.
            if (GetMultimeterData != null)
            {
                GetMultimeterData(data);
            }
        }
        private void LoadBlue4()
        {
            silabser = new Silabser();
            // The handler is attached before InitPort, so any chunk reported from then on reaches
            // the parser.
            silabser.DataChanged += new Silabser.SilabserChangedEventHandler(silabser_DataChanged);
            InitBlePort();
        }

        private void silabser_DataChanged(byte[] data)
        {
            multimeterdataanalysis.AddBytes(data);
        }
        public void InitBlePort()
        {
            silabser.InitPort();
        }
        /// <summary>
        /// longpress only changes the frame for the button commands, HOLD to Shutdown; others go
        /// out the same either way.
        /// </summary>
        public void SendCommand(Command command, bool longpress)
        {
            // The frame goes straight to the port; nothing here waits for or checks a reply.
            silabser.sendCommand(getCommand(command, longpress));
        }
        public void CloseBle()
        {
            silabser.closeDev();
        }
        /// <summary>
        /// Every frame starts D5 01 00 and ends 0D; for example HOLD gives D5 01 00 02 90 0D on a
        /// short press and D5 01 00 02 90 FF FF 0D on a long press, while GetSerialNumber gives D5
        /// 01 00 02 AE 0D.
        /// </summary>
        private byte[] getCommand(Command command, bool longpress)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(0xD5);
            bytes.Add(0x01);
            bytes.Add(0x00);
            // RealtimeData and LowElectricity have no case, so they produce only D5 01 00 0D.
            switch (command)
            {
                case Command.HOLD:
                    bytes.Add(0x02);
                    bytes.Add(0x90);
                    if (longpress)
                    {
                        bytes.Add(0xFF);
                        bytes.Add(0xFF);
                    }
                    break;
                case Command.MAXMIN:
                    bytes.Add(0x02);
                    bytes.Add(0x91);
                    if (longpress)
                    {
                        bytes.Add(0xFF);
                        bytes.Add(0xFF);
                    }
                    break;
                case Command.VEL_TEMP_TYPE_K:
                    bytes.Add(0x02);
                    bytes.Add(0xA2);
                    if (longpress)
                    {
                        bytes.Add(0xFF);
                        bytes.Add(0xFF);
                    }
                    break;
                case Command.Backlight:
                    bytes.Add(0x02);
                    bytes.Add(0xA3);
                    if (longpress)
                    {
                        bytes.Add(0xFF);
                        bytes.Add(0xFF);
                    }
                    break;
                case Command.UP:
                    bytes.Add(0x02);
                    bytes.Add(0xA4);
                    if (longpress)
                    {
                        bytes.Add(0xFF);
                        bytes.Add(0xFF);
                    }
                    break;
                case Command.Down:
                    bytes.Add(0x02);
                    bytes.Add(0xA5);
                    if (longpress)
                    {
                        bytes.Add(0xFF);
                        bytes.Add(0xFF);
                    }
                    break;
                case Command.SwitchSoundMode:
                    bytes.Add(0x02);
                    bytes.Add(0xA6);
                    if (longpress)
                    {
                        bytes.Add(0xFF);
                        bytes.Add(0xFF);
                    }
                    break;
                case Command.Shutdown:
                    bytes.Add(0x02);
                    bytes.Add(0xA7);
                    if (longpress)
                    {
                        bytes.Add(0xFF);
                        bytes.Add(0xFF);
                    }
                    break;
                // These three take their code from the enum value cast to a byte, so SwitchMODE
                // sends AD.
                case Command.SwitchMODE:
                case Command.GetSerialNumber:
                case Command.GetFirmwareVersion:
                    bytes.Add(0x02);
                    bytes.Add((byte)command);
                    break;
            }
            // Appended for every command, including those with no case.
            bytes.Add(0x0D);
            return bytes.ToArray();
        }
    }
}
