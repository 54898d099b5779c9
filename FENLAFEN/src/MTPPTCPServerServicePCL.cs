/*
 * Runs a TCP server for the PIN pad: setAddress parses a host and port from an address string, and
 * connect starts listening on them. The state moves to CONNECTING once listening and to CONNECTED
 * when a peer connects. Received bytes collect in InFilter until a frame is complete, and each
 * frame goes to the command handler without its first byte. Outgoing data is wrapped by OutFilter
 * and sent with a bounded wait. setAddress must run before connect, because ip_address is set
 * nowhere else.
 */
using System;
using FENLAFEN;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TelsaLio;

namespace FENLAFEN
{
    /// <summary>
    /// TCP server transport. CONNECTED is reported only when a peer connects, not when Open
    /// succeeds.
    /// </summary>
    public class MTPPTCPServerServicePCL : MTPPBaseService
    {
        /// <summary>
        /// The prefix is matched against the upper-cased address, so any case of it is stripped.
        /// </summary>
        public const string IPSERVER_HEADER = @"IPSERVER://";
        private string ip_address;
        /// <summary>
        /// Port text used until setAddress finds a port in the address.
        /// </summary>
        private string port_number = "26";
        private MTTCPServer tcpDevice = new MTTCPServer();
        private MTSlipperIn InFilter = new MTSlipperIn();
        private MTSliperOut OutFilter = new MTSliperOut();

        #region ServiceDelegate Methods 
        public MTPPTCPServerServicePCL()
        {
            InFilter.OnDataReady += InFilter_OnDataReady;
            tcpDevice.OnDataReceived += tcpDevice_OnDataReceived;
            tcpDevice.OnError += tcpDevice_OnError;
            tcpDevice.OnConnected += tcpDevice_OnConnected;
        }

        private void tcpDevice_OnConnected(object sender, EventArgs e)
        {
            // CONNECTING is set first so that both transitions reach the handler even if the state
            // was already CONNECTING.
            setState(MTServiceState.SERVICE_CONNECTING);
            setState(MTServiceState.SERVICE_CONNECTED);
        }

        ~MTPPTCPServerServicePCL()
        {
        }

        enum SliperBytes
        {
            GetFeatureByte,
            SetFeatureByte,
            ResponseByte,
            InputByte
        }
        #region NET Device delegate methods
        private void InFilter_OnDataReady(object sender, byte[] e)
        {
            if (m_commandDataHandler != null)
            {
                // For example a frame of 3 bytes reaches the handler as its last 2 bytes.
                m_commandDataHandler(e.Skip(1).ToArray());
            }
        }

        #endregion

        void tcpDevice_OnError(object sender, EventArgs e)
        {
            // The handler is called directly and m_state is not assigned here.
            if (m_serviceStateHandler != null)
            {
                m_serviceStateHandler(MTServiceState.SERVICE_DISCONNECTED);
            }
        }

        void tcpDevice_OnDataReceived(object sender, byte[] e)
        {
            // Chunks can hold part of a frame; InFilter keeps them until a frame is complete.
            InFilter.Add(e);
        }
        #endregion

        #region NET service methods

        static public void requestDeviceList(Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
        }

        public override void connect()
        {

            // The state is reset without going through setState.
            m_state = MTServiceState.SERVICE_DISCONNECTED;
            int portnum = 26;
            

            // If the port text does not parse, TryParse leaves 0 in portnum and the default 26 is
            // lost.
            int.TryParse(port_number, out portnum);
            tcpDevice.Open(ip_address, portnum).ContinueWith((t) =>
            {
                // A successful Open means the server is only listening, so the state stays
                // CONNECTING until a peer arrives.
                if (t.Result)
                {
                    setState(MTServiceState.SERVICE_CONNECTING);
                }
                else
                {
                    setState(MTServiceState.SERVICE_DISCONNECTED);
                }
            });
        }

        public override void disconnect()
        {
            // DISCONNECTED is set as soon as Close returns, without waiting for any event from the
            // server.
            setState(MTServiceState.SERVICE_DISCONNECTING);
            tcpDevice.Close();

            setState(MTServiceState.SERVICE_DISCONNECTED);
        }

        public override bool sendData(byte[] data)
        {
            try
            {
                Task<bool> b = tcpDevice.Send(OutFilter.Convert(data));
                // Blocks the calling thread for up to 30 seconds; exceptions from Convert, Send or
                // the result are caught and return false.
                b.Wait(30000);
                if (b.IsCompleted)
                {
                    return b.Result;
                }
                else
                {
                    return false;
                }
            }
            catch { }
            return false;
        }




        #endregion

        public override void setAddress(string address)
        {
            try
            {
                // Upper-casing makes the header match any case, and leaves ip_address in upper
                // case.
                string name = address.ToUpper(new CultureInfo("en-US"));
                if (name.StartsWith(IPSERVER_HEADER))
                {
                    name = name.Substring(IPSERVER_HEADER.Length);
                }
                var portStart = name.IndexOf(':');
                if (portStart >= 0)
                {
                    port_number = (uint.Parse(name.Substring(portStart + 1).Split('/', '\\')[0])).ToString();
                    name = name.Substring(0, portStart);
                }
                var pathStart = name.IndexOfAny(new char[] { '/', '\\' });
                if (pathStart >= 0)
                {
                    name = name.Substring(0, pathStart);
                }
                ip_address = name;
                // The base receives the address as given, not the upper-cased or stripped form.
                base.setAddress(address);

            }
            catch
            {

            }


        }

        protected override void getResponse(UInt32 responseId)
        {
            // The send task is not awaited, so a failed request goes unnoticed here.
            tcpDevice.Send(OutFilter.Convert(new byte[] { SOLRILIOConstants.OPERATION_GET, (byte)responseId }));
        }
    }
}
