/*
 * Sits between an HTTP-facing caller and the BLL. Each public method of SOLRILIOService may check
 * its request for null, then passes it to the matching BLL method and returns that method's result
 * unchanged. Every call runs the same three-catch chain: a SOLRILIOFaultException becomes a fault
 * that keeps its code and detail fields, and any other exception becomes a fault with only the
 * message and the INTERNAL_APP_ERROR code. Both fields are created with the instance and used by
 * every call on it, so calls made through one service object share one BLL object. The file also
 * declares the WCF contract ISOLRILIO, a delegate and three enums that data contracts write by
 * member name.
 */
using System;
using System.Linq.Expressions;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.IO.Ports;
using System.Web;

namespace SOLRILIO.WEBAPI
{
    /// <summary>
    /// Service layer between the HTTP controller and BLL. Every public method turns any failure
    /// into FaultException&lt;SOLRILIOException&gt;, so callers only ever see that one fault type.
    /// </summary>
    public class SOLRILIOService
    {
        /// <summary>
        /// Each service instance owns its own BLL. A new service is made per controller, so no BLL
        /// state is shared across requests through this field.
        /// </summary>
        BLL m_BLL = new BLL();
        /// <summary>
        /// Field initializers run before the constructor body, so this object already exists when
        /// the constructor calls debugMessage on it.
        /// </summary>
        private SOLRILIOCommon m_SOLRILIOCommon = new SOLRILIOCommon();
        /// <summary>
        /// Building the instance also builds the BLL through its field initializer. An exception
        /// from that construction comes out of this constructor, outside any of the catch chains
        /// below.
        /// </summary>
        public SOLRILIOService()
        {
            // Passes the class name to debugMessage once per construction, so each new service
            // object produces exactly one such call.
            m_SOLRILIOCommon.debugMessage("SOLRILIOService");
        }

        /// <summary>
        /// Takes no arguments, so there is no null check. A BLL failure still surfaces as a fault.
        /// </summary>
        public RequestOperationStatusResponse RequestOperationStatus()
        {
            // If the BLL returns null, the caller gets null. This default object is overwritten by
            // the assignment and does not act as a fallback.
            RequestOperationStatusResponse response = new RequestOperationStatusResponse();
            try
            {
                // The default response built above is only returned if the BLL call returns
                // normally. Any exception replaces it with a fault.
                response = m_BLL.RequestOperationStatus();
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                // A BLL fault keeps its own code, AdditionalData and TransactionUTCTimestamp. This
                // catch must stay before the FaultException and Exception catches, or the original
                // code would be flattened to 101.
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                // Any other fault, including the "Invalid Parameter" fault thrown inside this try,
                // is rebuilt with code 101 and an empty detail. Only its message survives.
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                // Non-fault exceptions are wrapped with code 101 and carry only ex.Message. The
                // stack trace and inner exception do not reach the caller.
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            // Reached only when the try block finished without throwing, since every catch above
            // rethrows.
            return response;
        }

        /// <summary>
        /// Checks only that the request exists. Its contents are left for the BLL to judge.
        /// </summary>
        public RequestCardSwipeResponse RequestCardSwipe(RequestCardSwipeRequest RequestCardSwipeRequest)
        {
            RequestCardSwipeResponse response = new RequestCardSwipeResponse();
            try
            {
                // A null body, such as an empty or unparsable POST, is rejected before the BLL is
                // touched. The thrown fault is caught below and rethrown with the same message and
                // code 101.
                if (RequestCardSwipeRequest == null)
                {
                    throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid Parameter", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
                }

                // The caller's object is passed on as it is. Any field the BLL needs but finds
                // null is reported by the BLL, and that exception takes one of the catch paths
                // below.
                response = m_BLL.RequestCardSwipe(RequestCardSwipeRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                // A new detail object is built rather than passing on the BLL's exception, so only
                // AdditionalData and TransactionUTCTimestamp reach the client. mex.Code is reused
                // unchanged as the fault code.
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                // Worked case: a null request throws the Invalid Parameter fault inside the try.
                // This catch receives it and throws a new fault with the same message, a new empty
                // detail and the INTERNAL_APP_ERROR code. The caller sees the same result as if
                // the first fault had been thrown directly.
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                // Convert.ToString on the int cast of the enum member gives its decimal value as
                // text, and that text becomes the name of the FaultCode.
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            return response;
        }

        /// <summary>
        /// Same sequence as RequestCardSwipe: the null check, then the BLL call, then the three
        /// catches.
        /// </summary>
        public RequestManualCardResponse RequestManualCard(RequestManualCardRequest RequestManualCardRequest)
        {
            RequestManualCardResponse response = new RequestManualCardResponse();
            try
            {
                if (RequestManualCardRequest == null)
                {
                    throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid Parameter", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
                }
                // Runs only with a non-null request. The BLL receives the caller's own object, not
                // a copy made here.
                response = m_BLL.RequestManualCard(RequestManualCardRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                // Catches faults from the BLL whose type is not SOLRILIOFaultException. Their
                // original detail and code are dropped, and an empty SOLRILIOException with the
                // INTERNAL_APP_ERROR code takes their place.
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            return response;
        }

        /// <summary>
        /// PIN entry uses the same validate, forward and translate sequence. Only the request
        /// reference is checked.
        /// </summary>
        public RequestPINResponse RequestPIN(RequestPINRequest RequestPINRequest)
        {
            RequestPINResponse response = new RequestPINResponse();
            try
            {
                if (RequestPINRequest == null)
                {
                    throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid Parameter", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
                }
                // Whatever the BLL returns, including null, becomes the method's result once the
                // try completes.
                response = m_BLL.RequestPIN(RequestPINRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            return response;
        }

        /// <summary>
        /// Has two checks, one on the request and one on its Data, so a client sees one of two
        /// messages depending on which is null.
        /// </summary>
        public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest)
        {
            RequestSendCommandResponse response = new RequestSendCommandResponse();
            try
            {
                if (RequestSendCommandRequest == null)
                {
                    // This check must come before the Data check. Reading Data from a null request
                    // would raise NullReferenceException, which would still become a fault, but
                    // with the runtime's message instead of Invalid Parameter.
                    throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid Parameter", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
                }
                // Data is required as well as the request itself. An empty but non-null Data still
                // passes to the BLL.
                if (RequestSendCommandRequest.Data == null)
                {
                    throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid Data Parameter", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
                }

                // Runs only when both the request and its Data are non-null.
                response = m_BLL.RequestSendCommand(RequestSendCommandRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                // This catch also receives runtime exceptions such as NullReferenceException from
                // the BLL. The client sees only their message text.
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            return response;
        }

        /// <summary>
        /// There is no null check here, so a null request goes straight to the BLL. Whatever it
        /// throws becomes a fault.
        /// </summary>
        public RequestEndEMVSessionResponse RequestEndEMVSession(RequestEndEMVSessionRequest DeviceRequest)
        {
            // Unlike the card and PIN methods, nothing guards the request before the BLL call.
            RequestEndEMVSessionResponse response = new RequestEndEMVSessionResponse();
            try
            {
                // With a null DeviceRequest, the outcome depends on the BLL. If it throws, the
                // catches convert the exception. If it returns, its response goes back as usual.
                response = m_BLL.RequestEndEMVSession(DeviceRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            return response;
        }

        /// <summary>
        /// There is no null check on the request. The BLL method called is GetDeviceStatus, not a
        /// Request-prefixed name.
        /// </summary>
        public RequestDeviceStatusResponse RequestDeviceStatus(RequestDeviceStatusRequest DeviceRequest)
        {
            // Follows the same catch chain as every other method here. Only the BLL method name
            // differs from the Request pattern.
            RequestDeviceStatusResponse response = new RequestDeviceStatusResponse();
            try
            {
                response = m_BLL.GetDeviceStatus(DeviceRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            return response;
        }

        /// <summary>
        /// Returns nothing. A successful call is signalled only by the absence of a fault.
        /// </summary>
        public void ReleaseDevice(ReleaseDeviceExRequest ReleaseDeviceExRequest)
        {
            // No response variable is needed because the method returns void. The request goes to
            // the BLL even when it is null.
            try
            {
                // A fault from here only tells the caller that the BLL call threw. Nothing in this
                // method undoes work the BLL may have done before throwing.
                m_BLL.ReleaseDevice(ReleaseDeviceExRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
        }

        /// <summary>
        /// Validation is limited to the null check. The BLL decides what a usable smart card
        /// request contains.
        /// </summary>
        public RequestSmartCardResponse RequestSmartCard(RequestSmartCardRequest RequestSmartCardRequest)
        {
            RequestSmartCardResponse response = new RequestSmartCardResponse();
            try
            {
                if (RequestSmartCardRequest == null)
                {
                    throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid Parameter", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
                }
                // The BLL's response object is returned as is. No fields are checked or filled in
                // here.
                response = m_BLL.RequestSmartCard(RequestSmartCardRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            return response;
        }

        /// <summary>
        /// Takes the same request type as RequestSmartCard but calls a different BLL method and
        /// returns the Ex response.
        /// </summary>
        public RequestSmartCardExResponse RequestSmartCardEx(RequestSmartCardRequest RequestSmartCardRequest)
        {
            // Uses the Ex response type. The null check and the catches match RequestSmartCard's
            // exactly.
            RequestSmartCardExResponse response = new RequestSmartCardExResponse();
            try
            {
                if (RequestSmartCardRequest == null)
                {
                    throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid Parameter", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
                }
                // The same request object type feeds RequestSmartCardEx in the BLL, so one request
                // can drive either call.
                response = m_BLL.RequestSmartCardEx(RequestSmartCardRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            return response;
        }

        /// <summary>
        /// Two checks run in order: first the request, then its IssuerAuthenticationData. Any other
        /// null field passes through to the BLL.
        /// </summary>
        public RequestSendAcquirerResponseResponse RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest RequestSendAcquirerResponseRequest)
        {
            RequestSendAcquirerResponseResponse response = new RequestSendAcquirerResponseResponse();
            try
            {
                if (RequestSendAcquirerResponseRequest == null)
                {
                    throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid Parameter", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
                }
                // IssuerAuthenticationData must be non-null. It is the only field of the request
                // checked here.
                if (RequestSendAcquirerResponseRequest.IssuerAuthenticationData == null)
                {
                    // The message names the field, so a client can tell this case from a null
                    // request, since both carry the same fault code.
                    throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid IssuerAuthenticationData Parameter", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
                }
                response = m_BLL.RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            return response;
        }

        /// <summary>
        /// A signature request gets only the null check before it reaches the BLL.
        /// </summary>
        public RequestSignatureResponse RequestSignature(RequestSignatureRequest RequestSignatureRequest)
        {
            RequestSignatureResponse response = new RequestSignatureResponse();
            try
            {
                if (RequestSignatureRequest == null)
                {
                    throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid Parameter", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
                }
                // Any exception from the signature step goes through the same three catches as the
                // other operations.
                response = m_BLL.RequestSignature(RequestSignatureRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            return response;
        }

        /// <summary>
        /// Validation happens before the try, and these messages differ from the other methods'
        /// texts. A client matching on messages must handle Invalid Request Object and Invalid Data
        /// Request Object here.
        /// </summary>
        public RequestEMVTagsResponse RequestEMVTags(RequestEMVTagsRequest RequestEMVTagsRequest)
        {
            RequestEMVTagsResponse response = new RequestEMVTagsResponse();
            // These checks sit outside the try, so their faults reach the caller directly instead
            // of going through the catch blocks. The result is the same code 101 and message.
            if (RequestEMVTagsRequest == null)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid Request Object", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }

            // Data is read only after the request is known to be non-null. Swapping the two checks
            // would turn a null request into a NullReferenceException thrown straight to the
            // caller, because no catch surrounds this code.
            if (RequestEMVTagsRequest.Data == null)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), "Invalid Data Request Object", new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            
            try
            {
                // Only the BLL call sits inside the try, so only its failures are translated by
                // the catches below.
                response = m_BLL.RequestEMVTags(RequestEMVTagsRequest);
            }
            catch (SOLRILIOCommon.SOLRILIOFaultException mex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException() { AdditionalData = mex.AdditionalData, TransactionUTCTimestamp = mex.TransactionUTCTimestamp }, mex.Message, mex.Code);
            }
            catch (FaultException ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            catch (Exception ex)
            {
                throw new FaultException<SOLRILIOException>(new SOLRILIOException(), ex.Message, new FaultCode(Convert.ToString((int)SOLRILIOCommon.OperationFaultCode.INTERNAL_APP_ERROR)));
            }
            return response;
        }
    }

    /// <summary>
    /// WCF contract with one operation per reader action. Every operation declares
    /// SOLRILIOException as its fault detail, which matches what the service methods throw.
    /// </summary>
    [ServiceContract]
    public interface ISOLRILIO
    {
        /// <summary>
        /// Declaring the fault contract lets a WCF client receive the SOLRILIOException detail as a
        /// typed FaultException&lt;SOLRILIOException&gt;.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        RequestCardSwipeResponse RequestCardSwipe(RequestCardSwipeRequest RequestCardSwipeRequest);

        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        RequestManualCardResponse RequestManualCard(RequestManualCardRequest RequestManualCardRequest);

        /// <summary>
        /// RequestSmartCardEx and RequestSmartCard take one request type. WCF tells them apart by
        /// operation name, which defaults to the method name, so renaming either changes the
        /// contract clients bind to.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        RequestSmartCardExResponse RequestSmartCardEx(RequestSmartCardRequest RequestSmartCardRequest);

        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        RequestSmartCardResponse RequestSmartCard(RequestSmartCardRequest RequestSmartCardRequest);

        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        RequestSignatureResponse RequestSignature(RequestSignatureRequest RequestSignatureRequest);

        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        RequestPINResponse RequestPIN(RequestPINRequest RequestPINRequest);

        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest);

        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        RequestSendAcquirerResponseResponse RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest RequestSendAcquirerResponseRequest);

        /// <summary>
        /// Not marked IsOneWay, so the client still waits for a reply and can receive the declared
        /// fault even though nothing is returned.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        void ReleaseDeviceEx(ReleaseDeviceExRequest ReleaseDeviceExRequest);

        /// <summary>
        /// The parameterless ReleaseDevice is a separate operation from ReleaseDeviceEx. The
        /// controller fills in defaults for it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        void ReleaseDevice();

        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        RequestEMVTagsResponse RequestEMVTags(RequestEMVTagsRequest RequestEMVTagsRequest);

        /// <summary>
        /// Takes no arguments, so its request message carries no body values. Status comes entirely
        /// from the service side.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(SOLRILIOException))]
        RequestOperationStatusResponse RequestOperationStatus();
    }

    /// <summary>
    /// Returns true when the device with the given ID can be used. Its meaning depends on whoever
    /// subscribes.
    /// </summary>
    public delegate bool IsDeviceAvailable(String deviceID);

    /// <summary>
    /// Values start at 1, so default(SmartCardDataType), which is 0, matches no member. A field
    /// left unassigned holds no named value.
    /// </summary>
    [DataContract]
    public enum SmartCardDataType
    {
        /// <summary>
        /// EnumMember marks which values the data contract carries. With no Value given, each is
        /// written by its member name, so renaming a member changes what clients see.
        /// </summary>
        [EnumMember]
        ARQC = 1,
        [EnumMember]
        BATCH = 2,
        [EnumMember]
        UNKNOWN = 3
    }

    /// <summary>
    /// GET is 1 and SET is 2. A zero value, as in an unassigned field, names neither.
    /// </summary>
    [DataContract]
    public enum RequestType
    {
        [EnumMember]
        GET = 1,
        [EnumMember]
        SET = 2
    }

    /// <summary>
    /// IDLE is 0, so a field of this type that was never assigned reads as IDLE rather than
    /// UNKNOWN.
    /// </summary>
    [DataContract]
    public enum OperationStatus
    {
        [EnumMember]
        IDLE = 0,
        [EnumMember]
        BUSY = 1,
        /// <summary>
        /// This UNKNOWN is separate from SmartCardDataType.UNKNOWN. The two differ in type and in
        /// value, 2 here against 3 there.
        /// </summary>
        [EnumMember]
        UNKNOWN = 2
    }
}
