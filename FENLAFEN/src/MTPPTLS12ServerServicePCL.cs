/*
 * Runs a TLS server for the PIN pad with the same framing as the plain TCP server: setAddress
 * parses a host and port, and connect starts listening. The TLS device's connecting and connected
 * events move the state to CONNECTING and CONNECTED. Received bytes build up in InFilter, and each
 * complete frame reaches the command handler without its first byte. Outgoing data is wrapped by
 * OutFilter and sent with a bounded wait, while device errors go straight to the state handler.
 * setAddress must run before connect so that ip_address is set.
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
    public class MTPPTLS12ServerServicePCL : MTPPBaseService
    {
        /// <summary>
        /// Matched after the address is upper-cased, so the prefix is stripped in any case.
        /// </summary>
        public const string TLS12_HEADER = @"TLS12SERVER://";
        private string ip_address;
        private string port_number = "26";
        private MTTLS12Server tls12Device = new MTTLS12Server();
        private MTSlipperIn InFilter = new MTSlipperIn();
        private MTSliperOut OutFilter = new MTSliperOut();

        #region ServiceDelegate Methods 
        /// <summary>
        /// TLS server transport. Its own connecting and connected events drive the state.
        /// </summary>
        public MTPPTLS12ServerServicePCL()
        {
            InFilter.OnDataReady += InFilter_OnDataReady;
            tls12Device.OnDataReceived += tcpDevice_OnDataReceived;
            tls12Device.OnError += tcpDevice_OnError;
            tls12Device.OnConnected += Tls12Device_OnConnected;
            tls12Device.OnConnecting += Tls12Device_OnConnecting;
        }

        private void Tls12Device_OnConnecting(object sender, EventArgs e)
        {
            // CONNECTING can also be set by the Open continuation in connect, so it may be
            // reported twice.
            setState(MTServiceState.SERVICE_CONNECTING);
        }

        private void Tls12Device_OnConnected(object sender, EventArgs e)
        {
            setState(MTServiceState.SERVICE_CONNECTED);
        }

        ~MTPPTLS12ServerServicePCL()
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
                // For example a 5-byte frame reaches the handler as its last 4 bytes.
                m_commandDataHandler(e.Skip(1).ToArray());
            }
        }

        #endregion

        void tcpDevice_OnError(object sender, EventArgs e)
        {
            if (m_serviceStateHandler != null)
            {
                // The handler is called directly and m_state is not assigned here.
                m_serviceStateHandler(MTServiceState.SERVICE_DISCONNECTED);
            }
        }

        void tcpDevice_OnDataReceived(object sender, byte[] e)
        {
            // InFilter holds partial data until a full frame is ready.
            InFilter.Add(e);
        }
        #endregion

        #region NET service methods

        static public void requestDeviceList(Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
        }

        public override void connect()
        {

            // Reset without setState, so the next transition starts from DISCONNECTED.
            m_state = MTServiceState.SERVICE_DISCONNECTED;
            int portnum = 26;
            // If the port text does not parse, TryParse leaves 0 in portnum and the default 26 is
            // lost.
            int.TryParse(port_number, out portnum);
            tls12Device.Open(ip_address, portnum).ContinueWith((t) =>
            {
                // A successful Open means the server is only listening. CONNECTED comes later from
                // the OnConnected event.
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
            setState(MTServiceState.SERVICE_DISCONNECTING);
            // DISCONNECTED follows as soon as Close returns.
            tls12Device.Close();

            setState(MTServiceState.SERVICE_DISCONNECTED);
        }

        public override bool sendData(byte[] data)
        {
            try
            {
                Task<bool> b = tls12Device.Send(OutFilter.Convert(data));
                // Blocks the calling thread for up to 30 seconds; any exception returns false.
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
                string name = address.ToUpper(new CultureInfo("en-US"));
                if (name.StartsWith(TLS12_HEADER))
                {
                    name = name.Substring(TLS12_HEADER.Length);
                }
                var portStart = name.IndexOf(':');
                if (portStart >= 0)
                {
                    port_number = (uint.Parse(name.Substring(portStart + 1).Split('/', '\\')[0])).ToString();
                    name = name.Substring(0, portStart);
                }
                var pathStart = name.IndexOfAny(new char[]{'/','\\'});
                if (pathStart >=0)
                {
                    // A path without a port, as in "HOST/X", is cut at the slash, leaving "HOST".
                    name = name.Substring(0, pathStart);
                }
                ip_address = name;
                // The base stores the original string, not the upper-cased one.
                base.setAddress(address);

            }
            catch
            {

            }


        }

        protected override void getResponse(UInt32 responseId)
        {
            // The request is a zero byte followed by the response ID truncated to a byte. The send
            // result is not awaited.
            tls12Device.Send(OutFilter.Convert(new byte[] { SOLRILIOConstants.OPERATION_GET, (byte)responseId }));
        }
    }
}
