/*
 * Watches WMI for Win32_USBControllerDevice instances being created or deleted, and turns each
 * event's target instance into a USBControllerDevice with its VID and PID parsed from the device
 * path. AddUSBEventWatcher fills the two watcher fields, which RemoveUSBEventWatcher stops and
 * clears. SafeDisconnect closes a serial port in a fixed order. First it suppresses finalizers,
 * then it signals the stream's internal event loop to end through reflection. Only after that does
 * it close the stream and the port.
 */
using System;
using System.Management;
using System.IO.Ports;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
  
namespace usbMonitor
{
    /// <summary>
    /// USB裝置資訊
    /// </summary>
    public struct USBControllerDevice
    {
        /// <summary>
        /// Text after the first '=' of the WMI reference string, with quotes removed.
        /// </summary>
        public string Antecedent;
        /// <summary>
        /// Device path in the same form; VID and PID are parsed from it.
        /// </summary>
        public string Dependent;
        /// <summary>
        /// Parsed as hexadecimal; stays 0 when no path segment contains "VID".
        /// </summary>
        public int VID;
        public int PID;
    }
    /// <summary>
    /// USB監視器
    /// </summary>
    public class USBMonitor
    {
        /// <summary>
        /// 插入裝置觀察者
        /// </summary>
        private ManagementEventWatcher insertWatcher = null;
        /// <summary>
        /// 拔除裝置觀察者
        /// </summary>
        private ManagementEventWatcher removeWatcher = null;
        /// 開啟USB插拔觀察者
        /// <param name="usbInsertHandler">USB插入的處理程式</param>
        /// <param name="usbRemoveHandler">USB拔除的處理程式</param>
        /// <param name="withinInterval">檢查間隔</param>
        /// <returns>Ture：操作成功；False：操作失敗</returns>
        public bool AddUSBEventWatcher(EventArrivedEventHandler usbInsertHandler, EventArrivedEventHandler usbRemoveHandler, TimeSpan withinInterval)
        {
            try
            {
                ManagementScope Scope = new ManagementScope("root\\CIMV2");

                Scope.Options.EnablePrivileges = true;


                // Each handler is optional; a null handler leaves the matching watcher field as it
                // was.
                if (usbInsertHandler != null)
                {
                    // The WITHIN interval makes WMI poll for new instances, so an event can arrive
                    // up to withinInterval after the change.
                    WqlEventQuery InsertQuery = new WqlEventQuery("__InstanceCreationEvent", withinInterval, "TargetInstance isa 'Win32_USBControllerDevice'");
                    insertWatcher = new ManagementEventWatcher(Scope, InsertQuery);
                    insertWatcher.EventArrived += usbInsertHandler;
                    insertWatcher.Start();
                }
                if (usbRemoveHandler != null)
                {
                    WqlEventQuery removeQuery = new WqlEventQuery("__InstanceDeletionEvent", withinInterval, "TargetInstance isa 'Win32_USBControllerDevice'");
                    removeWatcher = new ManagementEventWatcher(Scope, removeQuery);
                    removeWatcher.EventArrived += usbRemoveHandler;
                    removeWatcher.Start();
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure stops whichever watcher already started, so no half-built pair keeps
                // running.
                RemoveUSBEventWatcher();
                return false;
            }
        }
        /// <summary>
        /// 移除USB插拔觀察者
        /// </summary>
        public void RemoveUSBEventWatcher()
        {
            // Stop is followed by clearing the field, so calling this twice, or before
            // AddUSBEventWatcher, does nothing.
            if (insertWatcher != null) { insertWatcher.Stop(); insertWatcher = null; }
            if (removeWatcher != null) { removeWatcher.Stop(); removeWatcher = null; }
        }

        /// <summary>
        /// 獲取USB裝置資訊
        /// </summary>
        /// <param name="e">USB插/拔事件</param>
        /// <returns>USB資訊</returns>
        public static USBControllerDevice[] WhoUSBControllerDevice(EventArrivedEventArgs e)
        {
            // TargetInstance holds the created or deleted instance; other classes or a missing
            // instance give null.
            ManagementBaseObject mo = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            if (mo != null && mo.ClassPath.ClassName == "Win32_USBControllerDevice")
            {
                // The result always holds exactly one element.
                USBControllerDevice[] MyUSB = new USBControllerDevice[1];
                MyUSB[0].Antecedent = (mo["Antecedent"] as string).Replace("\"", string.Empty).Split('=')[1];
                MyUSB[0].Dependent  = (mo["Dependent"] as string).Replace("\"", string.Empty).Split('=')[1];  // 作業系統可定位路徑（包含 vid pid）.
                int[] ids = getVIDPID(MyUSB[0].Dependent);
                MyUSB[0].VID = ids[0];
                MyUSB[0].PID = ids[1];
                return MyUSB;
            }
            return null;
        }
        /// <summary>
        /// 獲取vid和pid
        /// </summary>
        /// <param name="s">USB裝置資訊</param>
        /// <returns>Vid碼和Pid碼</returns>
        private static int[] getVIDPID(string s)
        {
            int[] returnID = new int[2];
            // Example: "USB\VID_1234&PID_5678\SN" splits into three segments, and only the middle
            // one contains "VID".
            string[] ids = s.Split('\\');
            for (int i = 0; i < ids.Length; i++)
            {
                if (ids[i].Contains("VID"))
                {
                    // The '&' parts go into returnID in order; j < 2 keeps only the first two, so
                    // "VID_1234&PID_5678&MI_00" ignores MI_00.
                    ids = ids[i].Split('&');
                    
                    for (int j = 0; j < ids.Length && j < returnID.Length; j++)
                    {
                        // Each part must start with a four-character prefix such as "VID_"; a
                        // shorter part or non-hex text throws here, uncaught.
                        ids[j] = ids[j].Remove(0, 4);                                       // 移除VID_等其他字元
                        // Continuing the example, "1234" and "5678" parse as hex to 4660 and
                        // 22136.
                        returnID[j] = int.Parse(ids[j], System.Globalization.NumberStyles.HexNumber);       // 轉換為整數
                    }
                }
            }
            return returnID;
        }

        /// <summary>
        /// 強制回收和釋放資源
        /// </summary>
        /// <param name="port"></param>
        public void SafeDisconnect(SerialPort port)
        {
            // Finalizers are suppressed, so cleanup depends on the explicit Close calls below.
            GC.SuppressFinalize(port);
            GC.SuppressFinalize(port.BaseStream);
            // The event loop must be told to end before the stream is closed.
            ShutdownEventLoopHandler(port.BaseStream);
            // Each close has its own try, so a failure closing the stream still lets port.Close
            // run; errors are only traced.
            try
            {
                port.BaseStream.Close();
            }
            catch (Exception e)
            {
                Trace.WriteLine("SafeDisconnect：166 lines\t" + e.Message + "\r\n" + e.StackTrace + "\tStatus:true");
            }
            try
            {
                port.Close();
                Trace.WriteLine("SafeDisconnect：175 lines\tStatus:true");
            }
            catch (Exception e)
            {
                Trace.WriteLine("SafeDisconnect：179 lines\t" + e.Message + "\r\n" + e.StackTrace + "\tStatus:true");
            }
        }

        /// <summary>
        /// 強制回收和釋放資源
        /// </summary>
        /// <param name="port"></param>
        /// <param name="protstream"></param>
        public void SafeDisconnect(SerialPort port, Stream protstream)
        {
            // Same sequence as the single-argument overload, but it works on the stream passed in
            // instead of port.BaseStream.
            GC.SuppressFinalize(port);
            GC.SuppressFinalize(protstream);
            ShutdownEventLoopHandler(protstream);

            try
            {
                protstream.Close();
            }
            catch (Exception e)
            {
                Trace.WriteLine("SafeDisconnect：166 lines\t" + e.Message + "\r\n" + e.StackTrace + "\tStatus:true");
            }
            try
            {
                port.Close();
                Trace.WriteLine("SafeDisconnect：175 lines\tStatus:true");
            }
            catch (Exception e)
            {
                Trace.WriteLine("SafeDisconnect：179 lines\t" + e.Message + "\r\n" + e.StackTrace + "\tStatus:true");
            }
        }

        // 手動終結關閉事件
        private static void ShutdownEventLoopHandler(Stream internalSerialStream)
        {
            // Counts how many times the wait handle has been set.
            int SuspiciousTriesCount = 0;

            // Any reflection or cast failure is swallowed, so SafeDisconnect goes on to close the
            // stream and port.
            try
            {
                // Reads a non-public field of the stream's runtime type; when the type lacks
                // "eventRunner", nothing is signalled.
                FieldInfo eventRunnerField = internalSerialStream.GetType().GetField("eventRunner", BindingFlags.NonPublic | BindingFlags.Instance);
                if (eventRunnerField == null) { return; }

                object eventRunner = eventRunnerField.GetValue(internalSerialStream);
                Type eventRunnerType = eventRunner.GetType();

                FieldInfo shutdownField = eventRunnerType.GetField("endEventLoop", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo eventLoopEndedSignalField = eventRunnerType.GetField("eventLoopEndedSignal", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo waitCommEventWaitHandleField = eventRunnerType.GetField("waitCommEventWaitHandle", BindingFlags.NonPublic | BindingFlags.Instance);

                // If any of the three fields is missing, it returns without changing the runner.
                if (shutdownField == null || eventLoopEndedSignalField == null || waitCommEventWaitHandleField == null) { return; }

                WaitHandle eventLoopEndedSignal = (WaitHandle)eventLoopEndedSignalField.GetValue(eventRunner);
                ManualResetEvent waitCommEventWaitHandle = (ManualResetEvent)waitCommEventWaitHandleField.GetValue(eventRunner);

                // The flag is set first; setting the wait handle then wakes the loop so it can see
                // the flag.
                shutdownField.SetValue(eventRunner, true);

                // 等待事件迴圈結束有時會卡住，所以只重試有限次數。
                do
                {
                    // Each pass waits up to 2 seconds. The count reaches 3 at most, which allows
                    // three Set calls and about 6 seconds before giving up.
                    waitCommEventWaitHandle.Set();
                    SuspiciousTriesCount++;
                } while (!eventLoopEndedSignal.WaitOne(TimeSpan.FromSeconds(2)) && SuspiciousTriesCount <= 2);
            }
            catch (Exception)
            {
            }
        }
    }
}
