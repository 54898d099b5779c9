/*
 * Defines the messages of the SOLRILIO web API as DataContractSerializer contracts. Each call has
 * a request class, most of them naming the device by DeviceID, and a response class that wraps one
 * output object or a set of status members. Only members marked DataMember travel; their names are
 * the wire names, so renaming a property changes the contract, while moving it does not, because
 * members without an Order are serialized in alphabetical order.
 */
using System;
using System.Runtime.Serialization;

namespace SOLRILIO.WEBAPI
{
    /// <summary>
    /// The fault detail: what SOLRILIOFaultException carries beyond its code and message.
    /// </summary>
    [DataContract]
    public class SOLRILIOException
    {
        [DataMember] public String AdditionalData { get; set; }
        /// <summary>
        /// DateTime is serialized with its Kind, so a value set from DateTime.UtcNow keeps its UTC
        /// marker on the wire.
        /// </summary>
        [DataMember] public DateTime TransactionUTCTimestamp { get; set; }
    }

    [DataContract]
    public class RequestOperationStatusResponse
    {
        [DataMember] public OperationStatus OperationStatus { get; set; }
        /// <summary>
        /// BLL fills this response from the shared helper alone; no request DeviceID is involved.
        /// </summary>
        [DataMember] public String DeviceID { get; set; }
    }

    [DataContract]
    public class RequestCardSwipeRequest
    {
        /// <summary>
        /// BLL passes this ID to SetDeviceParameter before the swipe starts.
        /// </summary>
        [DataMember] public String DeviceID { get; set; }
        /// <summary>
        /// A byte, so wait times in this request range from 0 to 255; the acquirer-response, EMV
        /// tag and command requests take an int instead.
        /// </summary>
        [DataMember] public byte WaitTime { get; set; }
        [DataMember] public byte DisplayMessage { get; set; }
        [DataMember] public byte Tones { get; set; }
        /// <summary>
        /// FieldSeparator also appears on the PIN request; the manual card and signature requests
        /// have none.
        /// </summary>
        [DataMember] public byte FieldSeparator { get; set; }
    }

    [DataContract]
    public class RequestCardSwipeResponse
    {
        [DataMember] public SOLRILIOCommon.SOLRILIOCardInfo CardSwipeOutput { get; set; }
    }

    [DataContract]
    public class RequestManualCardRequest
    {
        [DataMember] public String DeviceID { get; set; }
        [DataMember] public byte WaitTime { get; set; }
        [DataMember] public byte Tones { get; set; }
        [DataMember] public byte Options { get; set; }
    }

    [DataContract]
    public class RequestManualCardResponse
    {
        [DataMember] public SOLRILIOCommon.SOLRILIOCardInfo CardManualOutput { get; set; }
    }

    [DataContract]
    public class RequestPINRequest
    {
        [DataMember] public String DeviceID { get; set; }
        [DataMember] public byte WaitTime { get; set; }
        [DataMember] public byte PINMode { get; set; }
        [DataMember] public byte MinPINLength { get; set; }
        [DataMember] public byte MaxPINLength { get; set; }
        [DataMember] public byte Tones { get; set; }
        [DataMember] public byte Options { get; set; }
        [DataMember] public byte FieldSeparator { get; set; }
    }

    [DataContract]
    public class RequestPINResponse
    {
        [DataMember] public SOLRILIOCommon.SOLRILIOPINInfo PINOutput { get; set; }
    }

    [DataContract]
    public class RequestSignatureRequest
    {
        [DataMember] public String DeviceID { get; set; }
        [DataMember] public byte WaitTime { get; set; }
        [DataMember] public byte Tones { get; set; }
        [DataMember] public byte Options { get; set; }
    }

    [DataContract]
    public class RequestSignatureResponse
    {
        [DataMember] public SOLRILIOCommon.SOLRILIOSignatureInfo SignatureOutput { get; set; }
    }

    /// <summary>
    /// Amount and CashBack keep the scale the caller sent: 12.50 reaches the device as 1250.
    /// Reserved is hex; its byte 15 set to 1 selects quick chip, as QwickChipMode does.
    /// </summary>
    [DataContract]
    public class RequestSmartCardRequest
    {
        /// <summary>
        /// One request class serves both RequestSmartCard and RequestSmartCardEx; only the response
        /// type differs.
        /// </summary>
        [DataMember] public String DeviceID { get; set; }
        [DataMember] public byte CardType { get; set; }
        [DataMember] public byte ConfirmationWaitTime { get; set; }
        [DataMember] public byte PINEntryWaitTime { get; set; }
        [DataMember] public byte Tones { get; set; }
        [DataMember] public byte Options { get; set; }
        [DataMember] public decimal Amount { get; set; }
        [DataMember] public decimal CashBack { get; set; }
        [DataMember] public byte TransactionType { get; set; }
        [DataMember] public String Reserved { get; set; }
        [DataMember] public bool QwickChipMode { get; set; }
        [DataMember] public byte DefaultMessageDisplay { get; set; }
        /// <summary>
        /// An int, though most other settings here are bytes; the same member appears on the
        /// acquirer-response, end-session and release requests.
        /// </summary>
        [DataMember] public int EndSessionDisplayMessage { get; set; }
    }

    [DataContract]
    public class SmartCardTransactionOutput
    {
        [DataMember] public int OperationStatus { get; set; }
        [DataMember] public int ApprovalStatus { get; set; }
        [DataMember] public SmartCardDataType DataType { get; set; }
        [DataMember] public SOLRILIOCommon.SmartCardTransactionType TransactionType { get; set; }
        [DataMember] public SOLRILIOCommon.PPSCRAEMVTransactionStatus TransactionStatus { get; set; }
        /// <summary>
        /// Each block comes twice, as a string and as raw bytes; the XML serializer writes byte[]
        /// members as base64.
        /// </summary>
        [DataMember] public String ARQCData { get; set; }
        [DataMember] public byte[] RawARQCData { get; set; }
        [DataMember] public String BatchData { get; set; }
        [DataMember] public byte[] RawBatchData { get; set; }
        /// <summary>
        /// These are the KSN and serial that RequestSendAcquirerResponseRequest asks for, which
        /// ties the acquirer reply to this ARQC.
        /// </summary>
        [DataMember] public String KSN { get; set; }
        [DataMember] public String DeviceSerialNumber { get; set; }
        [DataMember] public String EncryptionType { get; set; }
        [DataMember] public int NumberOfPaddedBytes { get; set; }
        [DataMember] public int NumberOfPaddedBytesForBatch { get; set; }
        [DataMember] public String EMVSREDData { get; set; }
        [DataMember] public String EMVSREDDataForBatch { get; set; }
        [DataMember] public String MerchantData { get; set; }
        [DataMember] public String CardHolderName { get; set; }
        [DataMember] public String CardType { get; set; }
        [DataMember] public String FallbackIndicator { get; set; }
        [DataMember] public String ServiceCode { get; set; }
        [DataMember] public String MaskedICCTrack2 { get; set; }
        [DataMember] public String ApplicationIdentifier { get; set; }
        /// <summary>
        /// Only this output carries CardBrand; SmartCardTransactionExOutput has no such member.
        /// </summary>
        [DataMember] public String CardBrand { get; set; }
    }

    /// <summary>
    /// In the Ex form, one Data string with its RawData takes the place of the separate ARQC and
    /// batch pairs, and the response holds an array of these outputs rather than a single one.
    /// </summary>
    [DataContract]
    public class SmartCardTransactionExOutput
    {
        [DataMember] public int OperationStatus { get; set; }
        /// <summary>
        /// No ApprovalStatus here, unlike SmartCardTransactionOutput.
        /// </summary>
        [DataMember] public SmartCardDataType DataType { get; set; }
        [DataMember] public SOLRILIOCommon.SmartCardTransactionType TransactionType { get; set; }
        [DataMember] public SOLRILIOCommon.PPSCRAEMVTransactionStatus TransactionStatus { get; set; }
        [DataMember] public String Data { get; set; }
        [DataMember] public byte[] RawData { get; set; }
        [DataMember] public String KSN { get; set; }
        [DataMember] public String DeviceSerialNumber { get; set; }
        [DataMember] public String EncryptionType { get; set; }
        [DataMember] public int NumberOfPaddedBytes { get; set; }
        [DataMember] public String EMVSREDData { get; set; }
        [DataMember] public String MerchantData { get; set; }
        [DataMember] public String CardHolderName { get; set; }
        [DataMember] public String CardType { get; set; }
        [DataMember] public String FallbackIndicator { get; set; }
        [DataMember] public String ServiceCode { get; set; }
        [DataMember] public String MaskedICCTrack2 { get; set; }
        [DataMember] public String ApplicationIdentifier { get; set; }
    }

    [DataContract]
    public class RequestSmartCardResponse
    {
        [DataMember] public SmartCardTransactionOutput TransactionOutput { get; set; }
    }

    [DataContract]
    public class RequestSmartCardExResponse
    {
        /// <summary>
        /// Clients must handle zero, one or many entries, and null when the element is missing from
        /// the message.
        /// </summary>
        [DataMember] public SmartCardTransactionExOutput[] TransactionOutput { get; set; }
    }

    /// <summary>
    /// ApprovalStatus 0 approves the transaction; any other value declines it. KSN and
    /// DeviceSerialNumber are those of the ARQC, in hex.
    /// </summary>
    [DataContract]
    public class RequestSendAcquirerResponseRequest
    {
        /// <summary>
        /// BLL.RequestSendAcquirerResponse does not open this device before handing the request to
        /// the helper.
        /// </summary>
        [DataMember] public String DeviceID { get; set; }
        [DataMember] public String KSN { get; set; }
        [DataMember] public String DeviceSerialNumber { get; set; }
        [DataMember] public int ApprovalStatus { get; set; }
        [DataMember] public String IssuerAuthenticationData { get; set; }
        [DataMember] public String IssuerScriptTemplate1 { get; set; }
        [DataMember] public String IssuerScriptTemplate2 { get; set; }
        [DataMember] public int WaitTime { get; set; }
        [DataMember] public int WaitTimeBeforeTransactionComplete { get; set; }
        [DataMember] public int EndSessionDisplayMessage { get; set; }
    }

    [DataContract]
    public class SendAcquirerResponseTransactionOutput
    {
        [DataMember] public int OperationStatus { get; set; }
        [DataMember] public SOLRILIOCommon.SmartCardTransactionType TransactionType { get; set; }
        [DataMember] public SOLRILIOCommon.PPSCRAEMVTransactionStatus TransactionStatus { get; set; }
        [DataMember] public String BatchData { get; set; }
        [DataMember] public byte[] RawBatchData { get; set; }
        [DataMember] public String KSN { get; set; }
        [DataMember] public String DeviceSerialNumber { get; set; }
        [DataMember] public String EncryptionType { get; set; }
        [DataMember] public String MerchantData { get; set; }
    }

    [DataContract]
    public class RequestSendAcquirerResponseResponse
    {
        [DataMember] public SendAcquirerResponseTransactionOutput TransactionOutput { get; set; }
    }

    /// <summary>
    /// Data is hex: the tags to read for GET, the TLV objects to write for SET.
    /// </summary>
    [DataContract]
    public class RequestEMVTagsRequest
    {
        [DataMember] public String DeviceID { get; set; }
        [DataMember] public RequestType RequestType { get; set; }
        [DataMember] public byte TagType { get; set; }
        [DataMember] public byte TagOperation { get; set; }
        [DataMember] public String Data { get; set; }
        [DataMember] public byte DataBase { get; set; }
        [DataMember] public byte TransactionType { get; set; }
        [DataMember] public int WaitTime { get; set; }
    }

    [DataContract]
    public class RequestEMVTagsResponse
    {
        [DataMember] public SOLRILIOCommon.SOLRILIOEMVTagInfo EMVTagOutput { get; set; }
    }

    /// <summary>
    /// Data is the hex command [reportId, payload...]. A SET ends when a report whose hex starts
    /// with WaitForReport arrives (the command's ACK is "0100" and its report ID); without it,
    /// on the first report.
    /// </summary>
    [DataContract]
    public class RequestSendCommandRequest
    {
        [DataMember] public String DeviceID { get; set; }
        [DataMember] public RequestType RequestType { get; set; }
        [DataMember] public String Data { get; set; }
        /// <summary>
        /// The initializer only runs for objects built with new; DataContractSerializer creates
        /// instances without running constructors or initializers, so a message that omits
        /// WaitForReport leaves it null rather than empty.
        /// </summary>
        [DataMember] public String WaitForReport { get; set; } = String.Empty;
        [DataMember] public int WaitTime { get; set; }
    }

    [DataContract]
    public class RequestSendCommandResponse
    {
        [DataMember] public String Data { get; set; }
        /// <summary>
        /// CardPresent and DeviceState repeat the pair in RequestDeviceStatusResponse, so a command
        /// reply also reports the reader's state.
        /// </summary>
        [DataMember] public bool CardPresent { get; set; }
        [DataMember] public String DeviceState { get; set; }
        [DataMember] public bool ResultStatus { get; set; }
        [DataMember] public String ResultMessage { get; set; }
    }

    [DataContract]
    public class RequestEndEMVSessionRequest
    {
        /// <summary>
        /// BLL.RequestEndEMVSession hands this request to the helper without opening DeviceID
        /// first.
        /// </summary>
        [DataMember] public String DeviceID { get; set; }
        [DataMember] public int EndSessionDisplayMessage { get; set; }
    }

    [DataContract]
    public class RequestEndEMVSessionResponse
    {
        /// <summary>
        /// The same status members as RequestSendCommandResponse, without Data.
        /// </summary>
        [DataMember] public bool CardPresent { get; set; }
        [DataMember] public String DeviceState { get; set; }
        [DataMember] public bool ResultStatus { get; set; }
        [DataMember] public String ResultMessage { get; set; }
    }

    [DataContract]
    public class RequestDeviceStatusRequest
    {
        /// <summary>
        /// BLL.GetDeviceStatus does not open this device before asking the helper for status.
        /// </summary>
        [DataMember] public String DeviceID { get; set; }
    }

    [DataContract]
    public class RequestDeviceStatusResponse
    {
        /// <summary>
        /// Status only: unlike the EMV session and command responses, it has no ResultStatus or
        /// ResultMessage.
        /// </summary>
        [DataMember] public bool CardPresent { get; set; }
        [DataMember] public String DeviceState { get; set; }
    }

    [DataContract]
    public class ReleaseDeviceExRequest
    {
        /// <summary>
        /// The only request with no DeviceID, since BLL.ReleaseDevice closes whatever device the
        /// shared helper holds.
        /// </summary>
        [DataMember] public int EndSessionDisplayMessage { get; set; }
    }
}
