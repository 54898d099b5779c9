/*
 * Drives the device library directly against a PIN pad that PinPadRunner starts on loopback. Each
 * test opens a connection and starts an operation. It then waits up to five seconds on a
 * ManualResetEvent that the library's completion event sets, and checks the card, EMV or status
 * data that came back. The chip test follows the order the pad needs: request the card, read the
 * ARQC, send an acquirer response, read the batch, then end the session. The other tests reopen
 * after a close, open an address with no listener, and open a device name with no device list
 * behind it.
 */
using System;
using System.Threading;
using NSMTEMVTLVParser;
using SOLRILIONET;
using Xunit;

namespace Tests
{
    public class DeviceLibraryTests
    {
        [Fact]
        public void SwipeReturnsTracksOfTheCard()
        {
            var device = new SOLRILIONET.SOLRILIO();
            Assert.Equal(0, device.openDevice(PinPadRunner.Start()));
            string cardData = null;
            var done = new ManualResetEvent(false);
            device.onCardRequestComplete += d => { cardData = d; done.Set(); };

            Assert.Equal(0, device.requestCard(20, 0, 0, (byte)'|'));
            Assert.True(done.WaitOne(5000));

            // The pad's PAN is 5413330089020011, but the library reports 5413330000000011: the
            // first six and last four digits stay, and the six between become zeros. The lengths
            // and EncTrack2 below still come from the unmasked track.
            Assert.Equal(";5413330000000011=28121010000000000000?", device.card.Track2);
            Assert.Equal(PinPadRunner.Track2.Length, device.card.Track2Length);
            Assert.Equal(PinPadRunner.Track1.Length, device.card.Track1Length);
            Assert.Equal(TelsaLio.utils.ByteArrayToHexString(System.Text.Encoding.ASCII.GetBytes(PinPadRunner.Track2)), device.card.EncTrack2);
            Assert.Equal(0, device.card.Track2Status);
            // The pad's card has only tracks 1 and 2, and the test expects status 1 for track 3
            // against 0 for the track 2 that was read.
            Assert.Equal(1, device.card.Track3Status);
            // The '|' passed as the last argument to requestCard separates the fields of the
            // string the completion event delivers.
            Assert.StartsWith(device.card.Track1 + "|" + device.card.Track2 + "|", cardData);
            Assert.Equal(0, device.closeDevice());
        }

        [Fact]
        public void ChipTransactionCarriesAmountAndFollowsDecline()
        {
            var device = new SOLRILIONET.SOLRILIO();
            Assert.Equal(0, device.openDevice(PinPadRunner.Start()));
            byte[] arqc = null, batch = null;
            var arqcDone = new ManualResetEvent(false);
            var batchDone = new ManualResetEvent(false);
            device.onEMVDataComplete += (s, d) => { arqc = d; arqcDone.Set(); };
            device.onEmvTransactionComplete += (s, d) => { batch = d; batchDone.Set(); };

            // Six BCD bytes read as 12.50, the same digits JobTests sees as "000000001250" in tag
            // 9F02.
            byte[] amount = { 0, 0, 0, 0, 0x12, 0x50 };
            byte[] cashBack = { 0, 0, 0, 0, 0x02, 0x00 };
            device.requestSmartCard(2, 30, 30, 0, 0, amount, 0x09, cashBack, new byte[43]);
            Assert.Equal(0, device.getStatusCode());
            Assert.True(arqcDone.WaitOne(5000));
            // The true flag makes the parser look inside nested templates for the amount, cash
            // back and transaction type tags.
            var request = new MTEMVTLVParser(arqc, true);
            Assert.Equal(amount, request.getValueForTag("9F02"));
            Assert.Equal(cashBack, request.getValueForTag("9F03"));
            Assert.Equal(new byte[] { 0x09 }, request.getValueForTag("9C"));

            byte[] arpc = new MTAcquireResponseCodeManager().ConstructARPCFromIssuerRespData(
                request.getKSN(), request.getDeviceSerial(), true, 1, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, null, null);
            Assert.Equal(0, device.sendAcquirerResponse(arpc, arpc.Length));
            Assert.True(batchDone.WaitOne(5000));
            // The pad answers this acquirer response with status 0x01, which the service maps to a
            // decline.
            Assert.Equal(new byte[] { 0x01 }, new MTEMVTLVParser(batch, true).getTransactionStatus());

            int errorCode = -1;
            // nICCMasterSessKeyStatus reads 0x10 while the EMV session is open, and reads 0 only
            // once endSession returns.
            Assert.Equal(0x10, device.requestDeviceStatus(ref errorCode).nICCMasterSessKeyStatus);
            Assert.Equal(0, device.endSession(0));
            Assert.Equal(0, device.requestDeviceStatus(ref errorCode).nICCMasterSessKeyStatus);
            device.closeDevice();
        }

        [Fact]
        public void LateCloseReportLeavesNextConnectionOpen()
        {
            string pad = PinPadRunner.Start();
            var device = new SOLRILIONET.SOLRILIO();
            // As in the helper, a slow handler of Disconnected closes the device if it is open. The
            // read thread reports a close late only now and then, hence the 30 rounds.
            device.onDeviceConnectionStateChanged += state =>
            {
                if (state == FENLAFEN.MTConnectionState.Disconnected)
                {
                    Thread.Sleep(20);
                    if (device.isDeviceOpened()) device.closeDevice();
                }
            };
            Assert.Equal(0, device.openDevice(pad));
            for (int i = 0; i < 30; i++)
            {
                device.closeDevice();
                Assert.Equal(0, device.openDevice(pad));
                // The 40 ms wait outlasts the handler's 20 ms sleep. A Disconnected reported late
                // for the previous connection would therefore close the reopened device before the
                // check below.
                Thread.Sleep(40);
                Assert.True(device.isDeviceOpened());
            }
            device.closeDevice();
        }

        [Fact]
        public void OpenWhereNothingListensFails()
        {
            // FreePort hands back a port it has just released, so nothing listens there and the
            // connection is refused.
            Assert.NotEqual(0, new SOLRILIONET.SOLRILIO().openDevice("IP://127.0.0.1:" + PinPadRunner.FreePort()));
        }

        [Fact]
        public void DeviceListIsEmptyWithoutWindowsDeviceApi()
        {
            // Without the Windows device API no device is listed, and a name-style ID cannot be
            // opened.
            Assert.Equal("", new SOLRILIONET.SOLRILIO().getDeviceList());
            Assert.NotEqual(0, new SOLRILIONET.SOLRILIO().openDevice("TelsaLio HID PCI PED 1"));
        }
    }
}
