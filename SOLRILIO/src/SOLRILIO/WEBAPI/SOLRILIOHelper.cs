/*
 * Drives one card-reader device object, m_SOLRILIO, through blocking request methods. Most request
 * methods refuse to start while m_OperationStatus is BUSY, then mark it BUSY, clear the shared
 * result buffers and replace the wait handle for their kind of result. They start an asynchronous
 * device call and block until a callback registered in the constructor stores the device's answer
 * and sets that handle, or the wait times out and a SOLRILIOFaultException is thrown. Callbacks
 * and requests communicate only through the m_ fields, so a request reads its result from the same
 * buffers the callback wrote. The card, PIN, signature, command, tag and smart-card requests need
 * the device already open, which SetDeviceParameter arranges. A chip payment then runs
 * RequestSmartCard or RequestSmartCardEx, then RequestSendAcquirerResponse, and ends with
 * RequestEndEMVSession or closeDevice.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Threading;
using SOLRILIONET;
using System.ServiceModel;

namespace SOLRILIO.WEBAPI
{
    /// <summary>
    /// Holds one SOLRILIO device connection and the last results it produced. Every request that
    /// checks m_OperationStatus does so before its try block, so a request that finds BUSY fails
    /// with OPERATION_COLLISION before it touches any buffer, handle or device state. One helper
    /// therefore serves one operation at a time. The results of a finished operation stay in the m_
    /// fields until the next request clears them.
    /// </summary>
    internal class SOLRILIOHelper
    {
        /// <summary>
        /// Raised only by openDevice, and only when createNewConnection is true; the bool it
        /// returns decides whether the open goes ahead. The event is invoked directly, without a
        /// null check, so a handler must be attached before openDevice is called with
        /// createNewConnection set. With several handlers attached, a C# delegate call returns the
        /// last handler's result.
        /// </summary>
        public event DeviceAvailable isDeviceAvailable;
        /// <summary>
        /// Raised by evDeviceConnectionStateChange on Connected and Disconnected, and only while
        /// reuseConnection is false, that is, after an openDevice call that asked for a new
        /// connection. It carries currentDeviceID. It is invoked without a null check, so a
        /// subscriber must exist before such a connection is opened.
        /// </summary>
        public event EventHandler<ConnectionInfo> deviceConnectionHasChanged;

        
        /// <summary>
        /// Receives the device ID passed to openDevice and returns true when that device may be
        /// opened; false makes openDevice throw OPERATION_INITIALIZATION_FAILURE.
        /// </summary>
        public delegate bool DeviceAvailable(String DeviceID);

        /// <summary>
        /// m_SOLRILIO and m_SOLRILIOCommon come from field initializers, which C# runs before this
        /// body, so both exist when the handlers are attached here. The constructor prepares the
        /// two-slot smart-card output and creates all six wait handles unsignalled. It subscribes
        /// the callbacks and finally asks the device library for its device list.
        /// </summary>
        public SOLRILIOHelper()
        {
            
            // Everything below runs once per helper. The event handlers stay bound to this
            // instance for the lifetime of m_SOLRILIO.
            m_SOLRILIOCommon.debugMessage("SOLRILIOHelper");
            // Create Handler

            m_SmartCardTransactionExOutput[0] = new SmartCardTransactionExOutput();
            // Slot 0 receives the ARQC result from evEMVDataComplete and slot 1 the batch result
            // from evEMVTransactionComplete. clearEMVData resets their fields but never replaces
            // the objects or their DataType, so the labels set here stay for the helper's
            // lifetime.
            m_SmartCardTransactionExOutput[1] = new SmartCardTransactionExOutput();

            m_SmartCardTransactionExOutput[0].DataType =  SmartCardDataType.ARQC;
            m_SmartCardTransactionExOutput[1].DataType =  SmartCardDataType.BATCH;

            // Manual-reset handles stay signalled once set. A WaitOne that starts after the
            // callback already fired therefore still returns true at once. The request methods
            // rely on this and replace a handle with a new unsignalled one before each device
            // call, instead of calling Reset. Callbacks always set whichever handle object the
            // field holds at that moment.
            m_HandleCardDataWaitComplete =  new EventWaitHandle(false, EventResetMode.ManualReset);
            m_HandleSignatureWaitComplete =  new EventWaitHandle(false, EventResetMode.ManualReset);
            m_HandlePINWaitComplete =  new EventWaitHandle(false, EventResetMode.ManualReset);
            m_HandleSendCommandWaitComplete =  new EventWaitHandle(false, EventResetMode.ManualReset);
            m_HandleSetEMVTagWaitComplete =  new EventWaitHandle(false, EventResetMode.ManualReset);
            m_HandleSmartCardWaitComplete =  new EventWaitHandle(false, EventResetMode.ManualReset);
            
            
            // Register Event
            m_SOLRILIO.onCardRequestComplete += new OnCardRequestCompleteEvent(this.evCardSwipeComplete);
            // Only the card, signature, PIN, EMV data, EMV transaction, EMV tag and data-ready
            // callbacks store results and set a wait handle. The connection-state callback may
            // call cleanUp. The remaining callbacks only write debug messages, so no request waits
            // on them.
            m_SOLRILIO.onEMVDataComplete += new OnEMVCompleteDataCompleteEvent(this.evEMVDataComplete);
            m_SOLRILIO.onEmvTransactionComplete +=  new OnEMVTransactionCompleteEvent(this.evEMVTransactionComplete);
            m_SOLRILIO.onSignatureArrived +=  new OnSignatureArriveCompleteEvent(evSignatureCaptureComplete);
            m_SOLRILIO.onPowerUpICC += new OnPowerUpICCCompleteEvent(evPowerUpICCComplete);
            m_SOLRILIO.onAPDUArrived +=  new OnAPDUArriveCompleteEvent(evAPDUComplete);
            m_SOLRILIO.onEMVTagsComplete +=  new OnEMVTagsCompleteEvent(evEMVTagsComplete);
            m_SOLRILIO.onGetCAPublicKey += new OnGetCAPublicKeyCompleteEvent(evCAPublicKeyComplete);
            m_SOLRILIO.onPinRequestComplete += new OnPINRequestCompleteEvent(evPINComplete);
            m_SOLRILIO.onDeviceStateUpdated += new OnDeviceStateUpdateCompleteEvent(evDeviceStateChange);
            m_SOLRILIO.onDisplayRequestComplete += new OnDisplayRequestCompleteEvent(evDisplayComplete);
            m_SOLRILIO.onDeviceConnectionStateChanged +=  new OnDeviceConnectionStateChanged(evDeviceConnectionStateChange);
            m_SOLRILIO.onClearTextUserDataEntry += new OnClearTextUserDataEntryCompleteEvent(evClearTextDataRequestComplete);
            m_SOLRILIO.onKeyInput  += new OnKeyInputCompleteEvent(evKeyComplete);
            m_SOLRILIO.onProgressUpdated +=  new OnProgressUpdateEvent(evProgressUpdated);
            m_SOLRILIO.onDataReady +=  new OnDataReadyCompleteEvent(evDataReady);
            
            
            // The returned list is not kept; getDeviceID calls getDeviceList again when it needs a
            // serial number for an error message.
            m_SOLRILIO.getDeviceList();
        }

        /// <summary>
        /// Reports the shared busy flag and the ID of the device SetDeviceParameter last opened
        /// successfully, without touching the device. This is the only method in the class that
        /// converts failures into WCF FaultException&lt;SOLRILIOException&gt;. A
        /// SOLRILIOFaultException keeps its message and code, and any other exception is mapped to
        /// the INTERNAL_APP_ERROR code as a decimal string.
        /// </summary>
        public RequestOperationStatusResponse RequestOperationStatus()
        {
            RequestOperationStatusResponse _Response = new RequestOperationStatusResponse();

            try
            {
                _Response.OperationStatus = m_OperationStatus;
                _Response.DeviceID = m_DeviceID;
            }
            catch(SOLRILIOCommon.SOLRILIOFaultException SOLRILIOFaultException)
            {
                throw new FaultException<SOLRILIOException>
                    (new SOLRILIOException()
                         {
                             AdditionalData = SOLRILIOFaultException.AdditionalData, 
                             TransactionUTCTimestamp = SOLRILIOFaultException.TransactionUTCTimestamp
                         }, SOLRILIOFaultException.Message, SOLRILIOFaultException.Code);
            }catch (FaultException FaultException)
            { throw new FaultException<SOLRILIOException>
                (new SOLRILIOException(), FaultException.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR))); 
            }
            catch (Exception Exception)
            { throw new FaultException<SOLRILIOException>
                (new SOLRILIOException(), Exception.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }

            return _Response;
        }
        /// <summary>
        /// Opens lpDeviceID or switches to it. When nothing is open, it opens the device. When the
        /// same ID is already open, it does nothing and keeps the connection. When a different ID
        /// is open, it closes the old device with endSession and opens the new one. Any failure
        /// leaves the device closed and m_Opened false, and no exception reaches the caller, so the
        /// outcome must be read back through isDeviceOpened or RequestOperationStatus.
        /// </summary>
        public void SetDeviceParameter(String lpDeviceID, bool createNewConnection)
        {
            m_SOLRILIOCommon.debugMessage("SOLRILIOHelper:setDeviceParameter");
            try
            {
                // m_Opened is this helper's own record of an open connection. It is set from
                // isDeviceOpened after an open attempt and cleared by cleanUp and closeDevice, and
                // it decides between the first-open and the switch-device branches.
                if (!m_Opened)
                {
                    m_SOLRILIOCommon.debugMessage("SOLRILIOHelper:setDeviceParameter:Not Opened");

                    try
                    {
                        // Set before opening so that connection-state events raised from here on
                        // report the ID being opened through deviceConnectionHasChanged.
                        currentDeviceID = lpDeviceID;
                        openDevice(lpDeviceID, createNewConnection); //Cannot connect to device, please check 
                        
                        // openDevice throws on a nonzero open result, but the library is asked
                        // again. m_DeviceID is recorded only when the device really reports itself
                        // open, and that value is what RequestOperationStatus returns and what the
                        // next call compares against.
                        m_Opened = isDeviceOpened();

                        if (m_Opened)
                        {
                           
                            m_DeviceID = lpDeviceID;
                        }
                        else
                        {
                            // closeDevice returns at once when the library reports the device not
                            // opened, so after a failed open this call does little beyond logging.
                            // It matters when the device opened partly but is not usable.
                            closeDevice(true);
                        }
                    }
                    catch (Exception exp)
                    {
                        m_Opened = false;
                        closeDevice(true);
                    }

                }
                else
                {
                    m_SOLRILIOCommon.debugMessage("SOLRILIOHelper:setDeviceParameter:Opened");
                    // C# string comparison here is by value. A repeated call with the same ID
                    // leaves the open connection and its session untouched, and a null lpDeviceID
                    // differs from any stored ID.
                    if (m_DeviceID != lpDeviceID)
                    {
                        try
                        {

                            m_SOLRILIOCommon.debugMessage("SOLRILIOHelper:setDeviceParameter:Trying to Open Different Device:DeviceID=" + lpDeviceID);
                            // The old device must be closed before the new one is opened, because
                            // one m_SOLRILIO instance drives only one connection.
                            closeDevice(true);

                             openDevice(lpDeviceID, createNewConnection);// cannot connect to the device, please check
                           
                            m_Opened = isDeviceOpened();
                            if (m_Opened)
                            {
                                m_DeviceID = lpDeviceID;
                            }
                            else
                            {
                                closeDevice(true);
                            }
                        }
                        catch (Exception exp)
                        {
                            m_Opened = false;
                            closeDevice(true);
                        }
                    }
                }

            }
            catch (Exception exp)
            {
                
            }
        }
        /// <summary>
        /// Forces the helper into a closed, idle state and releases every waiting request. It marks
        /// the device closed and closes it, optionally ending the session first. It then sets each
        /// wait handle that is not already set. A request blocked in WaitOne therefore returns true
        /// as if its callback had arrived, and reads whatever its buffer holds, typically the
        /// values clearAllData left there. evDeviceConnectionStateChange calls this on a
        /// disconnect.
        /// </summary>
        private void cleanUp(bool endSession = true, int endSessionDisplayMessage = 0)
        {
            m_Opened = false;
            // closeDevice returns early when the device is not open, so cleanUp can be called
            // after the library already closed the connection; the handles below are still set.
            closeDevice(endSession, endSessionDisplayMessage);
            
            // WaitOne with a zero timeout only tests the handle's state without blocking. Setting
            // an already-set manual-reset handle would change nothing, so the test only skips a
            // redundant call.
            if (!m_HandleCardDataWaitComplete.WaitOne(0, true))
            {
                m_HandleCardDataWaitComplete.Set();
            }
            if (!m_HandleSignatureWaitComplete.WaitOne(0, true))
            {
                m_HandleSignatureWaitComplete.Set();
            }
            if (!m_HandlePINWaitComplete.WaitOne(0, true))
            {
                m_HandlePINWaitComplete.Set();
            }
            if (!m_HandleSendCommandWaitComplete.WaitOne(0, true))
            {
                m_HandleSendCommandWaitComplete.Set();
            }
            if (!m_HandleSetEMVTagWaitComplete.WaitOne(0, true))
            {
                m_HandleSetEMVTagWaitComplete.Set();
            }
            if (!m_HandleSmartCardWaitComplete.WaitOne(0, true))
            {
                m_HandleSmartCardWaitComplete.Set();
            }
        }

        /// <summary>
        /// Asks the library for the live connection state; unlike m_Opened, this reflects the
        /// device even when the helper's own flag is out of date.
        /// </summary>
        public bool isDeviceOpened()
        {
            return m_SOLRILIO.isDeviceOpened();
        }

        /// <summary>
        /// Runs a chip-card transaction and returns a two-slot result, ARQC in slot 0 and batch in
        /// slot 1. Unlike RequestSmartCard, it never stores the request in deviceEMVRequest, so
        /// evEMVDataComplete signals as soon as the ARQC arrives. In QwickChip mode the method then
        /// waits a second time for the batch. Its Reserved buffer defaults to 29 bytes. On failure
        /// the session is ended and the device closed, and cleanUp runs only when the library's
        /// closeDevice returns 0.
        /// </summary>
        public RequestSmartCardExResponse RequestSmartCardEx(RequestSmartCardRequest lpRequest)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:RequestSmartCardEx");
            RequestSmartCardExResponse _Response = new RequestSmartCardExResponse();


            // Checked before the try block, so a collision throws without clearing data, ending
            // the session or closing the device of the operation already running.
            if (m_OperationStatus == OperationStatus.BUSY)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardEx");
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                            "Busy With Device[" + getDeviceID() +"]", null);
            }

            try
            {
                m_OperationStatus = OperationStatus.BUSY;
                // clearAllData also clears the library's card object and buffer through
                // clearCardSwipeData. It sets both smart-card outputs to their empty values, so
                // RawData fields read as null until a callback of this request fills them.
                clearAllData();

                if (m_SOLRILIO.isDeviceOpened())
                {

                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx Device Opened");
                    // A fresh handle is needed because the previous one may still be set from an
                    // earlier transaction or from cleanUp. Reusing it would end this wait before
                    // the device answered.
                    m_HandleSmartCardWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
                    byte[] lpAmount = new byte[6];
                    byte[] lpCashBack = new byte[6];
                    try
                    {

                        // Only '.' is removed before encoding, so the digits that reach
                        // stringTo6Bytes depend on how Convert.ToString formats the value. Text
                        // "12.50" becomes "1250", while "12.5" becomes "125". When stringTo6Bytes
                        // returns false, the request fails with INVALID_PARAMETER_PASSED.
                        String amount = Convert.ToString(lpRequest.Amount);
                        amount = amount.Replace(".", "");

                        if (!m_SOLRILIOCommon.stringTo6Bytes(0, amount, ref lpAmount))
                        {
                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardExInvalid Amount");
                            m_OperationStatus = OperationStatus.IDLE;
                            // This fault passes through the inner catch and then the outer
                            // SOLRILIOFaultException catch. Each of them calls endSession and
                            // closeDevice before rethrowing, so the caller receives
                            // INVALID_PARAMETER_PASSED unchanged and the device ends up closed.
                            // The cashback check below follows the same path with
                            // INVALID_CASHBACK.
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INVALID_PARAMETER_PASSED),
                          "Invalid Amount", null);
                        }

                        String cashbackAmount = Convert.ToString(lpRequest.CashBack);
                        cashbackAmount = cashbackAmount.Replace(".", "");
                        if (!m_SOLRILIOCommon.stringTo6Bytes(0, cashbackAmount, ref lpCashBack))
                        {
                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardExInvalid Cashback");
                            m_OperationStatus = OperationStatus.IDLE;
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INVALID_CASHBACK),
                         "Invalid Cashback", null);
                        }

                        byte[] lpReservedData;
                        bool lpQwickChipModeValue = lpRequest.QwickChipMode;
                        // Three cases set up the reserved bytes. When Reserved holds hex, its
                        // decoded bytes are sent as they are, and a 1 at index 15 turns QwickChip
                        // mode on locally. When Reserved is empty, 29 zero bytes are sent. When
                        // Reserved is null, 29 zero bytes are sent, with index 15 set to 1 when
                        // the request asked for QwickChip mode. Hex that decodes to fewer than 16
                        // bytes makes the index-15 read throw, which surfaces as
                        // INTERNAL_APP_ERROR.
                        if (lpRequest.Reserved != null)
                        {
                            if (lpRequest.Reserved.Length > 0)
                            {
                                lpReservedData = m_SOLRILIOCommon.hexToByteArray(lpRequest.Reserved);
                            }
                            else
                            {
                                lpReservedData = new byte[29];
                            }
                           
                            if(lpReservedData[15]==1)
                            {
                                lpQwickChipModeValue = true;
                            }
                        }
                        else
                        {
                            lpReservedData = new byte[29];
                            if (lpQwickChipModeValue)
                            {
                                lpReservedData[15] = 1;
                            }
                        }
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:CardType=" + lpRequest.CardType);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:QwickChipMode=" + lpQwickChipModeValue);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:ConfirmationTime=" + lpRequest.ConfirmationWaitTime);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:PINEntryWaitTime=" + lpRequest.PINEntryWaitTime);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:Tones=" + lpRequest.Tones);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:Options=" + lpRequest.Options);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:Amount=" + lpRequest.Amount);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:CashBack=" + lpRequest.CashBack);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:TransactionType=" + lpRequest.TransactionType);

                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:+ requestSmartCard");
                        // The request only starts the transaction. Its results arrive later
                        // through evEMVDataComplete and evEMVTransactionComplete, which fill
                        // m_SmartCardTransactionExOutput and set m_HandleSmartCardWaitComplete.
                        m_SOLRILIO.requestSmartCard(lpRequest.CardType, lpRequest.ConfirmationWaitTime, lpRequest.PINEntryWaitTime, lpRequest.Tones, lpRequest.Options, lpAmount, lpRequest.TransactionType, lpCashBack, lpReservedData);
                        // A nonzero status means the device rejected the request. The status is
                        // returned in slot 0 without waiting, and m_OperationStatus goes back to
                        // IDLE.
                        int lpResult = m_SOLRILIO.getStatusCode();
                        if (lpResult != 0)
                        {
                            _Response.TransactionOutput = new SmartCardTransactionExOutput[1];
                            _Response.TransactionOutput[0] = new SmartCardTransactionExOutput(){OperationStatus = lpResult};
                            m_OperationStatus = OperationStatus.IDLE;
                            return _Response;
                        }
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:- requestSmartCard");


                        // ConfirmationWaitTime is treated as seconds, with THREAD_WAIT_TIME
                        // seconds of margin, and WaitOne takes milliseconds. A 30-second
                        // confirmation wait gives (30 + 2) * 1000 = 32000 ms.
                        if (m_HandleSmartCardWaitComplete.WaitOne((lpRequest.ConfirmationWaitTime + THREAD_WAIT_TIME) * 1000))
                        {
                            m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx:Wait for requestSmartCard complete");

                            // The response holds the helper's own array, not a copy.
                            // ParseTLVResponse returns the same object it was given, so every
                            // write below changes those shared slot objects, which the next
                            // request's clearAllData resets.
                            _Response.TransactionOutput = m_SmartCardTransactionExOutput;
                            if (_Response.TransactionOutput != null)
                            {
                                // RawData is null here unless a callback of this request filled
                                // the slot, because clearAllData nulled it before the device call.
                                if (_Response.TransactionOutput[0].RawData != null)
                                {
                                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx: ARQC Received");
                                    _Response.TransactionOutput[0] = ParseTLVResponse(_Response.TransactionOutput[0], _Response.TransactionOutput[0].DataType, _Response.TransactionOutput[0].RawData);
                                }
                                // Slot 1 gets RawData only when evEMVTransactionComplete saw
                                // status 0x00 or 0x01. For any other status the batch is not
                                // parsed into slot 1, and the else branch below handles the
                                // missing batch.
                                if (_Response.TransactionOutput[1].RawData != null)
                                {
                                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx: Batch Received");
                                    _Response.TransactionOutput[1] = ParseTLVResponse(_Response.TransactionOutput[1], _Response.TransactionOutput[1].DataType, _Response.TransactionOutput[1].RawData);
                                }
                                else
                                {
                                    // In QwickChip mode the first wait ended on the ARQC, and the
                                    // batch may still be on its way. The method waits once more,
                                    // with the same timeout as the first wait.
                                    if (lpQwickChipModeValue)
                                    {
                                        // A batch that came before the fresh handle set the old one.
                                        m_HandleSmartCardWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
                                        // The check on RawBatchData runs first and short-circuits.
                                        // evEMVTransactionComplete writes that field for every
                                        // status before it sets the handle, so a batch that
                                        // arrived between the two waits is taken without waiting.
                                        if (m_SmartCardTransactionOutput.RawBatchData != null || m_HandleSmartCardWaitComplete.WaitOne((lpRequest.ConfirmationWaitTime + THREAD_WAIT_TIME) * 1000))
                                        {
                                            if (_Response.TransactionOutput[1].RawData != null)
                                            {
                                                m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCardEx: Batch Received");
                                                _Response.TransactionOutput[1] = ParseTLVResponse(_Response.TransactionOutput[1], _Response.TransactionOutput[1].DataType, _Response.TransactionOutput[1].RawData);
                                            }
                                        }
                                        else
                                        {
                                            // On a second-wait timeout the session is ended and
                                            // the device closed here. cleanUp runs only when the
                                            // library's closeDevice returns 0. The timeout fault
                                            // then passes through both catch blocks, which end the
                                            // session and close again before the caller sees
                                            // OPERATION_TIMEDOUT.
                                            m_OperationStatus = OperationStatus.IDLE;
                                            m_SOLRILIO.endSession(lpRequest.EndSessionDisplayMessage);
                                            if (m_SOLRILIO.closeDevice() == 0)
                                            {
                                                cleanUp();
                                            }
                                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardExDevice Operation Timeout");
                                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_TIMEDOUT),
                                                                                        "Device Operation Timeout", null);
                                        }
                                        
                                    }
                                }
                                    
                                    }
                        }
                        else
                        {
                            m_OperationStatus = OperationStatus.IDLE;
                            m_SOLRILIO.endSession(lpRequest.EndSessionDisplayMessage);
                            if (m_SOLRILIO.closeDevice() == 0)
                            {
                                cleanUp();
                            }
                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardExDevice Operation Timeout");
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_TIMEDOUT),
                                                                        "Device Operation Timeout", null);
                        }
                    }
                    catch (Exception Exception)
                    {
                        // Every exception inside the amount-to-wait section, including the faults
                        // thrown above, gets the session ended and the device closed here before
                        // it is rethrown to the outer catch blocks.
                        m_OperationStatus = OperationStatus.IDLE;
                        m_SOLRILIO.endSession(lpRequest.EndSessionDisplayMessage);
                        if (m_SOLRILIO.closeDevice() == 0)
                        {
                            cleanUp();
                        }
                        m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardEx:Excpetion:" + Exception.Message);
                        throw Exception;
                    }

                }
                else
                {
                    // This method never opens the device itself; when it is not open, the request
                    // fails with OPERATION_INITIALIZATION_FAILURE after the busy flag is reset.
                    m_OperationStatus = OperationStatus.IDLE;
                    m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardExDevice Open Failed");
                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                    "Device Open Failed", null);
                }


            }
            catch (SOLRILIOCommon.SOLRILIOFaultException SOLRILIOFaultException)
            {
                // Clears the partial EMV results so a later request or RequestOperationStatus
                // reader cannot see data from the failed transaction.
                clearAllData();
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardEx");
                m_OperationStatus = OperationStatus.IDLE;
                m_SOLRILIO.endSession(lpRequest.EndSessionDisplayMessage);
                if (m_SOLRILIO.closeDevice() == 0)
                {
                    cleanUp();
                }
                // SOLRILIOFaultException is rethrown unchanged so the caller keeps the original
                // fault code, such as timeout, invalid amount or invalid cashback.
                throw SOLRILIOFaultException;
            }
            catch (Exception Exception)
            {
                // Non-fault exceptions are wrapped as INTERNAL_APP_ERROR with the original
                // message. Here the library's closeDevice is called without checking its result
                // and cleanUp is not called, so the wait handles keep their state.
                clearAllData();
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardEx");
                m_OperationStatus = OperationStatus.IDLE;
                m_SOLRILIO.endSession(lpRequest.EndSessionDisplayMessage);
                    m_SOLRILIO.closeDevice();
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                             Exception.Message, null);
            }

            // Reached only after a successful wait. The device stays open, and the session stays
            // open for RequestSendAcquirerResponse.
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardEx");
            m_OperationStatus = OperationStatus.IDLE;
            return _Response;
        }
        /// <summary>
        /// Runs a chip-card transaction and returns one SmartCardTransactionOutput holding both
        /// ARQC and batch fields. The request object is kept in deviceEMVRequest for the duration
        /// of the call. In QwickChip mode evEMVDataComplete therefore does not end the wait on the
        /// ARQC, and the single wait ends on the transaction-complete callback. Reserved defaults
        /// to 43 bytes here. Every failure path calls cleanUp unconditionally, which closes the
        /// device and releases all wait handles.
        /// </summary>
        public RequestSmartCardResponse RequestSmartCard(RequestSmartCardRequest lpRequest)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:RequestSmartCard");
            RequestSmartCardResponse _Response = new RequestSmartCardResponse();

            if (m_OperationStatus == OperationStatus.BUSY)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCard");
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                             "Busy With Device[" + getDeviceID() + "]", null);
            }

            if (lpRequest != null)
            {
                // deviceEMVRequest is stored only once the request runs, and cleared on every way
                // out, so later RequestSmartCardEx calls never see its QwickChipMode.
                this.deviceEMVRequest = lpRequest;
            }

            try
            {
                // clearAllData runs after deviceEMVRequest is stored, but it does not touch that
                // field, so the QwickChip flag stays visible to the callbacks.
                m_OperationStatus = OperationStatus.BUSY;
                clearAllData();
                
                if (m_SOLRILIO.isDeviceOpened())
                {
                    
                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard Device Opened");
                    // A fresh handle keeps a signal from an earlier transaction, or from cleanUp,
                    // from ending this wait before the device answers.
                    m_HandleSmartCardWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
                    byte[] lpAmount = new byte[6];
                    byte[] lpCashBack = new byte[6];
                    try
                    {

                        // As in RequestSmartCardEx, only '.' is stripped. Text "12.50" becomes
                        // "1250" and text "12.5" becomes "125" before encoding into six bytes.
                        String amount = Convert.ToString(lpRequest.Amount);
                        amount = amount.Replace(".", "");

                        if (!m_SOLRILIOCommon.stringTo6Bytes(0, amount, ref lpAmount))
                        {
                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardInvalid Amount");
                            m_OperationStatus = OperationStatus.IDLE;
                            // This throw passes through the inner catch and then the outer
                            // SOLRILIOFaultException catch, both of which end the session and run
                            // cleanUp. The outer one also clears deviceEMVRequest, and the caller
                            // gets INVALID_PARAMETER_PASSED.
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INVALID_PARAMETER_PASSED),
                          "Invalid Amount", null);
                        }

                        String cashbackAmount = Convert.ToString(lpRequest.CashBack);
                        cashbackAmount = cashbackAmount.Replace(".", "");
                        if (!m_SOLRILIOCommon.stringTo6Bytes(0, cashbackAmount, ref lpCashBack))
                        {
                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardInvalid Cashback");
                            m_OperationStatus = OperationStatus.IDLE;
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INVALID_CASHBACK),
                         "Invalid Cashback", null);
                        }

                        byte[] lpReservedData;
                        bool lpQwickChipModeValue = lpRequest.QwickChipMode;
                        // A non-empty Reserved is decoded and sent unchanged, so it must decode to
                        // at least 16 bytes or the index-15 read throws and the call ends as
                        // INTERNAL_APP_ERROR. An empty Reserved gives 43 zero bytes.
                        if (lpRequest.Reserved != null)
                        {
                            if (lpRequest.Reserved.Length > 0)
                            {
                                lpReservedData = m_SOLRILIOCommon.hexToByteArray(lpRequest.Reserved);
                            }
                            else
                            {
                                lpReservedData = new byte[43];
                            }

                            // evEMVDataComplete reads the flag from the stored request.
                            if (lpReservedData[15] == 1)
                            {
                                // The assignment writes into the caller's request object, which is
                                // the same object held in deviceEMVRequest. The callback therefore
                                // sees QwickChip mode even when the caller turned it on only
                                // through the reserved bytes.
                                lpQwickChipModeValue = lpRequest.QwickChipMode = true;
                            }
                        }
                        else
                        {
                            // Only when Reserved is null does this method build the bytes itself.
                            // It sets index 15 for QwickChip mode and, when DefaultMessageDisplay
                            // is nonzero, index 36 to that value. A caller-supplied Reserved array
                            // is never altered.
                            lpReservedData = new byte[43];
                            if (lpQwickChipModeValue)
                            {
                                lpReservedData[15] = 1;
                            }

                            if (lpRequest.DefaultMessageDisplay != 0)
                            {
                                lpReservedData[36] = lpRequest.DefaultMessageDisplay;
                            }
                        }
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:CardType=" + lpRequest.CardType);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:QwickChipMode=" + lpQwickChipModeValue);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:ConfirmationTime=" + lpRequest.ConfirmationWaitTime);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:PINEntryWaitTime=" + lpRequest.PINEntryWaitTime);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:Tones=" + lpRequest.Tones);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:Options=" + lpRequest.Options);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:Amount=" + lpRequest.Amount);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:CashBack=" + lpRequest.CashBack);
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:TransactionType=" + lpRequest.TransactionType);
                        
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:+ requestSmartCard");
                        m_SOLRILIO.requestSmartCard(lpRequest.CardType, lpRequest.ConfirmationWaitTime, lpRequest.PINEntryWaitTime, lpRequest.Tones, lpRequest.Options, lpAmount, lpRequest.TransactionType, lpCashBack, lpReservedData);
                        // getStatusCode reports whether the device accepted the request. A nonzero
                        // code is returned in the response without waiting, and deviceEMVRequest
                        // is cleared here because this early return skips the cleanup at the end
                        // of the method.
                        int lpResult = m_SOLRILIO.getStatusCode();
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:- requestSmartCard return code :"+ lpResult);
                        if (lpResult != 0)
                        {
                            _Response.TransactionOutput = new SmartCardTransactionOutput(){OperationStatus = lpResult};
                            this.deviceEMVRequest = null;
                            m_OperationStatus = OperationStatus.IDLE;
                            return _Response;
                        }
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:- requestSmartCard");


                        if (m_HandleSmartCardWaitComplete.WaitOne((lpRequest.ConfirmationWaitTime + THREAD_WAIT_TIME*500) * 1000))
                        {
                            m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard:Wait for requestSmartCard complete");

                            // The response holds the helper's m_SmartCardTransactionOutput object
                            // itself. The ParseTLVResponse calls below write into that shared
                            // object, and the next request's clearAllData resets it.
                            _Response.TransactionOutput = m_SmartCardTransactionOutput;
                            if (_Response.TransactionOutput != null)
                            {
                                // The ARQC is parsed first and the batch second. Both calls write
                                // KSN, serial number, encryption type and the card fields into the
                                // same object, so batch values replace ARQC values for those
                                // fields. The isBatchData flag sends padded-byte count and SRED
                                // data to the ForBatch fields, so both sets of those two values
                                // survive.
                                if (_Response.TransactionOutput.RawARQCData != null)
                                {
                                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard: ARQC Received");
                                    _Response = ParseTLVResponse(_Response, _Response.TransactionOutput.RawARQCData);
                                }
                                if (_Response.TransactionOutput.RawBatchData != null)
                                {
                                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSmartCard: Batch Received");
                                    _Response = ParseTLVResponse(_Response, _Response.TransactionOutput.RawBatchData, true);
                                }
                            }
                        }
                        else
                        {
                            // On timeout, cleanUp closes the device and sets every wait handle.
                            // The fault then reaches the inner and outer catch blocks, which
                            // repeat endSession and cleanUp, and the outer one clears
                            // deviceEMVRequest before the caller sees OPERATION_TIMEDOUT.
                            m_OperationStatus = OperationStatus.IDLE;
                            m_SOLRILIO.endSession(lpRequest.EndSessionDisplayMessage);
                            cleanUp();
                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardDevice Operation Timeout");
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_TIMEDOUT),
                                                                        "Device Operation Timeout", null);
                        }
                    }
                    catch (Exception Exception)
                    {
                        m_OperationStatus = OperationStatus.IDLE;
                        m_SOLRILIO.endSession(lpRequest.EndSessionDisplayMessage);
                        cleanUp();
                        m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCard:Excpetion:" + Exception.Message);
                        throw Exception;
                    }

                }
                else
                {
                    // endSession and cleanUp are called even though the device is not open.
                    // cleanUp's closeDevice returns early in that case, but the wait handles are
                    // still set.
                    m_OperationStatus = OperationStatus.IDLE;
                    m_SOLRILIO.endSession(lpRequest.EndSessionDisplayMessage);
                    cleanUp();
                    m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCardDevice Open Failed");
                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                    "Device Open Failed", null);
                }


            }
            catch (SOLRILIOCommon.SOLRILIOFaultException SOLRILIOFaultException)
            {
                // Clearing deviceEMVRequest on every failure means later ARQC callbacks, outside
                // any RequestSmartCard call, set the wait handle immediately.
                clearAllData();
                this.deviceEMVRequest = null;
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCard");
                m_OperationStatus = OperationStatus.IDLE;
                m_SOLRILIO.endSession(lpRequest.EndSessionDisplayMessage);
                cleanUp();
                throw SOLRILIOFaultException;
            }
            catch (Exception Exception)
            {
                clearAllData();
                this.deviceEMVRequest = null;
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCard");
                m_OperationStatus = OperationStatus.IDLE;
                m_SOLRILIO.endSession(lpRequest.EndSessionDisplayMessage);
                cleanUp();
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                             Exception.Message, null);
            }
            // Cleared on success too, so a RequestSmartCardEx or RequestSendAcquirerResponse that
            // follows is not affected by this request's QwickChip flag.
            this.deviceEMVRequest = null;
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSmartCard");
            m_OperationStatus = OperationStatus.IDLE;
            return _Response;
        }

        /// <summary>
        /// Asks the device for manually keyed card data and waits for evCardSwipeComplete, the same
        /// callback a swipe triggers, through m_HandleCardDataWaitComplete. Unlike
        /// RequestCardSwipe, it also returns the status code the library reported through the ref
        /// argument.
        /// </summary>
        public RequestManualCardResponse RequestManualCard(RequestManualCardRequest lpRequest)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:RequestManualCard");
            RequestManualCardResponse _Response = new RequestManualCardResponse();
            _Response.CardManualOutput = new SOLRILIOCommon.SOLRILIOCardInfo();

            if (m_OperationStatus == OperationStatus.BUSY)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestManualCard");
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                             "Busy With Device[" + getDeviceID() + "]", null);
            }

            try
            {

                m_OperationStatus = OperationStatus.BUSY;
                if (m_SOLRILIO.isDeviceOpened())
                {
                    //"Try To Read Manual Entry Card Data From Device
                    clearAllData();
                    // Passed by ref, so it holds the value requestManualCardData left in it when
                    // the call returned, before the wait begins.
                    int lpResult = 0;

                    m_HandleCardDataWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

                    m_SOLRILIO.requestManualCardData(lpRequest.WaitTime, lpRequest.Tones, lpRequest.Options, ref lpResult);
                    // WaitTime is treated as seconds plus THREAD_WAIT_TIME; a 20-second wait gives
                    // (20 + 2) * 1000 = 22000 ms.
                    if (m_HandleCardDataWaitComplete.WaitOne((lpRequest.WaitTime + THREAD_WAIT_TIME) * 1000))
                    {
                        // Each field is copied into a separate object because clearAllData, called
                        // right after this block, resets every field of m_CardData. A response
                        // that held m_CardData itself would be emptied before it was returned.
                        _Response.CardManualOutput.StatusCode = lpResult;
                        _Response.CardManualOutput.CardData = m_CardData.CardData;
                        _Response.CardManualOutput.CardOperationStatus = m_CardData.CardOperationStatus;
                        _Response.CardManualOutput.CardStatus = m_CardData.CardStatus;
                        _Response.CardManualOutput.CardType = m_CardData.CardType;
                        _Response.CardManualOutput.CBCMAC = m_CardData.CBCMAC;
                        _Response.CardManualOutput.DataType = m_CardData.DataType;
                        _Response.CardManualOutput.EncryptedMagnePrint = m_CardData.EncryptedMagnePrint;
                        _Response.CardManualOutput.EncryptedMagnePrintLength = m_CardData.EncryptedMagnePrintLength;
                        _Response.CardManualOutput.EncryptedMagnePrintStatus = m_CardData.EncryptedMagnePrintStatus;
                        _Response.CardManualOutput.EncryptedTrack1 = m_CardData.EncryptedTrack1;
                        _Response.CardManualOutput.EncryptedTrack1Length = m_CardData.EncryptedTrack1Length;
                        _Response.CardManualOutput.EncryptedTrack1Status = m_CardData.EncryptedTrack1Status;
                        _Response.CardManualOutput.EncryptedTrack2 = m_CardData.EncryptedTrack2;
                        _Response.CardManualOutput.EncryptedTrack2Length = m_CardData.EncryptedTrack2Length;
                        _Response.CardManualOutput.EncryptedTrack2Status = m_CardData.EncryptedTrack2Status;
                        _Response.CardManualOutput.EncryptedTrack3 = m_CardData.EncryptedTrack3;
                        _Response.CardManualOutput.EncryptedTrack3Length = m_CardData.EncryptedTrack3Length;
                        _Response.CardManualOutput.EncryptedTrack3Status = m_CardData.EncryptedTrack3Status;
                        _Response.CardManualOutput.KSN = m_CardData.KSN;
                        _Response.CardManualOutput.MagnePrintStatus = m_CardData.MagnePrintStatus;
                        _Response.CardManualOutput.MagStripeStatus = m_CardData.MagStripeStatus;
                        _Response.CardManualOutput.PANData = m_CardData.PANData;
                        _Response.CardManualOutput.PANDataLength = m_CardData.PANDataLength;
                        _Response.CardManualOutput.TelsaLioSerialNumber = m_CardData.TelsaLioSerialNumber;
                        _Response.CardManualOutput.Track1 = m_CardData.Track1;
                        _Response.CardManualOutput.Track1Length = m_CardData.Track1Length;
                        _Response.CardManualOutput.Track1Status = m_CardData.Track1Status;
                        _Response.CardManualOutput.Track2 = m_CardData.Track2;
                        _Response.CardManualOutput.Track2Length = m_CardData.Track2Length;
                        _Response.CardManualOutput.Track2Status = m_CardData.Track2Status;
                        _Response.CardManualOutput.Track3 = m_CardData.Track3;
                        _Response.CardManualOutput.Track3Length = m_CardData.Track3Length;
                        _Response.CardManualOutput.Track3Status = m_CardData.Track3Status;
                    
                    }
                    else
                    {
                        clearAllData();
                        m_OperationStatus = OperationStatus.IDLE;
                        throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_TIMEDOUT),
                                                                    "Device Operation Timeout", null);
                    }
                }
                else
                {
                    clearAllData();
                    m_OperationStatus = OperationStatus.IDLE;
                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                    "Device Open Failed", null);
                }
                // Clears the card data held by this helper and the library's card buffer once the
                // response has its own copy.
                clearAllData();
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException SOLRILIOFaultException)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestManualCard");
                clearAllData();
                
                m_OperationStatus = OperationStatus.IDLE;
                throw SOLRILIOFaultException;
            }
            catch (Exception Exception)
            {
                clearAllData();
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestManualCard");
                m_OperationStatus = OperationStatus.IDLE;
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                             Exception.Message, null);
            }
            m_OperationStatus = OperationStatus.IDLE;
            return _Response;
        }

        /// <summary>
        /// Sends a raw device command (SET) or reads one back (GET). The device state is checked
        /// first: when a card is present and the state is not "00", the method returns ResultStatus
        /// false without sending anything. A SET waits for evDataReady to deliver a report whose
        /// hex starts with WaitForReport, while a GET is answered synchronously. When the device is
        /// not open, the method returns an empty response without a fault.
        /// </summary>
        public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest lpRequest)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:RequestSendCommand");
            RequestSendCommandResponse _Response = new RequestSendCommandResponse();


            if (m_OperationStatus == OperationStatus.BUSY)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSendCommand");
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                             "Busy With Device[" + getDeviceID() + "]", null);
            }

            try
            {

                m_OperationStatus = OperationStatus.BUSY;
                if (m_SOLRILIO.isDeviceOpened())
                {
                    if (m_SOLRILIO.isDeviceOpened())
                    {
                        int errorCode = -1;
                        // errorCode starts at -1 and becomes 0 only when the library read the
                        // status. On any other code, CardPresent keeps its default false and
                        // DeviceState stays unset, so the card check below lets the command
                        // through.
                        DEV_STATE_STAT DeviceState = m_SOLRILIO.requestDeviceStatus(ref errorCode);
                        if (errorCode == 0)
                        {
                            // Bit 4 is mask 0x10; a status byte of 0x13 gives 0x13 & 0x10 = 0x10,
                            // so CardPresent is true. ToString("X2") gives two upper-case hex
                            // digits, so a state value of 5 becomes "05" and only state 0 compares
                            // equal to "00".
                            _Response.CardPresent = IsBitSet(DeviceState.nICCMasterSessKeyStatus, 4);
                            _Response.DeviceState = DeviceState.nDeviceState.ToString("X2");
                        }
                        // A seated card with any device state other than "00" blocks the command.
                        // The method returns before the final reset, so it resets
                        // m_OperationStatus itself.
                        if (_Response.CardPresent && _Response.DeviceState != "00")
                        {
                            _Response.ResultMessage = "EMV Session active with ICC Card seated.";
                            _Response.ResultStatus = false;
                            m_OperationStatus = OperationStatus.IDLE;
                            return _Response;
                        }
                        else
                        {
                            _Response.ResultStatus = true;
                        }
                    }
                    else
                    {
                        m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEndEMVSession");
                        throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                        "Device Open Failed", null);
                    }
                    clearAllData();
                    // Both handles are replaced; only the send-command handle is waited on below,
                    // and evDataReady is its only setter.
                    m_HandleCardDataWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
                    m_HandleSendCommandWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
                    if (lpRequest.RequestType == RequestType.SET)
                    {
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSendCommand:CommandType.SET");
                        // WaitForReport must be set before the command is sent, because
                        // evDataReady compares every incoming report against it. When it is empty,
                        // every report matches, since any string starts with the empty string.
                        this.m_DeviceResponseData.WaitForReport = lpRequest.WaitForReport;
                        int lpResult = m_SOLRILIO.sendSpecialCommand(lpRequest.Data);

                        // A nonzero return means the command was not sent; it is reported with the
                        // OPERATION_COLLISION code and the text "Device Operation Failed", without
                        // waiting.
                        if (lpResult != 0)
                        {
                            clearAllData();
                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSendCommand OperationStatus =" + lpResult);
                            m_OperationStatus = OperationStatus.IDLE;
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                            "Device Operation Failed", null);
                        }

                        // A WaitTime of 10 gives (10 + 2) * 1000 = 12000 ms. On success the
                        // response takes the hex text evDataReady stored.
                        if (m_HandleSendCommandWaitComplete.WaitOne((lpRequest.WaitTime + THREAD_WAIT_TIME) * 1000))
                        {
                            _Response.Data = m_DeviceResponseData.Data;
                        }
                        else
                        {
                            clearAllData();
                            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:RequestSendCommand:Timeout");
                            m_OperationStatus = OperationStatus.IDLE;
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_TIMEDOUT),
                                                                      "Device Operation Timeout", null);

                        }

                    }
                    else if (lpRequest.RequestType == RequestType.GET)
                    {
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSendCommand:CommandType.GET");

                        // GET needs no callback; a null result leaves Data unset and clears the
                        // buffers, and the method still returns normally.
                        byte[] lpData = m_SOLRILIO.getSpecialCommand(lpRequest.Data);
                        if (lpData != null)
                        {
                            _Response.Data = m_SOLRILIOCommon.byteToHex(lpData);
                        }
                        else
                        {
                            clearAllData();
                        }
                    }
                    else
                    {
                        // Any RequestType other than SET or GET is refused with the
                        // OPERATION_COLLISION code and "Invalid Request Type".
                        m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSendCommand:Invalid Command Type");
                        clearAllData();
                        m_OperationStatus = OperationStatus.IDLE;
                        throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                                  "Invalid Request Type", null);

                    }
                }
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException SOLRILIOFaultException)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSendCommand");
                clearAllData();
                m_OperationStatus = OperationStatus.IDLE;
                throw SOLRILIOFaultException;
            }
            catch (Exception Exception)
            {
                 m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSendCommand");
                clearAllData();

                m_OperationStatus = OperationStatus.IDLE;
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                            Exception.Message, null);
            }
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSendCommand");
            m_OperationStatus = OperationStatus.IDLE;
            return _Response;
        }

        /// <summary>
        /// Asks the device for a card swipe and waits for evCardSwipeComplete through
        /// m_HandleCardDataWaitComplete. On success it copies m_CardData field by field into the
        /// response, then clears the shared buffers.
        /// </summary>
        public RequestCardSwipeResponse RequestCardSwipe(RequestCardSwipeRequest lpRequest)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:RequestCardSwipe");
            RequestCardSwipeResponse _Response = new RequestCardSwipeResponse();
            _Response.CardSwipeOutput = new SOLRILIOCommon.SOLRILIOCardInfo();

            if (m_OperationStatus == OperationStatus.BUSY)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestCardSwipe");
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                             "Busy With Device[" + getDeviceID() + "]", null);
            }

            try
            {

                m_OperationStatus = OperationStatus.BUSY;
                if (m_SOLRILIO.isDeviceOpened())
                {
                    clearAllData();
                    m_HandleCardDataWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

                    m_SOLRILIO.requestCard(lpRequest.WaitTime, lpRequest.DisplayMessage, lpRequest.Tones, lpRequest.FieldSeparator);
                    // WaitTime is treated as seconds plus THREAD_WAIT_TIME; a 30-second swipe
                    // window waits 32000 ms before OPERATION_TIMEDOUT.
                    if (m_HandleCardDataWaitComplete.WaitOne((lpRequest.WaitTime + THREAD_WAIT_TIME) * 1000))
                    {
                        // Copied field by field because clearAllData below resets m_CardData's
                        // fields. The copy keeps the returned values after the shared buffer is
                        // wiped.
                        _Response.CardSwipeOutput.CardData = m_CardData.CardData;
                        _Response.CardSwipeOutput.CardOperationStatus = m_CardData.CardOperationStatus;
                        _Response.CardSwipeOutput.CardStatus = m_CardData.CardStatus;
                        _Response.CardSwipeOutput.CardType = m_CardData.CardType;
                        _Response.CardSwipeOutput.CBCMAC = m_CardData.CBCMAC;
                        _Response.CardSwipeOutput.DataType = m_CardData.DataType;
                        _Response.CardSwipeOutput.EncryptedMagnePrint = m_CardData.EncryptedMagnePrint;
                        _Response.CardSwipeOutput.EncryptedMagnePrintLength = m_CardData.EncryptedMagnePrintLength;
                        _Response.CardSwipeOutput.EncryptedMagnePrintStatus = m_CardData.EncryptedMagnePrintStatus;
                        _Response.CardSwipeOutput.EncryptedTrack1 = m_CardData.EncryptedTrack1;
                        _Response.CardSwipeOutput.EncryptedTrack1Length = m_CardData.EncryptedTrack1Length;
                        _Response.CardSwipeOutput.EncryptedTrack1Status = m_CardData.EncryptedTrack1Status;
                        _Response.CardSwipeOutput.EncryptedTrack2 = m_CardData.EncryptedTrack2;
                        _Response.CardSwipeOutput.EncryptedTrack2Length = m_CardData.EncryptedTrack2Length;
                        _Response.CardSwipeOutput.EncryptedTrack2Status = m_CardData.EncryptedTrack2Status;
                        _Response.CardSwipeOutput.EncryptedTrack3 = m_CardData.EncryptedTrack3;
                        _Response.CardSwipeOutput.EncryptedTrack3Length = m_CardData.EncryptedTrack3Length;
                        _Response.CardSwipeOutput.EncryptedTrack3Status = m_CardData.EncryptedTrack3Status;
                        _Response.CardSwipeOutput.KSN = m_CardData.KSN;
                        _Response.CardSwipeOutput.MagnePrintStatus = m_CardData.MagnePrintStatus;
                        _Response.CardSwipeOutput.MagStripeStatus = m_CardData.MagStripeStatus;
                        _Response.CardSwipeOutput.PANData = m_CardData.PANData;
                        _Response.CardSwipeOutput.PANDataLength = m_CardData.PANDataLength;
                        _Response.CardSwipeOutput.TelsaLioSerialNumber = m_CardData.TelsaLioSerialNumber;
                        _Response.CardSwipeOutput.Track1 = m_CardData.Track1;
                        _Response.CardSwipeOutput.Track1Length = m_CardData.Track1Length;
                        _Response.CardSwipeOutput.Track1Status = m_CardData.Track1Status;
                        _Response.CardSwipeOutput.Track2 = m_CardData.Track2;
                        _Response.CardSwipeOutput.Track2Length = m_CardData.Track2Length;
                        _Response.CardSwipeOutput.Track2Status = m_CardData.Track2Status;
                        _Response.CardSwipeOutput.Track3 = m_CardData.Track3;
                        _Response.CardSwipeOutput.Track3Length = m_CardData.Track3Length;
                        _Response.CardSwipeOutput.Track3Status = m_CardData.Track3Status;
                    }
                    else
                    {
                        clearAllData();
                        m_OperationStatus = OperationStatus.IDLE;
                         
                        throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_TIMEDOUT),
                                                                    "Device Operation Timeout", null);
                    }
                }
                else
                {
                    clearAllData();
                    m_OperationStatus = OperationStatus.IDLE;
                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                    "Device Open Failed", null);
                }
                clearAllData();
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException SOLRILIOFaultException)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestCardSwipe");
                clearAllData();
                
                m_OperationStatus = OperationStatus.IDLE;
                throw SOLRILIOFaultException;
            }
            catch (Exception Exception)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestCardSwipe");
                clearAllData();
                
                m_OperationStatus = OperationStatus.IDLE;
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                            Exception.Message, null);
            }
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestCardSwipe");
            m_OperationStatus = OperationStatus.IDLE;
            return _Response;
        }

        /// <summary>
        /// Asks the device for a PIN entry and waits for evPINComplete through
        /// m_HandlePINWaitComplete. Only PINData is returned. The string reference is copied before
        /// clearAllData sets the shared field to String.Empty, so the response keeps the entered
        /// data.
        /// </summary>
        public RequestPINResponse RequestPIN(RequestPINRequest lpRequest)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:RequestPIN");
            RequestPINResponse _Response = new RequestPINResponse();
            _Response.PINOutput = new SOLRILIOCommon.SOLRILIOPINInfo();

            if (m_OperationStatus == OperationStatus.BUSY)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestPIN");
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                             "Busy With Device[" +getDeviceID() + "]", null);
            }

            try
            {
                m_OperationStatus = OperationStatus.BUSY;
                if (m_SOLRILIO.isDeviceOpened())
                {
                    clearAllData();
                    m_HandlePINWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

                    m_SOLRILIO.requestPIN(lpRequest.WaitTime, lpRequest.PINMode, lpRequest.MinPINLength, lpRequest.MaxPINLength, lpRequest.Tones, lpRequest.Options, lpRequest.FieldSeparator);

                    // A WaitTime of 60 gives (60 + 2) * 1000 = 62000 ms before the request fails
                    // with OPERATION_TIMEDOUT.
                    if (m_HandlePINWaitComplete.WaitOne((lpRequest.WaitTime + THREAD_WAIT_TIME) * 1000))
                    {
                        _Response.PINOutput.PINData = m_PINData.PINData;
                    }
                    else
                    {
                        clearAllData();
                        m_OperationStatus = OperationStatus.IDLE;
                        throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_TIMEDOUT),
                                                              "Device Operation Timeout", null);
                    }
                }
                else
                {
                    clearAllData();
                    m_OperationStatus = OperationStatus.IDLE;
                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                    "Device Open Failed", null);
                }
                clearAllData();
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException SOLRILIOFaultException)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestPIN");
                clearAllData();

                m_OperationStatus = OperationStatus.IDLE;
                throw SOLRILIOFaultException;
            }
            catch (Exception Exception)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestPIN");
                clearAllData();
                
                m_OperationStatus = OperationStatus.IDLE;
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                           Exception.Message, null);
            }
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestPIN");
            m_OperationStatus = OperationStatus.IDLE;
            return _Response;


        }

        /// <summary>
        /// Signature capture. Like the other requests, it sets m_OperationStatus back to IDLE on
        /// success as well as on its fault paths.
        /// </summary>
        public RequestSignatureResponse RequestSignature(RequestSignatureRequest lpRequest)
        {
            // The device call starts capture, and evSignatureCaptureComplete stores the status and
            // bytes before it sets m_HandleSignatureWaitComplete, so a successful wait always
            // finds them in place.
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:RequestSignature");
            RequestSignatureResponse _Response = new RequestSignatureResponse();
            _Response.SignatureOutput = new SOLRILIOCommon.SOLRILIOSignatureInfo();

            if (m_OperationStatus == OperationStatus.BUSY)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSignature");
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                             "Busy With Device[" + getDeviceID() + "]", null);
            }

            try
            {

                m_OperationStatus = OperationStatus.BUSY;
                if (m_SOLRILIO.isDeviceOpened())
                {
                    clearAllData();
                    m_HandleSignatureWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

                    m_SOLRILIO.requestSignature(lpRequest.WaitTime, lpRequest.Tones, lpRequest.Options);

                    if (m_HandleSignatureWaitComplete.WaitOne((lpRequest.WaitTime + THREAD_WAIT_TIME) * 1000))
                    {
                        _Response.SignatureOutput.SignatureOperationStatus = m_SignatureData.SignatureOperationStatus;
                        // The byte array reference is copied. clearSignatureData later sets the
                        // field to null rather than clearing the array, so the response still
                        // holds the captured bytes.
                        _Response.SignatureOutput.SignatureData = m_SignatureData.SignatureData;
                    }
                    else
                    {
                        clearAllData();
                        m_OperationStatus = OperationStatus.IDLE;
                        throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_TIMEDOUT),
                                                              "Device Operation Timeout", null);
                    }
                }
                else
                {
                    clearAllData();
                    m_OperationStatus = OperationStatus.IDLE;
                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                    "Device Open Failed", null);
                }
                clearAllData();
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException SOLRILIOFaultException)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSignature");
                clearAllData();
                
                m_OperationStatus = OperationStatus.IDLE;
                throw SOLRILIOFaultException;
            }
            catch (Exception Exception)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSignature");
                clearAllData();
                
                m_OperationStatus = OperationStatus.IDLE;
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                            Exception.Message, null);
            }
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSignature");
            m_OperationStatus = OperationStatus.IDLE;
            return _Response;
        }




        /// <summary>
        /// Fills one slot of the two-slot output from raw TLV bytes and returns the same object it
        /// received. Every field is read only when the parser finds the EMV SRED bytes; without
        /// them the slot is returned unchanged. Found values are converted with byteToHex, except
        /// the padded-byte count, which takes the first byte.
        /// </summary>
        public SmartCardTransactionExOutput ParseTLVResponse(SmartCardTransactionExOutput lpSmartCardTransactionExOutput, SmartCardDataType DataType, byte[] lpData)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:ParseTLVResponse");
            SmartCardTransactionExOutput _TransactionOutput = lpSmartCardTransactionExOutput;
            
            // The parser is built once from lpData, and each getter below reads its tag from that
            // parsed data; a getter returning null leaves the matching field as clearEMVData set
            // it.
            NSMTEMVTLVParser.MTEMVTLVParser _EMVTagsParser = new NSMTEMVTLVParser.MTEMVTLVParser(lpData, true);

            //Tag-DFDF46
            byte[] lpOutput = _EMVTagsParser.getEMVSREDBytes();
            if (lpOutput != null)
            {
                //Tag-DFDF33
                lpOutput = _EMVTagsParser.getKSN();
                if (lpOutput != null)
                {
                    _TransactionOutput.KSN = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:KSN=" + _TransactionOutput.KSN);
                }

                //Tag-DFDF39
                lpOutput = _EMVTagsParser.getDeviceSerial();
                if (lpOutput != null)
                {
                    _TransactionOutput.DeviceSerialNumber = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:DSN=" + _TransactionOutput.DeviceSerialNumber);
                }

                //Tag-DFDF45
                lpOutput = _EMVTagsParser.getTransactionDataEncryptionType();
                if (lpOutput != null)
                {
                    _TransactionOutput.EncryptionType = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:EncryptionType=" + _TransactionOutput.EncryptionType);
                }

                //Tag-DFDF44
                lpOutput = _EMVTagsParser.getNumberOfPaddedBytes();
                if (lpOutput != null)
                {
                    // Only the first byte of the value is kept as the count.
                    _TransactionOutput.NumberOfPaddedBytes = lpOutput[0];
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:NumberOfPaddedBytes=" + _TransactionOutput.NumberOfPaddedBytes);
                }

                //Tag-DFDF46
                lpOutput = _EMVTagsParser.getEMVSREDBytes();
                if (lpOutput != null)
                {
                    _TransactionOutput.EMVSREDData = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:EMVSREDBytes=" + _TransactionOutput.EMVSREDData);
                }

                // Merchant Assigned Data  
                lpOutput = _EMVTagsParser.getMerchantData();
                if (lpOutput != null)
                {
                    _TransactionOutput.MerchantData = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:MerchantData=" + _TransactionOutput.MerchantData);
                }

                // Card Holder Name
                lpOutput = _EMVTagsParser.getCardHolderName();
                if (lpOutput != null)
                {
                    // The name bytes go through byteToHex like the binary fields, so they are not
                    // decoded as text here.
                    _TransactionOutput.CardHolderName = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:CardHolderName=" + _TransactionOutput.CardHolderName);
                }

                // Card Type
                lpOutput = _EMVTagsParser.getCardType();
                if (lpOutput != null)
                {
                    _TransactionOutput.CardType = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:CardType=" + _TransactionOutput.CardType);
                }
                // FALLBACK INDICATOR
                lpOutput = _EMVTagsParser.getFallBackIndicator();
                if (lpOutput != null)
                {
                    _TransactionOutput.FallbackIndicator = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:FallBackIndicator=" + _TransactionOutput.FallbackIndicator);
                }

                //Service Code
                lpOutput = _EMVTagsParser.getServiceCode();
                if (lpOutput != null)
                {
                    _TransactionOutput.ServiceCode = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:ServiceCode=" + _TransactionOutput.ServiceCode);
                }

                //MaskedICCTRack2
                lpOutput = _EMVTagsParser.getMaskedICCTrack2();
                if (lpOutput != null)
                {
                    _TransactionOutput.MaskedICCTrack2 = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:MaskedICCTrack2=" + _TransactionOutput.MaskedICCTrack2);
                }

                
            }
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:ParseTLVResponse");
            return _TransactionOutput;

        }

        /// <summary>
        /// Fills the single-object smart-card response from raw TLV bytes and returns the same
        /// response. isBatchData sends the padded-byte count and SRED data to the ForBatch fields,
        /// while every other found value overwrites the shared field. It also sets
        /// ApplicationIdentifier and CardBrand from the AID when present. Without an AID, it
        /// derives the brand from the masked track data. Nothing is filled when the SRED bytes are
        /// absent.
        /// </summary>
        public RequestSmartCardResponse ParseTLVResponse(RequestSmartCardResponse lpSmartCardResponse, byte[] lpData, bool isBatchData = false)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:ParseTLVResponse");
            RequestSmartCardResponse _TransactionOutput = lpSmartCardResponse;

            NSMTEMVTLVParser.MTEMVTLVParser _EMVTagsParser = new NSMTEMVTLVParser.MTEMVTLVParser(lpData, true);

            //Tag-DFDF46
            byte[] lpOutput = _EMVTagsParser.getEMVSREDBytes();
            if (lpOutput != null)
            {
                //Tag-DFDF33
                lpOutput = _EMVTagsParser.getKSN();
                if (lpOutput != null)
                {
                    // With a batch parsed after an ARQC, as RequestSmartCard does, this and the
                    // next fields end up holding the batch's values.
                    _TransactionOutput.TransactionOutput.KSN = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:KSN=" + _TransactionOutput.TransactionOutput.KSN);
                }

                //Tag-DFDF39
                lpOutput = _EMVTagsParser.getDeviceSerial();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.DeviceSerialNumber = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:DSN=" + _TransactionOutput.TransactionOutput.DeviceSerialNumber);
                }

                //Tag-DFDF45
                lpOutput = _EMVTagsParser.getTransactionDataEncryptionType();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.EncryptionType = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:EncryptionType=" + _TransactionOutput.TransactionOutput.EncryptionType);
                }

                //Tag-DFDF44
                lpOutput = _EMVTagsParser.getNumberOfPaddedBytes();
                if (lpOutput != null)
                {
                    if (!isBatchData)
                    {
                        _TransactionOutput.TransactionOutput.NumberOfPaddedBytes = lpOutput[0];
                        m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:NumberOfPaddedBytes=" + _TransactionOutput.TransactionOutput.NumberOfPaddedBytes);
                    }
                    else
                    {
                        _TransactionOutput.TransactionOutput.NumberOfPaddedBytesForBatch = lpOutput[0];
                    }
                }

                //Tag-DFDF46
                lpOutput = _EMVTagsParser.getEMVSREDBytes();
                if (lpOutput != null)
                {
                    if (!isBatchData)
                    {
                        _TransactionOutput.TransactionOutput.EMVSREDData = m_SOLRILIOCommon.byteToHex(lpOutput);
                    }
                    else
                    {
                        _TransactionOutput.TransactionOutput.EMVSREDDataForBatch = m_SOLRILIOCommon.byteToHex(lpOutput);
                    }
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:EMVSREDBytes=" + _TransactionOutput.TransactionOutput.EMVSREDData);
                }

                // Merchant Assigned Data  
                lpOutput = _EMVTagsParser.getMerchantData();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.MerchantData = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:MerchantData=" + _TransactionOutput.TransactionOutput.MerchantData);
                }

                // Card Holder Name
                lpOutput = _EMVTagsParser.getCardHolderName();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.CardHolderName = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:CardHolderName=" + _TransactionOutput.TransactionOutput.CardHolderName);
                }

                // Card Type
                lpOutput = _EMVTagsParser.getCardType();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.CardType = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:CardType=" + _TransactionOutput.TransactionOutput.CardType);
                }
                // FALLBACK INDICATOR
                lpOutput = _EMVTagsParser.getFallBackIndicator();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.FallbackIndicator = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:FallBackIndicator=" + _TransactionOutput.TransactionOutput.FallbackIndicator);
                }

                //Service Code
                lpOutput = _EMVTagsParser.getServiceCode();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.ServiceCode = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:ServiceCode=" + _TransactionOutput.TransactionOutput.ServiceCode);
                }

                //MaskedICCTRack2
                lpOutput = _EMVTagsParser.getMaskedICCTrack2();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.MaskedICCTrack2 = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:MaskedICCTrack2=" + _TransactionOutput.TransactionOutput.MaskedICCTrack2);
                }

                //AID
                if (_EMVTagsParser.getValueForTag(("9F06")) != null)
                {
                    _TransactionOutput.TransactionOutput.ApplicationIdentifier = m_SOLRILIOCommon.byteToHex(_EMVTagsParser.getValueForTag(("9F06")));
                    // getCardBrandByAID keeps the first 10 hex characters, so a 14-character AID
                    // is cut to its first 10. An AID shorter than 10 characters makes Substring
                    // throw, and the calling request reports INTERNAL_APP_ERROR.
                    _TransactionOutput.TransactionOutput.CardBrand = getCardBrandByAID(m_SOLRILIOCommon.byteToHex(_EMVTagsParser.getValueForTag(("9F06"))));
                }
                else
                {
                    // The masked track 2 in DFDF4D; DFDF33 holds the KSN, not track data. getPAN
                    // expects ASCII track-2 text with ';' and '?' sentinels, so data not in that
                    // form fails there.
                    var trackData = _EMVTagsParser.getValueForTag(("DFDF4D"));

                    if (trackData != null)
                    {
                        _TransactionOutput.TransactionOutput.CardBrand = getCardBrand(trackData);
                    }
                }
            }
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:ParseTLVResponse");
            return _TransactionOutput;
        }

        /// <summary>
        /// Extracts the PAN from raw track bytes through getPAN and returns the brand name the
        /// CreditCardValidator detector gives for it. getPAN's exceptions propagate to the caller.
        /// </summary>
        private String getCardBrand(byte[] trackData)
        {
            var PAN = getPAN(trackData);
            CreditCardValidator.CreditCardDetector detector = new CreditCardValidator.CreditCardDetector(PAN.PAN);
            return detector.BrandName;
        }

        /// <summary>
        /// Uses the first 10 characters of the AID hex text for an AID lookup with PAN lookup
        /// turned off; shorter text makes Substring throw.
        /// </summary>
        private String getCardBrandByAID(String AID)
        {
            CreditCardValidator.CreditCardDetector detector = new CreditCardValidator.CreditCardDetector(AID.Substring(0, 10), PANLookup: false, AIDLookup: true);
            return detector.BrandName;
        }


        /// <summary>
        /// Reads the bytes as UTF-8 text, takes what lies between the first ';' and the last '?',
        /// rejects more than 40 characters, and splits at '='. Missing '?' gives a negative
        /// Substring length and throws. Missing ';' gives IndexOf -1, so the cut starts at index 0.
        /// With no '=', parts[1] is out of range and throws.
        /// </summary>
        private TrackTwoModel getPAN(byte[] trackData)
        {
            /*
            I struggled on this decryption, for a while I though Trakc2 is HEX encripted,
            finally I m convert it as UTF8 
            */
            var result = System.Text.Encoding.UTF8.GetString(trackData);

            // Text ";1234567890123456=25121011234?" gives the inner part
            // "1234567890123456=25121011234", 28 characters, within the 40 limit. The first '='
            // splits it into PAN "1234567890123456" and "25121011234". That second part yields
            // expiration "2512", service code "101" and discretionary data "1234". SourceString
            // keeps the sentinels.
            var trackTwo = result.Substring(result.IndexOf(_SS2) + 1, result.LastIndexOf(_ES2) - result.IndexOf(_SS2) - 1);
            if (trackTwo.Length > 40)
            {
                throw new Exception("Track data exced maximum length");
            }
            var parts = trackTwo.Split(_FS2);

            return new TrackTwoModel()
            {
                PAN = parts[0],
                ExpirationDate = new string(parts[1].Take(4).ToArray()),
                ServiceCode = new string(parts[1].Skip(4).Take(3).ToArray()),
                DiscretionaryData = new string(parts[1].Skip(7).ToArray()),
                SourceString = result.Substring(result.IndexOf(_SS2), result.LastIndexOf(_ES2) - result.IndexOf(_SS2) + 1)
            };
        }

        /// <summary>
        /// Ends the EMV session on request and reports card presence and device state. It refuses
        /// while m_OperationStatus is anything but IDLE, returning ResultStatus false rather than
        /// throwing. It opens the device itself when needed. It always finishes with cleanUp, which
        /// closes the device and releases every waiting request, so a later request needs the
        /// device opened again.
        /// </summary>
        public RequestEndEMVSessionResponse RequestEndEMVSession(RequestEndEMVSessionRequest request)
        {
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEndEMVSession");
            RequestEndEMVSessionResponse _Response = new RequestEndEMVSessionResponse();
            try
            {
                // This check is against IDLE, not BUSY, and returns a plain response. A caller
                // polling to end a session gets a message while a transaction is still waiting for
                // the card.
                if (m_OperationStatus != OperationStatus.IDLE)
                {
                    _Response.ResultMessage = "EMV Session active, waiting for card.";
                    _Response.ResultStatus = false;
                    return _Response;
                }

                int errorCode = -1;
                if (!m_SOLRILIO.isDeviceOpened())
                {
                    currentDeviceID = request.DeviceID;
                    // Opens through the library directly, without the isDeviceAvailable check or
                    // the GetDeviceInfo reset in openDevice. It sets neither m_Opened nor
                    // m_DeviceID, but currentDeviceID is recorded for connection-state events.
                    if (m_SOLRILIO.openDevice(request.DeviceID) != 0)
                    {
                        throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                       "Device Open Failed", null);
                    }
                }
                if (m_SOLRILIO.isDeviceOpened())
                {
                    DEV_STATE_STAT DeviceState = m_SOLRILIO.requestDeviceStatus(ref errorCode);
                    if (errorCode == 0)
                    {
                        _Response.CardPresent = IsBitSet(DeviceState.nICCMasterSessKeyStatus, 4);
                        _Response.DeviceState = DeviceState.nDeviceState.ToString("X2");
                    }
                    // With the state read from the device, a seated card with a state other than
                    // "00" keeps the session. The else-if condition covers every other case, a
                    // card absent or a card present with state "00", so it acts as a plain else.
                    if (_Response.CardPresent && _Response.DeviceState != "00")
                    {
                        _Response.ResultMessage = "EMV Session active with ICC Card seated.";
                        _Response.ResultStatus = false;
                    }
                    else if ((_Response.CardPresent && _Response.DeviceState == "00") || !_Response.CardPresent)
                    {
                        _Response.ResultMessage = "EMV Session ended, ready for next transaction.";
                        _Response.ResultStatus = true;
                        m_OperationStatus = OperationStatus.IDLE;
                        // After ending the session, the status is read again, so the response
                        // reports the device as it is after the session ended.
                        m_SOLRILIO.endSession(request.EndSessionDisplayMessage);
                        DeviceState = m_SOLRILIO.requestDeviceStatus(ref errorCode);
                        if (errorCode == 0)
                        {
                            _Response.CardPresent = IsBitSet(DeviceState.nICCMasterSessKeyStatus, 4);
                            _Response.DeviceState = DeviceState.nDeviceState.ToString("X2");
                        }
                    }
                        // cleanUp receives ResultStatus as its endSession flag. A refused request
                        // closes the device without ending the session. An accepted one ends the
                        // session a second time inside closeDevice, with the same display message,
                        // before closing.
                        cleanUp(_Response.ResultStatus, request.EndSessionDisplayMessage);
                }
                else
                {
                    m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEndEMVSession");
                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                   "Device Open Failed", null);
                }
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException Exception)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEndEMVSession Exception With Message: " + Exception.Message);
                throw Exception;
            }
            catch (Exception Exception)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEndEMVSession Exception With Message: " + Exception.Message);
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                             Exception.Message, null);
            }
            return _Response;
        }

        /// <summary>
        /// Shifts 1 left by pos to build the mask; pos 4 gives 16 (0x10). A byte of 0x1F gives
        /// 0x10, so the result is true, and 0x0F gives 0, so the result is false.
        /// </summary>
        private bool IsBitSet(byte b, int pos)
        {
            return (b & (1 << pos)) != 0;
        }

        /// <summary>
        /// Reports card presence and device state without a busy check. It opens the device when
        /// needed and then closes it through the library whenever it is open at that point, even if
        /// it was open before the call. cleanUp runs only when that close returns 0. After this
        /// call the other request methods need the device opened again.
        /// </summary>
        public RequestDeviceStatusResponse RequestDeviceStatus(RequestDeviceStatusRequest request)
        {
            RequestDeviceStatusResponse _Response = new RequestDeviceStatusResponse();
            try
            {
                int errorCode = -1;
                if (!m_SOLRILIO.isDeviceOpened())
                {
                    if (m_SOLRILIO.openDevice(request.DeviceID) != 0)
                    {
                        throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                       "Device Open Failed", null);
                    }
                }
                if (m_SOLRILIO.isDeviceOpened())
                {
                    // errorCode stays -1 unless the read succeeds, in which case the response
                    // carries the bit-4 card flag and the two-digit hex state; on failure both
                    // fields keep their defaults.
                    DEV_STATE_STAT DeviceState = m_SOLRILIO.requestDeviceStatus(ref errorCode);
                    if (errorCode == 0)
                    {
                        _Response.CardPresent = IsBitSet(DeviceState.nICCMasterSessKeyStatus, 4);
                        _Response.DeviceState = DeviceState.nDeviceState.ToString("X2");
                    }
                    if (m_SOLRILIO.closeDevice() == 0)
                    {
                        cleanUp();
                    }
                }
                else
                {
                    m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:SendAcquirerResponse");
                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                "Device Open Failed", null);
                }
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException SOLRILIOFaultException)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:SendAcquirerResponse");
                throw SOLRILIOFaultException;
            }
            catch (Exception Exception)
            {
                m_SOLRILIOCommon.debugMessage("-SOLRILIOHelper: SendAcquirerResponse");
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                           Exception.Message, null);
            }
            return _Response;
        }

        /// <summary>
        /// Sends the host's authorization reply to the device and waits for the
        /// transaction-complete callback. KSN and device serial number are required hex strings.
        /// Issuer authentication data may be null but not empty, and the script templates are
        /// optional. MTAcquireResponseCodeManager builds the reply bytes from these values and the
        /// approval status. This method does not call clearAllData, so EMV data from the preceding
        /// RequestSmartCard remains until the batch callback overwrites it.
        /// </summary>
        public RequestSendAcquirerResponseResponse RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest RequestSendAcquirerResponseRequest)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:RequestSendAcquirerResponse");

            byte[] lpKSN = null;
            byte[] lpDeviceSerialNumber = null;
            byte[] lpIssAuthData = null;
            byte[] lpScriptTemplate1 = null;
            byte[] lpScriptTemplate2 = null;
            byte[] lpAcquirerResponseData;
            RequestSendAcquirerResponseResponse _Response = new RequestSendAcquirerResponseResponse();
            _Response.TransactionOutput = new SendAcquirerResponseTransactionOutput();
            // This busy check runs before the try block, so a collision leaves the running
            // operation's state untouched.
            if (m_OperationStatus == OperationStatus.BUSY)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestSendAcquirerResponse");
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                             "Busy With Device[" + getDeviceID() + "]", null);
            }
            try
            {
                m_OperationStatus = OperationStatus.BUSY;
                // Opens through the library directly when needed, without the availability check
                // and without updating m_Opened or m_DeviceID.
                if (!m_SOLRILIO.isDeviceOpened())
                {
                    if (m_SOLRILIO.openDevice(RequestSendAcquirerResponseRequest.DeviceID) != 0)
                    {
                        throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                       "Device Open Failed", null);
                    }
                }
                if (m_SOLRILIO.isDeviceOpened())
                {
                    try
                    {
                        MTAcquireResponseCodeManager MTAcquireResponseCodeManager = new MTAcquireResponseCodeManager();

                        //Building ARPC Request

                        //Add KSN bytes
                        if (RequestSendAcquirerResponseRequest.KSN != null)
                        {

                            // A null or empty KSN is refused with INTERNAL_APP_ERROR. The fault
                            // passes through the catch at the end of this try, which rethrows it
                            // unchanged, and then the outer SOLRILIOFaultException catch, so the
                            // caller sees the "Missing KSN" message. The serial-number checks
                            // below behave the same way.
                            if (RequestSendAcquirerResponseRequest.KSN.Length > 0)
                            {
                                lpKSN = m_SOLRILIOCommon.hexToByteArray(RequestSendAcquirerResponseRequest.KSN);
                            }
                            else
                            {
                                clearEMVData();
                                m_OperationStatus = OperationStatus.IDLE;
                                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                                             "Error Building ARPC Data:Missing KSN", null);
                            }
                        }
                        else
                        {
                            clearEMVData();
                            m_OperationStatus = OperationStatus.IDLE;
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                                         "Error Building ARPC Data:Missing KSN", null);
                        }

                        //Add Device Serial 
                        if (RequestSendAcquirerResponseRequest.DeviceSerialNumber != null)
                        {

                            if (RequestSendAcquirerResponseRequest.DeviceSerialNumber.Length > 0)
                            {
                                lpDeviceSerialNumber = m_SOLRILIOCommon.hexToByteArray(RequestSendAcquirerResponseRequest.DeviceSerialNumber);
                            }
                            else
                            {
                                clearEMVData();
                                m_OperationStatus = OperationStatus.IDLE;
                                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                                             "Error Building ARPC Data:Missing Device Serial", null);
                            }
                        }
                        else
                        {
                            clearEMVData();
                            m_OperationStatus = OperationStatus.IDLE;
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                                         "Error Building ARPC Data:Missing Device Serial", null);
                        }
                        try
                        {
                            // Null issuer authentication data is passed on as null. Empty text is
                            // refused, so an empty string and a missing value are treated
                            // differently.
                            if (RequestSendAcquirerResponseRequest.IssuerAuthenticationData != null)
                            {

                                if (RequestSendAcquirerResponseRequest.IssuerAuthenticationData.Length > 0)
                                {
                                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSendAcquirerResponse:IssuerAuthenticationDataRaw:" + RequestSendAcquirerResponseRequest.IssuerAuthenticationData);
                                    lpIssAuthData = m_SOLRILIOCommon.hexToByteArray(RequestSendAcquirerResponseRequest.IssuerAuthenticationData);
                                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSendAcquirerResponse:IssuerAuthenticationData:" + RequestSendAcquirerResponseRequest.IssuerAuthenticationData);

                                }
                                else
                                {
                                    clearEMVData();
                                    m_OperationStatus = OperationStatus.IDLE;
                                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                                                 "Error Building ARPC Data:Missing Issuer Authentication Data", null);
                                }
                            }
                            if (RequestSendAcquirerResponseRequest.IssuerScriptTemplate1 != null)
                            {
                                m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSendAcquirerResponse:IssuerScriptTemplate1:" + RequestSendAcquirerResponseRequest.IssuerScriptTemplate1);
                                lpScriptTemplate1 = m_SOLRILIOCommon.hexToByteArray(RequestSendAcquirerResponseRequest.IssuerScriptTemplate1);
                                if (RequestSendAcquirerResponseRequest.IssuerScriptTemplate1.Length > 0) lpScriptTemplate1 = m_SOLRILIOCommon.hexToByteArray(RequestSendAcquirerResponseRequest.IssuerScriptTemplate1);

                            }
                            if (RequestSendAcquirerResponseRequest.IssuerScriptTemplate2 != null)
                            {
                                m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestSendAcquirerResponse:IssuerScriptTemplate2:" + RequestSendAcquirerResponseRequest.IssuerScriptTemplate2);

                                if (RequestSendAcquirerResponseRequest.IssuerScriptTemplate2.Length > 0) lpScriptTemplate2 = m_SOLRILIOCommon.hexToByteArray(RequestSendAcquirerResponseRequest.IssuerScriptTemplate2);

                            }
                        }
                        catch (Exception e)
                        {
                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:SendAcquirerResponse");
                            clearEMVData();
                            m_OperationStatus = OperationStatus.IDLE;
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                                         "Error Building ARPC Data:" + e.Message, null);
                        }
                        try
                        {

                            bool lpHasScript = true;


                            lpAcquirerResponseData = MTAcquireResponseCodeManager.ConstructARPCFromIssuerRespData(
                                lpKSN,
                                lpDeviceSerialNumber,
                                lpHasScript,
                                RequestSendAcquirerResponseRequest.ApprovalStatus,
                                lpIssAuthData,
                                lpScriptTemplate1,
                                lpScriptTemplate2);
                            // When the builder returns null, nothing is sent and nothing is waited
                            // for. The method returns the empty TransactionOutput created at the
                            // start, with the busy flag reset.
                            if (lpAcquirerResponseData != null)
                            {

                                    // A fresh handle keeps a signal left by the ARQC phase or by
                                    // cleanUp from ending this wait before the device reports the
                                    // transaction result.
                                    m_HandleSmartCardWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

                                    
                                    m_SOLRILIOCommon.debugMessage("+  SOLRILIOHelper:SendAcquirerResponse:AcquirerResponse 2");
                                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:SendAcquirerResponse:AcquirerResponse:" + m_SOLRILIOCommon.byteToHex(lpAcquirerResponseData));

                                    int lpResult = m_SOLRILIO.sendAcquirerResponse(lpAcquirerResponseData, lpAcquirerResponseData.Length);
                                    m_SOLRILIOCommon.debugMessage("-  SOLRILIOHelper:SendAcquirerResponse:AcquirerResponse 2");

                                    // Unlike the other requests, no THREAD_WAIT_TIME margin is
                                    // added; a WaitTime of 15 gives exactly 15000 ms.
                                    if (m_HandleSmartCardWaitComplete.WaitOne((RequestSendAcquirerResponseRequest.WaitTime) * 1000))
                                    {
                                        
                                        //TLV Response
                                        _Response.TransactionOutput.BatchData = m_SmartCardTransactionOutput.BatchData;
                                        _Response.TransactionOutput.KSN = m_SmartCardTransactionOutput.KSN;
                                        _Response.TransactionOutput.DeviceSerialNumber =  m_SmartCardTransactionOutput.DeviceSerialNumber;
                                        _Response.TransactionOutput.OperationStatus = m_SmartCardTransactionOutput.OperationStatus;
                                        _Response.TransactionOutput.RawBatchData = m_SmartCardTransactionOutput.RawBatchData;
                                        _Response.TransactionOutput.MerchantData = m_SmartCardTransactionOutput.MerchantData;
                                        _Response.TransactionOutput.EncryptionType = m_SmartCardTransactionOutput.EncryptionType;
                                        _Response.TransactionOutput.TransactionStatus = m_SmartCardTransactionOutput.TransactionStatus;
                                        _Response.TransactionOutput.TransactionType = m_SmartCardTransactionOutput.TransactionType;
                                        _Response = ParseTLVResponse(_Response, m_SmartCardTransactionOutput.RawBatchData);
                                        // Sleeping here keeps m_OperationStatus BUSY, so other
                                        // requests get OPERATION_COLLISION during that many extra
                                        // seconds before this method returns.
                                        if (RequestSendAcquirerResponseRequest.WaitTimeBeforeTransactionComplete != 0) Thread.Sleep(RequestSendAcquirerResponseRequest.WaitTimeBeforeTransactionComplete* 1000);
                                        
                                    }
                                    else
                                    {
                                        // This timeout fault is thrown inside the try above, so
                                        // the catch below wraps it again. The caller receives
                                        // INTERNAL_APP_ERROR with the message "Error Building ARPC
                                        // Data:Device Operation Timeout:Send Acquirer Response".
                                        clearEMVData();
                                        m_SOLRILIO.endSession(RequestSendAcquirerResponseRequest.EndSessionDisplayMessage);
                                        m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:SendAcquirerResponse:Timeout");
                                        m_OperationStatus = OperationStatus.IDLE;
                                        throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                                                      "Device Operation Timeout:Send Acquirer Response", null);

                                    }

                            }


                        }
                        catch (Exception Exception)
                        {
                            // Every failure while building, sending, waiting or parsing, including
                            // the timeout fault, arrives here and is rewrapped with the "Error
                            // Building ARPC Data:" prefix.
                            clearEMVData();
                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:SendAcquirerResponse");

                            m_OperationStatus = OperationStatus.IDLE;
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                                         "Error Building ARPC Data:" + Exception.Message, null);
                        }
                    }
                    catch (Exception Exception)
                    {
                        m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:SendAcquirerResponse");
                        m_OperationStatus = OperationStatus.IDLE;
                        throw Exception;
                    }

                }
                else
                {
                    m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:SendAcquirerResponse");
                    m_OperationStatus = OperationStatus.IDLE;
                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                   "Device Open Failed", null);
                }


            }
            catch (SOLRILIOCommon.SOLRILIOFaultException SOLRILIOFaultException)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:SendAcquirerResponse");
                m_OperationStatus = OperationStatus.IDLE;
                throw SOLRILIOFaultException;
            }
            catch (Exception Exception)
            {
                m_SOLRILIOCommon.debugMessage("-SOLRILIOHelper: SendAcquirerResponse");
                m_OperationStatus = OperationStatus.IDLE;
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                             Exception.Message, null);
            }

            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:SendAcquirerResponse");
            m_OperationStatus = OperationStatus.IDLE;
            return _Response;
        
        }

        
        /// <summary>
        /// Reads or writes EMV tags on the device. A nonzero return from the library call fails at
        /// once. A nonzero status code is returned in EMVTagOperationStatus without waiting.
        /// Otherwise the method waits for evEMVTagsComplete. When the device is not open, it
        /// returns an empty output without a fault.
        /// </summary>
        public RequestEMVTagsResponse RequestEMVTags(RequestEMVTagsRequest lpRequest)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:RequestEMVTags");
            RequestEMVTagsResponse _Response = new RequestEMVTagsResponse();
            _Response.EMVTagOutput = new SOLRILIOCommon.SOLRILIOEMVTagInfo();
            // This busy check runs before the try block, so a collision leaves the running
            // operation's state and data untouched.
            if (m_OperationStatus == OperationStatus.BUSY)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEMVTags");
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                             "Busy With Device[" + getDeviceID() + "]", null);
            }
            try
            {
                m_OperationStatus = OperationStatus.BUSY;
                if (m_SOLRILIO.isDeviceOpened())
                {
                    
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:RequestEMVTags Device Opened:");
                    //"Try To Read Card Data From Device

                    clearAllData();
                    m_HandleSetEMVTagWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

                    // The tag data is decoded from hex before the request type is checked, so a
                    // malformed hex string fails as INTERNAL_APP_ERROR even for an invalid request
                    // type.
                    byte[] lpDataStream = m_SOLRILIOCommon.hexToByteArray(lpRequest.Data);

                    if (lpRequest.RequestType == RequestType.GET)
                    {
                        m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:RequestEMVTags GET:");
                        int lpResult = m_SOLRILIO.requestGetEMVTags(lpRequest.TagType, lpRequest.TagOperation, lpDataStream, lpDataStream.Length, lpRequest.DataBase, lpRequest.TransactionType, null);
                        if (lpResult != 0)
                        {
                            clearAllData();
                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEMVTags Operation Status=" + lpResult);
                            m_OperationStatus = OperationStatus.IDLE;
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                            "Device Operation Failed", null);
                        }
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:RequestEMVTags Operation Status=" + m_SOLRILIO.getStatusCode());
                        // The code is cast to byte, which keeps only its low 8 bits, so a status
                        // of 256 would show as 0 in EMVTagOperationStatus.
                        if (m_SOLRILIO.getStatusCode() != 0)
                        {
                            _Response.EMVTagOutput.EMVTagOperationStatus = (byte)m_SOLRILIO.getStatusCode();
                            
                        }
                        else
                        {
                            if (m_HandleSetEMVTagWaitComplete.WaitOne((lpRequest.WaitTime + THREAD_WAIT_TIME) * 1000))
                            {
                                // The response takes the helper's m_EMVTagData object itself. This
                                // method does not clear data after success, so the object keeps
                                // its values until the next request's clearAllData resets it.
                                _Response.EMVTagOutput = m_EMVTagData;

                            }
                            else
                            {
                                clearAllData();
                                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEMVTags:Timeout");

                                m_OperationStatus = OperationStatus.IDLE;
                                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_TIMEDOUT),
                                                                              "Device Operation Timeout", null);

                            }
                        }
                    }
                    else if (lpRequest.RequestType == RequestType.SET)
                    {
                        m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:RequestEMVTags SET:");
                        int lpResult = m_SOLRILIO.requestSetEMVTags(lpRequest.TagType, lpRequest.TagOperation, lpDataStream, lpDataStream.Length, lpRequest.DataBase, lpRequest.TransactionType, null);
                        if (lpResult != 0)
                        {
                            clearAllData();
                            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEMVTags Operation Status=" + lpResult);
                            m_OperationStatus = OperationStatus.IDLE;
                            throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                            "Device Operation Failed", null);
                        }

                        if (m_SOLRILIO.getStatusCode() != 0)
                        {
                            _Response.EMVTagOutput.EMVTagOperationStatus = (byte)m_SOLRILIO.getStatusCode();
                        }
                        else
                        {
                            // For tag operations 0x04 and 0x05 the method returns without waiting,
                            // so EMVTagOutput stays the empty object created at the start.
                            if (lpRequest.TagOperation != 0x04 && lpRequest.TagOperation != 0x05)
                            {
                                if (m_HandleSetEMVTagWaitComplete.WaitOne((lpRequest.WaitTime + THREAD_WAIT_TIME) * 1000))
                                {
                                    _Response.EMVTagOutput = m_EMVTagData;

                                }
                                else
                                {
                                    clearAllData();
                                    m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEMVTags:Timeout");

                                    m_OperationStatus = OperationStatus.IDLE;
                                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_TIMEDOUT),
                                                                                  "Device Operation Timeout", null);

                                }
                            }
                        }
                    }
                    else
                    {
                        clearAllData();
                        m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEMVTags:INVALID Command Type");
                        m_OperationStatus = OperationStatus.IDLE;
                        throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_COLLISION),
                                                               "Invalid Request Type", null);
                    }

                }
                else
                {
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:RequestEMVTags Device Not Opened:");
                }
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException SOLRILIOFaultException)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEMVTags");
                clearAllData();
                m_OperationStatus = OperationStatus.IDLE;
                throw SOLRILIOFaultException;
            }
            catch (Exception Exception)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEMVTags");
                clearAllData();
                
                m_OperationStatus = OperationStatus.IDLE;
                throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR),
                                                          Exception.Message, null);
            }
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:RequestEMVTags");
            m_OperationStatus = OperationStatus.IDLE;
            return _Response;


        }

        /// <summary>
        /// Fills the acquirer-response output from raw batch TLV and returns the same object. Only
        /// KSN, serial number, encryption type and merchant data are read, and only when the SRED
        /// bytes are present. Each found value replaces what RequestSendAcquirerResponse copied
        /// from m_SmartCardTransactionOutput.
        /// </summary>
        public RequestSendAcquirerResponseResponse ParseTLVResponse(RequestSendAcquirerResponseResponse RequestSendAcquirerResponseResponse, byte[] lpData)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:ParseTLVResponse");
            RequestSendAcquirerResponseResponse _TransactionOutput = RequestSendAcquirerResponseResponse;

            NSMTEMVTLVParser.MTEMVTLVParser _EMVTagsParser = new NSMTEMVTLVParser.MTEMVTLVParser(lpData, true);

            //Tag-DFDF46
            byte[] lpOutput = _EMVTagsParser.getEMVSREDBytes();
            if (lpOutput != null)
            {
                //Tag-DFDF33
                lpOutput = _EMVTagsParser.getKSN();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.KSN = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:KSN=" + _TransactionOutput.TransactionOutput.KSN);
                }

                //Tag-DFDF39
                lpOutput = _EMVTagsParser.getDeviceSerial();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.DeviceSerialNumber = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:DSN=" + _TransactionOutput.TransactionOutput.DeviceSerialNumber);
                }

                //Tag-DFDF45
                lpOutput = _EMVTagsParser.getTransactionDataEncryptionType();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.EncryptionType = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:EncryptionType=" + _TransactionOutput.TransactionOutput.EncryptionType);
                }


                // Merchant Assigned Data  
                lpOutput = _EMVTagsParser.getMerchantData();
                if (lpOutput != null)
                {
                    _TransactionOutput.TransactionOutput.MerchantData = m_SOLRILIOCommon.byteToHex(lpOutput);
                    m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:ParseTLVResponse:MerchantData=" + _TransactionOutput.TransactionOutput.MerchantData);
                }
            }
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:ParseTLVResponse");
            return _TransactionOutput;

        }

        /// <summary>
        /// Resets the signature result; SignatureData becomes null rather than an empty array.
        /// </summary>
        private void clearSignatureData()
        {
            m_SignatureData.SignatureOperationStatus = 0;
            m_SignatureData.SignatureData = null;
        }

        private void clearPINData()
        {
            m_PINData.PINData = String.Empty;
        }

        /// <summary>
        /// An empty WaitForReport makes evDataReady accept every report that reaches its
        /// WaitForReport comparisons, since every string starts with "".
        /// </summary>
        private void clearCommandData()
        {
            m_DeviceResponseData.Data = String.Empty;
            m_DeviceResponseData.WaitForReport = String.Empty;
        }

        /// <summary>
        /// Besides resetting every field this helper keeps, it clears the library's card object and
        /// buffer, so a swipe result from before the request cannot be read back. StatusCode is set
        /// to -1, the value a manual-card response keeps when no status was reported.
        /// </summary>
        private void clearCardSwipeData()
        {
            m_CardData.CardData = String.Empty;
            m_CardData.CardOperationStatus = 0;
            m_CardData.CardStatus = 0;
            m_CardData.CardType = 0;
            m_CardData.CBCMAC = String.Empty;
            m_CardData.DataType = 0;
            m_CardData.EncryptedMagnePrint = String.Empty;
            m_CardData.EncryptedMagnePrintLength = 0;
            m_CardData.EncryptedMagnePrintStatus = 0;
            m_CardData.EncryptedTrack1 = String.Empty;
            m_CardData.EncryptedTrack1Length = 0;
            m_CardData.EncryptedTrack2 = String.Empty;
            m_CardData.EncryptedTrack2Length = 0;
            m_CardData.EncryptedTrack2Status = 0;
            m_CardData.EncryptedTrack3 = String.Empty;
            m_CardData.EncryptedTrack3Length = 0;
            m_CardData.EncryptedTrack3Status = 0;
            m_CardData.KSN = String.Empty;
            m_CardData.MagnePrintStatus = String.Empty;
            m_CardData.MagStripeStatus = 0;
            m_CardData.PANData = String.Empty;
            m_CardData.PANDataLength = 0;
            m_CardData.TelsaLioSerialNumber = String.Empty;
            m_CardData.Track1 = String.Empty;
            m_CardData.Track1Length = 0;
            m_CardData.Track1Status = 0;
            m_CardData.Track2 = String.Empty;
            m_CardData.Track2Length = 0;
            m_CardData.Track2Status = 0;
            m_CardData.Track3 = String.Empty;
            m_CardData.Track3Length = 0;
            m_CardData.Track3Status = 0;
            m_CardData.StatusCode = -1;
            m_SOLRILIO.card.clear();
            m_SOLRILIO.clearBuffer();
            
        }

        /// <summary>
        /// Resets both slots of the Ex output and the single smart-card output. Operation and
        /// approval statuses become -1, which no callback writes because callback statuses are
        /// bytes from 0 to 255, so -1 shows that no callback filled the field. Raw data becomes
        /// null, which is what the request methods test to decide whether to parse.
        /// </summary>
        public void clearEMVData()
        {
            for (int i = 0; i < 2; i++)
            {
                m_SmartCardTransactionExOutput[i].CardType = String.Empty;
                m_SmartCardTransactionExOutput[i].CardHolderName = String.Empty;
                m_SmartCardTransactionExOutput[i].Data = null;
                m_SmartCardTransactionExOutput[i].RawData = null;
                m_SmartCardTransactionExOutput[i].DeviceSerialNumber = null;
                m_SmartCardTransactionExOutput[i].EMVSREDData = null;
                m_SmartCardTransactionExOutput[i].OperationStatus = -1;
                m_SmartCardTransactionExOutput[i].EncryptionType = null;
                m_SmartCardTransactionExOutput[i].KSN = null;
                m_SmartCardTransactionExOutput[i].NumberOfPaddedBytes = 0;
                m_SmartCardTransactionExOutput[i].TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.UNKNOWN;
                m_SmartCardTransactionExOutput[i].TransactionType = SOLRILIOCommon.SmartCardTransactionType.UNKNOWN;
                m_SmartCardTransactionExOutput[i].FallbackIndicator = String.Empty;
                m_SmartCardTransactionExOutput[i].MaskedICCTrack2 = String.Empty;
                m_SmartCardTransactionExOutput[i].ServiceCode = String.Empty;
                m_SmartCardTransactionExOutput[i].MerchantData = String.Empty;
            }


            m_SmartCardTransactionOutput.CardBrand = null;
            m_SmartCardTransactionOutput.ApplicationIdentifier = null;
            m_SmartCardTransactionOutput.NumberOfPaddedBytesForBatch = 0;
            m_SmartCardTransactionOutput.EMVSREDDataForBatch = null;
            m_SmartCardTransactionOutput.ARQCData = null;
            m_SmartCardTransactionOutput.RawARQCData = null;
            m_SmartCardTransactionOutput.BatchData = null;
            m_SmartCardTransactionOutput.RawBatchData = null;
            m_SmartCardTransactionOutput.DataType =  SmartCardDataType.UNKNOWN;
            m_SmartCardTransactionOutput.OperationStatus = -1;
            m_SmartCardTransactionOutput.ApprovalStatus = -1;
            m_SmartCardTransactionOutput.EMVSREDData = null;
            m_SmartCardTransactionOutput.EncryptionType = null;
            m_SmartCardTransactionOutput.DeviceSerialNumber = null;
            m_SmartCardTransactionOutput.KSN = null;
            m_SmartCardTransactionOutput.NumberOfPaddedBytes = 0;
            m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.UNKNOWN;
            m_SmartCardTransactionOutput.TransactionType = SOLRILIOCommon.SmartCardTransactionType.UNKNOWN;
            m_SmartCardTransactionOutput.CardHolderName =  String.Empty;
            m_SmartCardTransactionOutput.CardType = String.Empty;
            m_SmartCardTransactionOutput.FallbackIndicator = String.Empty;
            m_SmartCardTransactionOutput.MaskedICCTrack2 = String.Empty;
            m_SmartCardTransactionOutput.ServiceCode = String.Empty;
            m_SmartCardTransactionOutput.MerchantData = String.Empty;
        
        }

        /// <summary>
        /// Empty text and status 0 mark the tag buffer as unfilled.
        /// </summary>
        public void clearEMVTagData()
        {
            m_EMVTagData.EMVTagData = String.Empty;
            m_EMVTagData.EMVTagOperationStatus = 0;
        }
        /// <summary>
        /// Calls each clear routine once. The card clear also clears the library's card object and
        /// buffer, so every request that calls this starts from an empty device-side card buffer as
        /// well.
        /// </summary>
        public void clearAllData()
        {
            clearCardSwipeData();
            clearCommandData();
            clearSignatureData();
            clearPINData();
            clearEMVData();
            clearEMVTagData();
        }

        /// <summary>
        /// Returns the ID of the opened device when known. Otherwise it returns the text before the
        /// first comma of the library's device list, so "A,B" gives "A", or an empty string when
        /// the list is null or empty. In this class it only names the device in OPERATION_COLLISION
        /// messages.
        /// </summary>
        public String getDeviceID()
        {
            String strDeviceID = string.Empty;
            if (m_DeviceID != null)
            {
                strDeviceID = m_DeviceID;
            }
            else
            {
                String strDeviceSNs = m_SOLRILIO.getDeviceList();
                if (strDeviceSNs != null)
                {
                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:openDevice:Devices:" + strDeviceSNs);
                    if (strDeviceSNs.Length > 0)
                    {
                        String[] SplitDeviceSerial = strDeviceSNs.Split(',');
                        if (SplitDeviceSerial != null)
                        {
                            strDeviceID = SplitDeviceSerial[0];
                        }
                        else
                        {
                            strDeviceID = strDeviceSNs;
                        }
                    }
                }
            }
            return strDeviceID;
        }

        /// <summary>
        /// reuseConnection is the inverse of createNewConnection, and it stops
        /// evDeviceConnectionStateChange from raising deviceConnectionHasChanged for connections
        /// that were not newly created. Only a new connection is checked through isDeviceAvailable.
        /// A nonzero open result, or a refused availability check, ends as
        /// OPERATION_INITIALIZATION_FAILURE.
        /// </summary>
        public void openDevice(String lpstrDeviceName, bool createNewConnection)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:openDevice");
            try
            {
                reuseConnection = !createNewConnection;
                if (createNewConnection && !isDeviceAvailable(lpstrDeviceName))
                {
                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                       "Device Open Failed", null);
                }
                // This static flag is cleared before every open and affects every SOLRILIO
                // instance in the process.
                SOLRILIONET.SOLRILIO.GetDeviceInfo = false;
                if (m_SOLRILIO.openDevice(lpstrDeviceName) != 0)
                {
                    //Cannot connect to device, please check
                    throw new SOLRILIOCommon.SOLRILIOFaultException(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.OPERATION_INITIALIZATION_FAILURE),
                                                         "Device Open Failed", null);
                }
            }
            catch (Exception ex)
            {
                m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:openDevice");
                throw ex;
            }
            
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:openDevice");
        }

        /// <summary>
        /// Only a CardStatus exactly equal to 0 counts as OK. Any set error bit, alone or combined,
        /// such as 0x02 | 0x04 = 0x06, yields "Card Read Error".
        /// </summary>
        public String getSOLRILIOCardStatusMessage()
        {
            String _strMessage = "Card Read Error";
            if (m_CardData.CardStatus == (byte)CardStatus.OK)
            {
                _strMessage = "OK";
            }
            return _strMessage;
        }

        /// <summary>
        /// Returns the live m_CardData object, not a copy, so its fields change with the next swipe
        /// callback or clearAllData.
        /// </summary>
        public SOLRILIOCommon.SOLRILIOCardInfo getCardData()
        {
            return m_CardData;
        }

        /// <summary>
        /// Ends the device's session but leaves the connection open, unlike closeDevice. It forgets
        /// m_DeviceID and resets the busy flag, and does nothing when the device is not open.
        /// </summary>
        public void endSession( int endSessionDisplayMessage = 0)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:endSession");
            try
            {
                if (!m_SOLRILIO.isDeviceOpened())
                {
                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:closeDevice:Device Not Opened");
                    return;
                }
                else
                {

                    m_DeviceID =  null;
                    m_OperationStatus = OperationStatus.IDLE;
                    m_SOLRILIO.endSession(endSessionDisplayMessage);
                }
            }
            catch (Exception ex)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:endSession");
                throw ex;
            }

            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:endSession");
        }
        /// <summary>
        /// When the device is open, it forgets m_DeviceID, resets the busy flag, optionally ends
        /// the session, closes the connection and marks m_Opened false. A negative display message
        /// is sent as 0, so -1 becomes 0. When the device is already closed, nothing changes,
        /// including m_Opened.
        /// </summary>
        public void closeDevice(bool endSession, int endSessionDisplayMessage = 0)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:closeDevice");
            try
            {
                if (!m_SOLRILIO.isDeviceOpened())
                {
                    m_SOLRILIOCommon.debugMessage(" - SOLRILIOHelper:closeDevice:Device Not Opened");
                    return;
                }
                else
                {
                    
                    m_DeviceID = null;
                    m_OperationStatus = OperationStatus.IDLE;
                    
                    if(endSession)
                    {
                        if (endSessionDisplayMessage >= 0)
                        {
                            m_SOLRILIO.endSession(endSessionDisplayMessage);
                        }
                        else
                        {
                            m_SOLRILIO.endSession(0);
                        }
                    }
                    m_SOLRILIO.closeDevice();
                    
                    m_Opened = false;
                }

            }
            catch (Exception ex)
            {
                m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:closeDevice:" + ex.Message);
                throw ex;
            }
            
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:closeDevice");
        }
        /// <summary>
        /// Filters incoming reports for RequestSendCommand and sets its wait handle only for an
        /// accepted report or null data. A report is stored when its hex starts with "01" but not
        /// "0100". It is also stored when it starts with WaitForReport, for example report "0A12"
        /// against "0A". Any other report returns without storing or signalling, so the wait
        /// continues. Null data signals without changing Data.
        /// </summary>
        public virtual void evDataReady(byte[] lpData)
        {
            m_SOLRILIOCommon.debugMessage(" + SOLRILIOHelper:evDataReady");
            if (lpData != null)
            {
                String strQueue = m_SOLRILIOCommon.byteToHex(lpData);
                m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evDataReady:Data=" + strQueue);
                if (strQueue.StartsWith("01"))
                {
                    if (!strQueue.StartsWith("0100"))
                    {
                        m_DeviceResponseData.Data = strQueue;                       
                    }
                    else if (strQueue.StartsWith(m_DeviceResponseData.WaitForReport))
                    {
                        m_DeviceResponseData.Data = strQueue;


                    }
                    else 
                    {
                        return;
                    }
                    
                }
                else if (strQueue.StartsWith(m_DeviceResponseData.WaitForReport))
                {
                    m_DeviceResponseData.Data = strQueue;
                }
                else
                {
                    return;
                }
            }
            m_SOLRILIOCommon.debugMessage(" : SOLRILIOHelper:evDataReady");
            m_HandleSendCommandWaitComplete.Set();
            m_SOLRILIOCommon.debugMessage(" - SOLRILIOHelper:evDataReady");
        }

        /// <summary>
        /// Progress updates, key input and the other log-only callbacks below set no handle, so no
        /// request method waits for them.
        /// </summary>
        public virtual void evProgressUpdated(byte lpOpStatus, int lpUpdateItem, double lpUpdateProgress)
        {
            m_SOLRILIOCommon.debugMessage(" + SOLRILIOHelper:evProgressUpdated");
            m_SOLRILIOCommon.debugMessage(" - SOLRILIOHelper:evProgressUpdated");
        }
        public virtual void evKeyComplete(byte lpStatus, byte lpKey)
        {
            m_SOLRILIOCommon.debugMessage(" + SOLRILIOHelper:evKeyComplete");
            m_SOLRILIOCommon.debugMessage(" - SOLRILIOHelper:evKeyComplete");
        }

        /// <summary>
        /// The status is stored for every callback, but the tag bytes only for status OK with data
        /// present; the handle is set in every case, so a failed read ends the wait with the error
        /// status visible.
        /// </summary>
        public virtual void evEMVTagsComplete(byte lpOpStatus, byte[] lpTags)
        {
            m_SOLRILIOCommon.debugMessage(" + SOLRILIOHelper:evEMVTagsComplete");
            m_EMVTagData.EMVTagOperationStatus = lpOpStatus;
            if (lpOpStatus == (byte)DeviceStatus.OK && lpTags != null)
            {

                m_EMVTagData.EMVTagData = m_SOLRILIOCommon.byteToHex(lpTags);
            }
            m_HandleSetEMVTagWaitComplete.Set();
            m_SOLRILIOCommon.debugMessage(" - SOLRILIOHelper:evEMVTagsComplete");
        }

        /// <summary>
        /// Stores the ARQC in the single output and in slot 0 of the two-slot output. It then ends
        /// the waiting request unless a RequestSmartCard call in QwickChip mode is running. In that
        /// case the wait continues until evEMVTransactionComplete sets the handle, so the single
        /// wait returns both ARQC and batch.
        /// </summary>
        public virtual void evEMVDataComplete(byte lpOpStatus, byte[] lpArqc)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:evEMVDataComplete");

            m_SmartCardTransactionOutput.OperationStatus = lpOpStatus;
            m_SmartCardTransactionOutput.DataType = SmartCardDataType.ARQC;
            m_SmartCardTransactionOutput.ARQCData = m_SOLRILIOCommon.byteToHex(lpArqc);
            m_SmartCardTransactionOutput.RawARQCData = lpArqc;
            m_SmartCardTransactionOutput.TransactionType = SOLRILIOCommon.SmartCardTransactionType.EMV_ARQC;

            m_SmartCardTransactionExOutput[0].OperationStatus = m_SmartCardTransactionOutput.OperationStatus;
            m_SmartCardTransactionExOutput[0].DataType = SmartCardDataType.ARQC;
            m_SmartCardTransactionExOutput[0].Data = m_SmartCardTransactionOutput.ARQCData;
            m_SmartCardTransactionExOutput[0].RawData = m_SmartCardTransactionOutput.RawARQCData;
            m_SmartCardTransactionExOutput[0].TransactionType = SOLRILIOCommon.SmartCardTransactionType.EMV_ARQC;
            if (this.deviceEMVRequest == null || !this.deviceEMVRequest.QwickChipMode)
            {
                m_HandleSmartCardWaitComplete.Set();
            }
           

            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:evEMVDataComplete");

        }


        public virtual void evAPDUComplete(byte lpOpStatus, byte[] lpSecuredAPDU)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:evAPDUComplete");
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:evAPDUComplete");
        }
        public virtual void evCAPublicKeyComplete(byte lpOpStatus, byte[] lpSecuredKey)
        {
            m_SOLRILIOCommon.debugMessage(" + SOLRILIOHelper:evCAPublicKeyComplete");
            m_SOLRILIOCommon.debugMessage(" - SOLRILIOHelper:evCAPublicKeyComplete");
        }

        /// <summary>
        /// Event data for deviceConnectionHasChanged: whether the device is now connected and the
        /// currentDeviceID at the time of the change.
        /// </summary>
        public class ConnectionInfo : EventArgs
        {
            public ConnectionInfo(bool connected, String  deviceAddress)
            {
                isConnected = connected;
                DeviceAddress = deviceAddress;
            }
            public String DeviceAddress { get; set; }
            public bool isConnected { get; set; }
        }
        /// <summary>
        /// Connected and Disconnected raise deviceConnectionHasChanged only for new connections.
        /// Disconnected first calls cleanUp, which marks the device closed, resets the busy flag
        /// and sets every wait handle. Any request blocked at that moment returns as if its result
        /// had arrived. Connecting and Error only log.
        /// </summary>
        public virtual void evDeviceConnectionStateChange(FENLAFEN.MTConnectionState lpState)
        {


            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:evDeviceConnectionStateChange");
            switch (lpState)
            {
                case FENLAFEN.MTConnectionState.Connected: // device is already connected"
                    m_SOLRILIOCommon.debugMessage("Calling ArrayList Change: SOLRILIOHelper:evDeviceConnectionStateChange:Connected");
                    if (!reuseConnection)
                    {
                        deviceConnectionHasChanged(this, new ConnectionInfo(true, currentDeviceID));
                    }
                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evDeviceConnectionStateChange:Connected");
                    break;
                case FENLAFEN.MTConnectionState.Connecting:
                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evDeviceConnectionStateChange:Connecting");
                    break;
                case FENLAFEN.MTConnectionState.Disconnected:
                    cleanUp();
                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evDeviceConnectionStateChange:Disconnected");
                    if (!reuseConnection)
                    {
                        deviceConnectionHasChanged(this, new ConnectionInfo(false, currentDeviceID));
                    }
                    break;
                case FENLAFEN.MTConnectionState.Error:
                    m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evDeviceConnectionStateChange:Error");
                    break;
            }
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:evDeviceConnectionStateChange");
        }


        /// <summary>
        /// Stores the batch in the single output, maps the first byte of the parsed transaction
        /// status onto the status enum, and fills slot 1. Accept and decline fill it fully, while
        /// other results copy only the two statuses. A parse failure, such as a missing status
        /// value, is caught and leaves the status as clearEMVData set it. The handle is still set.
        /// </summary>
        public virtual void evEMVTransactionComplete(byte lpOpStatus, byte[] lpBatchData)                               // lpBatchData : TLV Values                                                                                   
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:evEMVTransactionComplete");

            m_SmartCardTransactionOutput.OperationStatus = lpOpStatus;
            m_SmartCardTransactionOutput.DataType = SmartCardDataType.BATCH;
            m_SmartCardTransactionOutput.BatchData = m_SOLRILIOCommon.byteToHex(lpBatchData);
            m_SmartCardTransactionOutput.RawBatchData = lpBatchData;
            m_SmartCardTransactionOutput.TransactionType = SOLRILIOCommon.SmartCardTransactionType.EMV_COMPLETE;
            try
            {
                //Parse TLV Data
                NSMTEMVTLVParser.MTEMVTLVParser _EMVTagsParser = new NSMTEMVTLVParser.MTEMVTLVParser(lpBatchData, true);


                // Only the first byte of the status value is used. A null result throws here, and
                // the catch below leaves TransactionStatus at UNKNOWN.
                int _lpTransactionResultStatus = _EMVTagsParser.getTransactionStatus()[0];
                m_SOLRILIOCommon.debugMessage(":SOLRILIOHelper:evEMVTransactionComplete:Status=" + _lpTransactionResultStatus);
                switch (_lpTransactionResultStatus)
                {
                    case 0x00:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:ACCEPT");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.ACCEPT;
                        break;
                    case 0x01:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:DECLINE");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.DECLINE;
                        break;
                    case 0x02:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:ERROR");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.ERROR;
                        break;
                    case 0x10:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:CANCELLED_BY_HOST");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.CANCELLED_BY_HOST;
                        break;

                    case 0x11:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:CONFIRM_AMOUNT_NO");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.CONFIRM_AMOUNT_NO;
                        break;
                    case 0x12:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:CONFIRM_AMOUNT_TIMEOUT");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.CONFIRM_AMOUNT_TIMEOUT;
                        break;
                    case 0x13:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:CONFIRM_AMOUNT_CANCEL");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.CONFIRM_AMOUNT_CANCEL;
                        break;
                    case 0x14:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:MSR_SELECT_CREDIT");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.MSR_SELECT_CREDIT;
                        break;
                    case 0x15:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:MSR_SELECT_DEBIT");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.MSR_SELECT_DEBIT;
                        break;
                    case 0x16:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:MSR_SELECT_CREDIT_DEBIT_TIMEOUT");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.MSR_SELECT_CREDIT_DEBIT_TIMEOUT;
                        break;
                    case 0x17:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:MSR_SELECT_CREDIT_DEBIT_CANCEL");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.MSR_SELECT_CREDIT_DEBIT_CANCEL;
                        break;
                    case 0x18:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:SIGNATURE_CAPTURE_CANCELLED_BY_HOST");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.SIGNATURE_CAPTURE_CANCELLED_BY_HOST;
                        break;
                    case 0x19:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:SIGNATURE_CAPTURE_TIMEOUT");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.SIGNATURE_CAPTURE_TIMEOUT;
                        break;
                    case 0x1A:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:SIGNATURE_CAPTURE_CANCELLED_BY_USER");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.SIGNATURE_CAPTURE_CANCELLED_BY_USER;
                        break;
                    case 0x1B:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:PIN_ENTRY_CANCELLED_BY_HOST");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.PIN_ENTRY_CANCELLED_BY_HOST;
                        break;
                    case 0x1C:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:PIN_ENTRY_TIMEOUT");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.PIN_ENTRY_TIMEOUT;
                        break;
                    case 0x1D:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:PIN_ENTRY_CANCELLED_BY_USER");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.PIN_ENTRY_CANCELLED_BY_USER;
                        break;
                    case 0x1F:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:MANUAL_SELECTION_CANCELLED_BY_HOST");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.MANUAL_SELECTION_CANCELLED_BY_HOST;
                        break;
                    case 0x20:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:MANUAL_SELECTION_TIMEOUT");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.MANUAL_SELECTION_TIMEOUT;
                        break;
                    case 0x21:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:WAITING_FOR_CARD_CANCELLED_BY_HOST");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.WAITING_FOR_CARD_CANCELLED_BY_HOST;
                        break;
                    case 0x22:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:WAITING_FOR_CARD_CANCELLED_BY_HOST");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.WAITING_FOR_CARD_CANCELLED_BY_HOST;
                        break;
                    case 0x23:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:MANUAL_SELECTION_CANCELLED_BY_USER");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.MANUAL_SELECTION_CANCELLED_BY_USER;
                        break;
                    case 0xFF:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:UNKNOWN");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.UNKNOWN;
                        break;
                    // Codes not listed, such as 0x05 or 0x1E, are treated as DECLINE.
                    default:
                        m_SOLRILIOCommon.debugMessage(": SOLRILIOHelper:evEMVTransactionComplete:DECLINE");
                        m_SmartCardTransactionOutput.TransactionStatus = SOLRILIOCommon.PPSCRAEMVTransactionStatus.DECLINE;
                        break;
                }
                // Only accept (0x00) and decline (0x01) give slot 1 its RawData.
                // RequestSmartCardEx parses the batch in slot 1 only in those cases.
                if (_lpTransactionResultStatus == 0x00 || _lpTransactionResultStatus == 0x01)
                {
                    m_SmartCardTransactionExOutput[1].ApplicationIdentifier = m_SOLRILIOCommon.byteToHex(_EMVTagsParser.getValueForTag(("9F06")));
                    m_SmartCardTransactionExOutput[1].TransactionStatus = m_SmartCardTransactionOutput.TransactionStatus;
                    m_SmartCardTransactionExOutput[1].OperationStatus = m_SmartCardTransactionOutput.OperationStatus;
                    m_SmartCardTransactionExOutput[1].DataType = SmartCardDataType.BATCH;
                    m_SmartCardTransactionExOutput[1].Data = m_SmartCardTransactionOutput.BatchData;
                    m_SmartCardTransactionExOutput[1].RawData = m_SmartCardTransactionOutput.RawBatchData;
                    m_SmartCardTransactionExOutput[1].TransactionType = SOLRILIOCommon.SmartCardTransactionType.EMV_COMPLETE;
                }
                else
                {
                    
                    m_SmartCardTransactionExOutput[1].OperationStatus = m_SmartCardTransactionOutput.OperationStatus;
                    m_SmartCardTransactionExOutput[1].TransactionStatus = m_SmartCardTransactionOutput.TransactionStatus;
                    
                }
            }
            catch(Exception)
            {
            }
            // Set outside the try, so the waiting request wakes up even when the batch could not
            // be parsed.
            m_HandleSmartCardWaitComplete.Set();

            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:evEMVTransactionComplete");
        }


        public virtual void onEMVTagsComplete(byte lpOpStatus, byte[] lpTags)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:onEMVTagsComplete");
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:onEMVTagsComplete");
        }


        public virtual void evDisplayComplete(byte status)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:evDisplayComplete");
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:evDisplayComplete");
        }
        /// <summary>
        /// Only logs the state fields; it changes no stored state and sets no handle.
        /// </summary>
        public virtual void evDeviceStateChange(SOLRILIONET.DEV_STATE_STAT lpStatus)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:evDeviceStateChange:" + "CertStatus=" + lpStatus.nDevCertStatus + ",DeviceState=" + lpStatus.nDeviceState + ",DeviceStatus=" + lpStatus.nDeviceStatus + ",HardwareStatus=" + lpStatus.nHWStatus + ",MasterSessionKeyStatus=" + lpStatus.nICCMasterSessKeyStatus + ",SessionStatus=" + lpStatus.nSessionState);
            
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:evDeviceStateChange");
        }
        /// <summary>
        /// The PIN data is stored before the handle is set, so RequestPIN reads it after its wait
        /// succeeds.
        /// </summary>
        public virtual void evPINComplete(String lpPINData)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:evPINComplete");

            m_PINData.PINData = lpPINData;
            
            m_HandlePINWaitComplete.Set();
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:evPINComplete");
        }
        /// <summary>
        /// Status and bytes are stored before the handle is set, so RequestSignature never reads a
        /// half-written result.
        /// </summary>
        public virtual void evSignatureCaptureComplete(byte lpOpStatus, byte[] lpSigData)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:evSignatureCaptureComplete");
            m_SignatureData.SignatureOperationStatus = lpOpStatus;
            m_SignatureData.SignatureData = lpSigData;
            
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:evSignatureCaptureComplete");
            m_HandleSignatureWaitComplete.Set();
        }
        public virtual void evClearTextDataRequestComplete(SOLRILIONET.CLEAR_TEXT_USER_ENTRY_DATA lpClearTextEntryData)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:evClearTextDataRequestComplete");
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:evClearTextDataRequestComplete");
        }

        private class PowerUpICCCompleteEventArgs : EventArgs
        {
            internal PowerUpICCCompleteEventArgs(byte opsts, byte cardsts, byte[] data)
            {
            }

        }
        public virtual void evPowerUpICCComplete(byte lpOpStatus, byte[] lpATR)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:evPowerUpICCComplete");
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:evPowerUpICCComplete");
        }

        /// <summary>
        /// Serves both RequestCardSwipe and RequestManualCard. It copies the library's card fields
        /// into m_CardData, clears the library's card object and then sets the card-data handle, so
        /// the waiting request finds every field in place.
        /// </summary>
        public virtual void evCardSwipeComplete(String lpCardData)
        {
            m_SOLRILIOCommon.debugMessage("+ SOLRILIOHelper:evCardSwipeComplete");
            m_CardData.CardData = lpCardData;
            m_CardData.CardOperationStatus = m_SOLRILIO.card.CardOperationStatus;
            m_CardData.CardStatus = m_SOLRILIO.card.CardStatus;
            m_CardData.CardType = m_SOLRILIO.card.CardType;
            m_CardData.CBCMAC = m_SOLRILIO.card.CBCMAC;
            m_CardData.DataType = m_SOLRILIO.card.DataType;
            m_CardData.EncryptedMagnePrint = m_SOLRILIO.card.EncMP;
            m_CardData.EncryptedMagnePrintLength = m_SOLRILIO.card.EncMPLength;
            m_CardData.EncryptedMagnePrintStatus = m_SOLRILIO.card.EncMPStatus;
            m_CardData.EncryptedTrack1 = m_SOLRILIO.card.EncTrack1;
            m_CardData.EncryptedTrack1Length = m_SOLRILIO.card.EncTrack1Length;
            m_CardData.EncryptedTrack1Status = m_SOLRILIO.card.EncTrack1Status;
            m_CardData.EncryptedTrack2 = m_SOLRILIO.card.EncTrack2;
            m_CardData.EncryptedTrack2Length = m_SOLRILIO.card.EncTrack2Length;
            m_CardData.EncryptedTrack2Status = m_SOLRILIO.card.EncTrack2Status;
            m_CardData.EncryptedTrack3 = m_SOLRILIO.card.EncTrack3;
            m_CardData.EncryptedTrack3Length = m_SOLRILIO.card.EncTrack3Length;
            m_CardData.EncryptedTrack3Status = m_SOLRILIO.card.EncTrack3Status;
            m_CardData.KSN = m_SOLRILIO.card.KSN;
            m_CardData.MagnePrintStatus = m_SOLRILIO.card.MPSTS;
            m_CardData.MagStripeStatus = m_SOLRILIO.card.MSStatus;
            m_CardData.PANData = m_SOLRILIO.card.PANInfo;
            m_CardData.PANDataLength = m_SOLRILIO.card.PANInfoLength;
            m_CardData.TelsaLioSerialNumber = m_SOLRILIO.card.SerialNumber;
            m_CardData.Track1 = m_SOLRILIO.card.Track1;
            m_CardData.Track1Length = m_SOLRILIO.card.Track1Length;
            m_CardData.Track1Status = m_SOLRILIO.card.Track1Status;
            m_CardData.Track2 = m_SOLRILIO.card.Track2;
            m_CardData.Track2Length = m_SOLRILIO.card.Track2Length;
            m_CardData.Track2Status = m_SOLRILIO.card.Track2Status;
            m_CardData.Track3 = m_SOLRILIO.card.Track3;
            m_CardData.Track3Length = m_SOLRILIO.card.Track3Length;
            m_CardData.Track3Status = m_SOLRILIO.card.Track3Status;
            m_SOLRILIO.card.clear();
            m_HandleCardDataWaitComplete.Set();
            m_SOLRILIOCommon.debugMessage("- SOLRILIOHelper:evCardSwipeComplete");
        }



        /// <summary>
        /// Result of getPAN: the PAN, four expiration characters, three service-code characters,
        /// the rest as discretionary data, and the original text including its sentinels.
        /// </summary>
        public class TrackTwoModel
        {
            public string PAN { get; set; }
            public string ExpirationDate { get; set; }
            public string ServiceCode { get; set; }
            public string DiscretionaryData { get; set; }
            public string SourceString { get; set; }
        }

        /// <summary>
        /// Each helper owns its own library device object, created when the helper is built; every
        /// device call and callback in this class goes through it.
        /// </summary>
        SOLRILIONET.SOLRILIO m_SOLRILIO = new SOLRILIONET.SOLRILIO();
        SOLRILIOCommon m_SOLRILIOCommon = new SOLRILIOCommon();
        /// <summary>
        /// These result buffers are written by the callbacks and read by the request methods, and
        /// clearAllData resets them at the start of most requests.
        /// </summary>
        public SOLRILIOCommon.SOLRILIODeviceResponseData m_DeviceResponseData = new SOLRILIOCommon.SOLRILIODeviceResponseData();
        public SOLRILIOCommon.SOLRILIOCardInfo m_CardData = new SOLRILIOCommon.SOLRILIOCardInfo();
        public SOLRILIOCommon.SOLRILIOSignatureInfo m_SignatureData = new SOLRILIOCommon.SOLRILIOSignatureInfo();
        public SOLRILIOCommon.SOLRILIOPINInfo m_PINData = new SOLRILIOCommon.SOLRILIOPINInfo();
        public SOLRILIOCommon.SOLRILIOEMVTagInfo m_EMVTagData = new SOLRILIOCommon.SOLRILIOEMVTagInfo();
        /// <summary>
        /// Each handle pairs one kind of request with the callback that sets it. Requests replace
        /// the handle object before each device call, and cleanUp sets all of them to release
        /// waiting threads.
        /// </summary>
        EventWaitHandle m_HandleCardDataWaitComplete;
        EventWaitHandle m_HandleSignatureWaitComplete;
        EventWaitHandle m_HandlePINWaitComplete;
        EventWaitHandle m_HandleSendCommandWaitComplete;
        EventWaitHandle m_HandleSetEMVTagWaitComplete;
        EventWaitHandle m_HandleSmartCardWaitComplete;
        /// <summary>
        /// BUSY from the start of a request until it returns or fails. It is reset to IDLE by every
        /// request path, by closeDevice, by endSession, and by RequestEndEMVSession when it ends a
        /// session.
        /// </summary>
        OperationStatus m_OperationStatus;
        String m_DeviceID;
        bool m_Opened;
        /// <summary>
        /// Seconds of margin added to a device wait time before the helper gives up waiting; with
        /// WaitTime 10 a request waits 12 seconds.
        /// </summary>
        int THREAD_WAIT_TIME = 2;
        /// <summary>
        /// ID last passed to SetDeviceParameter's first open or to RequestEndEMVSession, reported
        /// in ConnectionInfo.
        /// </summary>
        String currentDeviceID = string.Empty;
        /// <summary>
        /// Set by openDevice to the opposite of createNewConnection; while true, connection-state
        /// changes are not raised through deviceConnectionHasChanged.
        /// </summary>
        bool reuseConnection;
        /// <summary>
        /// Non-null only while RequestSmartCard runs; evEMVDataComplete reads its QwickChipMode to
        /// decide whether the ARQC ends the wait.
        /// </summary>
        private RequestSmartCardRequest deviceEMVRequest = null;
        /// <summary>
        /// Single-object smart-card result used by RequestSmartCard and
        /// RequestSendAcquirerResponse, and filled by the ARQC and batch callbacks.
        /// </summary>
        SmartCardTransactionOutput m_SmartCardTransactionOutput = new SmartCardTransactionOutput();
        /// <summary>
        /// Two-slot result for RequestSmartCardEx; the constructor creates both slot objects, which
        /// are never replaced.
        /// </summary>
        SmartCardTransactionExOutput[] m_SmartCardTransactionExOutput = new SmartCardTransactionExOutput[2];

        public enum DeviceStatus : byte
        {
            OK = 0x00,
            UserCancel = 0x01,
            Timeout = 0x02,
            HostCancel = 0x03,
            VerifyFail = 0x04,
            KBSecurity = 0x05,
            SecurityError = 0x80,
            NotIdleError = 0x81,
            DataError = 0x82,
            LengthEror = 0x83,
            PANExistsError = 0x84
        }

        public enum DeviceState : byte
        {
            SysErr = 0x80,
            NotAuth = 0x40,
            Tamper = 0x10,
            PINKey = 0x03,
            MSRKey = 0x0C
        }

        /// <summary>
        /// Bit flags for the card status byte; getSOLRILIOCardStatusMessage compares the whole byte
        /// against OK.
        /// </summary>
        public enum CardStatus : byte
        {
            OK = 0x00,
            Track1Error = 0x02,
            Track2Error = 0x04,
            Track3Error = 0x08,
            ICCError = 0x10
        }
        private const char _SS1 = '%'; //0x25
        private const char _FS1 = '^'; // 0x5E
        private const char _ES1 = '?'; // 0x3F
        /// <summary>
        /// getPAN cuts the track text after the first _SS2 and before the last _ES2, then splits it
        /// at _FS2.
        /// </summary>
        private const char _SS2 = ';'; //0x3B
        private const char _FS2 = '='; // 0x3D
        private const char _ES2 = '?'; // 0x3F

    }
}
