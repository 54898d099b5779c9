using System;

namespace FENLAFEN
{
    /// <summary>
    /// A PIN pad transport: the caller hands in its handlers, sets the address, connects and sends
    /// commands; replies come back through the command data handler.
    /// </summary>
    public interface IMTService
    {
        MTServiceState getState();
        void setServiceUUID(Guid serviceGuid);
        void initialize(Action<MTServiceState> serviceStateHandler, Action<byte[]> commandDataHandler, Action<byte[]> cardDataEventHandler, Action<MTCardDataError> cardDataErrorHandler);
        void initialize(Action<MTServiceState> serviceStateHandler, Action<byte[]> commandDataHandler, Action<byte[]> deviceDataHandler, Action<byte[]> cardDataEventHandler, Action<MTCardDataError> cardDataErrorHandler);
        void setAddress(string address);
        void setDeviceID(string deviceID);
        void connect();
        void disconnect();
        bool sendData(byte[] data);
        long getBatteryLevel();
        string getDeviceName();
        string getFirmwareID();
        string getDeviceSerial();
        string getCapMagnePrint();
        string getCapMagnePrintEncryption();
        string getCapMagneSafe20Encryption();
        string getCapMagStripeEncryption();
        string getCapMSR();
        string getCapTracks();
        bool isOutputChannelConfigurable();
        bool isServiceEMV();
        bool isServiceOEM();
    }
}
