using System;
using System.Text;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// This is a helper class to use the Win32 API in a nice .NET way
    /// </summary>
    class Win32DeviceHelper
    {
        /// <summary>
        /// Simple helper function to get a simple string property of a device
        /// </summary>
        /// <param name="hDevInfo">Device Handle</param>
        /// <param name="devInfoData">Device Info Data</param>
        /// <param name="propertyId">PropertyId</param>
        /// <returns>The property string</returns>
        internal static String GetDeviceRegistryProperty(IntPtr hDevInfo, ref Win32Device.DevInfoData devInfoData, UInt32 propertyId)
        {
            // Returns an empty string when the call fails or reports one byte or less. The buffer
            // is fixed at 1024 bytes, so a larger property makes the call fail and also yields an
            // empty string.
            string retString = "";
            UInt32 requiredSize = 0;
            UInt32 propType = 0;
            byte[] data = new byte[1024];

            if (Win32Device.SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, propertyId, ref propType, data, 1024, ref requiredSize) == true)
            {
                if (requiredSize > 1)
                {
                    // The last byte of the reported size is dropped, e.g. a requiredSize of 12
                    // decodes bytes 0 to 10.
                    retString = UTF8Encoding.UTF8.GetString(data, 0, (int)(requiredSize - 1));
                }
            }
            return retString;
        }

        /// <summary>
        /// Reads a string-valued device property into a 2048-byte unmanaged block. Returns an empty
        /// string if the call fails or reports no data.
        /// </summary>
        internal static String GetDeviceProperty(IntPtr hDevInfo, ref Win32Device.DevInfoData devInfoData, ref Win32Device.DevPropKey devKey)
        {
            string requiredString = "";
            UInt32 retType = 0;
            IntPtr p = Marshal.AllocHGlobal(2048);
            UInt32 RequiredSize = 0;
            if (Win32Device.SetupDiGetDevicePropertyW(hDevInfo, ref devInfoData, ref devKey, out retType, p, 2048, out RequiredSize, 0))
            {
                if (RequiredSize > 0)
                {
                    byte[] managedArray = new byte[RequiredSize];
                    Marshal.Copy(p, managedArray, 0, (int)RequiredSize);
                    // Drops the trailing null character. On Windows SystemDefaultCharSize is 2, so
                    // a RequiredSize of 10 decodes 8 bytes, which is 4 UTF-16 characters.
                    requiredString = Encoding.Unicode.GetString(managedArray, 0, (int) RequiredSize - Marshal.SystemDefaultCharSize);
                }
            }
            else if (Marshal.GetLastWin32Error() > 0)
            {
                requiredString = "";
            }
            // The block is freed whether or not the property was read.
            Marshal.FreeHGlobal(p);
            return requiredString;
        }

        /// <summary>
        /// Returns 0 on failure, so a failed read cannot be told apart from a property whose value
        /// really is 0.
        /// </summary>
        internal static UInt32 GetDevicePropertyInt(IntPtr hDevInfo, ref Win32Device.DevInfoData devInfoData, ref Win32Device.DevPropKey devKey)
        {
            UInt32 type = 0;
            UInt32 dataType = 0;
            IntPtr p = Marshal.AllocHGlobal(2048);
            UInt32 requiredSize = 0;
            if (Win32Device.SetupDiGetDevicePropertyW(hDevInfo, ref devInfoData, ref devKey, out dataType, p, 2048, out requiredSize, 0))
            {
                if (requiredSize > 0)
                {
                    // Only the first four bytes are read. The cast keeps the bit pattern, so no
                    // sign is lost.
                    type = (UInt32)Marshal.ReadInt32(p, 0);
                }
            }
            else if (Marshal.GetLastWin32Error() > 0)
            {
                type = 0;
            }
            Marshal.FreeHGlobal(p);
            return type;
        }

        /// <summary>
        /// Takes in a device interface and returns the device path
        /// </summary>
        /// <param name="hInfoSet">Device info set</param>
        /// <param name="oInterface">Device interface</param>
        /// <returns>The device path</returns>
        /// <remarks>
        /// Call this function twice, first to get the size, and then to get the
        /// actual interface detail.
        /// 
        /// To get the details we need to pass in a pointer to a 
        /// SP_DEVICE_INTERFACE_DETAIL_DATA structure. Since this is a variable
        /// size structure we actually pass in a pointer to a block of memory
        /// we have allocated with AllocHGlobal. Since the first 4 bytes of 
        /// the structure are the size of the structure (technically the size
        /// of the fixed parts of the structure to be precise) we can manipulate
        /// data in this block to basically set the first DWORD to the size of 
        /// the fixed part of the structure. We are interested only in the 
        /// device part which is a variable length string. We don't care about 
        /// the devinfo part.
        /// </remarks>
        internal static string GetDevicePath(IntPtr hInfoSet, ref Win32Device.DeviceInterfaceData oInterface)
        {
            UInt32 nRequiredSize = 0;

            // This first call passes no buffer and is expected to fail while filling
            // nRequiredSize. If it returns true instead, no path is read and the method returns
            // null.
            if (Win32Device.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface,
                IntPtr.Zero, 0, ref nRequiredSize, IntPtr.Zero) == false)
            {
                // The second call fills this struct directly. Size must hold the fixed-part size
                // SetupAPI expects, not the marshalled size of the whole struct.
                Win32Device.DeviceInterfaceDetailData oDetail = new Win32Device.DeviceInterfaceDetailData();

                //
                // On 64bit OSes where the application was compiled as 64bit, the
                // following line needs to be "oDetail.Size = 8" else it will not 
                // work.
                //
                // On 32bit OSes, or 32bit apps on 64bit OSes, the following line
                // needs to be "oDetail.Size = 5" else it will not work.
                //
                // The size is 8 on 64 bit not because the
                // pointer is 64 bit, but due to member alignment issues. 
                //
                // Since the size of the structure is the combination of a UInt32
                // and a character array, the size must be 8 taking into account
                // alignment/padding/endianess issues. Hence 4 + 4 = 8. On a 32 bit 
                // it's different - the size can be represented in 4 bytes, and the
                // character array is only 1 byte. Hence 4 + 1 = 5.
                //
                if (UIntPtr.Size == 8)
                {
                    oDetail.Size = 8;
                }
                else
                {
                    // In a 32-bit process UIntPtr.Size is 4, so this sets 5.
                    oDetail.Size = UIntPtr.Size + 1;
                }
                // nRequiredSize from the first call is passed as the buffer size and is
                // overwritten again.
                if (Win32Device.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, ref oDetail, nRequiredSize, ref nRequiredSize, IntPtr.Zero))
                {
                    return oDetail.DevicePath;
                }
            }
            // Null when either call fails, so callers must check for it.
            return null;
        }

    }

    /// <summary>
    /// Win32HID is a derivative of the Win32Device class which provides some general Win32 platform information
    /// and abilities for HID devices
    /// </summary>
    class Win32HID : Win32Device
    {
        #region Structures

        /// <summary>
        /// Fields are signed 16-bit, so an id of 0x8001 is held as -32767. With "X4" it still
        /// formats as "8001".
        /// </summary>
        public struct HIDD_ATTRIBUTES
        {
            public Int32 Size;
            public Int16 VendorID;
            public Int16 ProductID;
            public Int16 VersionNumber;
        }

        /// <summary>
        /// With Pack = 1 this is 5*2 + 17*2 + 10*2 = 64 bytes. HidP_GetCaps writes that many bytes,
        /// so adding, removing or resizing fields changes what it overwrites.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct HidCaps
        {
            internal Int16 Usage;
            internal Int16 UsagePage;
            internal Int16 InputReportByteLength;
            internal Int16 OutputReportByteLength;
            internal Int16 FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            internal Int16[] Reserved;
            internal Int16 NumberLinkCollectionNodes;
            internal Int16 NumberInputButtonCaps;
            internal Int16 NumberInputValueCaps;
            internal Int16 NumberInputDataIndices;
            internal Int16 NumberOutputButtonCaps;
            internal Int16 NumberOutputValueCaps;
            internal Int16 NumberOutputDataIndices;
            internal Int16 NumberFeatureButtonCaps;
            internal Int16 NumberFeatureValueCaps;
            internal Int16 NumberFeatureDataIndices;
        }

        #endregion
        #region Enumerations

        /// <summary>
        /// HidP_ functions return an NTSTATUS-style code and not a bool. Compare their result with
        /// this value.
        /// </summary>
        internal const Int32 HIDP_STATUS_SUCCESS = 0x110000;

        /// <summary>
        /// The values 0, 1 and 2 are passed straight to hid.dll, so the order must not change.
        /// </summary>
        internal enum HIDP_REPORT_TYPE
        {
            HidP_Input,
            HidP_Output,
            HidP_Feature
        }

        #endregion
        #region Platform Invokation Magic

        #region Win32 HID Functions

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern void HidD_GetHidGuid(out Guid gHid);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetPreparsedData(IntPtr hFile, out IntPtr lpData);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_FreePreparsedData(IntPtr pData);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern int HidP_GetCaps(IntPtr lpData, out HidCaps oCaps);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Int32 HidP_InitializeReportForID(
            HIDP_REPORT_TYPE reportType,
            byte reportID,
            IntPtr preparsedData,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] byte[] report,
            Int32 reportLength
            );

        /// <summary>
        /// RawValue and On share offset 4, so writing one changes the other. On is marshalled as a
        /// single byte.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct HIDP_DATA
        {
            [FieldOffset(0)]
            internal Int16 DataIndex;
            [FieldOffset(2)]
            internal Int16 Reserved;
            [FieldOffset(4)]
            internal Int32 RawValue;
            [FieldOffset(4), MarshalAs(UnmanagedType.U1)]
            internal bool On;
        };

        /// <summary>
        /// On input dataLength is the number of entries in dataList. On return it holds the count
        /// the call reports.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern Int32 HidP_SetData(
            HIDP_REPORT_TYPE reportType,
            [In, Out] HIDP_DATA[] dataList,
            ref Int32 dataLength,
            IntPtr preparsedData,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] byte[] report,
            Int32 reportLength
            );

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_SetFeature(IntPtr hDevice, byte[] lpReportBuffer, Int32 reportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetFeature(IntPtr hDevice, byte[] lpReportBuffer, Int32 reportBufferLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetProductString(IntPtr hFile, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, Int32 sLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetManufacturerString(IntPtr hFile, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, Int32 sLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetPhysicalDescriptor(IntPtr hFile, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, Int32 sLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetSerialNumberString(IntPtr hFile, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, Int32 sLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetIndexedString(IntPtr hFile, Int32 StringIndex, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder s, Int32 sLength);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetAttributes(IntPtr DeviceObject, ref HIDD_ATTRIBUTES Attributes);

        #endregion

        #endregion

        #region Primary Functions

        /// <summary>
        /// Registers the specified form with the Windows OS for HID device notifications
        /// </summary>
        /// <param name="hWnd">the handle to the form that should be notified</param>
        /// <returns>a handle to the device interface used for notifications</returns>
        internal static IntPtr RegisterForUsbEvents(IntPtr hWnd, Guid gClass)
        {
            // Size must be the marshalled size before the call. Pass the returned handle to
            // UnregisterForUsbEvents when done.
            DeviceBroadcastInterface oInterface = new DeviceBroadcastInterface();

            oInterface.Size = Marshal.SizeOf(oInterface);
            oInterface.ClassGuid = gClass;
            oInterface.DeviceType = Win32Device.DBT_DEVTYP_DEVICEINTERFACE;
            oInterface.Reserved = 0;

            return Win32Device.RegisterDeviceNotification(hWnd, oInterface, Win32Device.DEVICE_NOTIFY_WINDOW_HANDLE);
        }

        internal static Boolean UnregisterForUsbEvents(IntPtr hHandle)
        {
            return Win32Device.UnregisterDeviceNotification(hHandle);
        }

        #endregion

        #region Information and Abilities

        internal static System.Guid HIDGuid
        {
            // Asks hid.dll on every read and does not cache the result.
            get
            {
                System.Guid gHid;
                HidD_GetHidGuid(out gHid);
                return gHid;
            }
        }

        #endregion
    }
}
