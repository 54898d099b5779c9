/*
 * Exposes card-device operations over HTTP. Each POST action calls the matching method of the
 * service held by this controller instance and returns that method's result without change. Every
 * controller instance creates its own service and helper objects and writes a debug message when
 * constructed. The two CheckHealth overloads return fixed text and never reach the service or a
 * device, so they only show that the API answers.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

namespace SOLRILIO.WEBAPI.Controllers
{
    /// <summary>
    /// Web API controller that also implements ISOLRILIO. Each action forwards to SOLRILIOService,
    /// which turns errors into faults.
    /// </summary>
    public class SOLRILIOController : ApiController, ISOLRILIO
    {
        /// <summary>
        /// Created with the controller, so each controller instance uses its own service object
        /// rather than sharing one.
        /// </summary>
        SOLRILIOService m_Service = new SOLRILIOService();
        /// <summary>
        /// In this code the helper is used only for the debug message in the constructor.
        /// </summary>
        private SOLRILIOCommon m_SOLRILIOCommon = new SOLRILIOCommon();
        public SOLRILIOController()
        {
            m_SOLRILIOCommon.debugMessage("SOLRILIOController");
        }

        [HttpPost]
        public void ReleaseDevice()
        {
            // The parameterless endpoint builds its own request and sets EndSessionDisplayMessage
            // to -1, so a caller who needs another value must use ReleaseDeviceEx.
            ReleaseDeviceExRequest ReleaseDeviceExRequest = new ReleaseDeviceExRequest();
            ReleaseDeviceExRequest.EndSessionDisplayMessage = -1;
            m_Service.ReleaseDevice(ReleaseDeviceExRequest);
        }

        [HttpPost]
        public RequestEndEMVSessionResponse RequestEndEMVSession(RequestEndEMVSessionRequest request)
        {
            return m_Service.RequestEndEMVSession(request);
        }
        [HttpPost]
        public RequestDeviceStatusResponse RequestDeviceStatus(RequestDeviceStatusRequest request)
        {
            return m_Service.RequestDeviceStatus(request);
        }

        [HttpPost]
        public void ReleaseDeviceEx(ReleaseDeviceExRequest ReleaseDeviceExRequest)
        {
            // Calls the same service method as ReleaseDevice, but passes on the caller's request
            // as it arrived.
            m_Service.ReleaseDevice(ReleaseDeviceExRequest);
        }
        [HttpPost]
        public RequestSendAcquirerResponseResponse RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest RequestSendAcquirerResponseRequest)
        {
            return m_Service.RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest);
        }
        [HttpPost]
        public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest)
        {
            return m_Service.RequestSendCommand(RequestSendCommandRequest);
        }

        [HttpPost]
        public RequestSmartCardResponse RequestSmartCard(RequestSmartCardRequest RequestSmartCardRequest)
        {
            return m_Service.RequestSmartCard(RequestSmartCardRequest);
        }

        /// <summary>
        /// Takes the same request type as RequestSmartCard but calls the service's Ex method, which
        /// returns a different response type.
        /// </summary>
        [HttpPost]
        public RequestSmartCardExResponse RequestSmartCardEx(RequestSmartCardRequest RequestSmartCardRequest)
        {
            return m_Service.RequestSmartCardEx(RequestSmartCardRequest);
        }
        [HttpPost]
        public RequestManualCardResponse RequestManualCard(RequestManualCardRequest RequestManualCardRequest)
        {
            return m_Service.RequestManualCard(RequestManualCardRequest);
        }
        [HttpPost]
        public RequestCardSwipeResponse RequestCardSwipe(RequestCardSwipeRequest RequestCardSwipeRequest)
        {
            return m_Service.RequestCardSwipe(RequestCardSwipeRequest);
        }
        [HttpPost]
        public RequestSignatureResponse RequestSignature(RequestSignatureRequest RequestSignatureRequest)
        {
            return m_Service.RequestSignature(RequestSignatureRequest);
        }
        [HttpPost]
        public RequestPINResponse RequestPIN(RequestPINRequest RequestPINRequest)
        {
            return m_Service.RequestPIN(RequestPINRequest);
        }
        [HttpPost]
        public RequestEMVTagsResponse RequestEMVTags(RequestEMVTagsRequest RequestEMVTagsRequest)
        {
            return m_Service.RequestEMVTags(RequestEMVTagsRequest);
        }
        /// <summary>
        /// Takes no input, and the service call receives no arguments.
        /// </summary>
        [HttpPost]
        public RequestOperationStatusResponse RequestOperationStatus()
        {
            return m_Service.RequestOperationStatus();
        }
        /// <summary>
        /// Returns the same two-element array on every call.
        /// </summary>
        [HttpGet]
        public IEnumerable<string> CheckHealth()
        {
            return new string[] { "TelsaLio PPSCRA WEB API", "OK" };
        }

        /// <summary>
        /// Web API chooses this overload when an id is supplied. The id is ignored and the reply is
        /// always "OK".
        /// </summary>
        [HttpGet]
        public string CheckHealth(int id)
        {
            return "OK";
        }
    }


}
