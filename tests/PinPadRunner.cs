using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PinPad;

namespace Tests
{
    /// <summary>Starts a stand-in PIN pad with the given card on a free loopback port.</summary>
    static class PinPadRunner
    {
        public const string Track1 = "%B5413330089020011^TESTER/ANNA^2812101000000000000000000?";
        public const string Track2 = ";5413330089020011=28121010000000000000?";

        public static Dictionary<string, string> Card()
        {
            return new Dictionary<string, string> {
                { "track1", Track1 }, { "track2", Track2 }, { "pin", "4321" }, { "name", "TESTER/ANNA" },
                { "aid", "A0000000041010" }, { "signature", "1,2;3,4" } };
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port, which is read back and released for
            // the caller to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Start(Dictionary<string, string> card = null)
        {
            int port = FreePort();
            var listening = new ManualResetEvent(false);
            // "T0000001" is the serial that the jobs report back as TelsaLioSerialNumber.
            var device = new PinPadDevice(card ?? Card(), "T0000001");
            // The background thread ends with the test process, and Start waits up to five seconds
            // for the pad to listen.
            new Thread(() => device.Listen(port, listening)) { IsBackground = true }.Start();
            listening.WaitOne(5000);
            return "IP://127.0.0.1:" + port;
        }
    }
}
