/*
 * Connects the service to a BLE device object and feeds the base class's state and command-data
 * callbacks. connect builds a new MTPPBLEDevice and passes it OnStateChanged and
 * OnNotificationReceived. The device's connected flag becomes CONNECTED or DISCONNECTED through
 * setState. A notification with a nonzero first byte starts a background ReadData, and a non-empty
 * result goes to the command data handler. The static requestDeviceList turns the devices found
 * for a service GUID into MTDeviceInformation entries for the caller's handler.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using FENLAFEN.WindowsBLE;

namespace FENLAFEN
{
    public class MTPPBLEEMVServicePCL : MTPPBaseService
    {
        /// <summary>
        /// Null until the first connect, and replaced by every later connect; sendData and
        /// disconnect check for null before using it.
        /// </summary>
        private MTPPBLEDevice m_bleDevice;
        /// <summary>
        /// Shared by all instances, and replaced only when GetDevices finds at least one device.
        /// </summary>
        private static List<MTDeviceInformation> MTDeviceList;
         

        #region ServiceDelegate Methods
        public MTPPBLEEMVServicePCL()
            : base()
        {

        }

        ~MTPPBLEEMVServicePCL()
        {
        }
        #endregion

        #region BLE Device delegate methods

        /// <summary>
        /// setState notifies only on a real change, so repeated flags with the same value reach the
        /// state handler once.
        /// </summary>
        protected void OnStateChanged(bool state)
        {
            if (state)
            {
                setState(MTServiceState.SERVICE_CONNECTED);
            }
            else
            {
                setState(MTServiceState.SERVICE_DISCONNECTED);
            }
        }

        /// <summary>
        /// Only the first byte of the notification is examined. An empty array or a first byte of 0
        /// is ignored, and any other value triggers a read of the device's data.
        /// </summary>
        protected void OnNotificationReceived(byte[] data)
        {
            int len = data.Length;
            if (len > 0)
            {
                byte type = 0;
                if (len >= 1) { type = data[0]; }

                if (type > 0)
                {
                    // The read runs on a thread-pool task so this callback returns without
                    // waiting, which means the command handler is called from that task's thread.
                    byte[] dataRead = null;

                    //request data in background
                    Task.Run(() =>
                    {
                        dataRead = m_bleDevice.ReadData();
                        // A null or empty read is dropped and never reaches the handler.
                        if (dataRead != null && dataRead.Length > 0)
                        {
                            handleCommandResponse(dataRead);
                        }
                    });
                }
            }
        }
        #endregion


        /// <summary>
        /// Data is dropped when no command handler was given to initialize.
        /// </summary>
        private void handleCommandResponse(byte[] data)
        {
            if (m_commandDataHandler != null)
            {
                m_commandDataHandler(data);
            }
        }

        #region BLE service methods

        /// <summary>
        /// Null entries are skipped, and each device's FriendlyName becomes Name and DevicePath
        /// becomes Address. A non-null handler is called once in either branch with BLE and a list,
        /// which is empty when nothing is found.
        /// </summary>
        static public void requestDeviceList(Guid serviceGuid, Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
            var devices = MTPPBLEDevice.GetDevices(serviceGuid);
            if (devices.Count > 0)
            {
                List<MTDeviceInformation> list = new List<MTDeviceInformation>();
                int count = 0;
                foreach (var device in devices)
                {
                    if (device != null)
                    {
                        MTDeviceInformation info = new MTDeviceInformation();
                        if (info != null)
                        {
                            count++;
                            info.Name = device.FriendlyName;
                            info.Address = device.DevicePath;
                            list.Add(info);
                        }
                    }
                }

                MTDeviceList = list;
                if (deviceListEventHandler != null)
                {
                    deviceListEventHandler(MTConnectionType.BLE , list);
                }
            }
            else
            {
                if (deviceListEventHandler != null)
                {
                    deviceListEventHandler(MTConnectionType.BLE , new List<MTDeviceInformation>());
                }
            }
        }



        /// <summary>
        /// Each connect closes the earlier device object and creates a new one. CONNECTED or
        /// DISCONNECTED then follows through OnStateChanged.
        /// </summary>
        public override void connect()
        {
            // The previous device is closed before its reference is overwritten by the new object.
            disconnect();
            m_bleDevice = new MTPPBLEDevice();
            if (m_bleDevice != null)
            {
                // CONNECTING is reported before the device connect starts, so any state the device
                // reports during or after it arrives later.
                setState(MTServiceState.SERVICE_CONNECTING);
                m_bleDevice.connect(m_address, m_deviceID, OnStateChanged, OnNotificationReceived);
            }
        }
        public override void disconnect()
        {
            if (m_bleDevice != null)
            {
                setState(MTServiceState.SERVICE_DISCONNECTING);
                m_bleDevice.Close();
            }

        }

        public override bool sendData(byte[] data)
        {
            // Null and empty payloads are refused before the device is touched.
            if ((data == null) || (data.Length == 0))
            {
                return false;
            }

            // m_bleDevice is only created by connect, so before it the send fails.
            return m_bleDevice != null && m_bleDevice.WriteData(data);
        }
        #endregion
    }
}
