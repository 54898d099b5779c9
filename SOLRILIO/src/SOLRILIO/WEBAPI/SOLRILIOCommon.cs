/*
 * Holds the small helpers and shared types of the Web API layer. The conversion helpers read no
 * fields and keep nothing between calls, so any instance of the class gives the same results.
 * hexToByteArray and stringTo6Bytes handle bad input differently: the first throws, while the
 * second returns false and leaves the buffer untouched. The nested enums and classes marked
 * DataContract are the shapes that serialization writes out. SOLRILIODeviceResponseData carries no
 * contract attributes, so DataContract serialization does not cover it.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SOLRILIO.WEBAPI
{
    /// <summary>
    /// Helpers and shared types of the Web API: trace output, hex conversion, the device's amount
    /// form, the fault the helper throws and the data objects its callbacks fill.
    /// </summary>
    public class SOLRILIOCommon
    {
        /// <summary>
        /// Trace.WriteLine sends the text to every configured trace listener, so where it ends up
        /// depends on the process's listener setup.
        /// </summary>
        public void debugMessage(String message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }

        public String byteToHex(byte[] data)
        {
            // The result is whatever TelsaLio.utils.ByteArrayToHexString produces, so the hex
            // casing and separators are set there, not here.
            return TelsaLio.utils.ByteArrayToHexString(data);
        }

        /// <summary>
        /// Two hex digits a byte; anything that is not hex, or an odd length, throws.
        /// </summary>
        public byte[] hexToByteArray(String hex)
        {
            // Each byte needs two characters, so an odd length such as "ABC" is rejected before
            // anything is converted. A null string throws NullReferenceException on .Length.
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("Invalid hex data");
            }
            // Index i takes characters 2i and 2i+1 and parses them in base 16, so "0aFF" gives {
            // 0x0A, 0xFF }. Either letter case is accepted, and an empty string gives an empty
            // array.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>
        /// Writes the amount digits as 12-digit BCD into 6 bytes of result from offset, so "1250"
        /// becomes 00 00 00 00 12 50. False when they are not all digits or do not fit.
        /// </summary>
        public bool stringTo6Bytes(int offset, String digits, ref byte[] result)
        {
            // Every check runs before the first write, so on false the contents of result are
            // unchanged. The buffer must have room for six bytes from offset: for example, offset
            // 3 needs a length of at least 9.
            if (digits == null || digits.Length == 0 || digits.Length > 12 || !digits.All(char.IsDigit) || result == null || result.Length < offset + 6)
            {
                return false;
            }
            // Left-padding keeps the amount right-aligned, so its last two digits always land in
            // the last byte. For example, "7" becomes "000000000007".
            digits = digits.PadLeft(12, '0');
            for (int i = 0; i < 6; i++)
            {
                // Byte i takes digit 2i as its high nibble and digit 2i+1 as its low nibble. For
                // "000000000007", i = 5 packs '0' and '7' into 0x07, and the other bytes are 0x00.
                result[offset + i] = (byte)(((digits[i * 2] - '0') << 4) | (digits[i * 2 + 1] - '0'));
            }
            return true;
        }

        /// <summary>
        /// The values are fixed at 101 to 106, so a cast is stable: (int)OPERATION_TIMEDOUT is 106.
        /// </summary>
        public enum OperationFaultCode
        {
            INTERNAL_APP_ERROR = 101,
            INVALID_PARAMETER_PASSED = 102,
            INVALID_CASHBACK = 103,
            OPERATION_COLLISION = 104,
            OPERATION_INITIALIZATION_FAILURE = 105,
            OPERATION_TIMEDOUT = 106
        }

        /// <summary>
        /// Derives from Exception and not from the WCF FaultException type. The code string is
        /// wrapped in a WCF FaultCode, and the message goes to the base Exception.
        /// </summary>
        public class SOLRILIOFaultException : Exception
        {
            public SOLRILIOFaultException(String code, String message, String additionalData)
                : base(message)
            {
                Code = new FaultCode(code);
                AdditionalData = additionalData;
                // The time is taken when the exception object is constructed, not when it is
                // thrown or caught.
                TransactionUTCTimestamp = DateTime.UtcNow;
            }

            public FaultCode Code { get; private set; }
            public String AdditionalData { get; private set; }
            public DateTime TransactionUTCTimestamp { get; private set; }
        }

        /// <summary>
        /// Only members marked EnumMember take part in data contract serialization. The values are
        /// implicit, from UNKNOWN = 0 to MANUAL_SELECTION_CANCELLED_BY_USER = 21, so an unset field
        /// reads as UNKNOWN.
        /// </summary>
        [DataContract]
        public enum PPSCRAEMVTransactionStatus
        {
            [EnumMember] UNKNOWN,
            [EnumMember] ACCEPT,
            [EnumMember] DECLINE,
            [EnumMember] ERROR,
            [EnumMember] CANCELLED_BY_HOST,
            [EnumMember] CONFIRM_AMOUNT_NO,
            [EnumMember] CONFIRM_AMOUNT_TIMEOUT,
            [EnumMember] CONFIRM_AMOUNT_CANCEL,
            [EnumMember] MSR_SELECT_CREDIT,
            [EnumMember] MSR_SELECT_DEBIT,
            [EnumMember] MSR_SELECT_CREDIT_DEBIT_TIMEOUT,
            [EnumMember] MSR_SELECT_CREDIT_DEBIT_CANCEL,
            [EnumMember] SIGNATURE_CAPTURE_CANCELLED_BY_HOST,
            [EnumMember] SIGNATURE_CAPTURE_TIMEOUT,
            [EnumMember] SIGNATURE_CAPTURE_CANCELLED_BY_USER,
            [EnumMember] PIN_ENTRY_CANCELLED_BY_HOST,
            [EnumMember] PIN_ENTRY_TIMEOUT,
            [EnumMember] PIN_ENTRY_CANCELLED_BY_USER,
            [EnumMember] MANUAL_SELECTION_CANCELLED_BY_HOST,
            [EnumMember] MANUAL_SELECTION_TIMEOUT,
            [EnumMember] WAITING_FOR_CARD_CANCELLED_BY_HOST,
            [EnumMember] MANUAL_SELECTION_CANCELLED_BY_USER
        }

        /// <summary>
        /// UNKNOWN is 0, so a field of this type that was never set defaults to UNKNOWN.
        /// </summary>
        [DataContract]
        public enum SmartCardTransactionType
        {
            [EnumMember] UNKNOWN,
            [EnumMember] EMV_ARQC,
            [EnumMember] EMV_COMPLETE
        }

        /// <summary>
        /// Each track, encrypted track, MagnePrint and PAN text has a paired Length property and,
        /// where present, a status byte. The serializer writes all three as separate members.
        /// </summary>
        [DataContract]
        public class SOLRILIOCardInfo
        {
            [DataMember] public int StatusCode { get; set; }
            [DataMember] public String CardData { get; set; }
            [DataMember] public byte CardOperationStatus { get; set; }
            [DataMember] public byte CardStatus { get; set; }
            [DataMember] public byte CardType { get; set; }
            [DataMember] public byte DataType { get; set; }
            [DataMember] public String CBCMAC { get; set; }
            [DataMember] public String EncryptedMagnePrint { get; set; }
            [DataMember] public int EncryptedMagnePrintLength { get; set; }
            [DataMember] public byte EncryptedMagnePrintStatus { get; set; }
            [DataMember] public String EncryptedTrack1 { get; set; }
            [DataMember] public int EncryptedTrack1Length { get; set; }
            [DataMember] public byte EncryptedTrack1Status { get; set; }
            [DataMember] public String EncryptedTrack2 { get; set; }
            [DataMember] public int EncryptedTrack2Length { get; set; }
            [DataMember] public byte EncryptedTrack2Status { get; set; }
            [DataMember] public String EncryptedTrack3 { get; set; }
            [DataMember] public int EncryptedTrack3Length { get; set; }
            [DataMember] public byte EncryptedTrack3Status { get; set; }
            [DataMember] public String KSN { get; set; }
            [DataMember] public String MagnePrintStatus { get; set; }
            [DataMember] public byte MagStripeStatus { get; set; }
            [DataMember] public String PANData { get; set; }
            [DataMember] public int PANDataLength { get; set; }
            [DataMember] public String TelsaLioSerialNumber { get; set; }
            [DataMember] public String Track1 { get; set; }
            [DataMember] public int Track1Length { get; set; }
            [DataMember] public byte Track1Status { get; set; }
            [DataMember] public String Track2 { get; set; }
            [DataMember] public int Track2Length { get; set; }
            [DataMember] public byte Track2Status { get; set; }
            [DataMember] public String Track3 { get; set; }
            [DataMember] public int Track3Length { get; set; }
            [DataMember] public byte Track3Status { get; set; }
        }

        [DataContract]
        public class SOLRILIOPINInfo
        {
            [DataMember] public String PINData { get; set; }
        }

        [DataContract]
        public class SOLRILIOSignatureInfo
        {
            [DataMember] public byte SignatureOperationStatus { get; set; }
            /// <summary>
            /// DataContractSerializer writes a byte array as base64 text in XML, unlike the hex
            /// strings used for the other binary fields here.
            /// </summary>
            [DataMember] public byte[] SignatureData { get; set; }
        }

        [DataContract]
        public class SOLRILIOEMVTagInfo
        {
            [DataMember] public String EMVTagData { get; set; }
            [DataMember] public byte EMVTagOperationStatus { get; set; }
        }

        /// <summary>
        /// With no DataContract attribute, this type is not part of the serialized contract that
        /// its sibling classes form.
        /// </summary>
        public class SOLRILIODeviceResponseData
        {
            public String Data { get; set; }
            /// <summary>
            /// The initializer makes WaitForReport start as an empty string rather than null.
            /// </summary>
            public String WaitForReport { get; set; } = String.Empty;
        }
    }
}
