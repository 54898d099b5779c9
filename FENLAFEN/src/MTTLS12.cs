/*
 * Opens a TLS 1.2 client connection authenticated with the static ClientCert, then runs a
 * background loop that raises OnDataReceived for each chunk read and OnError once the loop ends.
 * Send returns true only after a successful Open. Close tears down the TLS stream and the socket,
 * and calling it again does nothing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace FENLAFEN
{
	public class MTTLS12
	{
		SslStream ssl;
		TcpClient socket;
		Task readingTask;

		public static System.Security.Cryptography.X509Certificates.X509Certificate2 ClientCert { get; set; }

		public event EventHandler<byte[]> OnDataReceived;
		public event EventHandler OnError;

		// for custom validation
		private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// Only a certificate with no policy errors is accepted, so TLS12ServerName must match
			// the name the server presents.
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		public string TLS12ServerName { get; set; }

		public async Task<bool> Open(string address, int port = 26)
		{
			// Without a client certificate Open fails before any socket is created.
			if (MTTLS12.ClientCert == null)
			{
				return false;
			}

			socket = new TcpClient();

			string servername = TLS12ServerName;

			try
			{
				await socket.ConnectAsync(address, port);
				// Passing true keeps the network stream open when ssl closes, which is why Close
				// also closes the socket.
				ssl = new SslStream(socket.GetStream(), true, ValidateServerCertificate);

				try
				{
					X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
					store.Open(OpenFlags.ReadWrite);
					store.Add(ClientCert);

					// ClientCert is first added to the current user's personal store, and the
					// store entries with the same hash are then collected and offered in the
					// handshake.
					X509CertificateCollection certCollection = new X509CertificateCollection();
					X509Certificate2Enumerator it = store.Certificates.GetEnumerator();

					while (it.MoveNext())
					{

						if (it.Current.GetCertHashString() == ClientCert.GetCertHashString())
						{
							certCollection.Add(it.Current);
						}
					}

					// The handshake is synchronous, allows only TLS 1.2 and skips revocation
					// checking; any exception closes the socket and Open returns false.
					ssl.AuthenticateAsClient(servername, certCollection, SslProtocols.Tls12, false);

					await Task.Delay(10);
				}

				catch (System.IO.IOException iox)
				{
					socket.Close();
					socket = null;
					return false;
				}
				catch (AuthenticationException)
				{
					socket.Close();
					socket = null;

					return false;
				}
				catch (Exception e)
				{
					socket.Close();
					socket = null;
					return false;
				}

				readingTask = new Task(() =>
				{
					while (true)
					{
						try
						{
							Byte[] stream_data = new Byte[2048];
							Task<int> read = ssl.ReadAsync(stream_data, 0, 2048);
							read.Wait();

							if (!read.IsCompleted)
							{
								break;
							}

							if (read.IsFaulted || read.IsCanceled)
							{
								break;
							}

							// A zero-byte read means the peer closed the stream; like faults and
							// exceptions it ends the loop, so OnError fires on a normal close too.
							if (read.Result == 0)
							{
								break;
							}

							// Each event carries a copy of only the bytes read, at most 2048.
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

				readingTask.Start();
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
			if (ssl != null)
			{
				try
				{
					ssl.Close();
				}
				catch
				{ }  // if the socket was closed early or the device just walks off, we want to prevent a fatal error outta here

				ssl = null;
			}

			if (socket != null)
			{
				try
				{
					// The socket is flushed and given 100 ms before it is closed.
					socket.GetStream().Flush();
					Thread.Sleep(100);
					socket.Close();
				}
				catch
				{ }   // if the socket was closed early or the device just walks off, we want to prevent a fatal error outta here

				socket = null;
			}
		}

		public async Task<bool> Send(byte[] data)
		{
			if (ssl != null)
			{
				try
				{
					await ssl.WriteAsync(data, 0, data.Length);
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
