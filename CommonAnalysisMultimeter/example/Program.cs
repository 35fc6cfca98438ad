using System;
using CommonAnalysisMultimeter;

namespace MultimeterExample
{
    /// <summary>
    /// Prints each decoded frame from the meter and sends the commands typed on standard input,
    /// one per line: a Command name, then "long" for a long press. An empty line ends.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            DataSendAndRead meter = new DataSendAndRead();
            meter.GetMultimeterData += new DataSendAndRead.MultimeterDataDelegate(meter_GetMultimeterData);
            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Command command;
                if (words.Length == 0 || !Enum.TryParse(words[0], out command))
                {
                    Console.WriteLine("Unknown command: " + line);
                    continue;
                }
                meter.SendCommand(command, words.Length > 1 && words[1] == "long");
            }
            meter.CloseBle();
        }

        private static void meter_GetMultimeterData(MultimeterData data)
        {
            Console.WriteLine("CMD={0} stalls={1} datacount={2} Sign={3}", data.CMD, data.stalls, data.datacount, data.Sign);
            foreach (ShowData show in data.Data)
            {
                Console.WriteLine("  {0} {1} {2} {3}", show.DataValue, show.Unit, show.Sign, show.OtherSign);
            }
        }
    }
}
