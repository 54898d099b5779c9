using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using System.Net.Sockets;

namespace FENLAFEN
{
	/// <summary>
	/// Plain TCP client behind MTPPNETServicePCL, in the shape of MTTLS12 without the TLS layer.
	/// </summary>
	public class MTTCPPCL
	{
		TcpClient socket;
		NetworkStream ns;
		Task readingTask;

		public event EventHandler<byte[]> OnDataReceived;
		public event EventHandler OnError;

		public async Task<bool> Open(string address, int port = 26)
		{
			socket = new TcpClient();

			try
			{
				// Connects on a thread of its own too: under the Mono self-host each pool hop of
				// ConnectAsync waits behind the host's receive loops.
				await Task.Factory.StartNew(() => socket.Connect(address, port), TaskCreationOptions.LongRunning);
				ns = socket.GetStream();

				// A thread of its own, so that callers blocked on the pool never hold up replies.
				readingTask = Task.Factory.StartNew(() =>
				{
					while (true)
					{
						try
						{
							Byte[] stream_data = new Byte[2048];
							int read = ns.Read(stream_data, 0, 2048);

							if (read == 0)
							{
								break;
							}

							if (OnDataReceived != null)
								OnDataReceived(this, stream_data.Take(read).ToArray());
						}
						catch (Exception ex)
						{
							break;
						}
					}

					if (OnError != null)
						OnError(this, null);
				}, TaskCreationOptions.LongRunning);

				return true;
			}
			catch (Exception e)
			{
				socket.Close();
				socket = null;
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
				{ }   // the peer may already be gone

				ns = null;
			}

			if (socket != null)
			{
				try
				{
					socket.Close();
				}
				catch
				{ }

				socket = null;
			}
		}

		/// <summary>
		/// Writes at once on the caller's thread, so a send never waits for a pool thread.
		/// </summary>
		public Task<bool> Send(byte[] data)
		{
			NetworkStream stream = ns;
			if (stream != null)
			{
				try
				{
					stream.Write(data, 0, data.Length);
					return Task.FromResult(true);
				}
				catch
				{ }   // the peer may already be gone
			}

			return Task.FromResult(false);
		}
	}
}
