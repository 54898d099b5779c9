/*
 * Runs the service over TCP through MTTCPPCL, framing outgoing bytes with MTSliperOut and
 * rebuilding incoming frames with MTSlipperIn. The constructor wires the chain once: received
 * chunks go into the input filter, and each complete frame loses its first byte before reaching
 * the command handler. setAddress must run before connect, because it extracts the host and port
 * that connect opens. Connection results and TCP errors come back as state changes.
 */
using System;
using FENLAFEN;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TelsaLio;

namespace FENLAFEN
{
	public class MTPPNETServicePCL : MTPPBaseService
	{
		public const string TCP_HEADER = @"IP://";
		private string ip_address;
		/// <summary>
		/// setAddress overwrites this with the parsed port group, which is empty when the address
		/// has none.
		/// </summary>
		private string port_number = "26";
		private MTTCPPCL tcpDevice = new MTTCPPCL();
		private MTSlipperIn InFilter = new MTSlipperIn();
		private MTSliperOut OutFilter = new MTSliperOut();

		#region ServiceDelegate Methods 
		public MTPPNETServicePCL()
		{
			InFilter.OnDataReady += InFilter_OnDataReady;
			tcpDevice.OnDataReceived += tcpDevice_OnDataReceived;
			tcpDevice.OnError += tcpDevice_OnError;
		}

		~MTPPNETServicePCL()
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
		/// <summary>
		/// The first byte of every frame is dropped; for example, frame 02 AA BB reaches the
		/// handler as AA BB.
		/// </summary>
		private void InFilter_OnDataReady(object sender, byte[] e)
		{
			if (m_commandDataHandler != null){
				m_commandDataHandler(e.Skip(1).ToArray());
			}
		}

		#endregion



		void tcpDevice_OnError(object sender, EventArgs e)
		{
			setState(MTServiceState.SERVICE_DISCONNECTED);
		}

		void tcpDevice_OnDataReceived(object sender, byte[] e)
		{
			InFilter.Add(e);
		}
		#endregion

		#region NET service methods

		static public void requestDeviceList(Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
		{
		}

		public override void connect()
		{

			// Forcing DISCONNECTED silently makes the CONNECTING report unconditional.
			m_state = MTServiceState.SERVICE_DISCONNECTED;
			setState(MTServiceState.SERVICE_CONNECTING);
			// The port parsed in setAddress, or 26 when the address gives none.
			int port;
			// Digit strings too large for an int also fail the parse and fall back to 26.
			if (!int.TryParse(port_number, out port))
				port = 26;
			// connect returns before the open finishes, and CONNECTED or DISCONNECTED is set later
			// from the continuation's thread.
			tcpDevice.Open(ip_address, port).ContinueWith((t) =>
			{
				if ((t.IsCompleted) && (t.Result))
				{
					setState(MTServiceState.SERVICE_CONNECTED);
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
			tcpDevice.Close();

			setState(MTServiceState.SERVICE_DISCONNECTED);
		}

		public override bool sendData(byte[] data)
		{
			try
			{
				Task<bool> b = tcpDevice.Send(OutFilter.Convert(data));
				// Waits at most 30 seconds. A send still running after that returns false, and any
				// exception, including one from a faulted task, also gives false.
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
			address.ToUpper(new CultureInfo("en-US"));
			var re = new Regex(@"^IP://(?<ip>\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})(:(?<port>\d+))?/?(?<name>\w+)?", RegexOptions.IgnoreCase);

			var re2 = new Regex(@"^IP://(?<name>[\w\.\s_]+)(:(?<port>\d+))?/?$", RegexOptions.IgnoreCase);//used for names
			if (re.IsMatch(address))
			{
				var m = re.Match(address);
				port_number = m.Groups["port"].ToString();
				ip_address = m.Groups["ip"].ToString();
				base.setAddress(address);
				return;

			}
			if (re2.IsMatch(address))
			{
				var m = re2.Match(address);
				port_number = m.Groups["port"].ToString();
				ip_address = m.Groups["name"].ToString();
				base.setAddress(address);
				return;
			}
            

		}

		protected override void getResponse(UInt32 responseId)
		{
			// The request is the operation code followed by the low byte of responseId, for
			// example 0x123 sends 0x23. It is framed like sendData but nothing waits for the send.
			tcpDevice.Send(OutFilter.Convert(new byte[] { SOLRILIOConstants.OPERATION_GET, (byte)responseId }));
		}
	}
}
