/*
 * Runs each web API job of SOLRILIOHostController against the one PIN pad the class starts,
 * creating a fresh controller for every call. Successful jobs return outputs whose track, PIN,
 * signature, EMV and command data come from the pad's card. Failures surface as
 * FaultException<SOLRILIOException>, and the tests compare the fault's code name: 101 for a
 * missing body or field, 102 and 103 for bad amounts, 104 for a refused or colliding request, 105
 * for a device that does not answer, and 106 for a job whose wait ran out. Chip tests end the EMV
 * session after each transaction, so the card is released for the next test.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using CreditCardValidator;
using NSMTEMVTLVParser;
using SOLRILIO.WEBAPI;
using SOLRILIO.WEBAPI.HostService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every job through SOLRILIOHostController, as the service joins it, against one stand-in PIN
    /// pad. The controllers share the process's one helper, so these run one at a time.
    /// </summary>
    [Collection("Service")]
    public class JobTests
    {
        /// <summary>
        /// Started once, when the class is first used; every test sends its jobs to this address.
        /// </summary>
        static readonly string Device = PinPadRunner.Start();

        static SOLRILIOHostController Api()
        {
            return new SOLRILIOHostController();
        }

        /// <summary>
        /// Returns the fault code's name, such as "104", and fails the test if the job returns
        /// without a fault.
        /// </summary>
        static string FaultCode(Action job)
        {
            return Assert.Throws<FaultException<SOLRILIOException>>(job).Code.Name;
        }

        static RequestSmartCardRequest Chip(decimal amount, bool quickChip = false)
        {
            // Every chip request carries a CashBack of 0.75; the amount and the QwickChipMode flag
            // vary per test.
            return new RequestSmartCardRequest { DeviceID = Device, ConfirmationWaitTime = 5, PINEntryWaitTime = 5, Amount = amount, CashBack = 0.75m, TransactionType = 0x09, QwickChipMode = quickChip };
        }

        static void EndSession()
        {
            // ResultStatus true means the pad closed the session.
            Assert.True(Api().RequestEndEMVSession(new RequestEndEMVSessionRequest { DeviceID = Device }).ResultStatus);
        }

        [Fact]
        public void CheckHealth()
        {
            // Without an argument the health check returns the service name and the status; with
            // an argument it returns only the status.
            Assert.Equal(new[] { "TelsaLio PPSCRA WEB API", "OK" }, Api().CheckHealth());
            Assert.Equal("OK", Api().CheckHealth(1));
        }

        [Fact]
        public void CardSwipeAndOperationStatus()
        {
            var card = Api().RequestCardSwipe(new RequestCardSwipeRequest { DeviceID = Device, WaitTime = 5, FieldSeparator = (byte)'|' }).CardSwipeOutput;
            Assert.Equal(";5413330000000011=28121010000000000000?", card.Track2);
            Assert.Equal(PinPadRunner.Track2.Length, card.Track2Length);
            // PANData keeps the first six and last four digits of the pad's PAN 5413330089020011
            // and zeros the six between.
            Assert.Equal("541333" + "000000" + "0011", card.PANData);
            // This is the serial that PinPadRunner.Start hands to the pad.
            Assert.Equal("T0000001", card.TelsaLioSerialNumber);

            var status = Api().RequestOperationStatus();
            // The swipe has finished, so the helper is idle again and still reports the device it
            // last used.
            Assert.Equal(OperationStatus.IDLE, status.OperationStatus);
            Assert.Equal(Device, status.DeviceID);
        }

        [Fact]
        public void ManualCard()
        {
            var card = Api().RequestManualCard(new RequestManualCardRequest { DeviceID = Device, WaitTime = 5 }).CardManualOutput;
            // A manual entry yields the masked PAN and only the four digits 2812 after the
            // separator, shorter than the swiped track.
            Assert.Equal(";5413330000000011=2812?", card.Track2);
            Assert.Equal(1, card.DataType);
        }

        [Fact]
        public void PinBlock()
        {
            string pin = Api().RequestPIN(new RequestPINRequest { DeviceID = Device, WaitTime = 5, MinPINLength = 4, MaxPINLength = 6, FieldSeparator = (byte)'|' }).PINOutput.PINData;
            // The '|' field separator comes just before the PIN block the pad computes, which ends
            // the string.
            Assert.EndsWith("|044312CFF76FDFFE", pin);
        }

        [Fact]
        public void SignatureLeavesHelperIdle()
        {
            var signature = Api().RequestSignature(new RequestSignatureRequest { DeviceID = Device, WaitTime = 5 }).SignatureOutput;
            // The pad returns the card's "1,2;3,4" signature entry as ASCII bytes.
            Assert.Equal(System.Text.Encoding.ASCII.GetBytes("1,2;3,4"), signature.SignatureData);
            Assert.Equal(OperationStatus.IDLE, Api().RequestOperationStatus().OperationStatus);
        }

        [Fact]
        public void SmartCardThenDecliningAcquirerResponse()
        {
            var arqc = Api().RequestSmartCard(Chip(12.50m)).TransactionOutput;
            // 12.50 becomes the BCD digits "000000001250" in tag 9F02 of the ARQC.
            Assert.Equal("000000001250", new SOLRILIOCommon().byteToHex(new MTEMVTLVParser(arqc.RawARQCData, true).getValueForTag("9F02")));
            Assert.Equal("MasterCard", arqc.CardBrand);
            // The pad's card carries this AID, A0000000041010.
            Assert.Equal("A0000000041010", arqc.ApplicationIdentifier);

            // A raw command is refused while the transaction runs with the card seated.
            var refused = Api().RequestSendCommand(new RequestSendCommandRequest { DeviceID = Device, RequestType = RequestType.GET, Data = "03" });
            Assert.False(refused.ResultStatus);
            // The refusal leaves no job running, so the helper reports idle.
            Assert.Equal(OperationStatus.IDLE, Api().RequestOperationStatus().OperationStatus);

            var batch = Api().RequestSendAcquirerResponse(new RequestSendAcquirerResponseRequest
            {
                DeviceID = Device, KSN = arqc.KSN, DeviceSerialNumber = arqc.DeviceSerialNumber, ApprovalStatus = 1,
                IssuerAuthenticationData = "0102030405060708", WaitTime = 5
            }).TransactionOutput;
            // ApprovalStatus 1 with this issuer data ends in a decline, matching status 0x01 in
            // the library test.
            Assert.Equal(SOLRILIOCommon.PPSCRAEMVTransactionStatus.DECLINE, batch.TransactionStatus);
            EndSession();
        }

        [Fact]
        public void QuickChipReturnsApprovedBatch()
        {
            // In quick chip mode one request returns both the ARQC and the batch, so no acquirer
            // response is sent.
            var output = Api().RequestSmartCard(Chip(3.00m, quickChip: true)).TransactionOutput;
            Assert.NotNull(output.RawARQCData);
            Assert.NotNull(output.RawBatchData);
            Assert.Equal(SOLRILIOCommon.PPSCRAEMVTransactionStatus.ACCEPT, output.TransactionStatus);
            EndSession();

            // Quick chip asked for through byte 15 of the reserved block alone.
            var request = Chip(4.00m);
            // 30 zeros fill bytes 0 to 14, "01" sets byte 15, and 54 zeros fill bytes 16 to 42.
            // That is 86 hex digits for a 43-byte block, the size the library test passes.
            request.Reserved = new string('0', 30) + "01" + new string('0', 54);
            // QwickChipMode is off here, so the batch in the output shows that the reserved byte
            // alone switched quick chip on.
            Assert.NotNull(Api().RequestSmartCard(request).TransactionOutput.RawBatchData);
            EndSession();
        }

        [Fact]
        public void SmartCardExAndDeviceRefusal()
        {
            var output = Api().RequestSmartCardEx(Chip(99.99m)).TransactionOutput;
            // output[0] carries the ARQC, here with 99.99 as "000000009999" in 9F02. output[1]
            // holds no batch yet because no acquirer response has been sent.
            Assert.Equal("000000009999", new SOLRILIOCommon().byteToHex(new MTEMVTLVParser(output[0].RawData, true).getValueForTag("9F02")));
            Assert.Null(output[1].RawData);
            // The output is the helper's own, which the next request clears.
            string ksn = output[0].KSN, serial = output[0].DeviceSerialNumber;

            // The pad refuses a second transaction while the first awaits its acquirer response.
            var refused = Api().RequestSmartCardEx(Chip(1.00m)).TransactionOutput;
            // The refusal shows up as OperationStatus 0x81 in the first output entry rather than
            // as a fault.
            Assert.Equal(0x81, refused[0].OperationStatus);
            Assert.Equal(OperationStatus.IDLE, Api().RequestOperationStatus().OperationStatus);
            // This acquirer response completes the first transaction, so its session can be ended.
            Api().RequestSendAcquirerResponse(new RequestSendAcquirerResponseRequest { DeviceID = Device, KSN = ksn, DeviceSerialNumber = serial, IssuerAuthenticationData = "0102030405060708", WaitTime = 5 });
            EndSession();
        }

        [Fact]
        public void EndSessionReleasesSeatedCard()
        {
            Api().RequestSmartCard(Chip(12.00m, quickChip: true));
            // After a quick chip transaction the card stays seated until the session ends.
            Assert.True(Api().RequestDeviceStatus(new RequestDeviceStatusRequest { DeviceID = Device }).CardPresent);
            var ended = Api().RequestEndEMVSession(new RequestEndEMVSessionRequest { DeviceID = Device });
            Assert.True(ended.ResultStatus);
            Assert.False(ended.CardPresent);
            var status = Api().RequestDeviceStatus(new RequestDeviceStatusRequest { DeviceID = Device });
            Assert.False(status.CardPresent);
            // DeviceState "00" is reported once the card has been released.
            Assert.Equal("00", status.DeviceState);
        }

        [Fact]
        public void EMVTagsSetThenGet()
        {
            // The data is TLV: tag 9F1A with length 02 and value 0840, then tag 5F2A with length
            // 02 and value 0978. The SET output echoes it.
            var set = Api().RequestEMVTags(new RequestEMVTagsRequest { DeviceID = Device, RequestType = RequestType.SET, Data = "9F1A0208405F2A020978", WaitTime = 5 });
            Assert.Equal("9F1A0208405F2A020978", set.EMVTagOutput.EMVTagData);
            var get = Api().RequestEMVTags(new RequestEMVTagsRequest { DeviceID = Device, RequestType = RequestType.GET, Data = "5F2A", WaitTime = 5 });
            // GET takes bare tag names and returns each tag with its length and its stored value.
            Assert.Equal("5F2A020978", get.EMVTagOutput.EMVTagData);
        }

        [Fact]
        public void SendCommandGetAndSet()
        {
            var get = Api().RequestSendCommand(new RequestSendCommandRequest { DeviceID = Device, RequestType = RequestType.GET, Data = "03" });
            // The GET answer begins with the requested command byte, 03.
            Assert.Equal("03000000000000", get.Data);
            // WaitForReport "010002" makes the job wait for that report and return it, with
            // WaitTime 1 bounding the wait.
            var set = Api().RequestSendCommand(new RequestSendCommandRequest { DeviceID = Device, RequestType = RequestType.SET, Data = "0200", WaitForReport = "010002", WaitTime = 1 });
            Assert.Equal("010002", set.Data);
            // Without WaitForReport a SET ends on the command's ACK.
            Assert.Equal("010002", Api().RequestSendCommand(new RequestSendCommandRequest { DeviceID = Device, RequestType = RequestType.SET, Data = "0200", WaitTime = 1 }).Data);
            // A command the pad cannot serve is refused by its ACK.
            Assert.Equal("104", FaultCode(() => Api().RequestSendCommand(new RequestSendCommandRequest { DeviceID = Device, RequestType = RequestType.SET, Data = "7F", WaitForReport = "01007F" })));
        }

        [Fact]
        public void ReleaseDeviceAndReleaseDeviceEx()
        {
            Api().RequestSignature(new RequestSignatureRequest { DeviceID = Device, WaitTime = 5 });
            Api().ReleaseDevice();
            // Releasing clears the device the helper holds, so the status reports no device.
            Assert.Null(Api().RequestOperationStatus().DeviceID);
            Api().RequestSignature(new RequestSignatureRequest { DeviceID = Device, WaitTime = 5 });
            Api().ReleaseDeviceEx(new ReleaseDeviceExRequest { EndSessionDisplayMessage = 2 });
            Assert.Null(Api().RequestOperationStatus().DeviceID);
            // A null body to ReleaseDeviceEx faults with 101, like the other missing bodies.
            Assert.Equal("101", FaultCode(() => Api().ReleaseDeviceEx(null)));
        }

        [Fact]
        public void NullBodyAndInvalidAmountFaults()
        {
            Assert.Equal("101", FaultCode(() => Api().RequestCardSwipe(null)));
            // A request with no Data field counts as missing input, code 101.
            Assert.Equal("101", FaultCode(() => Api().RequestEMVTags(new RequestEMVTagsRequest { DeviceID = Device })));
            // A negative amount gives fault 102.
            Assert.Equal("102", FaultCode(() => Api().RequestSmartCard(Chip(-1.00m))));
            // The cash back 12345678901.00 is 1234567890100 in cents, 13 digits, one more than the
            // 12 that a six-byte BCD amount holds. The job faults with 103.
            Assert.Equal("103", FaultCode(() => Api().RequestSmartCardEx(new RequestSmartCardRequest { DeviceID = Device, Amount = 1m, CashBack = 12345678901.00m })));
        }

        [Fact]
        public void SecondRequestWhileOneWaitsCollidesThenTimesOut()
        {
            string firstFault = null;
            // This job waits for report 7E and holds the helper BUSY until its wait ends with
            // fault 106.
            var waiting = new Thread(() => firstFault = FaultCode(() => Api().RequestSendCommand(
                new RequestSendCommandRequest { DeviceID = Device, RequestType = RequestType.SET, Data = "0200", WaitForReport = "7E", WaitTime = 0 })));
            waiting.Start();
            // Polls up to 50 times at 20 ms, about one second, until the first job has taken the
            // helper, before sending the colliding requests.
            for (int i = 0; i < 50 && Api().RequestOperationStatus().OperationStatus != OperationStatus.BUSY; i++) Thread.Sleep(20);

            // Any job that arrives while the helper is BUSY faults with 104, whatever the job is,
            // and the waiting job stays in place.
            Assert.Equal("104", FaultCode(() => Api().RequestPIN(new RequestPINRequest { DeviceID = Device, WaitTime = 5 })));
            Assert.Equal("104", FaultCode(() => Api().RequestSendAcquirerResponse(new RequestSendAcquirerResponseRequest { DeviceID = Device, IssuerAuthenticationData = "" })));
            Assert.Equal("104", FaultCode(() => Api().RequestEMVTags(new RequestEMVTagsRequest { DeviceID = Device, Data = "" })));
            Assert.Equal(OperationStatus.BUSY, Api().RequestOperationStatus().OperationStatus);

            waiting.Join();
            Assert.Equal("106", firstFault);
        }

        [Fact]
        public void DeviceThatDoesNotAnswerFailsToOpen()
        {
            // A freshly released port has no listener, so opening the device fails with 105.
            Assert.Equal("105", FaultCode(() => Api().RequestCardSwipe(new RequestCardSwipeRequest { DeviceID = "IP://127.0.0.1:" + PinPadRunner.FreePort(), WaitTime = 1 })));
        }

        [Fact]
        public void CardBrandFromPanAndAid()
        {
            Assert.Equal("Visa", new CreditCardDetector("4761739001010119").BrandName);
            Assert.Equal("AmericanExpress", new CreditCardDetector("371449635398431").BrandName);
            // A PAN starting 2221 is detected as MasterCard, like the 5413 PAN of the pad's card.
            Assert.Equal("MasterCard", new CreditCardDetector("2221000000000009").BrandName);
            Assert.Equal("Discover", new CreditCardDetector("6011000990139424").BrandName);
            Assert.Equal("Unknown", new CreditCardDetector("9999").BrandName);
            // With PAN lookup off and AID lookup on, the input is read as an AID prefix rather
            // than as a PAN.
            Assert.Equal("Visa", new CreditCardDetector("A000000003", PANLookup: false, AIDLookup: true).BrandName);
            Assert.Equal("AmericanExpress", new CreditCardDetector("A000000025", PANLookup: false, AIDLookup: true).BrandName);
        }

        [Fact]
        public void TlvParsesNestedAndLongLengthTags()
        {
            byte[] longValue = new byte[200];
            longValue[199] = 0x7A;
            // Tag 9F02 with length 06 and the 12.50 amount, then tag DFDF46, whose length byte 81
            // means one length byte follows. That byte is C8, which is 200, the size of longValue
            // appended below.
            byte[] inner = new byte[] { 0x9F, 0x02, 0x06, 0, 0, 0, 0, 0x12, 0x50, 0xDF, 0xDF, 0x46, 0x81, 0xC8 };
            byte[] content = inner.Concat(longValue).ToArray();
            // Two nested templates, F9 around FA, each use the 81 long-form length. The content is
            // 14 + 200 = 214 bytes, and F9's length adds FA's 3 header bytes to make 217, which
            // still fits one byte.
            byte[] data = new byte[] { 0xF9, 0x81, (byte)(content.Length + 3), 0xFA, 0x81, (byte)content.Length }.Concat(content).ToArray();

            var parser = new MTEMVTLVParser(data, true);
            // The lookup ignores case and finds 9F02 inside both templates.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0x12, 0x50 }, parser.getValueForTag("9f02"));
            // The SRED bytes are DFDF46's 200-byte value, ending in the 0x7A set above.
            Assert.Equal(200, parser.getEMVSREDBytes().Length);
            Assert.Equal(0x7A, parser.getEMVSREDBytes()[199]);
            // With the flag false the parser does not enter templates, so the nested 9F02 is not
            // found.
            Assert.Null(new MTEMVTLVParser(data, false).getValueForTag("9F02"));
        }
    }
}
