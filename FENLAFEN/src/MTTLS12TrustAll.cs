using System;
using System.Threading.Tasks;
using System.Net.Sockets;
using TelsaLio;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Linq;
using System.IO;
using System.Diagnostics;

namespace FENLAFEN
{
    /// <summary>
    /// TLS 1.2 client that presents ClientCert to the server and reads incoming data on a
    /// background task.
    /// </summary>
    public class MTTLS12TrustAll
    {
        SslStream ssl;
        TcpClient socket;
        Task readingTask;
        public event EventHandler<byte[]> OnDataReceived;
        public event EventHandler OnError;
        public static X509Certificate2 ClientCert { get; set; }
        public string TLS12ServerName { get; set; }

        bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }
        public async Task<bool> Open(string address, int port = 26)
        {
            // Open refuses to connect until a client certificate is set.
            if (ClientCert == null)
            {
                return false;
            }
            socket = new TcpClient();
            // The server name is read once here, so a later change to TLS12ServerName affects only
            // the next Open.
            string servername = TLS12ServerName;
            try
            {
                await socket.ConnectAsync(address, port);
                // True leaves the socket's stream open when ssl is closed, so Close also closes
                // the socket itself.
                ssl = new SslStream(socket.GetStream(), true, new RemoteCertificateValidationCallback(ValidateServerCertificate));
                try
                {
                    // ClientCert is added to the current user's store, and the store entries whose
                    // hash equals ClientCert's are gathered for the handshake. If none match, the
                    // collection stays empty.
                    var certstore = new X509Store(StoreLocation.CurrentUser);
                    certstore.Open(OpenFlags.ReadWrite);
                    certstore.Add(ClientCert);
                    X509CertificateCollection certificates = new X509CertificateCollection();
                    foreach (var c in certstore.Certificates)
                    {
                        if (c.GetCertHashString() == ClientCert.GetCertHashString())
                        {
                            certificates.Add(c);
                        }
                    }
                    // Revocation checking is off (last argument false). IOException,
                    // AuthenticationException and any other failure each close the socket and
                    // return false.
                    ssl.AuthenticateAsClient(servername, certificates, SslProtocols.Tls12, false);
                    await Task.Delay(10);
                }
                catch (IOException ioex)
                {
                    Debug.WriteLine("IO Exception " + ioex);
                    socket.Close();
                    socket = null;
                    return false;
                }
                catch (AuthenticationException ae)
                {
                    Debug.WriteLine(ae.InnerException);
                    socket.Close();
                    socket = null;
                    return false;
                }
                catch (Exception e)
                {
                    Debug.WriteLine("Exception " + e);
                    socket.Close();
                    socket = null;
                    return false;
                }
                // The task is created without starting it and is started only after the handshake
                // has succeeded.
                readingTask = new Task(() =>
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
                            if (r.IsFaulted || r.IsCanceled)
                            {
                                break;
                            }
                            // A read of zero bytes means the server closed the stream.
                            if (r.Result == 0)
                            {
                                break;
                            }
                            if (OnDataReceived != null)
                            {
                                OnDataReceived(this, buffer.Take(r.Result).ToArray());
                            }
                        }
                        catch(Exception e)
                        {
                            System.Diagnostics.Debug.WriteLine("{0}", e.Message);
                            break;
                        }
                    }
                    // OnError fires on every exit from the read loop, including a normal close by
                    // the server.
                    if (OnError != null)
                    {
                        OnError(this, null);
                    }
                    System.Diagnostics.Debug.WriteLine("Exiting read thread");
                });
                readingTask.Start();
                return true;
            }
            catch (Exception)
            {
                // A failure in ConnectAsync or in creating the SslStream lands here.
                socket.Close();
                socket = null;
            }
            return false;
        }

        /// <summary>
        /// Closes ssl before the socket. Both fields become null, so Send returns false afterwards.
        /// </summary>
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
            if (socket != null)
            {
                try
                {
                    socket.GetStream().Flush();
                    System.Threading.Thread.Sleep(100);
                    socket.Close();
                }
                catch
                {
                }
                socket = null;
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
