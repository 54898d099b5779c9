/*
 * Keeps the connection settings for a device and opens it through the base class on a thread-pool
 * task. The four-argument connect stores the path, ID and both callbacks, then the task calls the
 * parameterless connect, which passes them to Open. GetDevices forwards to the base class's
 * FindDevices, and disconnect forwards to Close.
 */
using System;
using System.Collections.Generic;

namespace FENLAFEN.WindowsBLE
{
    class BLEDeviceInformation
    {
        internal string DevicePath { get; set; }
        internal string FriendlyName { get; set; }
        internal string HardwareId { get; set; }
        internal string InstanceId { get; set; }
        internal string ParentInstanceId { get; set; }
    }

    class MTPPBLEDevice : PPBLEDevice        
    {
        internal class ConnectionSettings
        {
            public String DevicePath;
            public String DeviceID;
            public Action<Boolean> StateChangedEventHandler;
            public Action<byte[]> NotificationReceivedEventHandler;
        }

        /// <summary>
        /// Set only by the four-argument connect, so the parameterless connect can open again with
        /// the same path, ID and callbacks.
        /// </summary>
        ConnectionSettings m_connectionSettings;

        internal static List<BLEDeviceInformation> GetDevices(Guid interfaceUUID)
        {
            return PPBLEDevice.FindDevices(interfaceUUID);
        }

        protected override void Dispose(bool bDisposing)
        {
            base.Dispose(bDisposing);
        }

        internal void connect()
        {
            // Without stored settings this does nothing, so calling it before the four-argument
            // overload opens nothing.
            if (m_connectionSettings != null)
            {
                this.Open(m_connectionSettings.DevicePath, m_connectionSettings.DeviceID, m_connectionSettings.StateChangedEventHandler, m_connectionSettings.NotificationReceivedEventHandler);
            }
        }

        internal void connect(string devicePath, string deviceID, Action<Boolean> stateChangedEventHandler, Action<byte[]> notificationReceivedEventHandler)
        {
            m_connectionSettings = new ConnectionSettings()
            {
                DevicePath = devicePath,
                DeviceID = deviceID,
                StateChangedEventHandler = stateChangedEventHandler,
                NotificationReceivedEventHandler = notificationReceivedEventHandler
            };

            // Open runs on a pool task so the caller returns at once; the instance goes in as task
            // state and is cast back, so the lambda captures nothing.
            System.Threading.Tasks.Task.Factory.StartNew((obj) =>
            {
                MTPPBLEDevice device = obj as MTPPBLEDevice;
                if (device == null)
                {
                    return;
                }

                device.connect();

            }, this);
        }

        internal void disconnect()
        {
            this.Close();
        }
        
    }
}
