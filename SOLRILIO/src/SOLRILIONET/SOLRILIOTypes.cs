using System;

namespace SOLRILIONET
{
    public delegate void OnCardRequestCompleteEvent(String cardData);
    public delegate void OnEMVCompleteDataCompleteEvent(byte opStatus, byte[] arqc);
    public delegate void OnEMVTransactionCompleteEvent(byte opStatus, byte[] batchData);
    public delegate void OnSignatureArriveCompleteEvent(byte opStatus, byte[] signature);
    public delegate void OnPowerUpICCCompleteEvent(byte opStatus, byte[] atr);
    public delegate void OnAPDUArriveCompleteEvent(byte opStatus, byte[] apdu);
    public delegate void OnEMVTagsCompleteEvent(byte opStatus, byte[] tags);
    public delegate void OnGetCAPublicKeyCompleteEvent(byte opStatus, byte[] key);
    public delegate void OnPINRequestCompleteEvent(String pinData);
    public delegate void OnDeviceStateUpdateCompleteEvent(DEV_STATE_STAT state);
    public delegate void OnDisplayRequestCompleteEvent(byte status);
    public delegate void OnDeviceConnectionStateChanged(FENLAFEN.MTConnectionState state);
    public delegate void OnClearTextUserDataEntryCompleteEvent(CLEAR_TEXT_USER_ENTRY_DATA data);
    public delegate void OnKeyInputCompleteEvent(byte status, byte key);
    public delegate void OnProgressUpdateEvent(byte opStatus, int updateItem, double updateProgress);
    public delegate void OnDataReadyCompleteEvent(byte[] report);

    /// <summary>
    /// The device status report. Bit 4 of nICCMasterSessKeyStatus is set while a chip card is
    /// seated; nDeviceState is 0 when no transaction is running.
    /// </summary>
    public struct DEV_STATE_STAT
    {
        public byte nDeviceState;
        public byte nSessionState;
        public byte nDeviceStatus;
        public byte nDevCertStatus;
        public byte nHWStatus;
        public byte nICCMasterSessKeyStatus;
    }

    public class CLEAR_TEXT_USER_ENTRY_DATA
    {
        public byte OpStatus;
        public byte[] Data;
    }

    /// <summary>
    /// The last card read by a swipe or a keyed entry. Encrypted fields, KSN and CBC-MAC are hex.
    /// </summary>
    public class CardData
    {
        public byte CardOperationStatus;
        public byte CardStatus;
        public byte CardType;
        public byte DataType;
        public String Track1 = String.Empty;
        public int Track1Length;
        public byte Track1Status;
        public String Track2 = String.Empty;
        public int Track2Length;
        public byte Track2Status;
        public String Track3 = String.Empty;
        public int Track3Length;
        public byte Track3Status;
        public String EncTrack1 = String.Empty;
        public int EncTrack1Length;
        public byte EncTrack1Status;
        public String EncTrack2 = String.Empty;
        public int EncTrack2Length;
        public byte EncTrack2Status;
        public String EncTrack3 = String.Empty;
        public int EncTrack3Length;
        public byte EncTrack3Status;
        public String EncMP = String.Empty;
        public int EncMPLength;
        public byte EncMPStatus;
        public byte MSStatus;
        public String KSN = String.Empty;
        public String SerialNumber = String.Empty;
        public String PANInfo = String.Empty;
        public int PANInfoLength;
        public String CBCMAC = String.Empty;
        public String MPSTS = String.Empty;

        public void clear()
        {
            CardData empty = new CardData();
            foreach (var field in typeof(CardData).GetFields())
            {
                field.SetValue(this, field.GetValue(empty));
            }
        }
    }
}
