/*
 * Drives the PIN pad over one connection at a time. Callers open a device, issue commands one
 * after another, and receive results as events raised on the service's report callback.
 * m_commandLock is held for a whole command exchange, so only one command is ever in flight. The
 * pending-answer fields are shared between the calling thread and the report thread, and locking
 * m_answerEvent guards them. Reports and state changes from any service other than the current
 * m_service are dropped. A disconnect wakes a waiting command, which then returns with no answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using FENLAFEN;

namespace SOLRILIONET
{
    /// <summary>
    /// The PIN pad device library. openDevice picks a FENLAFEN service from the device ID; every
    /// command goes out as [operation, reportId, payload...] through IMTService.sendData. A SET
    /// waits for the device's ACK report [0x01, status, reportId], whose status getStatusCode
    /// returns; a GET waits for the report it asked for. Results come later as reports that are
    /// turned into the events below; every report also goes out through onDataReady.
    /// </summary>
    public class SOLRILIO
    {
        #region Report IDs
        public const byte REPORT_ACK = SOLRILIOConstants.COMMAND_RESPONSE_ACK;
        public const byte REPORT_END_SESSION = 0x02;
        public const byte REPORT_DEVICE_STATE = 0x03;
        public const byte REPORT_REQUEST_CARD = 0x10;
        public const byte REPORT_REQUEST_MANUAL_CARD = 0x11;
        public const byte REPORT_REQUEST_PIN = 0x12;
        public const byte REPORT_REQUEST_SIGNATURE = 0x13;
        public const byte REPORT_REQUEST_SMART_CARD = 0x14;
        public const byte REPORT_ACQUIRER_RESPONSE = 0x15;
        public const byte REPORT_GET_EMV_TAGS = 0x16;
        public const byte REPORT_SET_EMV_TAGS = 0x17;
        public const byte REPORT_CARD_DATA = 0x20;
        public const byte REPORT_PIN_DATA = 0x21;
        public const byte REPORT_SIGNATURE = 0x22;
        public const byte REPORT_EMV_ARQC = 0x23;
        public const byte REPORT_EMV_BATCH = 0x24;
        public const byte REPORT_EMV_TAGS = 0x25;
        public const byte REPORT_POWER_UP_ICC = 0x26;
        public const byte REPORT_APDU = 0x27;
        public const byte REPORT_CA_PUBLIC_KEY = 0x28;
        public const byte REPORT_DISPLAY_COMPLETE = 0x29;
        public const byte REPORT_CLEAR_TEXT_ENTRY = 0x2A;
        public const byte REPORT_KEY_INPUT = 0x2B;
        public const byte REPORT_PROGRESS = 0x2C;
        #endregion

        /// <summary>Status of a command that got no ACK.</summary>
        public const int STATUS_NO_RESPONSE = -1;
        /// <summary>
        /// This is the number of milliseconds command waits for an ACK or report after a successful
        /// send.
        /// </summary>
        const int RESPONSE_TIMEOUT = 5000;
        /// <summary>
        /// This is the number of milliseconds openDevice waits for the service to report a connect
        /// or a disconnect.
        /// </summary>
        const int CONNECT_TIMEOUT = 10000;

        /// <summary>When true, openDevice reads the device status once it is connected.</summary>
        public static bool GetDeviceInfo = true;

        /// <summary>
        /// parseCard replaces this object as a whole on each card data report instead of changing
        /// its fields. A reader that holds the old reference keeps a consistent old record.
        /// </summary>
        public CardData card = new CardData();

        /// <summary>
        /// Each event is raised from dispatch on whichever thread the service uses to deliver
        /// reports, not on the thread that sent the command.
        /// </summary>
        public event OnCardRequestCompleteEvent onCardRequestComplete;
        public event OnEMVCompleteDataCompleteEvent onEMVDataComplete;
        public event OnEMVTransactionCompleteEvent onEmvTransactionComplete;
        public event OnSignatureArriveCompleteEvent onSignatureArrived;
        public event OnPowerUpICCCompleteEvent onPowerUpICC;
        public event OnAPDUArriveCompleteEvent onAPDUArrived;
        public event OnEMVTagsCompleteEvent onEMVTagsComplete;
        public event OnGetCAPublicKeyCompleteEvent onGetCAPublicKey;
        public event OnPINRequestCompleteEvent onPinRequestComplete;
        public event OnDeviceStateUpdateCompleteEvent onDeviceStateUpdated;
        public event OnDisplayRequestCompleteEvent onDisplayRequestComplete;
        public event OnDeviceConnectionStateChanged onDeviceConnectionStateChanged;
        public event OnClearTextUserDataEntryCompleteEvent onClearTextUserDataEntry;
        public event OnKeyInputCompleteEvent onKeyInput;
        public event OnProgressUpdateEvent onProgressUpdated;
        /// <summary>
        /// Raised for every accepted report, ACKs included, after that report's specific event.
        /// </summary>
        public event OnDataReadyCompleteEvent onDataReady;

        /// <summary>
        /// Callbacks compare their own service against this field, and that comparison is how late
        /// reports from a closed connection are ignored.
        /// </summary>
        private IMTService m_service;
        /// <summary>
        /// The service's state thread writes this flag and caller threads read it, so it is
        /// volatile.
        /// </summary>
        private volatile bool m_connected;
        /// <summary>
        /// Set on both connect and disconnect, so openDevice wakes in either case and then reads
        /// m_connected to tell which one happened.
        /// </summary>
        private ManualResetEvent m_connectedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Held for a whole command exchange, so a second caller waits until the first command has
        /// its answer or times out.
        /// </summary>
        private object m_commandLock = new object();
        /// <summary>
        /// This is the ACK status of the most recent SET, or STATUS_NO_RESPONSE (-1) when that SET
        /// got no ACK.
        /// </summary>
        private int m_statusCode;
        /// <summary>
        /// The default separator is '|'. requestCard replaces it only when it is given a non-zero
        /// separator, and parseCard uses it to join fields.
        /// </summary>
        private char m_fieldSeparator = '|';

        // The command waiting for its answer: a SET waits for the ACK of its report ID, a GET
        // for the report itself.
        private int m_pendingReportId = -1;
        /// <summary>
        /// True when the pending command is a GET, which lets the report with the same ID also
        /// count as its answer.
        /// </summary>
        private bool m_pendingGet;
        /// <summary>
        /// Written by onReport under the lock, and read and cleared by command under the same lock.
        /// </summary>
        private byte[] m_pendingAnswer;
        /// <summary>
        /// Also used as the lock object for the three pending fields, so it both guards them and
        /// signals that an answer arrived.
        /// </summary>
        private ManualResetEvent m_answerEvent = new ManualResetEvent(false);

        #region Device list and connection

        /// <summary>
        /// Comma-separated names of the HID and BLE PIN pads found. Empty where the Windows device
        /// API is absent.
        /// </summary>
        public String getDeviceList()
        {
            // Collects the names that the two device-list callbacks pass to add.
            List<String> names = new List<String>();
            Action<MTConnectionType, List<MTDeviceInformation>> add = (type, list) =>
            {
                names.AddRange(list.Select(d => d.Name).Where(n => !String.IsNullOrEmpty(n)));
            };
            // Each lookup has its own try, so a failure in the HID lookup still lets the BLE
            // lookup run.
            try { MTPPHIDServicePCL.requestDeviceList(add); } catch (Exception) { }
            try { MTPPBLEEMVServicePCL.requestDeviceList(MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_READER_SERVICE, add); } catch (Exception) { }
            // Unnamed devices were filtered out above. With no devices found, the result is an
            // empty string.
            return String.Join(",", names);
        }

        private static IMTService createService(String deviceID)
        {
            String id = deviceID.ToUpperInvariant();
            // The prefixes are tested in this order and the first match wins, so the order decides
            // which service a given ID gets.
            if (id.StartsWith(MTPPNETServicePCL.TCP_HEADER)) return new MTPPNETServicePCL();
            if (id.StartsWith(MTPPTCPServerServicePCL.IPSERVER_HEADER)) return new MTPPTCPServerServicePCL();
            if (id.StartsWith(MTPPTLS12ServerServicePCL.TLS12_HEADER)) return new MTPPTLS12ServerServicePCL();
            if (id.StartsWith("TLS12TRUST://")) return new MTPPTLS12TrustAllServicePCL();
            if (id.StartsWith(MTPPTLS12ServicePCL.TLS12_HEADER)) return new MTPPTLS12ServicePCL();

            List<MTDeviceInformation> ble = new List<MTDeviceInformation>();
            try
            {
                // The callback replaces ble with the list it receives. If the lookup throws, ble
                // stays empty and the ID falls through to HID.
                MTPPBLEEMVServicePCL.requestDeviceList(MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_READER_SERVICE, (type, list) => ble = list);
            }
            catch (Exception) { }
            // The ID is compared case-insensitively against each BLE device's name and address.
            if (ble.Any(d => String.Compare(d.Name, deviceID, true) == 0 || String.Compare(d.Address, deviceID, true) == 0))
            {
                return new MTPPBLEEMVServicePCL();
            }
            return new MTPPHIDServicePCL();
        }

        /// <summary>
        /// Connects to the device and returns 0 once it is connected, else a non-zero value.
        /// </summary>
        public int openDevice(String deviceID)
        {
            // A blank ID returns 1 before any existing connection is touched.
            if (String.IsNullOrWhiteSpace(deviceID))
            {
                return 1;
            }
            if (isDeviceOpened())
            {
                // Opening again first closes the current device, so its late reports cannot reach
                // the new session.
                closeDevice();
            }

            IMTService service = createService(deviceID);
            // The event is reset before connecting, so a signal left over from an earlier session
            // cannot end the wait below early.
            m_connectedEvent.Reset();
            // m_service is set before initialize, so state callbacks fired during connect pass the
            // identity check in onServiceState.
            m_service = service;
            try
            {
                // The lambdas capture this service instance, so every later callback carries it
                // for comparison with m_service.
                service.initialize(state => onServiceState(service, state), report => onReport(service, report), null, null);
                service.setDeviceID(deviceID);
                service.setAddress(deviceID);
                service.connect();
            }
            catch (Exception)
            {
                // No such device, or no device API on this machine.
                closeDevice();
                return 1;
            }

            // A timeout, or a disconnect reported during the wait, both end in closeDevice and a
            // return of 1.
            if (!m_connectedEvent.WaitOne(CONNECT_TIMEOUT) || !m_connected)
            {
                closeDevice();
                return 1;
            }
            if (GetDeviceInfo)
            {
                int errorCode = 0;
                // The error code is discarded, so a failed status read does not make openDevice
                // fail. Any device state report still reaches onDeviceStateUpdated through
                // dispatch.
                requestDeviceStatus(ref errorCode);
            }
            return 0;
        }

        private void onServiceState(IMTService service, MTServiceState state)
        {
            // Stops a closed service's state changes from altering the flags of the current
            // connection.
            if (service != m_service)
            {
                return;
            }
            switch (state)
            {
                case MTServiceState.SERVICE_CONNECTED:
                    m_connected = true;
                    // Setting the event releases openDevice's WaitOne, which then finds
                    // m_connected true.
                    m_connectedEvent.Set();
                    raiseConnectionState(MTConnectionState.Connected);
                    break;
                case MTServiceState.SERVICE_CONNECTING:
                    raiseConnectionState(MTConnectionState.Connecting);
                    break;
                case MTServiceState.SERVICE_DISCONNECTED:
                    // The Disconnected event is raised only if the device had been connected, so a
                    // failed connect or a second disconnect report raises nothing.
                    bool wasConnected = m_connected;
                    m_connected = false;
                    m_connectedEvent.Set();
                    // This wakes a command blocked in WaitOne. It finds no answer, so set reports
                    // STATUS_NO_RESPONSE without waiting for the full timeout.
                    m_answerEvent.Set();
                    if (wasConnected)
                    {
                        raiseConnectionState(MTConnectionState.Disconnected);
                    }
                    break;
            }
        }

        private void raiseConnectionState(MTConnectionState state)
        {
            if (onDeviceConnectionStateChanged != null)
            {
                onDeviceConnectionStateChanged(state);
            }
        }

        public bool isDeviceOpened()
        {
            // Both conditions are needed: m_service is set before the connection finishes, and
            // m_connected alone is true only between connect and disconnect.
            return m_service != null && m_connected;
        }

        /// <summary>
        /// Closes the connection; returns 0, or 1 when no device was open.
        /// </summary>
        public int closeDevice()
        {
            IMTService service = m_service;
            if (service == null)
            {
                return 1;
            }
            // The close is reported here, on the caller's thread, and the service is dropped before
            // it disconnects: its read thread's report of the close could come late and close the
            // next connection.
            onServiceState(service, MTServiceState.SERVICE_DISCONNECTED);
            m_service = null;
            try
            {
                // Errors from disconnect are swallowed, and the call still returns 0 because the
                // local state is already cleared.
                service.disconnect();
            }
            catch (Exception)
            {
            }
            return 0;
        }

        #endregion

        #region Commands

        public int getStatusCode()
        {
            // Reflects only the last SET. GET commands and requestDeviceStatus do not change it.
            return m_statusCode;
        }

        public void clearBuffer()
        {
            // Takes the same lock as onReport and command, so the stored answer is never cleared
            // halfway through a match.
            lock (m_answerEvent)
            {
                m_pendingAnswer = null;
            }
        }

        /// <summary>
        /// Sends [operation, reportId, payload...] and waits for its answer; returns the answer,
        /// or null when none came.
        /// </summary>
        private byte[] command(byte operation, byte[] report)
        {
            // The service is copied locally, so a concurrent closeDevice clearing m_service does
            // not affect this call's send.
            IMTService service = m_service;
            if (service == null || !m_connected || report == null || report.Length == 0)
            {
                return null;
            }
            lock (m_commandLock)
            {
                lock (m_answerEvent)
                {
                    // The pending state is armed before sending, so an answer that arrives at once
                    // on the report thread is already matched.
                    m_pendingReportId = report[0];
                    m_pendingGet = operation == SOLRILIOConstants.OPERATION_GET;
                    m_pendingAnswer = null;
                    m_answerEvent.Reset();
                }
                byte[] answer = null;
                // If the send fails there is no wait, so the command returns null straight away.
                if (service.sendData(new byte[] { operation }.Concat(report).ToArray()))
                {
                    // The result of WaitOne is not checked. The answer read under the lock
                    // decides, and it is null after a timeout or a disconnect.
                    m_answerEvent.WaitOne(RESPONSE_TIMEOUT);
                }
                lock (m_answerEvent)
                {
                    answer = m_pendingAnswer;
                    // Setting this back to -1 means an answer that arrives after the timeout is
                    // not stored for the next command.
                    m_pendingReportId = -1;
                }
                return answer;
            }
        }

        /// <summary>
        /// Sends a SET and returns the status of its ACK, which getStatusCode also returns.
        /// </summary>
        private int set(byte reportId, params byte[] payload)
        {
            byte[] ack = command(SOLRILIOConstants.OPERATION_SET, new byte[] { reportId }.Concat(payload).ToArray());
            // In an ACK [0x01, status, reportId], byte 1 is the status. For example, [0x01, 0x00,
            // 0x10] gives 0 for requestCard.
            m_statusCode = (ack != null && ack.Length >= 2) ? ack[1] : STATUS_NO_RESPONSE;
            return m_statusCode;
        }

        public int requestCard(byte waitTime, byte displayMessage, byte tones, byte fieldSeparator)
        {
            // A separator of 0 keeps the previous one but is still sent to the device as given.
            if (fieldSeparator != 0)
            {
                m_fieldSeparator = (char)fieldSeparator;
            }
            return set(REPORT_REQUEST_CARD, waitTime, displayMessage, tones, fieldSeparator);
        }

        public int requestManualCardData(byte waitTime, byte tones, byte options, ref int result)
        {
            // The same ACK status is written to result and also returned.
            result = set(REPORT_REQUEST_MANUAL_CARD, waitTime, tones, options);
            return result;
        }

        public int requestPIN(byte waitTime, byte pinMode, byte minLength, byte maxLength, byte tones, byte options, byte fieldSeparator)
        {
            return set(REPORT_REQUEST_PIN, waitTime, pinMode, minLength, maxLength, tones, options, fieldSeparator);
        }

        public int requestSignature(byte waitTime, byte tones, byte options)
        {
            return set(REPORT_REQUEST_SIGNATURE, waitTime, tones, options);
        }

        /// <summary>
        /// Starts a chip transaction. amount and cashBack are 6-byte BCD; reserved goes to the
        /// device as it is (byte 15 selects quick chip).
        /// </summary>
        public int requestSmartCard(byte cardType, byte confirmationWaitTime, byte pinEntryWaitTime, byte tones, byte options, byte[] amount, byte transactionType, byte[] cashBack, byte[] reserved)
        {
            // The payload is five option bytes, six amount bytes, the transaction type, six
            // cash-back bytes, then the reserved bytes, which makes 18 bytes before reserved. A
            // null amount or cash back sends six zero bytes, which is zero in BCD.
            List<byte> payload = new List<byte> { cardType, confirmationWaitTime, pinEntryWaitTime, tones, options };
            payload.AddRange(amount ?? new byte[6]);
            payload.Add(transactionType);
            payload.AddRange(cashBack ?? new byte[6]);
            payload.AddRange(reserved ?? new byte[0]);
            return set(REPORT_REQUEST_SMART_CARD, payload.ToArray());
        }

        public int sendAcquirerResponse(byte[] data, int length)
        {
            // Take sends at most length bytes. A length larger than data sends all of data, and a
            // length of zero or less sends none.
            return set(REPORT_ACQUIRER_RESPONSE, data.Take(length).ToArray());
        }

        public int requestGetEMVTags(byte tagType, byte tagOperation, byte[] data, int length, byte database, byte transactionType, byte[] reserved)
        {
            return emvTags(REPORT_GET_EMV_TAGS, tagType, tagOperation, data, length, database, transactionType);
        }

        public int requestSetEMVTags(byte tagType, byte tagOperation, byte[] data, int length, byte database, byte transactionType, byte[] reserved)
        {
            return emvTags(REPORT_SET_EMV_TAGS, tagType, tagOperation, data, length, database, transactionType);
        }

        private int emvTags(byte reportId, byte tagType, byte tagOperation, byte[] data, int length, byte database, byte transactionType)
        {
            // The payload is [tagType, tagOperation, database, transactionType] followed by up to
            // length bytes of data. Null data adds nothing.
            byte[] payload = new byte[] { tagType, tagOperation, database, transactionType }.Concat((data ?? new byte[0]).Take(length)).ToArray();
            return set(reportId, payload);
        }

        public int endSession(int displayMessage)
        {
            // The cast keeps only the low byte, so for example 256 is sent as 0.
            return set(REPORT_END_SESSION, (byte)displayMessage);
        }

        public DEV_STATE_STAT requestDeviceStatus(ref int errorCode)
        {
            // When no valid report arrives, the caller gets this default-initialised state along
            // with errorCode STATUS_NO_RESPONSE.
            DEV_STATE_STAT state = new DEV_STATE_STAT();
            byte[] report = command(SOLRILIOConstants.OPERATION_GET, new byte[] { REPORT_DEVICE_STATE });
            // An ACK can also answer a pending GET, so the ID is checked. Seven bytes are required
            // because toDeviceState reads indices 1 to 6.
            if (report != null && report[0] == REPORT_DEVICE_STATE && report.Length >= 7)
            {
                state = toDeviceState(report);
                errorCode = 0;
            }
            else
            {
                errorCode = STATUS_NO_RESPONSE;
            }
            return state;
        }

        /// <summary>
        /// Sends the hex command [reportId, payload...] as a SET; returns the ACK status.
        /// </summary>
        public int sendSpecialCommand(String command)
        {
            // A null result from the converter returns STATUS_NO_RESPONSE without sending
            // anything.
            byte[] data = TelsaLio.utils.HexStringToByteArray(command ?? "");
            if (data == null)
            {
                return STATUS_NO_RESPONSE;
            }
            // The first decoded byte is the report ID and the rest is the payload. For example,
            // "0200" sends report 0x02 with payload { 0x00 }.
            return set(data[0], data.Skip(1).ToArray());
        }

        /// <summary>
        /// Sends the hex command [reportId, payload...] as a GET; returns the report that answers
        /// it, or null.
        /// </summary>
        public byte[] getSpecialCommand(String command)
        {
            // command returns null without sending when the converted command is null or empty.
            return this.command(SOLRILIOConstants.OPERATION_GET, TelsaLio.utils.HexStringToByteArray(command ?? ""));
        }

        #endregion

        #region Reports from the device

        private static DEV_STATE_STAT toDeviceState(byte[] report)
        {
            // Reads fixed indices 1 to 6 without checking the length. requestDeviceStatus checks
            // the length first, and on the dispatch path a short report throws and onReport
            // catches it.
            return new DEV_STATE_STAT
            {
                nDeviceState = report[1],
                nSessionState = report[2],
                nDeviceStatus = report[3],
                nDevCertStatus = report[4],
                nHWStatus = report[5],
                nICCMasterSessKeyStatus = report[6]
            };
        }

        private void onReport(IMTService service, byte[] report)
        {
            // Zero-length reports are dropped here, so dispatch and parseCard can always read
            // report[0].
            if (service != m_service || report == null || report.Length == 0)
            {
                return;
            }
            byte reportId = report[0];
            try
            {
                // Because the exception is caught, a malformed report still reaches onDataReady
                // and can still answer a pending command.
                dispatch(report);
            }
            catch (Exception)
            {
                // A short or malformed report raises no event.
            }
            if (onDataReady != null)
            {
                onDataReady(report);
            }

            // The events come first, so a report that answers a command has been handed on
            // before the caller's next step, which may set a new filter for reports.
            lock (m_answerEvent)
            {
                // An ACK must carry the acknowledged report ID at index 2 before it can match.
                bool isAck = reportId == REPORT_ACK && report.Length >= 3;
                // Either form can match whichever operation is pending. A GET for report 0x03 is
                // satisfied by a 0x03 report or by an ACK naming 0x03.
                if (m_pendingReportId >= 0 &&
                    ((isAck && report[2] == m_pendingReportId) || (m_pendingGet && reportId == m_pendingReportId)))
                {
                    m_pendingAnswer = report;
                    m_answerEvent.Set();
                }
            }
        }

        private void dispatch(byte[] report)
        {
            // Byte 1 is the operation status and everything from byte 2 on is the payload. A
            // one-byte report gives status 0 and empty data.
            byte status = report.Length > 1 ? report[1] : (byte)0;
            byte[] data = report.Skip(2).ToArray();
            switch (report[0])
            {
                case REPORT_DEVICE_STATE:
                    // toDeviceState reads bytes 1 to 6 here with no length check, so a short state
                    // report throws and raises no event.
                    if (onDeviceStateUpdated != null) onDeviceStateUpdated(toDeviceState(report));
                    break;
                case REPORT_CARD_DATA:
                    String cardData = parseCard(report);
                    if (onCardRequestComplete != null) onCardRequestComplete(cardData);
                    break;
                case REPORT_PIN_DATA:
                    if (onPinRequestComplete != null) onPinRequestComplete(Encoding.ASCII.GetString(data));
                    break;
                case REPORT_SIGNATURE:
                    if (onSignatureArrived != null) onSignatureArrived(status, data);
                    break;
                case REPORT_EMV_ARQC:
                    if (onEMVDataComplete != null) onEMVDataComplete(status, data);
                    break;
                case REPORT_EMV_BATCH:
                    if (onEmvTransactionComplete != null) onEmvTransactionComplete(status, data);
                    break;
                case REPORT_EMV_TAGS:
                    if (onEMVTagsComplete != null) onEMVTagsComplete(status, data);
                    break;
                case REPORT_POWER_UP_ICC:
                    if (onPowerUpICC != null) onPowerUpICC(status, data);
                    break;
                case REPORT_APDU:
                    if (onAPDUArrived != null) onAPDUArrived(status, data);
                    break;
                case REPORT_CA_PUBLIC_KEY:
                    if (onGetCAPublicKey != null) onGetCAPublicKey(status, data);
                    break;
                case REPORT_DISPLAY_COMPLETE:
                    if (onDisplayRequestComplete != null) onDisplayRequestComplete(status);
                    break;
                case REPORT_CLEAR_TEXT_ENTRY:
                    if (onClearTextUserDataEntry != null) onClearTextUserDataEntry(new CLEAR_TEXT_USER_ENTRY_DATA { OpStatus = status, Data = data });
                    break;
                case REPORT_KEY_INPUT:
                    // The key value is the first payload byte, report[2], so a report shorter than
                    // three bytes throws and raises no event.
                    if (onKeyInput != null) onKeyInput(status, report[2]);
                    break;
                case REPORT_PROGRESS:
                    // [id, status, item, percent]
                    if (onProgressUpdated != null) onProgressUpdated(status, report[2], report[3]);
                    break;
            }
        }

        /// <summary>
        /// Card data report: [0x20, opStatus, cardStatus, cardType, dataType, track1..3 status,
        /// MagnePrint status, MagStripe status], then fields each led by a length byte: masked
        /// track 1..3 (text), encrypted track 1..3, encrypted MagnePrint, KSN, serial number
        /// (text), masked PAN (text), CBC-MAC, MagnePrint status bytes. Fills card and returns
        /// the tracks, encrypted tracks, KSN and serial joined by the field separator.
        /// </summary>
        private String parseCard(byte[] report)
        {
            // A new object is filled and assigned to card only at the end, so a parse that throws
            // leaves the previous card in place.
            CardData c = new CardData();
            c.CardOperationStatus = report[1];
            c.CardStatus = report[2];
            c.CardType = report[3];
            c.DataType = report[4];
            c.Track1Status = c.EncTrack1Status = report[5];
            c.Track2Status = c.EncTrack2Status = report[6];
            c.Track3Status = c.EncTrack3Status = report[7];
            c.EncMPStatus = report[8];
            c.MSStatus = report[9];

            List<byte[]> fields = new List<byte[]>();
            // Each field is a length byte followed by that many bytes, and i skips 1 + length. For
            // example, 03 41 42 43 02 ... at index 10 gives "ABC", and the next field starts at
            // 14.
            for (int i = 10; i < report.Length; i += 1 + report[i])
            {
                // Take stops at the end of the report, so a length byte that overstates the
                // remaining bytes yields a shorter field instead of throwing.
                fields.Add(report.Skip(i + 1).Take(report[i]).ToArray());
            }
            // Fields missing at the end of the report read as empty, giving empty strings and zero
            // lengths.
            Func<int, byte[]> field = n => n < fields.Count ? fields[n] : new byte[0];
            Func<int, String> text = n => Encoding.ASCII.GetString(field(n));
            Func<int, String> hex = n => TelsaLio.utils.ByteArrayToHexString(field(n));

            c.Track1 = text(0); c.Track1Length = c.Track1.Length;
            c.Track2 = text(1); c.Track2Length = c.Track2.Length;
            c.Track3 = text(2); c.Track3Length = c.Track3.Length;
            c.EncTrack1 = hex(3); c.EncTrack1Length = field(3).Length;
            c.EncTrack2 = hex(4); c.EncTrack2Length = field(4).Length;
            c.EncTrack3 = hex(5); c.EncTrack3Length = field(5).Length;
            c.EncMP = hex(6); c.EncMPLength = field(6).Length;
            c.KSN = hex(7);
            c.SerialNumber = text(8);
            c.PANInfo = text(9); c.PANInfoLength = c.PANInfo.Length;
            c.CBCMAC = hex(10);
            c.MPSTS = hex(11);
            card = c;

            // Eight values are joined, so empty fields appear as adjacent separators. With '|' and
            // no track 3, "...|track2||enc1..." results.
            return String.Join(m_fieldSeparator.ToString(), c.Track1, c.Track2, c.Track3, c.EncTrack1, c.EncTrack2, c.EncTrack3, c.KSN, c.SerialNumber);
        }

        #endregion
    }
}
