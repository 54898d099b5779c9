using System;

namespace FENLAFEN
{
    /// <summary>
    /// State of a service. The TLS12 services use the second set of names, which stand for the
    /// same four states as the first.
    /// </summary>
    public enum MTServiceState
    {
        SERVICE_DISCONNECTED,
        SERVICE_CONNECTING,
        SERVICE_CONNECTED,
        SERVICE_DISCONNECTING,
        Unavailable = SERVICE_DISCONNECTED,
        PreOpening = SERVICE_CONNECTING,
        Open = SERVICE_CONNECTED,
        Closing = SERVICE_DISCONNECTING
    }

    /// <summary>
    /// Connection state as the device library reports it to its caller.
    /// </summary>
    public enum MTConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Error
    }

    public enum MTConnectionType
    {
        HID,
        BLE
    }

    public class MTDeviceInformation
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public UInt16 ProductId { get; set; }
    }

    /// <summary>
    /// Argument of the card data error handler; no service raises it yet.
    /// </summary>
    public class MTCardDataError
    {
    }

    public class MTDeviceConstants
    {
        public const long BATTERY_LEVEL_NA = -1;
        public const UInt16 VID_TELSALIO = 0x0801;
        public static readonly UInt16[] PID_PINPAD = { 0x0011 };
        // Passed by ref to SetupDiGetClassDevsW, so it cannot be readonly.
        public static Guid UUID_SCRA_BLE_DEVICE_INTERFACE = new Guid("6c2f7a40-2b8e-4a4b-9d1e-5a0f3c1b7e21");
        // The PIN pad's own GATT service and its four characteristics.
        public static readonly Guid UUID_PPSCRA_BLE_DEVICE_READER_SERVICE = new Guid("6c2f7a41-2b8e-4a4b-9d1e-5a0f3c1b7e21");
        public static readonly Guid UUID_PPSCRA_BLE_DEVICE_WRITE_LEN = new Guid("6c2f7a42-2b8e-4a4b-9d1e-5a0f3c1b7e21");
        public static readonly Guid UUID_PPSCRA_BLE_DEVICE_WRITE_DATA = new Guid("6c2f7a43-2b8e-4a4b-9d1e-5a0f3c1b7e21");
        public static readonly Guid UUID_PPSCRA_BLE_DEVICE_NOTIFY_LEN = new Guid("6c2f7a44-2b8e-4a4b-9d1e-5a0f3c1b7e21");
        public static readonly Guid UUID_PPSCRA_BLE_DEVICE_READ_DATA = new Guid("6c2f7a45-2b8e-4a4b-9d1e-5a0f3c1b7e21");
    }

    /// <summary>
    /// Operation byte that starts every host-to-device command, and the report ID of the
    /// acknowledgement the device sends for every SET.
    /// </summary>
    public class SOLRILIOConstants
    {
        public const byte OPERATION_GET = 0;
        public const byte OPERATION_SET = 1;
        public const byte COMMAND_RESPONSE_ACK = 0x01;
    }
}
