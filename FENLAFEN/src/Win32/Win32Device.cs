/*
 * Wraps the Windows device-setup, file and notification APIs that find and open devices. A caller
 * gets a device information set from SetupDiGetClassDevs or SetupDiGetClassDevsW, walks it with
 * SetupDiEnumDeviceInfo or SetupDiEnumDeviceInterfaces, and reads paths, IDs and properties with
 * the detail and property calls. It then opens a path with CreateFile and releases the set and the
 * handle when done. The structures are laid out sequentially so that their fields line up with the
 * native ones they are marshalled to.
 */
using System;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// The setupapi and kernel32 declarations, structures and constants that the HID and BLE
    /// device classes use. Where these DLLs are absent, every call throws DllNotFoundException.
    /// </summary>
    class Win32Device
    {
        #region Constants

        /// <summary>
        /// Flags for SetupDiGetClassDevs: together they keep only devices now attached and treat
        /// the GUID as an interface class rather than a setup class.
        /// </summary>
        internal const UInt32 DIGCF_PRESENT = 0x00000002;
        internal const UInt32 DIGCF_DEVICEINTERFACE = 0x00000010;
        internal const UInt32 SPDRP_HARDWAREID = 0x00000001;
        internal const UInt32 SPDRP_FRIENDLYNAME = 0x0000000C;
        internal const UInt32 ERROR_SUCCESS = 0;
        /// <summary>
        /// Sharing read and write lets other handles open the same device while this one is held.
        /// </summary>
        internal const UInt32 GENERIC_READ = 0x80000000;
        internal const UInt32 GENERIC_WRITE = 0x40000000;
        internal const UInt32 FILE_SHARE_READ = 0x00000001;
        internal const UInt32 FILE_SHARE_WRITE = 0x00000002;
        internal const UInt32 OPEN_EXISTING = 3;
        internal const Int32 DBT_DEVTYP_DEVICEINTERFACE = 5;
        internal const UInt32 DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        /// <summary>
        /// CreateFile and SetupDiGetClassDevs return this on failure, so compare results with it,
        /// not with IntPtr.Zero.
        /// </summary>
        internal static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        internal static class EFile
        {
            internal const UInt32 FILE_OPEN_EXISTING = 3;
            /// <summary>
            /// Opens the handle for overlapped I/O, so reads and writes on it take an OVERLAPPED
            /// structure and may complete later.
            /// </summary>
            internal const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        }

        /// <summary>
        /// Both keys share one format ID and differ only in pid, 2 and 8; they are not readonly
        /// because the property calls take them by ref.
        /// </summary>
        internal static DevPropKey DEVPKEY_Device_Node_Status = new DevPropKey { fmtid = new Guid(0x4340a6c5, 0x93fa, 0x4706, 0x97, 0x2c, 0x7b, 0x64, 0x80, 0x08, 0xa5, 0xa7), pid = 2 };
        internal static DevPropKey DEVPKEY_Device_Parent_InstanceId = new DevPropKey { fmtid = new Guid(0x4340a6c5, 0x93fa, 0x4706, 0x97, 0x2c, 0x7b, 0x64, 0x80, 0x08, 0xa5, 0xa7), pid = 8 };

        #endregion

        #region Structures

        /// <summary>
        /// Size must hold the marshalled size of this struct before any call fills it, or Windows
        /// rejects the call; the same rule holds for DeviceInterfaceData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DevInfoData
        {
            internal UInt32 Size;
            internal Guid ClassGuid;
            internal UInt32 DevInst;
            internal IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct DeviceInterfaceData
        {
            internal Int32 Size;
            internal Guid InterfaceClassGuid;
            internal Int32 Flags;
            internal IntPtr Reserved;
        }

        /// <summary>
        /// Size must be the size of the native structure's fixed part, which differs between 32-
        /// and 64-bit processes, not the marshalled size of this struct; DevicePath has room for
        /// 256 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
        internal struct DeviceInterfaceDetailData
        {
            internal Int32 Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string DevicePath;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct DevPropKey
        {
            internal Guid fmtid;
            internal UInt32 pid;
        }

        /// <summary>
        /// A class, not a struct, so RegisterDeviceNotification receives a pointer to it without
        /// ref; ClassGuid names the interface class to watch.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DeviceBroadcastInterface
        {
            internal Int32 Size;
            internal Int32 DeviceType;
            internal Int32 Reserved;
            internal Guid ClassGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string Name;
        }

        #endregion

        #region setupapi.dll

        /// <summary>
        /// ANSI twin of SetupDiGetClassDevsW; the set either returns must be freed with
        /// SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid gClass, [MarshalAs(UnmanagedType.LPStr)] string strEnumerator, IntPtr hParent, UInt32 nFlags);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr SetupDiGetClassDevsW(ref Guid gClass, string strEnumerator, IntPtr hParent, UInt32 nFlags);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr lpInfoSet);

        /// <summary>
        /// The first overload passes the device as a plain number, so 0 asks for matching
        /// interfaces across the whole set; the second restricts the walk to one device. Both
        /// return false once nIndex passes the last interface.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr lpDeviceInfoSet, UInt32 nDeviceInfoData, ref Guid gClass, UInt32 nIndex, ref DeviceInterfaceData oInterfaceData);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(IntPtr lpDeviceInfoSet, ref DevInfoData oDeviceInfoData, ref Guid gClass, UInt32 nIndex, ref DeviceInterfaceData oInterfaceData);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInfo(IntPtr lpInfoSet, UInt32 nIndex, ref DevInfoData oDevInfoData);

        /// <summary>
        /// Sizing overload: with a zero pointer and size 0 it fails but sets nRequiredSize, the
        /// first half of a two-call read.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref DeviceInterfaceData oInterfaceData, IntPtr lpDeviceInterfaceDetailData, UInt32 nDeviceInterfaceDetailDataSize, ref UInt32 nRequiredSize, IntPtr lpDeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr lpDeviceInfoSet, ref DeviceInterfaceData oInterfaceData, ref DeviceInterfaceDetailData oDetailData, UInt32 nDeviceInterfaceDetailDataSize, ref UInt32 nRequiredSize, IntPtr lpDeviceInfoData);

        /// <summary>
        /// Sizing form; the byte[] overload below reads the value once its length is known.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiGetDevicePropertyW(IntPtr deviceInfoSet, ref DevInfoData deviceInfoData, ref DevPropKey propertyKey, out UInt32 propertyType, IntPtr propertyBuffer, UInt32 propertyBufferSize, out UInt32 requiredSize, UInt32 flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiGetDevicePropertyW(IntPtr deviceInfoSet, ref DevInfoData deviceInfoData, ref DevPropKey propertyKey, ref UInt32 propertyType, byte[] propertyBuffer, UInt32 propertyBufferSize, ref UInt32 requiredSize, UInt32 flags);

        /// <summary>
        /// Called with a buffer that is too short, it fails and reports requiredSize in bytes;
        /// SPDRP_HARDWAREID comes back as null-separated strings ending in an extra null.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref DevInfoData deviceInfoData, UInt32 property, ref UInt32 propertyRegDataType, byte[] propertyBuffer, UInt32 propertyBufferSize, ref UInt32 requiredSize);

        /// <summary>
        /// Writes into unmanaged memory that the caller allocates; the sizes here count characters.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref DevInfoData deviceInfoData, IntPtr deviceInstanceId, UInt32 deviceInstanceIdSize, ref UInt32 requiredSize);

        #endregion

        #region kernel32.dll and user32.dll

        /// <summary>
        /// A handle that is not InvalidHandleValue stays the caller's to release with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CreateFile(string strName, UInt32 nAccess, UInt32 nShareMode, IntPtr lpSecurity, UInt32 nCreationFlags, UInt32 nAttributes, IntPtr lpTemplate);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hFile);

        /// <summary>
        /// A nonzero result must later go to UnregisterDeviceNotification.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr hwnd, DeviceBroadcastInterface oInterface, UInt32 nFlags);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterDeviceNotification(IntPtr hHandle);

        #endregion
    }
}
