/*
 * Connects to a USB HID PIN pad found by vendor and product ID, forwards each non-empty feature or
 * input report unchanged to the command handler, and maps the device's connected flag onto service
 * states. requestDeviceList scans for devices and fills a static list shared by all instances.
 * setAddress resolves a name or path against that list, rescanning when the cached list has no
 * match, and stores the device path. connect uses that path, or the first device found when none
 * is set, closes any earlier device and opens a new one. sendData and getResponse then write to it
 * until disconnect drops it.
 */
using System;
using FENLAFEN;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using TelsaLio;

using FENLAFEN.WindowsHID;

namespace FENLAFEN
{
    /// <summary>
    /// USB HID transport for the PCL build. Unlike MTPPHIDService, it passes report buffers through
    /// without copying them.
    /// </summary>
    public class MTPPHIDServicePCL : MTPPBaseService
    {
        const byte ACK_RESPONSE_ID = 0x01;
        /// <summary>
        /// Static, so it is shared by every instance; requestDeviceList replaces it only when a
        /// scan finds devices, and setAddress searches it.
        /// </summary>
        private static List<MTDeviceInformation> MTDeviceList;

        /// <summary>
        /// Null until connect creates it and again after disconnect; sendData and getResponse do
        /// nothing while it is null.
        /// </summary>
        private MTPPHIDDevice m_hidDevice;
        public static bool simulate1A = true;

        #region ServiceDelegate Methods
        public MTPPHIDServicePCL()
            : base()
        {

        }

        ~MTPPHIDServicePCL()
        {
        }
        #endregion

        private void handleCommandResponse(byte[] data)
        {
            if (m_commandDataHandler != null)
            {
                m_commandDataHandler(data);
            }
        }

        protected void OnFeatureReportReceived(System.Byte[] data)
        {
            try
            {
                if (data != null)
                {
                    int len = data.Length;
                    if (len > 0)
                    {
                        // Exceptions from the handler are caught below and discarded, so they do
                        // not propagate into the device's report event.
                        handleCommandResponse(data);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        protected void OnInputReportReceived(System.Byte[] data)
        {
            try
            {
                if (data != null)
                {
                    int len = data.Length;
                    if (len > 0)
                    {
                        // Input reports take the same path as feature reports, so the handler
                        // cannot tell which kind arrived.
                        handleCommandResponse(data);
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

        protected void setStateDisconnected()
        {
            setState(MTServiceState.SERVICE_DISCONNECTED);
        }


        /// <summary>
        /// The handler always receives a list, which is empty when no device is found. The static
        /// cache is replaced only when devices exist.
        /// </summary>
        static public void requestDeviceList(Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
            System.Collections.Generic.List<HIDDeviceInformation> devices = MTPPHIDDevice.GetDevices(MTDeviceConstants.VID_TELSALIO, MTDeviceConstants.PID_PINPAD);
            if (devices.Count > 0)
            {
                List<MTDeviceInformation> list = new List<MTDeviceInformation>();
                // count rises only for non-null entries; for a scan of [named A, null, unnamed B],
                // B is the second counted and gets the default name ending in 2.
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
                            info.ProductId = device.ProductId;
                            info.Address = device.DevicePath;
                            if (String.IsNullOrWhiteSpace(info.Name))
                            {
                                info.Name = "TelsaLio HID PCI PED " + count;
                            }
                            list.Add(info);
                        }
                    }
                }

                // Devices found replace the cached list that setAddress searches.
                MTDeviceList = list;
                if (deviceListEventHandler != null)
                {
                    deviceListEventHandler(MTConnectionType.HID, list);
                }
            }
            else
            {
                if (deviceListEventHandler != null)
                {
                    // The cached list is left as it was, so setAddress can still match a device
                    // from an earlier scan.
                    deviceListEventHandler(MTConnectionType.HID, new List<MTDeviceInformation>());
                }
            }

        }


        public override void connect()
        {
            if (String.IsNullOrEmpty(m_address))
            {
                List<HIDDeviceInformation> devices = MTPPHIDDevice.GetDevices(MTDeviceConstants.VID_TELSALIO, MTDeviceConstants.PID_PINPAD);
                if (devices.Count > 0)
                {
                    // The first device in scan order is used; with none found, m_address stays
                    // empty and is passed to Open as is.
                    m_address = devices[0].DevicePath;
                }
            }
            // An earlier device is closed first, with its state changes reported.
            disconnect();
            // The state is reset without going through setState, whatever the earlier device left
            // it as.
            m_state = MTServiceState.SERVICE_DISCONNECTED;
            try
            {
                // If the constructor throws, m_hidDevice stays null from disconnect and the code
                // below ends in DISCONNECTED.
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
                // An exception from Open and a false return both end as DISCONNECTED.
                try
                {
                    if (m_hidDevice.Open(m_address))
                    {
                        // Returns while still CONNECTING; CONNECTED comes later through
                        // OnStateChanged when the device raises StateChanged.
                        return;
                    }
                }
                catch
                {
                    setState(MTServiceState.SERVICE_DISCONNECTED);
                }
            }
            setState(MTServiceState.SERVICE_DISCONNECTED);
        }

        public override void disconnect()
        {
            if (m_hidDevice != null)
            {
                setState(MTServiceState.SERVICE_DISCONNECTING);
                try
                {
                    // Exceptions from Close are discarded, so disconnect does not throw for a
                    // failing device.
                    m_hidDevice.Close();
                }
                catch (Exception)
                {
                }
                finally
                {
                    setState(MTServiceState.SERVICE_DISCONNECTED);
                    // Dropping the reference makes a later sendData return false and a later
                    // disconnect do nothing until connect runs again.
                    m_hidDevice = null;
                }
            }
        }

        public override bool sendData(byte[] data)
        {
            // Payloads of one byte or less are refused. A null array throws here, because it is
            // checked outside the try.
            if ((m_hidDevice != null) && (data.Length > 1))
            {
                try
                {
                    // An exception from SendData falls through to the false return below.
                    return m_hidDevice.SendData(data);
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// An address may be a device name or a device path, compared without regard to case. Both
        /// resolve to the device path.
        /// </summary>
        public override void setAddress(string address)
        {
            // A null address is treated as empty, which skips the cached search and goes straight
            // to a rescan.
            if (address == null) { address = ""; }
            if ((MTDeviceList != null) && (MTDeviceList.Count > 0) && (!String.IsNullOrWhiteSpace(address)))
            {
                // Entries are tried in list order, checking the name before the path, and the
                // first match wins; for example "pinpad 1" matches an entry named "PINPAD 1"
                // because case is ignored.
                foreach (var item in MTDeviceList)
                {
                    if (String.Compare(item.Name, address, true) == 0)
                    {
                        // A match always stores the device path, even when the match was on the
                        // name.
                        base.setAddress(item.Address);
                        return;
                    }
                    if (String.Compare(item.Address, address, true) == 0)
                    {
                        base.setAddress(item.Address);
                        return;
                    }
                }
            }

            //request a list and try again.
            requestDeviceList(delegate (MTConnectionType type, List<MTDeviceInformation> list)
            {
                // requestDeviceList calls this handler before it returns, so the address is
                // settled when setAddress returns; the static list is checked rather than the
                // passed list, so after an empty scan an earlier list is still searched.
                if ((MTDeviceList != null) && (MTDeviceList.Count > 0))
                {
                    if (String.IsNullOrWhiteSpace(address))
                    {
                        // An empty address selects the first listed device, storing its path as
                        // the address and its name as the device ID.
                        base.setAddress(MTDeviceList[0].Address);
                        base.setDeviceID(MTDeviceList[0].Name);
                        return;
                    }
                    else
                    {
                        foreach (var item in MTDeviceList)
                        {
                            if (String.Compare(item.Name, address, true) == 0)
                            {
                                base.setAddress(item.Address);
                                return;
                            }
                            if (String.Compare(item.Address, address, true) == 0)
                            {
                                base.setAddress(item.Address);
                                return;
                            }
                        }
                    }
                }

                // When nothing matches, the address is cleared, so connect will fall back to the
                // first device found.
                base.setAddress("");
            });
        }

        /// <summary>
        /// Does nothing without an open device, and the result of SendData is not checked.
        /// </summary>
        protected override void getResponse(UInt32 responseId)
        {
            if (m_hidDevice != null)
            {
                // The request is two bytes, the get operation followed by the response ID
                // truncated to a byte.
                byte[] request = new byte[2] { SOLRILIOConstants.OPERATION_GET, (byte)responseId };
                m_hidDevice.SendData(request);
            }
        }
    }
}
