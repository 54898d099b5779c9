using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Linq;
using TelsaLio;
using System.Threading.Tasks;

namespace FENLAFEN
{
    /// <summary>
    /// Accepts one TLS 1.2 client on a listener and reports progress, received data and errors
    /// through the events.
    /// </summary>
    public class MTTLS12Server
    {
        SslStream ssl;
        TcpListener server;
        TcpClient client;
        Task readingTask;
        public static X509Certificate2 ServerCert { get; set; }
        public event EventHandler<byte[]> OnDataReceived;
        public event EventHandler OnError;
        public event EventHandler OnConnected;
        public event EventHandler OnConnecting;

        bool ValidateClientCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        void IncomingSocketReady(IAsyncResult result)
        {
            try
            {
                client = server.EndAcceptTcpClient(result);
                // The listener stops after the first accepted client, so each Open serves exactly
                // one connection; another client needs another Open.
                server.Stop();
                OnConnecting?.Invoke(this, null);
                ssl = new SslStream(client.GetStream(), false, ValidateClientCertificate);
                // True asks the client for a certificate and false turns off revocation checking;
                // this call blocks the accept callback until the handshake ends. ServerCert must
                // be set before a client arrives, and a failed handshake ends in the outer catch,
                // which raises OnError.
                ssl.AuthenticateAsServer(ServerCert, true, SslProtocols.Tls12, false);
                if (OnConnected != null)
                {
                    OnConnected.Invoke(this, null);
                }
                readingTask = Task.Run(() =>
                {
                    while (true)
                    {
                        try
                        {
                            var buffer = new byte[2048];
                            var r = ssl.ReadAsync(buffer, 0, buffer.Length);
                            r.Wait();
                            if (!r.IsCompleted)
                            {
                                break;
                            }
                            if(r.IsFaulted || r.IsCanceled)
                            {
                                break;
                            }
                            // A read of zero bytes means the peer closed the stream.
                            if (r.Result == 0)
                            {
                                break;
                            }
                            if (OnDataReceived != null)
                            {
                                // Each event carries at most 2048 bytes, and one message from the
                                // peer may arrive split across several events.
                                OnDataReceived.Invoke(this, buffer.Take(r.Result).ToArray());
                            }
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Debug.WriteLine("{0}", e.Message);
                            break;
                        }
                    }
                    // OnError fires on every exit from the read loop, including a normal close by
                    // the peer.
                    if (OnError != null)
                    {
                        OnError.Invoke(this, null);
                    }
                    System.Diagnostics.Debug.WriteLine("Exiting read thread");
                });
            }
            catch(Exception e)
            {
                System.Diagnostics.Debug.WriteLine($"IncomingSocketReady  got {e}");
                OnError?.Invoke(this, null);
            }
        }

        public async Task<bool> Open(string address, int port = 26)
        {
            // A null, empty or whitespace address listens on all IPv4 interfaces. Malformed text
            // makes IPAddress.Parse throw here, outside the try.
            IPAddress ipaddress = string.IsNullOrWhiteSpace(address) ? IPAddress.Any: IPAddress.Parse(address);
            server = new TcpListener(ipaddress, port);
            try
            {
                server.Start();
                // True only means listening has started; the outcome of the connection comes later
                // through OnConnected or OnError.
                server.BeginAcceptTcpClient(IncomingSocketReady, this);
                return true;
            }
            catch (Exception)
            {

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
                {
                }
                ssl = null;
            }
            if (client != null)
            {
                try
                {
                    client.GetStream().Flush();
                    System.Threading.Thread.Sleep(100);
                    client.Close();
                }
                catch
                {
                }
                client = null;
            }
            if(server != null)
            {
                server.Stop();
                server = null;
            }
        }

        /// <summary>
        /// Returns false when no session is open or the write throws.
        /// </summary>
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
                {
                }
            }
            return false;
        }
        public async Task<bool> Send(string hex)
        {
            return await Send(utils.HexStringToByteArray(hex));
        }
    }
}
