/*
 * Turns one frame payload into a header plus a list of 8-byte readings, each rendered as display
 * strings. MultimeterData reads the command, range, count and hold flag from the header and then
 * hands every full 8-byte slice to ShowData. Each ShowData decodes a float and then runs four
 * lookups in a fixed order: mode sign, unit scaling, extra mode, and finally the text with its
 * decimal places. After construction the only mutable state is GetTime, which is set through
 * SetTime.
 */
using System;
using System.Collections.Generic;

namespace CommonAnalysisMultimeter
{
    /// <summary>
    /// Values 1 to 9 correspond to payload byte 1. Casting any other byte still succeeds and gives
    /// an unnamed Stalls value rather than an error.
    /// </summary>
    public enum Stalls
    {
        CH_DCV = 1,
        CH_OHM_BZ_DIO_CAP = 2,
        CH_HZ = 3,
        CH_TYPE_K = 4,
        CH_10A = 5,
        CH_MA = 6,
        CH_UA = 7,
        CH_FLEXIBLE_COIL = 8,
        CH_ACV = 9
    }

    public enum DisplayType
    {
        DMM = 0,
        IRandDMM = 1
    }


    /// <summary>
    /// Payload layout: byte 0 command, byte 1 range, byte 3 count, byte 5 hold flag, 8 header
    /// bytes, then 8-byte ShowData records.
    /// </summary>
    public class MultimeterData
    {
        /// <summary>
        /// Working copy that the constructor consumes from the front. Once the records are read it
        /// holds only the leftover bytes, fewer than 8.
        /// </summary>
        private List<byte> buffer;
        /// <summary>
        /// Holds default(DateTime) until SetTime is called, because decoding never stamps a time
        /// itself.
        /// </summary>
        public DateTime GetTime { get; private set; }
        public Stalls stalls { get; private set; }
        public int datacount { get; private set; }
        public List<ShowData> Data { get; private set; }
        public string Sign { get; private set; }
        public DisplayType displaytype { get; private set; }
        public Command CMD { get; private set; }
        public MultimeterData(byte[] bytes)
        {
            buffer = new List<byte>();
            Data = new List<ShowData>();
            // Copying into a list lets RemoveRange consume the header and records without changing
            // the caller's array.
            buffer.AddRange(bytes);
            // The byte is cast without being checked against the named members. Example: 0xC3
            // gives RealtimeData, and 0x00 gives an unnamed value.
            CMD = (Command)buffer[0];
            stalls = (Stalls)buffer[1];
            // Only byte 3 is read, so the count ranges from 0 to 255. Bytes 2, 4, 6 and 7 of the
            // header are skipped.
            datacount = buffer[3];
            // Sign stays null unless the hold byte is exactly 1.
            if (buffer[5] == 1)
            {
                Sign = "Hold";
            }
            // A payload shorter than 8 bytes throws here; indexes 0 to 5 above already need 6.
            buffer.RemoveRange(0, 8);
            // Trailing bytes that do not fill a whole 8-byte record are ignored; datacount is not
            // used to limit the loop.
            while (buffer.Count >= 8)
            {
                // Each pass copies the first 8 bytes and then removes them. Example: a 28-byte
                // payload leaves 20 bytes after the header, which yields two records with 4 bytes
                // left over.
                byte[] data = new byte[8];
                buffer.CopyTo(0, data, 0, data.Length);
                buffer.RemoveRange(0, 8);
                // Every record is fully formatted here at decode time, so its strings are fixed
                // when the MultimeterData is built.
                ShowData show = new ShowData(data);
                Data.Add(show);
            }
        }
        /// <summary>
        /// The only way to set GetTime, which a caller can do once a frame has been decoded.
        /// </summary>
        public void SetTime(DateTime time)
        {
            GetTime = time;
        }
    }

    /// <summary>
    /// One 8-byte record: bytes 0 to 3 a little-endian float, byte 4 decimal places or a special
    /// code, byte 5 mode, byte 6 unit, byte 7 extra mode.
    /// </summary>
    public class ShowData
    {
        /// <summary>
        /// Raw reading in the meter's base unit. getUnit rescales it in place before
        /// decimalPointPosition formats it, and it is exposed only through DataValue.
        /// </summary>
        private float data;
        public string DataValue { get; private set; }
        public string Sign { get; private set; }
        public string Unit { get; private set; }
        public string OtherSign { get; private set; }
        public ShowData(byte[] b)
        {
            // Order matters: getUnit rescales data and getSign sets Sign, and decimalPointPosition
            // uses both.
            data = bytesTofloat(b);
            getSign(b[5]);
            getUnit(b[6]);
            getOtherSign(b[7]);
            decimalPointPosition(b[4]);
        }
        private float bytesTofloat(byte[] b)
        {
            // BitConverter follows the host byte order, so bytes 0 to 3 are read as little-endian
            // on little-endian machines.
            return BitConverter.ToSingle(b, 0);
        }
        /// <summary>
        /// Values 0xF0, 0xF1, 0xFF, 0xE0 and 0xE1 are fixed display texts; any other value is a
        /// count of decimal places.
        /// </summary>
        private void decimalPointPosition(byte b)
        {
            // The special codes are tested first, so these five byte values are never treated as a
            // count of decimal places.
            switch (b)
            {
                case 0xf0:
                case 0xf1:
                case 0xff:
                case 0xe0:
                case 0xe1:
                    {
                        if (b == 0xf0)
                        {
                            DataValue = "-0L";
                        }
                        else if (b == 0xf1)
                        {
                            DataValue = "+0L";
                        }
                        else if (b == 0xff)
                        {
                            DataValue = "0L";
                        }
                        else if (b == 0xe0)
                        {
                            DataValue = "";
                        }
                        else if (b == 0xe1)
                        {
                            DataValue = "----";
                        }
                        break;
                    }
                default:
                    {
                        // A zero reading is shown with b+1 zeros and the point inserted. Example:
                        // b=2 gives "000", then "0.00".
                        if (data == 0)
                        {
                            // DataValue starts as null, and C# concatenation treats null as empty,
                            // so the first pass gives "0".
                            for (int i = 0; i < b + 1; i++)
                            {
                                DataValue += "0";
                            }
                            DataValue = mainData(DataValue, b);
                        }
                        else
                        {
                            // A humidity reading above 100 is shown as "----".
                            if (Sign == "RH")
                            {
                                if (data > 100f)
                                {
                                    DataValue = "----";
                                }
                                else
                                {
                                    // double.ToString drops trailing zeros, so only the zero
                                    // branch pads digits. Example: b=2 with 1.5 prints "1.5", not
                                    // "1.50".
                                    DataValue = GetN(b, data).ToString();
                                }
                            }
                            else
                            {
                                // ToString uses the current culture, so the decimal separator may
                                // differ from the "." that mainData inserts for zero readings.
                                DataValue = GetN(b, data).ToString();
                            }
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// Truncates toward negative infinity to n decimal places. Example: n=2, 3.14159 gives
        /// 3.14; -1.234 gives -1.24. Float input can floor just under the intended digit.
        /// </summary>
        public double GetN(int n, double result)
        {
            // n comes from a byte here, so it is never negative. A large n can make result * 10^n
            // overflow to infinity.
            result = result * Math.Pow(10, n);
            result = Math.Floor(result);
            result = result / Math.Pow(10, n);
            return result;
        }
        /// <summary>
        /// Codes 20 to 23 and unknown codes leave Sign null; 1, 12, 13 and 14 all map to "Auto".
        /// </summary>
        private void getSign(byte b)
        {
            // Only Sign is set here, and decimalPointPosition reads it afterwards for the "RH"
            // humidity check, which is why getSign runs before that method.
            switch (b)
            {
                case 1:
                    Sign = "Auto";
                    break;
                case 2:
                    Sign = "Rel";
                    break;
                case 3:
                    Sign = "Max";
                    break;
                case 4:
                    Sign = "Min";
                    break;
                case 5:
                    Sign = "Pmax";
                    break;
                case 6:
                    Sign = "Pmin";
                    break;
                case 7:
                    Sign = "G";
                    break;
                case 8:
                    Sign = "H";
                    break;
                case 9:
                    Sign = "I";
                    break;
                case 10:
                    Sign = "J";
                    break;
                case 11:
                    Sign = "K";
                    break;
                case 12:
                    Sign = "Auto";
                    break;
                case 13:
                    Sign = "Auto";
                    break;
                case 14:
                    Sign = "Auto";
                    break;
                case 15:
                    Sign = "Fast";
                    break;
                case 16:
                    Sign = "Slow";
                    break;
                case 17:
                    Sign = "Avg";
                    break;
                case 18:
                    Sign = "Center";
                    break;
                case 19:
                    Sign = "-";
                    break;

                case 20:
                case 21:
                case 22:
                case 23:
                    // Listed explicitly, but the effect matches an unknown code: Sign keeps its
                    // previous value, which is null on a new record.
                    break;
                case 24:
                    Sign = "TYPE K";
                    break;
                case 25:
                    Sign = "TEMP";
                    break;
                case 26:
                    Sign = "VEL";
                    break;
                case 27:
                    Sign = "LIGHT";
                    break;
                case 28:
                    Sign = "RH";
                    break;
                case 29:
                    Sign = "FLOW";
                    break;
                case 30:
                    Sign = "AREA";
                    break;
                case 92:
                    Sign = "DP";
                    break;
                case 93:
                    Sign = "WB";
                    break;

            }
        }

        /// <summary>
        /// Scales data from the base unit the meter reports into the shown unit. Example: code 3
        /// with data 0.25 gives 250 mV. Unknown codes leave Unit null and data unscaled.
        /// </summary>
        private void getUnit(byte b)
        {
            // Readings in a family share one base unit: volts, milliamps, hertz, ohms, nanofarads
            // or cm². Codes 2, 5, 21, 24, 28 and 52 leave the value unscaled, and the others
            // multiply or divide from that base. Example: code 26 with 2200 gives 0.0022 mF.
            switch (b)
            {
                case 1:
                    Unit = "KV";
                    data /= 1000;
                    break;
                case 2:
                    Unit = "V";
                    break;
                case 3:
                    Unit = "mV";
                    data *= 1000;
                    break;
                case 4:
                    Unit = "A";
                    data /= 1000;
                    break;
                case 5:
                    Unit = "mA";
                    break;
                case 6:
                    Unit = "μA";
                    data *= 1000;
                    break;
                case 7:
                    Unit = "KV~";
                    data /= 1000;
                    break;
                case 8:
                    Unit = "V~";
                    break;
                case 9:
                    Unit = "mV~";
                    data *= 1000;
                    break;
                case 10:
                    Unit = "A~";
                    data /= 1000;
                    break;
                case 11:
                    Unit = "mA~";
                    break;
                case 12:
                    Unit = "μA~";
                    data *= 1000;
                    break;
                case 19:
                    Unit = "MHz";
                    data /= 1000000;
                    break;
                case 20:
                    Unit = "KHz";
                    data /= 1000;
                    break;
                case 21:
                    Unit = "Hz";
                    break;
                case 22:
                    Unit = "MΩ";
                    data /= 1000000;
                    break;
                case 23:
                    Unit = "KΩ";
                    data /= 1000;
                    break;
                case 24:
                    Unit = "Ω";
                    break;
                case 25:
                    Unit = "F";
                    // The capacitance base is the nanofarad. Example: a reading of 1000000000
                    // gives 1 F.
                    data /= 1000000000;
                    break;
                case 26:
                    Unit = "mF";
                    data /= 1000000;
                    break;
                case 27:
                    Unit = "μF";
                    data /= 1000;
                    break;
                case 28:
                    Unit = "nF";
                    break;
                case 29:
                    Unit = "pF";
                    data *= 1000;
                    break;
                case 30:
                    Unit = "%";
                    break;
                case 31:
                    Unit = "S";
                    break;
                case 32:
                    Unit = "@";
                    break;
                case 33:
                    Unit = "E";
                    break;
                case 34:
                    Unit = "°C";
                    break;
                case 35:
                    Unit = "°F";
                    break;
                case 36:
                    Unit = "K";
                    // Kelvin adds 273.15 to the reported value.
                    data += 273.15f;
                    break;
                case 37:
                    Unit = "VFD";
                    break;
                case 38:
                    Unit = "m/s";
                    break;
                case 39:
                    Unit = "km/h";
                    break;
                case 40:
                    Unit = "ft/min";
                    break;
                case 41:
                    Unit = "MPH";
                    break;
                case 42:
                    Unit = "knots";
                    break;
                case 43:
                    Unit = "%RH";
                    break;
                case 44:
                    Unit = "dBA";
                    break;
                case 45:
                    Unit = "dBC";
                    break;
                case 46:
                    Unit = "kPa";
                    break;
                case 47:
                    Unit = "ms";
                    break;
                case 48:
                    Unit = "Lux";
                    break;
                case 49:
                    Unit = "FC";
                    break;
                case 50:
                    Unit = "CMM";
                    break;
                case 51:
                    Unit = "CFM";
                    break;
                case 52:
                    Unit = "cm²";
                    break;
                case 53:
                    Unit = "ft²";
                    // Example: 930 cm² gives 1 ft².
                    data /= 930;
                    break;
                case 54:
                    Unit = "in²";
                    // Example: 6.4516 cm² gives 1 in².
                    data /= 6.4516f;
                    break;
            }
        }
        /// <summary>
        /// Inserts a point decimalPointPosition digits from the right. Example: "000" with 2 gives
        /// "0.00"; if the position equals the length the point goes first, as ".0"; 0 adds no point.
        /// </summary>
        private string mainData(string data, byte decimalPointPosition)
        {
            // A string shorter than the position is returned unchanged. Example: "00" with 3 stays
            // "00".
            if (decimalPointPosition > 0 && data.Length >= decimalPointPosition)
            {
                data = data.Insert(data.Length - decimalPointPosition, ".");
            }
            return data;
        }
        /// <summary>
        /// Only 3, 4 and 0x11 give text; every other value gives an empty string, never null.
        /// </summary>
        private void getOtherSign(byte b)
        {
            // This byte is read independently of getSign, so a record can carry both a Sign such
            // as "Max" and an OtherSign such as "MAX".
            if (b == 3)
            {
                OtherSign = "MAX";
            }
            else if (b == 4)
            {
                OtherSign = "MIN";
            }
            else if (b == 0x11)
            {
                OtherSign = "AVG";
            }
            else
            {
                OtherSign = "";
            }
        }
    }
}
