/*
 * Tests the transport layer: the SLIP frame filters on their own, then TCP client, TCP server and
 * TLS 1.2 services talking to a socket or to each other. Each service is initialized with a state
 * callback that signals SERVICE_CONNECTED and a data callback that queues incoming payloads. It is
 * then given an address, whose scheme picks the client or server role, and connected. Exchange
 * shows the framing rules: what a service sends arrives as one SLIP frame, and a frame it receives
 * reaches the data callback without its first byte.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using FENLAFEN;
using Xunit;

namespace Tests
{
    public class TransportTests
    {
        [Fact]
        public void SlipFrameWithEndAndEscapeSurvivesSplitReads()
        {
            // The payload holds 0xC0 and 0xDB, the SLIP END and ESC bytes, which the encoder must
            // escape so that the frame boundary stays clear.
            byte[] payload = { 0x01, 0xC0, 0x22, 0xDB, 0xC0, 0xDB, 0x7F };
            byte[] framed = new MTSliperOut().Convert(payload);
            var inFilter = new MTSlipperIn();
            var frames = new ConcurrentQueue<byte[]>();
            inFilter.OnDataReady += (s, e) => frames.Enqueue(e);

            // The first four bytes hold no complete frame, so the decoder buffers them and raises
            // nothing until the rest arrives.
            inFilter.Add(framed.Take(4).ToArray());
            Assert.Empty(frames);
            inFilter.Add(framed.Skip(4).ToArray());

            Assert.Single(frames);
            // The decoder undoes the escapes and yields the original seven bytes.
            Assert.Equal(payload, frames.Single());
        }

        // Sends a command through the service, checks the peer reads it framed, then answers
        // with a framed report whose frame type byte the service must drop.
        static void Exchange(IMTService service, BlockingCollection<byte[]> commands, NetworkStream peer)
        {
            Assert.True(service.sendData(new byte[] { SOLRILIOConstants.OPERATION_SET, 0x10, 0xC0 }));
            var peerIn = new MTSlipperIn();
            var received = new BlockingCollection<byte[]>();
            peerIn.OnDataReady += (s, e) => received.Add(e);
            byte[] buffer = new byte[256];
            byte[] frame;
            // TCP may deliver the frame in pieces, so the peer keeps reading and feeding its
            // decoder until one whole frame comes out.
            while (!received.TryTake(out frame))
            {
                int n = peer.Read(buffer, 0, buffer.Length);
                peerIn.Add(buffer.Take(n).ToArray());
            }
            // The trailing 0xC0 survives because the service escaped it, and the operation byte
            // arrives as 1.
            Assert.Equal(new byte[] { 1, 0x10, 0xC0 }, frame);

            // The leading 2 is the frame type byte the service strips, and 0xDB checks escaping on
            // the way in.
            byte[] reply = new MTSliperOut().Convert(new byte[] { 2, 0x20, 0xDB, 0x05 });
            peer.Write(reply, 0, reply.Length);
            byte[] handled;
            Assert.True(commands.TryTake(out handled, 5000));
            Assert.Equal(new byte[] { 0x20, 0xDB, 0x05 }, handled);
        }

        static IMTService Init(IMTService service, ManualResetEventSlim connected, BlockingCollection<byte[]> commands)
        {
            // Only the state and data callbacks are set; the other two arguments are null.
            service.initialize(st => { if (st == MTServiceState.SERVICE_CONNECTED) connected.Set(); }, d => commands.Add(d), null, null);
            return service;
        }

        [Fact]
        public void TcpClientServiceReachesPeerOnParsedPort()
        {
            int port = PinPadRunner.FreePort();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var connected = new ManualResetEventSlim();
            var commands = new BlockingCollection<byte[]>();
            var service = Init(new MTPPNETServicePCL(), connected, commands);
            service.setAddress("IP://127.0.0.1:" + port);
            service.connect();
            using (var peer = listener.AcceptTcpClient())
            {
                Assert.True(connected.Wait(5000));
                Exchange(service, commands, peer.GetStream());
            }
            service.disconnect();
            listener.Stop();
        }

        [Fact]
        public void TcpServerServiceAcceptsPeer()
        {
            int port = PinPadRunner.FreePort();
            var connected = new ManualResetEventSlim();
            var commands = new BlockingCollection<byte[]>();
            var service = Init(new MTPPTCPServerServicePCL(), connected, commands);
            service.setAddress("IPSERVER://127.0.0.1:" + port + "/pinpad");
            service.connect();
            using (var peer = new TcpClient())
            {
                // The server may not be listening yet when connect returns, so the client retries
                // every 100 ms and gives up after about 50 refusals.
                for (int i = 0; !peer.Connected; i++)
                {
                    try { peer.Connect(IPAddress.Loopback, port); }
                    catch (SocketException) { if (i > 50) throw; Thread.Sleep(100); }
                }
                Assert.True(connected.Wait(5000));
                Exchange(service, commands, peer.GetStream());
            }
            service.disconnect();
        }

        [Fact]
        public void Tls12ServerServiceAcceptsTrustAllClient()
        {
            // tls.pfx supplies one certificate that serves both ends.
            var cert = new X509Certificate2(File.ReadAllBytes("tls.pfx"), "");
            // The client takes its certificate from the user's store. Under Mono a copy left there
            // by an earlier run comes back without its key, so the caller installs it afresh.
            using (var store = new X509Store(StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(cert);
            }
            // Both certificates are static fields, so they are set before either service connects.
            MTTLS12Server.ServerCert = cert;
            MTTLS12TrustAll.ClientCert = cert;

            int port = PinPadRunner.FreePort();
            var serverUp = new ManualResetEventSlim();
            var serverCommands = new BlockingCollection<byte[]>();
            var server = Init(new MTPPTLS12ServerServicePCL(), serverUp, serverCommands);
            server.setAddress("TLS12SERVER://127.0.0.1:" + port + "/pinpad");
            server.connect();
            var clientUp = new ManualResetEventSlim();
            var clientCommands = new BlockingCollection<byte[]>();
            var client = Init(new MTPPTLS12TrustAllServicePCL(), clientUp, clientCommands);
            client.setAddress("TLS12Trust://127.0.0.1:" + port + "/pinpad.local");
            client.connect();
            Assert.True(serverUp.Wait(10000));
            Assert.True(clientUp.Wait(10000));

            byte[] handled;
            // From server to client the leading 2 is dropped, and the escaped 0xC0 and 0xDB arrive
            // intact.
            Assert.True(server.sendData(new byte[] { 2, 0x20, 0xC0, 0xDB }));
            Assert.True(clientCommands.TryTake(out handled, 5000));
            Assert.Equal(new byte[] { 0x20, 0xC0, 0xDB }, handled);
            // From client to server the first byte is dropped in the same way.
            Assert.True(client.sendData(new byte[] { SOLRILIOConstants.OPERATION_SET, 0x10, 0xDB, 0xC0 }));
            Assert.True(serverCommands.TryTake(out handled, 5000));
            Assert.Equal(new byte[] { 0x10, 0xDB, 0xC0 }, handled);
            client.disconnect();
            server.disconnect();
        }

        [Fact]
        public void Tls12ClientDialsIpGivenBeforeDottedServerName()
        {
            MTTLS12.ClientCert = new X509Certificate2(File.ReadAllBytes("tls.pfx"), "");
            int port = PinPadRunner.FreePort();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var client = Init(new MTPPTLS12ServicePCL(), new ManualResetEventSlim(), new BlockingCollection<byte[]>());
            // The address carries an IP, then a dotted name after the slash. The listener
            // accepting a connection shows that the client dialed the IP.
            client.setAddress("TLS12://127.0.0.1:" + port + "/pinpad.local");
            var peer = listener.AcceptTcpClientAsync();
            // The peer hangs up at once: connect may run the handshake before it returns.
            peer.ContinueWith(accepted => accepted.Result.Close());
            client.connect();
            // Passing needs only the accepted connection; the handshake that fails after the peer
            // hangs up does not affect the result.
            Assert.True(peer.Wait(5000));
            listener.Stop();
        }
    }
}
