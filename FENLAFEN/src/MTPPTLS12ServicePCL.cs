/*
 * Drives a device over TLS 1.2: outgoing commands are framed by OutFilter and sent through
 * MTTLS12, while received bytes feed InFilter, whose finished frames reach the command handler.
 * setAddress must run before connect, because it fills the host, port and server name that connect
 * passes to the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace FENLAFEN
{
	public class MTPPTLS12ServicePCL : MTPPBaseService
	{
		public const string TLS12_HEADER = "TLS12://";

		private string ip_address;
		private string tlsName;
		private string port_number = "26";

		MTTLS12 tls12Device = new MTTLS12();

		MTSlipperIn InFilter = new MTSlipperIn();
		MTSliperOut OutFilter = new MTSliperOut();

		enum SliperBytes : int
		{
			GetFeatureByte = 0,
			SetFeatureByte = 1,
			ResponseByte = 2,
			InputByte = 3
		}

		public MTPPTLS12ServicePCL()
		{
			InFilter.OnDataReady += InFilter_OnDataReady;
			tls12Device.OnDataReceived += tcpDevice_OnDataReceived;
			tls12Device.OnError += tcpDevice_OnError;
		}

		~MTPPTLS12ServicePCL()
		{

		}

		/// <summary>
		/// Called for each frame InFilter completes; the first byte is dropped, so a frame [b0, b1,
		/// b2] reaches the handler as [b1, b2].
		/// </summary>
		private void InFilter_OnDataReady(object sender, byte[] e)
		{
			if(m_commandDataHandler != null)
				m_commandDataHandler(e.Skip(1).ToArray());
		}
		
		void tcpDevice_OnError(object sender, EventArgs e)
		{
			if (m_serviceStateHandler != null)
				m_serviceStateHandler(MTServiceState.Unavailable);
		}

		void tcpDevice_OnDataReceived(object sender, byte[] e)
		{
			InFilter.Add(e);
		}

		public static void requestDeviceList(Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
		{
		}

		public override void connect()
		{
			m_state = MTServiceState.Unavailable;
			setState(MTServiceState.PreOpening);

			tls12Device.TLS12ServerName = tlsName;

			int port;
			// setAddress leaves port_number empty when the address has no port, so parsing fails
			// and 26 is used.
			if (!int.TryParse(port_number, out port))
				port = 26;

			// connect returns at once; the continuation sets Open or Unavailable only after the
			// TCP connect and handshake finish.
			tls12Device.Open(ip_address, port).ContinueWith(t =>
			{
				if (t.Result)
				{
					setState(MTServiceState.Open);
				}
				else
				{
					setState(MTServiceState.Unavailable);
				}

			});
		}

		public override void disconnect()
		{
			setState(MTServiceState.Closing);

			tls12Device.Close();

			setState(MTServiceState.Unavailable);
		}

		public override bool sendData(byte[] data)
		{
			try
			{
				Task<bool> control = tls12Device.Send(OutFilter.Convert(data));
				// Waits at most one second; a send still pending then is reported as false, though
				// it may finish later.
				control.Wait(1000);

				if (!control.IsCompleted)
				{
					return false;
				}

				return control.Result;

			}
			catch
			{
			} // will occure if too many send/receives happen

			return false;
		}

		public override void setAddress(string address)
		{
			Regex reIp = new Regex(@"^TLS12://(?<ip>\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})(:(?<port>\d+))?/?(?<name>[\w\.\s_]+)?$", RegexOptions.IgnoreCase);
			Regex reHn = new Regex(@"^TLS12://(?<name>[\w\.\s_]+)(:(?<port>\d+))?/?$", RegexOptions.IgnoreCase);

			port_number = "";
			ip_address = "";
			tlsName = "";

			if (reIp.IsMatch(address))
			{
				Match m = reIp.Match(address);

				port_number = m.Groups["port"].ToString();
				ip_address = m.Groups["ip"].ToString();
				tlsName = m.Groups["name"].ToString();
			}
			else if (reHn.IsMatch(address))
			{
				Match m = reHn.Match(address);

				port_number = m.Groups["port"].ToString();
				ip_address = m.Groups["name"].ToString();
				tlsName = m.Groups["name"].ToString();
			}

			base.setAddress(address);
		}

		protected override void getResponse(uint responseId)
		{
			// Sends OPERATION_GET plus the id cast to one byte (0x1FF becomes 0xFF), without
			// waiting for the send result.
			tls12Device.Send(OutFilter.Convert(new byte[] { SOLRILIOConstants.OPERATION_GET, (byte)responseId }) );
			
		}

		
	}
}
