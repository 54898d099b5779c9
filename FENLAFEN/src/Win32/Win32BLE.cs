using System;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// P/Invoke signatures and structures for the Windows Bluetooth LE GATT functions in
    /// bluetoothapis.dll. Each struct must match its native layout byte for byte, because the
    /// native functions read and write these structs directly.
    /// </summary>
    internal class Win32BLE
    {
        /// <summary>
        /// The delegate passed to BluetoothGATTRegisterEvent must stay referenced while the event
        /// is registered, or the garbage collector may free it while native code can still call it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void BthLeGattEventCallback(BthLeGattEventType nEventType, IntPtr lpEventOutParameter, IntPtr lpContext);

        internal enum BthLeGattDescriptorType
        {
            CharacteristicExtendedProperties, CharacteristicUserDescription,
            ClientCharacteristicConfiguration, ServerCharacteristicConfiguration,
            CharacteristicFormat, CharacteristicAggregateFormat, CustomDescriptor
        }

        /// <summary>
        /// The single member has the value 0.
        /// </summary>
        internal enum BthLeGattEventType
        {
            CharacteristicValueChangedEvent
        }

        /// <summary>
        /// ShortUuid overlays the first two bytes of LongUuid, so only the field that was written
        /// holds a meaningful value.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct UuidValue
        {
            [FieldOffset(0)] public ushort ShortUuid;
            [FieldOffset(0)] public Guid LongUuid;
        }

        internal struct BluetoothGattValueChangedEvent
        {
            public ushort ChangedAttributeHandle;
            /// <summary>
            /// Declared as IntPtr so that its width follows the pointer size of the process.
            /// </summary>
            public IntPtr CharacteristicValueDataSize;
            [MarshalAs(UnmanagedType.SysUInt)] public IntPtr CharacteristicValue;
        }

        internal struct GUID
        {
            public int Data1;
            public short Data2;
            public short Data3;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Data4;
        }

        /// <summary>
        /// IsShortUuid is a 4-byte BOOL at offset 0, and both UUID forms start at offset 4. The
        /// struct is 20 bytes: 4 for the flag plus 16 for the GUID.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        internal struct BthLeUuid
        {
            [MarshalAs(UnmanagedType.Bool)] [FieldOffset(0)] public bool IsShortUuid;
            [FieldOffset(4)] public ushort ShortUuid;
            [FieldOffset(4)] public Guid LongUuid;
        }

        /// <summary>
        /// 20 bytes of UUID plus a 2-byte handle make 22 bytes; the fixed Size of 24 adds the
        /// trailing padding that the native array stride expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 24)]
        internal struct BthLeGattService
        {
            public BthLeUuid ServiceUuid;
            public ushort AttributeHandle;
        }

        /// <summary>
        /// Pack = 1 places the fields with no padding between them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristic
        {
            public uint ServiceHandle;
            public BthLeUuid CharacteristicUuid;
            public ushort AttributeHandle;
            public ushort CharacteristicValueHandle;
            public byte IsBroadcastable;
            public byte IsReadable;
            public byte IsWritable;
            public byte IsWritableWithoutResponse;
            public byte IsSignedWritable;
            public byte IsNotifiable;
            public byte IsIndicatable;
            public byte HasExtendedProperties;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristicExtendedProperties
        {
            public byte IsReliableWriteEnabled;
            public byte IsAuxiliariesWritable;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristicFormat
        {
            public byte Format;
            public byte Exponent;
            public BthLeUuid Unit;
            public byte Namespace;
            public BthLeUuid Description;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristicValue
        {
            public uint DataSize;
            /// <summary>
            /// Always marshalled as 512 bytes; DataSize says how many of them are meaningful. The
            /// whole struct is 4 + 512 = 516 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[] Data;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattClientCharacteristicConfiguration
        {
            public byte IsSubscribeToNotification;
            public byte IsSubscribeToIndication;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattDescriptor
        {
            public ushort ServiceHandle;
            public ushort CharacteristicHandle;
            public BthLeGattDescriptorType DescriptorType;
            public BthLeUuid DescriptorUuid;
            public ushort AttributeHandle;
        }

        /// <summary>
        /// DescriptorType takes bytes 0–3 and the 20-byte UUID takes bytes 4–23. The four views at
        /// offset 24 share the same memory, and DescriptorType selects which one is meaningful.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct BthLeGattDescriptorValue
        {
            [FieldOffset(0)] public BthLeGattDescriptorType DescriptorType;
            [FieldOffset(4)] public BthLeUuid DescriptorUuid;
            [FieldOffset(24)] public BthLeGattCharacteristicExtendedProperties CharacteristicExtendedProperties;
            [FieldOffset(24)] public BthLeGattClientCharacteristicConfiguration ClientCharacteristicConfiguration;
            [FieldOffset(24)] public BthLeGattServerCharacteristicConfiguration ServerCharacteristicConfiguration;
            [FieldOffset(24)] public BthLeGattCharacteristicFormat CharacteristicFormat;
            [FieldOffset(72)] public uint DataSize;
            [FieldOffset(76)] public IntPtr Data;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattServerCharacteristicConfiguration
        {
            public byte IsBroadcast;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BluetoothGattValueChangedEventRegistration
        {
            /// <summary>
            /// The struct holds room for only one characteristic inline.
            /// </summary>
            public UInt32 NumCharacteristics;
            public BthLeGattCharacteristic Characteristics;
        }

        /// <summary>
        /// These flags are separate bits, so they can be combined with OR into nFlags.
        /// </summary>
        internal const uint BluetoothGattFlagNone = 0x00000000;
        internal const uint BluetoothGattFlagConnectionEncrypted = 0x00000001;
        internal const uint BluetoothGattFlagConnectionAuthenticated = 0x00000002;
        internal const uint BluetoothGattFlagForceReadFromDevice = 0x00000004;
        internal const uint BluetoothGattFlagForceReadFromCache = 0x00000008;
        internal const uint BluetoothGattFlagSignedWrite = 0x00000010;
        internal const uint BluetoothGattFlagWriteWithoutResponse = 0x00000020;
        internal const uint BluetoothGattFlagReturnAll = 0x00000040;

        /// <summary>
        /// The overloads differ only in how buffers are passed. The IntPtr forms allow IntPtr.Zero
        /// with a count of 0, so the function reports the required count through the ref argument.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetServices(IntPtr lpDevice, UInt16 nServicesBufferCount, IntPtr lpServicesBuffer, ref UInt16 nServicesBufferActual, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetServices(IntPtr lpDevice, UInt16 nServicesBufferCount, [In, Out] BthLeGattService[] lpServicesBuffer, ref UInt16 nServicesBufferActual, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetCharacteristics(IntPtr lpDevice, IntPtr oService, UInt16 nCharacteristicsBufferCount, IntPtr lpCharacteristicsBuffer, ref UInt16 nCharacteristicsBufferActual, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetCharacteristics(IntPtr lpDevice, ref BthLeGattService oService, UInt16 nCharacteristicsBufferCount, IntPtr lpCharacteristicsBuffer, ref UInt16 nCharacteristicsBufferActual, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetCharacteristics(IntPtr lpDevice, ref BthLeGattService oService, UInt16 nCharacteristicsBufferCount, ref BthLeGattCharacteristic lpCharacteristicsBuffer, ref UInt16 nCharacteristicsBufferActual, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetDescriptors(IntPtr lpDevice, IntPtr oCharacteristic, UInt16 nDescriptorsBufferCount, IntPtr lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetDescriptors(IntPtr lpDevice, ref BthLeGattCharacteristic oCharacteristic, UInt16 nDescriptorsBufferCount, IntPtr lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetDescriptors(IntPtr lpDevice, ref BthLeGattCharacteristic oCharacteristic, UInt16 nDescriptorsBufferCount, ref BthLeGattDescriptor lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTGetCharacteristicValue(IntPtr lpDevice, IntPtr oCharacteristic, uint nCharacteristicValueDataSize, IntPtr oCharacteristicValue, ref UInt16 nCharacteristicValueSizeRequired, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTSetCharacteristicValue(IntPtr lpDevice, ref BthLeGattCharacteristic oCharacteristic, IntPtr oCharacteristicValue, ulong nReliableWriteContext, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTSetCharacteristicValue(IntPtr lpDevice, ref BthLeGattCharacteristic oCharacteristic, ref BthLeGattCharacteristicValue oCharacteristicValue, ulong nReliableWriteContext, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTSetDescriptorValue(IntPtr lpDevice, IntPtr oDescriptor, IntPtr oDescriptorValue, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTSetDescriptorValue(IntPtr lpDevice, IntPtr oDescriptor, ref BthLeGattDescriptorValue oDescriptorValue, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        public static extern uint BluetoothGATTSetDescriptorValue(IntPtr lpDevice, ref BthLeGattDescriptor oDescriptor, ref BthLeGattDescriptorValue oDescriptorValue, uint nFlags);
        /// <summary>
        /// lpEventHandle receives the handle that BluetoothGATTUnregisterEvent later takes.
        /// </summary>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTRegisterEvent(IntPtr lpService, BthLeGattEventType nEventType, ref BluetoothGattValueChangedEventRegistration oEventParameterIn, IntPtr lpCallback, IntPtr lpCallbackContext, ref IntPtr lpEventHandle, uint nFlags);
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern uint BluetoothGATTUnregisterEvent(IntPtr lpEventHandle, uint nFlags);

        /// <summary>
        /// Reads the native value layout, a 4-byte size followed by that many bytes. A null pointer
        /// gives DataSize 0 and Data null. For example, a size of 3 copies the bytes at offsets 4
        /// to 6, and Data ends up 3 bytes long rather than 512.
        /// </summary>
        internal static BthLeGattCharacteristicValue MarshalIntPtrToCharacteristicValue(IntPtr lpCharacteristicValue)
        {
            var result = new BthLeGattCharacteristicValue { DataSize = 0 };
            if (lpCharacteristicValue != IntPtr.Zero)
            {
                // A negative count read here becomes a large uint, passes the > 0 test, and then
                // new byte[] throws an OverflowException.
                var dataSize = Marshal.ReadInt32(lpCharacteristicValue);
                result.DataSize = (uint)dataSize;
                if (result.DataSize > 0)
                {
                    var valueArray = IntPtr.Add(lpCharacteristicValue, Marshal.SizeOf(typeof(uint)));
                    result.Data = new byte[dataSize];
                    Marshal.Copy(valueArray, result.Data, 0, (int)result.DataSize);
                }
            }
            return result;
        }

    }
}
