/*
 * Routes each web API call to one SOLRILIOHelper kept for the life of the process. Swipe, manual
 * card, PIN, signature, smart card, EMV tag and command jobs first pass their DeviceID to it
 * through open. Operation status, acquirer response, end session, device status and release go to
 * the helper directly.
 */
using System;

namespace SOLRILIO.WEBAPI
{
    /// <summary>
    /// Business layer between SOLRILIOService and the device. A BLL is made for every request
    /// while the PIN pad stays open between requests, so all of them share one SOLRILIOHelper;
    /// the request's DeviceID is opened before each job that needs an open device.
    /// </summary>
    public class BLL
    {
        /// <summary>
        /// Created once, when BLL is first used, by the type's static initialization, and then
        /// shared by every instance and so by every request.
        /// </summary>
        private static readonly SOLRILIOHelper m_Helper = createHelper();
        private SOLRILIOCommon m_SOLRILIOCommon = new SOLRILIOCommon();

        private static SOLRILIOHelper createHelper()
        {
            SOLRILIOHelper helper = new SOLRILIOHelper();
            // Any non-blank ID counts as available; no device is probed here.
            helper.isDeviceAvailable += deviceID => !String.IsNullOrWhiteSpace(deviceID);
            // Uses a new SOLRILIOCommon because the handler is set up in a static method that has
            // no instance field to use.
            helper.deviceConnectionHasChanged += (sender, info) =>
                new SOLRILIOCommon().debugMessage("BLL:Device " + info.DeviceAddress + (info.isConnected ? " connected" : " disconnected"));
            return helper;
        }

        private SOLRILIOHelper open(String deviceID)
        {
            // Passes true with every ID and returns the shared helper, so that callers can chain
            // the job onto it.
            m_Helper.SetDeviceParameter(deviceID, true);
            return m_Helper;
        }

        public RequestOperationStatusResponse RequestOperationStatus()
        {
            return m_Helper.RequestOperationStatus();
        }

        public RequestCardSwipeResponse RequestCardSwipe(RequestCardSwipeRequest request)
        {
            return open(request.DeviceID).RequestCardSwipe(request);
        }

        public RequestManualCardResponse RequestManualCard(RequestManualCardRequest request)
        {
            return open(request.DeviceID).RequestManualCard(request);
        }

        public RequestPINResponse RequestPIN(RequestPINRequest request)
        {
            return open(request.DeviceID).RequestPIN(request);
        }

        public RequestSignatureResponse RequestSignature(RequestSignatureRequest request)
        {
            return open(request.DeviceID).RequestSignature(request);
        }

        public RequestSmartCardResponse RequestSmartCard(RequestSmartCardRequest request)
        {
            return open(request.DeviceID).RequestSmartCard(request);
        }

        public RequestSmartCardExResponse RequestSmartCardEx(RequestSmartCardRequest request)
        {
            return open(request.DeviceID).RequestSmartCardEx(request);
        }

        /// <summary>
        /// Does not call open, so request.DeviceID never reaches SetDeviceParameter; the helper
        /// only sees it inside the request.
        /// </summary>
        public RequestSendAcquirerResponseResponse RequestSendAcquirerResponse(RequestSendAcquirerResponseRequest request)
        {
            return m_Helper.RequestSendAcquirerResponse(request);
        }

        public RequestEMVTagsResponse RequestEMVTags(RequestEMVTagsRequest request)
        {
            return open(request.DeviceID).RequestEMVTags(request);
        }

        public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest request)
        {
            return open(request.DeviceID).RequestSendCommand(request);
        }

        public RequestEndEMVSessionResponse RequestEndEMVSession(RequestEndEMVSessionRequest request)
        {
            return m_Helper.RequestEndEMVSession(request);
        }

        /// <summary>
        /// Like RequestOperationStatus, this asks for status without opening the requested device
        /// first.
        /// </summary>
        public RequestDeviceStatusResponse GetDeviceStatus(RequestDeviceStatusRequest request)
        {
            return m_Helper.RequestDeviceStatus(request);
        }

        /// <summary>
        /// Takes no DeviceID and acts on whatever the shared helper holds, passing true and the
        /// message to display.
        /// </summary>
        public void ReleaseDevice(ReleaseDeviceExRequest request)
        {
            m_Helper.closeDevice(true, request.EndSessionDisplayMessage);
        }
    }
}
