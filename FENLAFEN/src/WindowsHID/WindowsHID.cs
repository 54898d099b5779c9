/*
 * Wraps a HID device for the rest of the program. MTPPHIDDevice takes command buffers whose first
 * byte picks an operation and turns them into feature-report writes and reads through its
 * PPHIDDevice base. It also passes the base class's report and connection callbacks on as events.
 * DeviceInfo reads the device's attributes and descriptor strings through an open handle and
 * stores each as a 64-byte buffer in a table keyed by a small integer. HIDDeviceException carries
 * failures, with an option to add the last Win32 error code.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FENLAFEN.WindowsHID
{
    /// <summary>
    /// Holds the identity and location of one enumerated device, in the form returned by
    /// GetDevices.
    /// </summary>
    class HIDDeviceInformation
    {
        internal string DevicePath { get; set; }
        internal string FriendlyName { get;  set; }
        internal string HardwareId { get;  set; }
        internal string InstanceId { get; set; }
        internal string ParentInstanceId { get; set; }
        internal UInt16 ProductId { get;  set; }
    }

    class MTPPHIDDevice : PPHIDDevice
    {
        internal delegate void ReportHandler(byte[] data);
        internal delegate void StateHandler(bool isConnected);

        internal event ReportHandler FeatureReportReceived;
        internal event ReportHandler InputReportReceived;
        internal event StateHandler StateChanged;

        /// <summary>
        /// Passes the vendor id and the list of accepted product ids straight to the base class
        /// search and returns its list unchanged.
        /// </summary>
        internal static List<HIDDeviceInformation> GetDevices(UInt16 vid, UInt16[] pidArray)
        {
            return PPHIDDevice.FindDevices(vid, pidArray);
        }

        /// <summary>
        /// Returns true only when the device call for the chosen operation succeeds, and false for
        /// null or too-short input.
        /// </summary>
        internal bool SendData(byte[] data)
        {
            bool retVal = false;
            if (data != null)
            {
                // The first byte is the operation code and is not sent. A buffer needs at least
                // two bytes, because a one-byte buffer gives dataLen 0 and is rejected.
                int dataLen = data.Length - 1;
                if (dataLen >= 1)
                {
                    byte operation = data[0];
                    byte[] payload = new byte[dataLen];
                    Array.Copy(data, 1, payload, 0, dataLen);
                    // For a set, the payload is written as a feature report and then a 64-byte
                    // reply is read. The reply's first byte is preset to the acknowledge code,
                    // which serves as its report selector. Both steps must succeed for a true
                    // result.
                    if (operation == SOLRILIOConstants.OPERATION_SET)
                    {
                        retVal = SetFeatureReport(payload);
                        byte[] rsp = new byte[64];
                        rsp[0] = SOLRILIOConstants.COMMAND_RESPONSE_ACK;
                        retVal &= GetFeatureReport(rsp);
                    }
                    else if (operation == SOLRILIOConstants.OPERATION_GET)
                    {
                        {
                            // For a get, the payload is padded with zeros or cut to 64 bytes
                            // before the read. For example, data {GET, 0x05} becomes the 64-byte
                            // buffer {0x05, 0, 0, ...}, so the caller's second byte becomes the
                            // buffer's first byte.
                            Array.Resize(ref payload, 64);
                            retVal = GetFeatureReport(payload);
                        }
                    }
                    else if (operation == 17)
                    {
                        if (data.Length < 2)
                        {
                            retVal = false;
                        }
                        else
                        {
                            StringBuilder strBuf = new StringBuilder(64);
                            switch (data[1])
                            {
                                case 0:
                                    break;
                                case 1:
                                    break;
                                case 2:
                                    if (FENLAFEN.Win32.Win32HID.HidD_GetIndexedString(m_hHandle, 6, strBuf, 64))
                                    {
                                        String final = strBuf.ToString();
                                    }
                                    break;
                                case 3:
                                    if (FENLAFEN.Win32.Win32HID.HidD_GetManufacturerString(m_hHandle, strBuf, 64))
                                    {
                                        String final = strBuf.ToString();
                                    }
                                    break;
                                case 4:
                                    if (FENLAFEN.Win32.Win32HID.HidD_GetProductString(m_hHandle, strBuf, 64))
                                    {
                                        String final = strBuf.ToString();
                                    }
                                    break;
                                case 5:
                                    if (FENLAFEN.Win32.Win32HID.HidD_GetSerialNumberString(m_hHandle, strBuf, 64))
                                    {
                                        String final = strBuf.ToString();
                                    }
                                    break;
                                case 6:
                                    if (FENLAFEN.Win32.Win32HID.HidD_GetIndexedString(m_hHandle, 4, strBuf, 64))
                                    {
                                        String final = strBuf.ToString();
                                    }
                                    break;
                                case 7:
                                    if (FENLAFEN.Win32.Win32HID.HidD_GetIndexedString(m_hHandle, 5, strBuf, 64))
                                    {
                                        String final = strBuf.ToString();
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            // For any operation code other than set or get, retVal is never assigned, so the
            // method returns false.
            return retVal;
        }

        /// <summary>
        /// Called when a Feature Report is received from the device
        /// </summary>
        /// <param name="data">The data received from the device</param>
        protected override void HandleFeatureReportDataReceived(byte[] data)
        {
            // Forwards each feature report to subscribers. If nobody has subscribed, the data is
            // simply dropped.
            if (null != FeatureReportReceived)
            {
                FeatureReportReceived(data);
            }
        }

        /// <summary>
        /// Called when an Input Report is received from the device
        /// </summary>
        /// <param name="data">The data received from the device</param>
        protected override void HandleInputReportDataReceived(byte[] data)
        {
            if (null != InputReportReceived)
            {
                InputReportReceived(data);
            }
        }

        /// <summary>
        /// Called when the connection state with the device changes
        /// </summary>
        /// <param name="isConnected">The new status of the connection - TRUE=Connected, FALSE=Disconnected</param>
        protected override void HandleStateChanged(bool isConnected)
        {
            // The null check keeps the base class from raising an event that has no subscribers.
            if (null != StateChanged)
            {
                StateChanged(isConnected);
            }
        }

        protected override void Dispose(bool bDisposing)
        {
            base.Dispose(bDisposing);
        }
    }

    /// <summary>
    /// Lets callers tell device errors apart from other ApplicationExceptions.
    /// </summary>
    class HIDDeviceException : ApplicationException
    {
        /// <summary>
        /// Create a new exception
        /// </summary>
        /// <param name="strMessage">The user message for the exception</param>
        internal HIDDeviceException(string strMessage) :
            base(strMessage)
        {
        }

        /// <summary>
        /// Factory to return a new HIDDeviceException with the last Win32 Error
        /// </summary>
        /// <param name="strMessage">The user message for the exception</param>
        /// <returns>HIDDeviceException with last Win32 Error code</returns>
        internal static HIDDeviceException GenerateWithWinError(string strMessage)
        {
            // Formats the error code as eight hex digits, so error 5 gives "Msg:...
            // WinEr:00000005". The code is read from the last P/Invoke that set it, so this
            // factory must be called right after the failing call, before any other native call.
            return new HIDDeviceException(string.Format("Msg:{0} WinEr:{1:X8}", strMessage, Marshal.GetLastWin32Error()));
        }
    }

    /// <summary>
    /// Gathers device identity strings into fixed 64-byte buffers. After init, TABLE maps keys 0 to
    /// 7 to those buffers.
    /// </summary>
    class DeviceInfo
    {
        Dictionary<int, byte[]> m_info;
        internal byte[] ProductId;
        internal byte[] MaxAppMsgSize;
        internal byte[] Capability;
        internal byte[] Manufacture;
        internal byte[] ProductName;
        internal byte[] SerialNum;
        internal byte[] FirmwareNum;
        internal byte[] BuildInfo;
        internal byte[] MACAddrEth;
        internal byte[] Default;

        /// <summary>
        /// Each buffer starts with a two-byte header: byte 0 is 0x1a and byte 1 stays zero. The
        /// ASCII text begins at offset 2 and is cut to 62 bytes. For example, "ABC" gives {0x1a, 0,
        /// 'A', 'B', 'C', 0, ...}. Characters outside ASCII become '?'.
        /// </summary>
        private void copy(out byte[] dest, string src)
        {
            // dest is set before the try block, so the caller always gets a 64-byte array. If
            // encoding throws, for example on a null src, the error is swallowed and the array
            // stays all zeros with no header byte.
            dest = new byte[64];
            try
            {
                byte[] tmp = System.Text.Encoding.ASCII.GetBytes(src);

                int copyLength = tmp.Length < (dest.Length - 2) ? tmp.Length : (dest.Length - 2);
                Array.Copy(tmp, 0, dest, 2, copyLength);
                dest[0] = 0x1a;
            }
            catch
            {
            }
        }

        internal void init(IntPtr m_hHandle)
        {
            // An empty string still yields a header-only buffer, so these fields are never null.
            copy(out MaxAppMsgSize, "");
            copy(out MACAddrEth, "");
            copy(out Default, "");
            // If an attribute or string call fails, its field keeps its earlier value, which is
            // null on the first init. That null then goes into the table under its key.
            FENLAFEN.Win32.Win32HID.HIDD_ATTRIBUTES hidAttr = new FENLAFEN.Win32.Win32HID.HIDD_ATTRIBUTES();
            if (FENLAFEN.Win32.Win32HID.HidD_GetAttributes(m_hHandle, ref hidAttr))
            {
                // ProductID is a signed 16-bit value, so "X4" gives exactly four hex digits, for
                // example 0x1234 becomes "1234".
                copy(out ProductId, hidAttr.ProductID.ToString("X4"));
            }
            // One StringBuilder is reused for every query. Each string is copied into its own byte
            // array right after it is read, so a later query cannot change an earlier field.
            StringBuilder strBuf = new StringBuilder(128);
            if (FENLAFEN.Win32.Win32HID.HidD_GetSerialNumberString(m_hHandle, strBuf, strBuf.Capacity + 1))
            {
                copy(out SerialNum, strBuf.ToString());
            }
            if (FENLAFEN.Win32.Win32HID.HidD_GetManufacturerString(m_hHandle, strBuf, strBuf.Capacity + 1))
            {
                copy(out Manufacture, strBuf.ToString());
            }
            if (FENLAFEN.Win32.Win32HID.HidD_GetProductString(m_hHandle, strBuf, strBuf.Capacity + 1))
            {
                copy(out ProductName, strBuf.ToString());
            }
            if (FENLAFEN.Win32.Win32HID.HidD_GetIndexedString(m_hHandle, 4, strBuf, strBuf.Capacity + 1))
            {
                copy(out FirmwareNum, strBuf.ToString());
            }
            if (FENLAFEN.Win32.Win32HID.HidD_GetIndexedString(m_hHandle, 5, strBuf, strBuf.Capacity + 1))
            {
                copy(out BuildInfo, strBuf.ToString());
            }
            if (FENLAFEN.Win32.Win32HID.HidD_GetIndexedString(m_hHandle, 6, strBuf, strBuf.Capacity + 1))
            {
                copy(out Capability, strBuf.ToString());
            }
            // The table maps keys to the buffers built above. Key 1 is the header-only Default
            // buffer, and keys 6 and 2 hold the indexed strings 4 and 6.
            m_info = new Dictionary<int, byte[]>() { 
                {0, ProductId},
                {1, Default},
                {2, Capability},
                {3, Manufacture},
                {4, ProductName},
                {5, SerialNum},
                {6, FirmwareNum},
                {7, BuildInfo},
            };
        }

        /// <summary>
        /// Returns null until init has run.
        /// </summary>
        internal Dictionary<int, byte[]> TABLE
        {
            get { return m_info; }
        }
    }
}
