/*
 * Connects to a PIN pad over HID and passes each non-empty feature or input report, copied into a
 * new array, to the command data handler. connect fills in a missing address from the first
 * enumerated pad, closes any earlier device, wires the three device events and opens the path. A
 * failed open ends in DISCONNECTED, while after a successful open the connected state comes from
 * the StateChanged event. Device exceptions in sendData and in the report handlers are swallowed.
 * The static requestDeviceList enumerates pads by vendor and product id.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Threading;
using TelsaLio;

using FENLAFEN.WindowsHID;

namespace FENLAFEN
{
    public class MTPPHIDService : MTPPBaseService
    {
        /// <summary>
        /// Shared by all instances; an enumeration that finds nothing leaves it unchanged.
        /// </summary>
        private static List<MTDeviceInformation> MTDeviceList;
        private MTPPHIDDevice m_hidDevice;
        private string m_firmwareID = "";
        private string m_deviceSerial = "";

        private string m_capMagneSafe20Encryption = "";
        private string m_capMagStripeEncryption = "";
        private string m_capTracks = "";
        private System.Threading.AutoResetEvent m_firmwareIDEvent;
        private System.Threading.AutoResetEvent m_deviceSerialEvent;
        private System.Threading.AutoResetEvent m_capMagneSafe20EncryptionEvent;
        private System.Threading.AutoResetEvent m_capMagStripeEncryptionEvent;
        private System.Threading.AutoResetEvent m_capTracksEvent;

        #region ServiceDelegate Methods
        public MTPPHIDService()
            : base()
        {

        }

        ~MTPPHIDService()
        {
        }

        #endregion
        /// <summary>
        /// When no pad is found, neither this list nor the handler is touched, so the caller gets
        /// no callback at all.
        /// </summary>
        static public void requestDeviceList(Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
            System.Collections.Generic.List<HIDDeviceInformation> devices = MTPPHIDDevice.GetDevices(MTDeviceConstants.VID_TELSALIO, MTDeviceConstants.PID_PINPAD);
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
                            info.Id = device.InstanceId;
                            info.Name = device.FriendlyName;
                            info.Address = device.DevicePath;
                            info.ProductId = device.ProductId;
                            // The number counts accepted devices, not unnamed ones, so an unnamed
                            // second device after a named first one becomes "TelsaLio PIN Pad
                            // Device 2".
                            if (String.IsNullOrWhiteSpace(info.Name))
                            {
                                info.Name = "TelsaLio PIN Pad Device " + count;
                            }
                            list.Add(info);
                        }
                    }
                }

                MTDeviceList = list;
                if (deviceListEventHandler != null)
                {
                    deviceListEventHandler(MTConnectionType.HID, list);
                }
            }

        }



        private void handleCommandResponse(byte[] data)
        {
            if (m_commandDataHandler != null)
            {
                m_commandDataHandler(data);
            }
        }

        /// <summary>
        /// The data is copied so the handler gets its own array, separate from the one the device
        /// passed. Any exception, including one thrown by the handler, is swallowed here.
        /// </summary>
        protected void OnFeatureReportReceived(System.Byte[] data)
        {
            try
            {
                if (data != null)
                {
                    int len = data.Length;
                    if (len > 0)
                    {
                        byte[] responseData = new byte[len];
                        Array.Copy(data, 0, responseData, 0, len);
                        handleCommandResponse(responseData);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Input reports take exactly the same path as feature reports, so the handler cannot tell
        /// the two kinds apart.
        /// </summary>
        protected void OnInputReportReceived(System.Byte[] data)
        {
            try
            {
                if (data != null)
                {
                    int len = data.Length;
                    if (len > 0)
                    {
                        byte[] responseData = new byte[len];
                        Array.Copy(data, 0, responseData, 0, len);
                        handleCommandResponse(responseData);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        protected void OnStateChanged(bool isConnected)
        {
            if (isConnected)
            {
                setState(MTServiceState.SERVICE_CONNECTED);
            }
            else
            {
                setState(MTServiceState.SERVICE_DISCONNECTED);
            }
        }

        public override void connect()
        {
            // With no pad found, m_address stays empty and Open is called with an empty path.
            if (String.IsNullOrEmpty(m_address))
            {
                List<HIDDeviceInformation> devices = MTPPHIDDevice.GetDevices(MTDeviceConstants.VID_TELSALIO, MTDeviceConstants.PID_PINPAD);
                if (devices.Count > 0)
                {
                    m_address = devices[0].DevicePath;
                }
            }
            // An earlier device is closed first, with its state changes reported.
            disconnect();
            // Setting DISCONNECTED without notifying makes the CONNECTING below a real change, so
            // it is always reported when a device object exists.
            m_state = MTServiceState.SERVICE_DISCONNECTED;
            // If the constructor throws, m_hidDevice is still null, so the open is skipped and
            // DISCONNECTED is reported.
            try
            {
                m_hidDevice = new MTPPHIDDevice();
                m_hidDevice.FeatureReportReceived += OnFeatureReportReceived;
                m_hidDevice.InputReportReceived += OnInputReportReceived;
                m_hidDevice.StateChanged += OnStateChanged;
            }
            catch (Exception)
            {
            }
            if (m_hidDevice != null)
            {
                setState(MTServiceState.SERVICE_CONNECTING);
                // A successful open returns without setting CONNECTED, leaving that to the
                // StateChanged event. A failed open falls through to DISCONNECTED but keeps the
                // device object.
                if (m_hidDevice.Open(m_address))
                {
                    return; 
                    
                }
            }
            setState(MTServiceState.SERVICE_DISCONNECTED);
        }

        public override void disconnect()
        {
            // The finally block reports DISCONNECTED and clears the field even when Close throws;
            // that exception still reaches the caller.
            if (m_hidDevice != null)
            {
                setState(MTServiceState.SERVICE_DISCONNECTING);
                try
                {
                    m_hidDevice.Close();
                }
                finally
                {
                    setState(MTServiceState.SERVICE_DISCONNECTED);
                    m_hidDevice = null;
                }
            }
        }

        public override bool sendData(byte[] data)
        {
            // Stays false when there is no device or SendData throws.
            bool success = false;
            if (m_hidDevice != null)
            {
                try
                {
                    success = m_hidDevice.SendData(data);
                }
                catch (Exception)
                {
                }
            }
            return success;
        }

    }
}
