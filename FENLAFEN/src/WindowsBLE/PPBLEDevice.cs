using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FENLAFEN.Win32;
using static FENLAFEN.Win32.Win32BLE;

namespace FENLAFEN.WindowsBLE
{
    /// <summary>
    /// Provides underlining access for PP BLE devices
    /// </summary>
    abstract class PPBLEDevice : Win32Device, IDisposable
    {

        #region Private Data
        /// <summary>
        /// Device node status bit set when the device is disconnected
        /// </summary>
        private const UInt32 DN_DEVICE_DISCONNECTED = 0x02000000;

        private const UInt32 GATT_FLAG_NONE = 0x00;
        private const UInt32 GATT_FLAG_CONNECTION_AUTHENTICATED = 0x02;
        private const UInt32 GATT_FLAG_FORCE_READ_FROM_DEVICE = 0x04;

        /// <summary>
        /// Device State
        /// True - Connected, False - Disconnected
        /// </summary>
        private Boolean m_state;

        /// <summary>
        /// Device's Path
        /// </summary>
        private string m_devicePath;

        /// <summary>
        /// Model ID
        /// </summary>
        private string m_deviceID;

        /// <summary>
        /// Handle of the BLE device
        /// </summary>
        private IntPtr m_hDevice = IntPtr.Zero;

        /// <summary>
        /// Handle of the GATT Service
        /// </summary>
        private IntPtr m_hGattService = IntPtr.Zero;

        /// <summary>
        /// Handle of the GATT Event
        /// </summary>
        private IntPtr m_hGattEvent = IntPtr.Zero;

        private bool m_closing;

        private UInt32 m_hNotifyLenCharacteristic;

        private BthLeGattCharacteristic m_writeLenCharacteristic;
        private BthLeGattCharacteristic m_writeDataCharacteristic;
        private BthLeGattCharacteristic m_notifyLenCharacteristic;
        private BthLeGattCharacteristic m_readDataCharacteristic;

        private object readWriteLock = new object();

        public BthLeGattEventCallback m_gattEventCallBack;
        protected Action<bool> m_stateChangedEventHandler;
        protected Action<Byte[]> m_notificationReceivedEventHandler;


        #endregion
        #region Constructors

        internal PPBLEDevice()
        {
            m_state = false;
            m_closing = false;
        }

        #endregion

        #region IDisposable support

        /// <summary>
        /// Free the underlying OS resources 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Free the underlying OS resources 
        /// </summary>
        protected virtual void Dispose(Boolean bDisposing)
        {
            if (m_hGattEvent != IntPtr.Zero)
            {
                try
                {
                    Win32BLE.BluetoothGATTUnregisterEvent(m_hGattEvent, 0);
                }
                catch (Exception)
                {
                }
                m_hGattEvent = IntPtr.Zero;
            }
            if (m_hGattService != IntPtr.Zero)
            {
                try
                {
                    CloseHandle(m_hGattService);
                }
                catch (Exception)
                {
                }
                m_hGattService = IntPtr.Zero;
            }

            if (m_hDevice != IntPtr.Zero)
            {
                try
                {
                    CloseHandle(m_hDevice);
                }
                catch (Exception)
                {
                }
                m_hDevice = IntPtr.Zero;
            }
        }
        #endregion

        #region Public API
        internal Boolean Close()
        {
            lock (readWriteLock)
            {
                if (m_closing)
                {
                    return true;
                }
                m_closing = true;
            }
            if (m_hGattEvent != IntPtr.Zero)
            {
                UInt32 flags = 0;
                try
                {
                    Win32BLE.BluetoothGATTUnregisterEvent(m_hGattEvent, flags);
                }
                catch (Exception)
                {
                }
                m_hGattEvent = IntPtr.Zero;
            }
            if (m_hGattService != IntPtr.Zero)
            {
                try
                {
                    CloseHandle(m_hGattService);
                }
                catch (Exception)
                {
                }
                m_hGattService = IntPtr.Zero;
            }

            if (m_hDevice != IntPtr.Zero)
            {
                try
                {
                    CloseHandle(m_hDevice);
                }
                catch (Exception)
                {
                }
                m_hDevice = IntPtr.Zero;
            }
            SetState(false);
            m_closing = false;
            return true;
        }

        internal Boolean Open(
            String devicePath,
            String deviceID,
            Action<bool> stateChangedEventHandler,
            Action<Byte[]> notificationReceivedEventHandler)
        {
            Boolean success = false;
            m_devicePath = devicePath;
            m_deviceID = deviceID;
            m_stateChangedEventHandler = stateChangedEventHandler;
            m_notificationReceivedEventHandler = notificationReceivedEventHandler;
            try
            {
                m_hDevice = OpenFile(m_devicePath);
                if (m_hDevice != IntPtr.Zero)
                {
                    success = true;
                }
                if (success)
                {
                    success = GetGattService(m_hDevice, m_deviceID);
                }
                if (success)
                {
                    success = RegisterGattCallback(m_notifyLenCharacteristic);
                }
                if (success)
                {
                    success = RegisterGattDescriptorEvent(m_notifyLenCharacteristic);
                }
                if (ReadNotifyLen() > 0)
                {
                    ReadData();
                }
                if (success)
                {
                    SetState(success);
                }
                else
                {
                    // clean up after failure
                    Close();
                }
            }
            catch (Exception)
            {
#if DEBUG
                throw;
#endif
            }

            return success;
        }
        
        internal void StartConnectionWatcher()
        {
            // Start a task to watch for device disconnect
            Task.Factory.StartNew((obj) =>
            {
                PPBLEDevice thisDevice = obj as PPBLEDevice;
                if (thisDevice == null)
                {
                    return;
                }
                Boolean watchLoop = true;
                string instanceid = thisDevice.getDeviceInstanceId();
                // Wait for the device to fully connect.
                Task.Delay(2000).Wait();
                while (watchLoop && isConnected())
                {
                    if (!thisDevice.isDeviceConnected(instanceid))
                    {
                        watchLoop = false; // once device is removed, close it
                    }
                    else
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            System.Threading.Thread.Sleep(1000);
                            if (!isConnected())
                            {
                                watchLoop = false;
                                break;
                            }
                        }
                    }
                }
                thisDevice.Close();

                return;
            }, this);
        }

        internal bool isConnected()
        {
            if (!m_state)
            {
                return false;
            }
            if (m_closing)
            {
                return false;
            }
            return true;
        }

        internal string getDeviceInstanceId()
        {
            List<BLEDeviceInformation> btleDevices =
            MTPPBLEDevice.GetDevices(MTDeviceConstants.UUID_SCRA_BLE_DEVICE_INTERFACE);
            List<BLEDeviceInformation> btleReaderDevices =
           MTPPBLEDevice.GetDevices(MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_READER_SERVICE);
            if (btleReaderDevices.Count > 0)
            {
                foreach (BLEDeviceInformation btleDevice in btleReaderDevices)
                {
                    if (
                        btleDevice != null &&
                        m_devicePath.CompareTo(btleDevice.DevicePath) == 0)
                    {
                        foreach (BLEDeviceInformation deviceInfo in btleDevices)
                        {
                            if (
                                deviceInfo != null &&
                                String.Compare(deviceInfo.InstanceId, btleDevice.ParentInstanceId, true) == 0)
                            {
                                return deviceInfo.InstanceId;
                            }
                        }
                        break;
                    }
                }

            }
            return "";
        }

        internal bool isDeviceConnected(string instanceId)
        {
            bool connected = false;
            Guid deviceGuid = MTDeviceConstants.UUID_SCRA_BLE_DEVICE_INTERFACE;
            int devIndex = 0;
            IntPtr hDevInfo = SetupDiGetClassDevsW(ref deviceGuid, instanceId, IntPtr.Zero,
                DIGCF_DEVICEINTERFACE | DIGCF_PRESENT);
            try
            {
                Win32Device.DevInfoData devInfo = new Win32Device.DevInfoData();
                devInfo.Size = (UInt32)Marshal.SizeOf(devInfo);
                if (SetupDiEnumDeviceInfo(hDevInfo, (UInt32)devIndex, ref devInfo))
                {
                    DevPropKey nodeStatusKey = Win32Device.DEVPKEY_Device_Node_Status;
                    UInt32 deviceStatus = Win32DeviceHelper.GetDevicePropertyInt(hDevInfo, ref devInfo, ref nodeStatusKey);
                    if ((deviceStatus & DN_DEVICE_DISCONNECTED) != DN_DEVICE_DISCONNECTED)
                    {
                        connected = true;
                    }
                }

            }
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(hDevInfo);
            }

            return connected;
        }

        void SetState(bool state)
        {
            m_state = state;
            if (m_stateChangedEventHandler != null)
            {
                m_stateChangedEventHandler(m_state);
            }
        }

        /// <summary>
        /// Open the device file.
        /// </summary>
        protected IntPtr OpenFile(String path)
        {
            IntPtr securityAttributes = IntPtr.Zero;
            IntPtr hFile = IntPtr.Zero;
            // Open the device in a synchronous I/O mode  
            hFile = Win32Device.CreateFile(
                    path,
                    Win32Device.GENERIC_READ | Win32Device.GENERIC_WRITE,
                    Win32Device.FILE_SHARE_READ | Win32Device.FILE_SHARE_WRITE,
                    securityAttributes,
                    Win32Device.OPEN_EXISTING,
                    0,
                    IntPtr.Zero);
            return hFile == Win32Device.InvalidHandleValue ? IntPtr.Zero : hFile;
        }
        
        /// <summary>
        /// Get the GATT Service for the driver's device path
        /// </summary>
        protected Boolean GetGattService(IntPtr hDevice, string deviceID)
        {
            Boolean success = false;
            UInt16 numServices = 0;
            Win32BLE.BluetoothGATTGetServices(
                hDevice,
                0,
                IntPtr.Zero,
                ref numServices,
                0);
            if (numServices > 0)
            {
                UInt16 actualServices = 0;
                BthLeGattService[] services = new BthLeGattService[numServices];
                IntPtr pGattServices = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BthLeGattService)) * numServices);
                try
                {
                    if (Win32BLE.BluetoothGATTGetServices(
                        hDevice,
                        numServices,
                        pGattServices,
                        ref actualServices,
                        0
                    ) == Win32Device.ERROR_SUCCESS)
                    {
                        if (actualServices > 0)
                        {
                            for (int index = 0; index < actualServices; index++)
                            {
                                var serviceAddress = IntPtr.Add(
                                    pGattServices,
                                    Marshal.SizeOf(typeof(BthLeGattService)) * index);

                                services[index] =
                                    (BthLeGattService)
                                        Marshal.PtrToStructure(
                                            serviceAddress,
                                            typeof(BthLeGattService));
                            }
                        }
                    }
                    if (actualServices > 0)
                    {
                        String serviceDevicePath = "";
                        // Pick the Proprietary Service Interface Path
                        for (int index = actualServices - 1; index >= 0; index--)
                        {
                            serviceDevicePath = m_devicePath;
                            if (!String.IsNullOrEmpty(serviceDevicePath))
                            {
                                UInt16 numCharacteristics = 0;
                                var serviceAddress = IntPtr.Add(
                                                        pGattServices,
                                                        Marshal.SizeOf(typeof(BthLeGattService)) * index);
                                Win32BLE.BluetoothGATTGetCharacteristics(
                                    hDevice,
                                    serviceAddress,
                                    0,
                                    IntPtr.Zero,
                                    ref numCharacteristics, 0);
                                if (numCharacteristics > 0)
                                {
                                    BthLeGattCharacteristic[] characteristics =
                                        new BthLeGattCharacteristic[numCharacteristics];
                                    UInt16 actualCharacteristics = 0;
                                    IntPtr gattCharacteristics = Marshal.AllocHGlobal(
                                        Marshal.SizeOf(typeof(BthLeGattCharacteristic)) * numCharacteristics);
                                    try
                                    {
                                        if (Win32BLE.BluetoothGATTGetCharacteristics(
                                            hDevice,
                                             serviceAddress,
                                            numCharacteristics,
                                            gattCharacteristics,
                                            ref actualCharacteristics,
                                            0) == Win32Device.ERROR_SUCCESS
                                           &&
                                           actualCharacteristics > 0)
                                        {
                                            bool hasWriteLen = false;
                                            bool hasWriteData = false;
                                            bool hasNotifyLen = false;
                                            bool hasReadData = false;
                                            for (int cIndex = 0; cIndex < actualCharacteristics; cIndex++)
                                            {
                                                var characteristicAddress = IntPtr.Add(
                                                    gattCharacteristics,
                                                    Marshal.SizeOf(typeof(BthLeGattCharacteristic)) * cIndex);
                                                characteristics[cIndex] = (BthLeGattCharacteristic)
                                                    Marshal.PtrToStructure(characteristicAddress,
                                                        typeof(BthLeGattCharacteristic));

                                                if (
                                                    characteristics[cIndex].CharacteristicUuid.LongUuid ==
                                                    MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_WRITE_LEN
                                                )
                                                {
                                                    m_writeLenCharacteristic = (characteristics[cIndex]);
                                                    hasWriteLen = true;
                                                }
                                                if (
                                                    characteristics[cIndex].CharacteristicUuid.LongUuid ==
                                                    MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_WRITE_DATA
                                                )
                                                {
                                                    m_writeDataCharacteristic = (characteristics[cIndex]);
                                                    hasWriteData = true;
                                                }
                                                if (
                                                    characteristics[cIndex].CharacteristicUuid.LongUuid ==
                                                    MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_NOTIFY_LEN
                                                )
                                                {
                                                    m_notifyLenCharacteristic = (characteristics[cIndex]);
                                                    hasNotifyLen = true;
                                                }
                                                if (
                                                    characteristics[cIndex].CharacteristicUuid.LongUuid ==
                                                    MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_READ_DATA
                                                )
                                                {
                                                    m_readDataCharacteristic = (characteristics[cIndex]);
                                                    hasReadData = true;
                                                }

                                            }
                                            if (hasWriteLen && hasWriteData && hasNotifyLen && hasReadData)
                                            {
                                                m_hGattService = OpenFile(serviceDevicePath);
                                                if (m_hGattService != IntPtr.Zero)
                                                {
                                                    success = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        Marshal.FreeHGlobal(gattCharacteristics);
                                    }

                                }
                            }
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pGattServices);
                }
            }

            return success;
        }

        protected Boolean RegisterGattCallback(BthLeGattCharacteristic characteristic)
        {
            Boolean success = false;

            BluetoothGattValueChangedEventRegistration eventParameter;
            eventParameter = new BluetoothGattValueChangedEventRegistration();
            eventParameter.NumCharacteristics = 1;
            eventParameter.Characteristics = characteristic;
            IntPtr pContext = new IntPtr(0);
            IntPtr gattEvent = new IntPtr(0);
            uint flags = 0;
            this.m_gattEventCallBack = new BthLeGattEventCallback(GattEventCallback);
            if (
                Win32BLE.BluetoothGATTRegisterEvent(
                        m_hGattService,
                        BthLeGattEventType.CharacteristicValueChangedEvent,
                        ref eventParameter,
                        Marshal.GetFunctionPointerForDelegate(m_gattEventCallBack),
                        pContext,
                        ref gattEvent,
                        flags) == Win32Device.ERROR_SUCCESS
                )
            {
                m_hGattEvent = gattEvent;
                m_hNotifyLenCharacteristic = characteristic.AttributeHandle;
                success = true;
            }
            else
            {
                int lastError = Marshal.GetLastWin32Error();
                if (lastError > 0)
                {
                    success = false;
                }
            }
            return success;
        }


        protected Boolean RegisterGattDescriptorEvent(BthLeGattCharacteristic characteristic)
        {
            Boolean success = false;
            UInt16 descriptorsBufferCount = 0;
            IntPtr pGattDescriptorsActual = new IntPtr(0);
            IntPtr pGattCharacteristics = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BthLeGattCharacteristic)));
            Marshal.StructureToPtr(characteristic, pGattCharacteristics, false);
            uint result = Win32BLE.BluetoothGATTGetDescriptors(
                m_hGattService,
                pGattCharacteristics,
                0,
                pGattDescriptorsActual,
                ref descriptorsBufferCount,
                GATT_FLAG_CONNECTION_AUTHENTICATED);
            if (result != Win32Device.ERROR_SUCCESS)
            {
                result = Win32BLE.BluetoothGATTGetDescriptors(
                            m_hGattService,
                            pGattCharacteristics,
                            0,
                            pGattDescriptorsActual,
                            ref descriptorsBufferCount,
                            GATT_FLAG_NONE);
            }

            if (descriptorsBufferCount > 0)
            {
                BthLeGattDescriptor[] descriptors = new BthLeGattDescriptor[descriptorsBufferCount];
                IntPtr pGattDescriptors = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BthLeGattDescriptor)) * descriptorsBufferCount);
                UInt16 actualDescriptors = 0;
                result = Win32BLE.BluetoothGATTGetDescriptors(
                    m_hGattService,
                    pGattCharacteristics,
                    descriptorsBufferCount,
                    pGattDescriptors,
                    ref actualDescriptors,
                    GATT_FLAG_CONNECTION_AUTHENTICATED);

                if (actualDescriptors > 0)
                {
                    descriptors[0] = (BthLeGattDescriptor)Marshal.PtrToStructure(
                        pGattDescriptors,
                        typeof(BthLeGattDescriptor));
                    var descriptorNotification = new BthLeGattDescriptorValue();
                    descriptorNotification.DescriptorType =
                        BthLeGattDescriptorType.ClientCharacteristicConfiguration;
                    descriptorNotification.ClientCharacteristicConfiguration.IsSubscribeToNotification =
                        1;
                    descriptorNotification.ClientCharacteristicConfiguration.IsSubscribeToIndication = 0;
                    result = Win32BLE.BluetoothGATTSetDescriptorValue(
                        m_hGattService,
                        ref descriptors[0],
                        ref descriptorNotification,
                        0);
                    if (result != Win32Device.ERROR_SUCCESS)
                    {
                        result = Win32BLE.BluetoothGATTSetDescriptorValue(
                            m_hGattService,
                            ref descriptors[0],
                            ref descriptorNotification,
                            GATT_FLAG_CONNECTION_AUTHENTICATED);
                    }

                    if (result == Win32Device.ERROR_SUCCESS)
                    {
                        success = true;
                    }
                }
                Marshal.FreeHGlobal(pGattDescriptors);
            }
            Marshal.FreeHGlobal(pGattCharacteristics);

            return success;
        }

        public Byte[] ReadCharacteristicValue(BthLeGattCharacteristic characteristic)
        {
            Byte[] data = null;
            UInt16 buffCount = 0;
            IntPtr pChar = Marshal.AllocHGlobal(Marshal.SizeOf(characteristic));
            Marshal.StructureToPtr(characteristic, pChar, false);
            UInt32 flags = GATT_FLAG_FORCE_READ_FROM_DEVICE;
            buffCount = 2048;
            if (buffCount > 0)
            {
                IntPtr pBuffer = Marshal.AllocHGlobal(buffCount);
                try
                {
                    UInt16 actualBuffSize = buffCount;
                    UInt32 result = Win32BLE.BluetoothGATTGetCharacteristicValue(
                        m_hGattService,
                        pChar,
                        buffCount,
                        pBuffer,
                        ref actualBuffSize,
                        flags);
                    if (result == Win32Device.ERROR_SUCCESS && actualBuffSize > 0)
                    {
                        Int32 dataLen = Marshal.ReadInt32(pBuffer);
                        if (dataLen > 0 && dataLen <= buffCount - 4)
                        {
                            byte[] buffer = new byte[dataLen + 4];
                            Marshal.Copy(pBuffer, buffer, 0, buffer.Length);
                            data = new Byte[dataLen];
                            System.Array.Copy(buffer, 4, data, 0, dataLen);
                        }
                    }
                }
                catch (Exception)
                {
#if DEBUG
                    throw;
#endif
                }
                finally
                {
                    Marshal.FreeHGlobal(pBuffer);
                }
            }
            Marshal.FreeHGlobal(pChar);
            return data;
        }

        public bool WriteCharacteristicValue(BthLeGattCharacteristic characteristic, byte[] data)
        {
            bool success = false;
            if (data != null && data.Length > 0)
            {
                int dataLen = data.Length;
                IntPtr buffer = Marshal.AllocHGlobal(sizeof(uint) +
                                                             dataLen);
                try
                {

                    Marshal.WriteInt32(buffer, dataLen);

                    IntPtr pByte = buffer + sizeof(uint);
                    Marshal.Copy(data, 0, pByte, dataLen);
                    if (Win32BLE.BluetoothGATTSetCharacteristicValue(
                            m_hGattService,
                            ref characteristic,
                            buffer,
                            0,
                            0) ==
                        Win32Device.ERROR_SUCCESS)
                    {
                        success = true;
                    }
                }
                catch (Exception)
                {
#if DEBUG
                    throw;
#endif
                }
                finally
                {

                    Marshal.FreeHGlobal(buffer);
                }
            }

            return success;
        }

        public Byte[] ReadData()
        {
            lock (readWriteLock)
            {
                return ReadCharacteristicValue(m_readDataCharacteristic);
            }
        }

        public Byte ReadNotifyLen()
        {
            Byte value = 0;
            Byte[] data = ReadCharacteristicValue(m_notifyLenCharacteristic);
            if (data != null)
            {
                value = data[0];
            }
            return value;
        }

        public bool WriteData(Byte[] data)
        {
            bool success = true;
            int blockSize = 65;
            int length = data.Length;
            int totalSent = 0;
            int bytesRemaining = 0;
            while (totalSent < length)
            {
                bytesRemaining = length - totalSent;
                if (bytesRemaining > blockSize)
                {
                    bytesRemaining = blockSize;
                }
                if (bytesRemaining > 0)
                {
                    Byte[] dataBlock = new byte[bytesRemaining];
                    System.Array.Copy(data, totalSent, dataBlock, 0, bytesRemaining);
                    totalSent += bytesRemaining;
                    success = WriteDataBlock(dataBlock);
                    if (!success)
                    {
                        break;
                    }
                }
            }

            return success;
        }

        private bool WriteDataBlock(Byte[] data)
        {
            Boolean success = false;
            int dataLen = 0;
            if (data != null)
            {
                dataLen = data.Length;
                if (dataLen > 0)
                {
                    Byte[] lenData = new byte[1];
                    lenData[0] = (Byte)(dataLen);
                    lock (readWriteLock)
                    {
                        success = WriteCharacteristicValue(
                                    m_writeLenCharacteristic,
                                    lenData);
                        if (success)
                        {
                            success = WriteCharacteristicValue(
                                m_writeDataCharacteristic,
                                data);
                        }
                    }
                }
            }
            return success;
        }

        protected void HandleDeviceRemoved()
        {
        }

        public static List<BLEDeviceInformation> FindDevices(Guid interfaceUUID)
        {
            List<BLEDeviceInformation> di = new List<BLEDeviceInformation>();

            int memberIndex = 0;
            int interfaceIndex = 0;
            IntPtr hDevInfo = SetupDiGetClassDevsW(ref interfaceUUID, null, IntPtr.Zero,
                DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            try
            {

                Win32Device.DevInfoData devInfo = new Win32Device.DevInfoData();
                devInfo.Size = (UInt32)Marshal.SizeOf(devInfo);
                Win32Device.DeviceInterfaceData interfaceInfo = new Win32Device.DeviceInterfaceData();
                interfaceInfo.Size = Marshal.SizeOf(interfaceInfo);

                string deviceInstanceID = "";
                while (SetupDiEnumDeviceInfo(hDevInfo, (UInt32)memberIndex, ref devInfo))
                {

                    UInt32 requiredInstanceIdBufferSize = 0;
                    Int32 instanceIdBufferSize = 2048;
                    IntPtr instanceIdBuffer = Marshal.AllocHGlobal(instanceIdBufferSize);
                    if (SetupDiGetDeviceInstanceId(hDevInfo, ref devInfo, instanceIdBuffer,
                        (UInt32)instanceIdBufferSize,
                        ref requiredInstanceIdBufferSize) && requiredInstanceIdBufferSize > 0)
                    {
                        deviceInstanceID = Marshal.PtrToStringAnsi(instanceIdBuffer, (int)requiredInstanceIdBufferSize - 1);
                    }
                    Marshal.FreeHGlobal(instanceIdBuffer);

                    interfaceIndex = 0;
                    while (SetupDiEnumDeviceInterfaces(hDevInfo, ref devInfo, ref interfaceUUID,
                        (UInt32)interfaceIndex, ref interfaceInfo))
                    {
                        string devicePath = Win32DeviceHelper.GetDevicePath(hDevInfo, ref interfaceInfo);
                        if (!String.IsNullOrWhiteSpace(devicePath))
                        {
                            BLEDeviceInformation thisDevice = new BLEDeviceInformation();
                            thisDevice.DevicePath = devicePath;
                            thisDevice.FriendlyName = Win32DeviceHelper.GetDeviceRegistryProperty(hDevInfo, ref devInfo, SPDRP_FRIENDLYNAME);
                            thisDevice.HardwareId = Win32DeviceHelper.GetDeviceRegistryProperty(hDevInfo, ref devInfo, SPDRP_HARDWAREID);
                            thisDevice.InstanceId = deviceInstanceID;
                            DevPropKey DEVPKEY_Device_Parent_InstanceId = Win32Device.DEVPKEY_Device_Parent_InstanceId;
                            thisDevice.ParentInstanceId = Win32DeviceHelper.GetDeviceProperty(hDevInfo, ref devInfo, ref DEVPKEY_Device_Parent_InstanceId);
                            if (String.IsNullOrWhiteSpace(thisDevice.FriendlyName))
                            {
                                IntPtr hDevInfo2 = SetupDiGetClassDevsW(ref MTDeviceConstants.UUID_SCRA_BLE_DEVICE_INTERFACE, thisDevice.ParentInstanceId, IntPtr.Zero,
                                                            DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);

                                Win32Device.DevInfoData devInfo2 = new Win32Device.DevInfoData();
                                devInfo2.Size = (UInt32)Marshal.SizeOf(devInfo2);
                                if (SetupDiEnumDeviceInfo(hDevInfo2, 0, ref devInfo2))
                                {
                                    thisDevice.FriendlyName = Win32DeviceHelper.GetDeviceRegistryProperty(hDevInfo2, ref devInfo2, SPDRP_FRIENDLYNAME);
                                }
                                Win32Device.SetupDiDestroyDeviceInfoList(hDevInfo2);
                            }
                            di.Add(thisDevice);
                        }

                        interfaceIndex++;
                    }

                    memberIndex++;
                }

            }
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(hDevInfo);
            }

            return di;
        }
        #endregion

        #region protected methods
        protected void NotificationCharacteristicValueChanged(IntPtr dataValueSize, IntPtr lpDataValue)
        {
            if (dataValueSize != IntPtr.Zero && lpDataValue != IntPtr.Zero)
            {
                Int32 dataLen = Marshal.ReadInt32(lpDataValue);
                if (dataLen < 0 || (long)dataLen + 4 > dataValueSize.ToInt64())
                {
                    return;
                }
                byte[] buffer = new byte[dataLen + 4];
                Marshal.Copy(lpDataValue, buffer, 0, buffer.Length);
                byte[] data = new byte[buffer.Length - 4];
                System.Array.Copy(buffer, 4, data, 0, data.Length);
                if (m_notificationReceivedEventHandler != null && data != null && data.Length > 0)
                {
                    m_notificationReceivedEventHandler(data);
                }
            }
        }
        #endregion

        #region internal methods

        internal void GattEventCallback(
            BthLeGattEventType nEventType,
            IntPtr lpEventOutParameter,
            IntPtr lpContext)
        {
            if (nEventType == BthLeGattEventType.CharacteristicValueChangedEvent)
            {
                var eventOutParam = (BluetoothGattValueChangedEvent)
                    Marshal.PtrToStructure(lpEventOutParameter, typeof(BluetoothGattValueChangedEvent));
                if (eventOutParam.ChangedAttributeHandle == m_hNotifyLenCharacteristic)
                {
                    NotificationCharacteristicValueChanged(
                        eventOutParam.CharacteristicValueDataSize,
                        eventOutParam.CharacteristicValue);

                }
            }
        }
        #endregion
    }
}
