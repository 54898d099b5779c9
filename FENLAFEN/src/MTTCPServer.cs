using System;
using System.Linq;
using System.Threading.Tasks;

using System.Net.Sockets;
using System.Threading;
using System.Net;


/*

 https://msdn.microsoft.com/en-us/library/5w7b7x5f.aspx
	
	
 
 *************************************/

namespace FENLAFEN
{
	public class MTTCPServer
	{
		TcpListener server;
		TcpClient client;
		NetworkStream ns;

		Task readingTask;

		public event EventHandler<byte[]> OnDataReceived;
		public event EventHandler OnError;

		public event EventHandler OnConnected;

		private void IncomingSocketReady(IAsyncResult result)
		{
			try
			{
				client = server.EndAcceptTcpClient(result);
				server.Stop();
				// The stream is ready before OnConnected, so a send right after it goes out.
				ns = client.GetStream();

				if (OnConnected != null)
					OnConnected(this, null);

				readingTask = Task.Run(() =>
					{

						while (true)
						{
							try
							{
								Byte[] stream_data = new Byte[2048];
								Task<int> read = ns.ReadAsync(stream_data, 0, 2048);
								read.Wait();

								if (!read.IsCompleted)
								{
									break;
								}

								if (read.IsFaulted || read.IsCanceled)
								{
									break;
								}

								if (read.Result == 0)
								{
									break;
								}

								if (OnDataReceived != null)
									OnDataReceived(this, stream_data.Take(read.Result).ToArray());
							}
							catch (Exception ex)
							{
								break;
							}
						}

						if (OnError != null)
							OnError(this, null);
					});
			}
			catch (Exception ex)
			{
				if (OnError != null)
					OnError(this, null);
			}
		}

		public async Task<bool> Open(string address, int port = 26)
		{
			try
			{
				IPAddress ip = (string.IsNullOrWhiteSpace(address)) ?
					IPAddress.Any :
					IPAddress.Parse(address);

				server = new TcpListener(ip, port);
				server.Start();

				server.BeginAcceptTcpClient(IncomingSocketReady, this);

				return true;
			}
			catch (Exception ex)
			{
			}

			return false;
		}

		public void Close()
		{
			if (ns != null)
			{
				try
				{
					ns.Close();
				}
				catch
				{ }   // if the socket was closed early or the device just walks off, we want to prevent a fatal error outta here

				ns = null;
			}

			if (client != null)
			{
				try
				{
					client.GetStream().Flush();
					Thread.Sleep(100);
					client.Close();
				}
				catch
				{ }   // if the socket was closed early or the device just walks off, we want to prevent a fatal error outta here

				client = null;
			}

			if (server != null)
			{
				server.Stop();
				server = null;
			}
		}

		public async Task<bool> Send(byte[] data)
		{
			if (ns != null)
			{
				try
				{
					await ns.WriteAsync(data, 0, data.Length);
					return true;
				}
				catch
				{ }// if the socket was closed early or the device just walks off, we want to prevent a fatal error outta here
			}

			return false;
		}

		public async Task<bool> Send(string hex)
		{
			return await Send(TelsaLio.utils.HexStringToByteArray(hex));
		}
	}
}
