/*
 * Base for the PIN pad transport services. It holds the caller's four callbacks, the target
 * address, device ID, service GUID and current state, and gives empty or fixed defaults for the
 * service calls. Subclasses override connect, disconnect and sendData and report transitions
 * through setState, which reaches the state handler only on a change. initialize must run first:
 * until then every handler field is null, so state changes and received data are not delivered.
 */
using System;
using TelsaLio;

namespace FENLAFEN
{
    public class MTPPBaseService : IMTService
    {
        #region protected properties
        protected Action<MTServiceState> m_serviceStateHandler;
        protected Action<byte[]> m_commandDataHandler;
        protected Action<byte[]> m_cardDataHandler;
        protected Action<MTCardDataError> m_cardDataErrorHandler;
        #endregion

        #region public methods
        /// <summary>
        /// setState compares against this field, so writing it directly, as some connect overrides
        /// do, changes the state without notifying anyone.
        /// </summary>
        protected MTServiceState m_state;
        #endregion

        /// <summary>
        /// Empty until setAddress is called; the HID service treats an empty address as "use the
        /// first enumerated pad".
        /// </summary>
        protected string m_address;
        protected string m_deviceID;
        protected Guid m_serviceGuid;

        #region public constructor/destructor
        public MTPPBaseService()
        {
            m_address = string.Empty;
            m_deviceID = string.Empty;
        }

        ~MTPPBaseService()
        {
        }
        #endregion

        /// <summary>
        /// The handler runs synchronously on the caller's thread, which for BLE and TCP callbacks
        /// is a background thread. For example, CONNECTING set twice in a row notifies once.
        /// </summary>
        protected void setState(MTServiceState state)
        {
            if (m_state != state)
            {
                m_state = state;
                if (m_serviceStateHandler != null)
                {
                    m_serviceStateHandler(m_state);
                }
            }
        }

        #region MTService implementation
        public MTServiceState getState()
        {
            return m_state;
        }

        public void setServiceUUID(Guid serviceGuid)
        {
            m_serviceGuid = serviceGuid;
        }

        /// <summary>
        /// Both overloads fill the same four fields and replace any earlier handlers; a null
        /// argument turns that delivery path off.
        /// </summary>
        public virtual void initialize(Action<MTServiceState> serviceStateHandler, Action<byte[]> commandDataHandler, Action<byte[]> cardDataEventHandler, Action<MTCardDataError> cardDataErrorHandler)
        {
            m_serviceStateHandler = serviceStateHandler;
            m_commandDataHandler = commandDataHandler;
            m_cardDataHandler = cardDataEventHandler;
            m_cardDataErrorHandler = cardDataErrorHandler;
        }
        public virtual void initialize(Action<MTServiceState> serviceStateHandler, Action<byte[]> commandDataHandler, Action<byte[]> deviceDataHandler, Action<byte[]> cardDataEventHandler, Action<MTCardDataError> cardDataErrorHandler)
        {
            m_serviceStateHandler = serviceStateHandler;
            m_commandDataHandler = commandDataHandler;
            m_cardDataHandler = cardDataEventHandler;
            m_cardDataErrorHandler = cardDataErrorHandler;
        }
        public virtual void setAddress(string address)
        {
            m_address = address;
        }
        public virtual void setDeviceID(string deviceID)
        {
            m_deviceID = deviceID;
        }

        public virtual void connect()
        {
        }
        public virtual void disconnect()
        {
        }
        public virtual bool sendData(byte[] data)
        {
            return false;
        }
        /// <summary>
        /// These defaults report no battery level and empty strings unless a subclass overrides
        /// them.
        /// </summary>
        public virtual long getBatteryLevel()
        {
            return MTDeviceConstants.BATTERY_LEVEL_NA;
        }

        public virtual string getDeviceName()
        {
            return "";
        }
        public virtual string getFirmwareID()
        {
            return "";
        }
        public virtual string getDeviceSerial()
        {
            return "";
        }
        public virtual string getCapMagnePrint()
        {
            return "";
        }
        public virtual string getCapMagnePrintEncryption()
        {
            return "";
        }
        public virtual string getCapMagneSafe20Encryption()
        {
            return "";
        }
        public virtual string getCapMagStripeEncryption()
        {
            return "";
        }
        public virtual string getCapMSR()
        {
            return "";
        }
        public virtual string getCapTracks()
        {
            return "";
        }
        /// <summary>
        /// Hook for asking the device for a response by id. It does nothing here, while the TCP
        /// service sends a framed get request.
        /// </summary>
        protected virtual void getResponse(UInt32 responseId)
        {
        }
        /// <summary>
        /// These three are not virtual, so every service in this document reports the same fixed
        /// capability answers.
        /// </summary>
        public bool isOutputChannelConfigurable()
        {
            return false;
        }

        public bool isServiceEMV()
        {
            return true;
        }

        public bool isServiceOEM()
        {
            return false;
        }
        #endregion
    }
}
