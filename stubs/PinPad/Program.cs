// Stand-in PIN pad: a device, so not rebuilt. A console program that plays one PIN pad over
// FENLAFEN's SLIP framing so the real code path runs end to end. Every answer is computed from
// the card file the tester writes and from the command received; it has no keys, so the fields
// a real pad encrypts (tracks, PIN block, SRED data) are sent in clear.
//
//   mono PinPad.exe --card card.txt [--listen PORT | --dial HOST:PORT] [--serial SERIAL]
//
// It listens on 127.0.0.1 port 26 by default (the port of IP://127.0.0.1), or dials an
// IPSERVER:// service. Frames follow SOLRILIONET's table: [operation, reportId, payload] in,
// [frame type, reportId, payload] out, an ACK [0x01, status, reportId] for every SET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using FENLAFEN;

namespace PinPad
{
    public class PinPadDevice
    {
        const byte ACK = 0x01, END_SESSION = 0x02, DEVICE_STATE = 0x03;
        const byte REQUEST_CARD = 0x10, REQUEST_MANUAL_CARD = 0x11, REQUEST_PIN = 0x12, REQUEST_SIGNATURE = 0x13;
        const byte REQUEST_SMART_CARD = 0x14, ACQUIRER_RESPONSE = 0x15, GET_EMV_TAGS = 0x16, SET_EMV_TAGS = 0x17;
        const byte CARD_DATA = 0x20, PIN_DATA = 0x21, SIGNATURE = 0x22, EMV_ARQC = 0x23, EMV_BATCH = 0x24, EMV_TAGS = 0x25;
        const byte RESPONSE_FRAME = 2, INPUT_FRAME = 3;
        const byte OK = 0x00, NOT_SERVED = 0x02, NOT_IDLE = 0x81, DATA_ERROR = 0x82;

        readonly Dictionary<string, string> m_card;
        readonly string m_serial;
        readonly object m_lock = new object();
        Stream m_stream;
        int m_counter;
        byte[] m_lastAck = { ACK, OK, 0 };
        bool m_cardSeated;
        byte[] m_transaction;   // EMV data of the chip transaction awaiting its acquirer response
        readonly Dictionary<string, byte[]> m_tags = new Dictionary<string, byte[]>();

        public PinPadDevice(Dictionary<string, string> card, string serial)
        {
            m_card = card;
            m_serial = serial;
        }

        public static Dictionary<string, string> ReadCard(string path)
        {
            return File.ReadAllLines(path)
                .Where(l => l.Contains('=') && !l.TrimStart().StartsWith("#"))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim().ToLowerInvariant(), l => l.Substring(l.IndexOf('=') + 1).Trim());
        }

        string Card(string key)
        {
            string value;
            return m_card.TryGetValue(key, out value) ? value : "";
        }

        #region Connections

        /// <summary>Accepts one host at a time on the port, for ever.</summary>
        public void Listen(int port, ManualResetEvent listening = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            if (listening != null) listening.Set();
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    Serve(client.GetStream());
                }
            }
        }

        /// <summary>Dials a listening host service, and dials again whenever it hangs up.</summary>
        public void Dial(string host, int port)
        {
            while (true)
            {
                try
                {
                    using (var client = new TcpClient(host, port))
                    {
                        Serve(client.GetStream());
                    }
                }
                catch (SocketException)
                {
                }
                Thread.Sleep(500);
            }
        }

        void Serve(Stream stream)
        {
            m_stream = stream;
            var inFilter = new MTSlipperIn();
            inFilter.OnDataReady += (s, frame) => Handle(frame);
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    inFilter.Add(buffer.Take(n).ToArray());
                }
            }
            catch (IOException)
            {
            }
            m_stream = null;
        }

        void Send(byte frameType, byte reportId, params byte[][] parts)
        {
            byte[] report = new[] { frameType, reportId }.Concat(parts.SelectMany(p => p)).ToArray();
            byte[] framed = new MTSliperOut().Convert(report);
            Stream stream = m_stream;
            if (stream != null)
            {
                stream.Write(framed, 0, framed.Length);
            }
        }

        #endregion

        #region Commands

        void Handle(byte[] frame)
        {
            if (frame.Length < 2)
            {
                return;
            }
            lock (m_lock)
            {
                byte reportId = frame[1];
                byte[] payload = frame.Skip(2).ToArray();
                if (frame[0] == SOLRILIOConstants.OPERATION_GET)
                {
                    if (reportId == DEVICE_STATE)
                        Send(RESPONSE_FRAME, DEVICE_STATE, DeviceState());
                    else if (reportId == ACK)
                        Send(RESPONSE_FRAME, ACK, m_lastAck.Skip(1).ToArray());
                    else
                        Ack(reportId, NOT_SERVED);
                    return;
                }

                Action after = null;
                byte status = Set(reportId, payload, ref after);
                Ack(reportId, status);
                if (after != null)
                {
                    after();
                }
            }
        }

        void Ack(byte reportId, byte status)
        {
            m_lastAck = new byte[] { ACK, status, reportId };
            Send(RESPONSE_FRAME, ACK, new[] { status, reportId });
        }

        /// <summary>
        /// Serves one SET; returns the ACK status and leaves in after the reports that follow it.
        /// </summary>
        byte Set(byte reportId, byte[] p, ref Action after)
        {
            switch (reportId)
            {
                case END_SESSION:
                    m_cardSeated = false;
                    m_transaction = null;
                    return OK;
                case REQUEST_CARD:
                    if (p.Length < 4) return DATA_ERROR;
                    after = () => Send(INPUT_FRAME, CARD_DATA, CardReport(Card("track1"), Card("track2"), Card("track3"), 0));
                    return OK;
                case REQUEST_MANUAL_CARD:
                    string pan = Pan();
                    if (pan.Length == 0) return DATA_ERROR;
                    after = () => Send(INPUT_FRAME, CARD_DATA, CardReport("", ";" + pan + "=" + Expiry() + "?", "", 1));
                    return OK;
                case REQUEST_PIN:
                    if (p.Length < 7) return DATA_ERROR;
                    after = () => Send(INPUT_FRAME, PIN_DATA, PinReport(p[2], p[3], (char)p[6]));
                    return OK;
                case REQUEST_SIGNATURE:
                    string signature = Card("signature");
                    after = () => Send(INPUT_FRAME, SIGNATURE, new[] { signature.Length > 0 ? OK : (byte)0x02 }, Encoding.ASCII.GetBytes(signature));
                    return OK;
                case REQUEST_SMART_CARD:
                    return SmartCard(p, ref after);
                case ACQUIRER_RESPONSE:
                    if (m_transaction == null) return NOT_IDLE;
                    byte[] code = FindTag(p, "8A");
                    bool approved = code != null && Encoding.ASCII.GetString(code) == "00";
                    after = () => Batch(approved ? OK : (byte)0x01, code ?? Encoding.ASCII.GetBytes("Z3"));
                    return OK;
                case GET_EMV_TAGS:
                case SET_EMV_TAGS:
                    if (p.Length < 4) return DATA_ERROR;
                    after = () => Send(INPUT_FRAME, EMV_TAGS, new[] { OK }, EmvTags(reportId == SET_EMV_TAGS, p.Skip(4).ToArray()));
                    return OK;
                default:
                    return NOT_SERVED;
            }
        }

        byte[] DeviceState()
        {
            // [state, session, status, certificate, hardware, ICC/master session key]; bit 4 of
            // the last is the seated card.
            return new byte[] { (byte)(m_transaction != null ? 0x01 : 0x00), (byte)(m_cardSeated ? 0x01 : 0x00), 0, 0, 0, (byte)(m_cardSeated ? 0x10 : 0x00) };
        }

        #endregion

        #region Card data

        string Pan()
        {
            string track2 = Card("track2");
            int start = track2.IndexOf(';') + 1, end = track2.IndexOf('=');
            return end > start ? track2.Substring(start, end - start) : "";
        }

        string Expiry()
        {
            string track2 = Card("track2");
            int sep = track2.IndexOf('=');
            return sep >= 0 && track2.Length >= sep + 5 ? track2.Substring(sep + 1, 4) : "";
        }

        string MaskedPan()
        {
            string pan = Pan();
            return pan.Length > 10 ? pan.Substring(0, 6) + new string('0', pan.Length - 10) + pan.Substring(pan.Length - 4) : pan;
        }

        string Mask(string track)
        {
            string pan = Pan();
            return pan.Length > 0 ? track.Replace(pan, MaskedPan()) : track;
        }

        byte[] NextKsn()
        {
            m_counter++;
            return new byte[] { 0xFF, 0xFF, 0x98, 0x76, 0x54, 0x32, 0x10, (byte)(m_counter >> 16), (byte)(m_counter >> 8), (byte)m_counter };
        }

        static byte[] Field(byte[] data)
        {
            return new[] { (byte)data.Length }.Concat(data).ToArray();
        }

        static byte[] Ascii(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        /// <summary>The card data report of SOLRILIONET's table; dataType 1 is keyed entry.</summary>
        byte[] CardReport(string track1, string track2, string track3, byte dataType)
        {
            byte[] t = { (byte)(track1.Length > 0 ? 0 : 1), (byte)(track2.Length > 0 ? 0 : 1), (byte)(track3.Length > 0 ? 0 : 1) };
            byte cardStatus = (byte)((track1.Length > 0 ? 0 : 0x02) | (track2.Length > 0 ? 0 : 0x04) | (track3.Length > 0 || track1.Length + track2.Length > 0 ? 0 : 0x08));
            byte cardType = (byte)(track1.StartsWith("%B") || track2.Length > 0 ? 1 : 0);
            var report = new List<byte> { OK, cardStatus, cardType, dataType, t[0], t[1], t[2], 1, (byte)(t.All(s => s == 1) ? 1 : 0) };
            foreach (byte[] f in new[] {
                Ascii(Mask(track1)), Ascii(Mask(track2)), Ascii(Mask(track3)),
                Ascii(track1), Ascii(track2), Ascii(track3), new byte[0], NextKsn(),
                Ascii(m_serial), Ascii(MaskedPan()), new byte[0], new byte[0] })
            {
                report.AddRange(Field(f));
            }
            return report.ToArray();
        }

        /// <summary>
        /// KSN and ISO 9564 format-0 PIN block in hex, joined by the field separator.
        /// </summary>
        byte[] PinReport(byte minLength, byte maxLength, char fieldSeparator)
        {
            string pin = Card("pin");
            string pan = Pan();
            if (pin.Length < Math.Max((int)minLength, 4) || pin.Length > Math.Min(maxLength == 0 ? 12 : maxLength, 12) || pan.Length < 13)
            {
                return new byte[] { DATA_ERROR };
            }
            string pinField = ("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F');
            string panField = "0000" + pan.Substring(pan.Length - 13, 12);
            byte[] block = TelsaLio.utils.HexStringToByteArray(pinField).Zip(TelsaLio.utils.HexStringToByteArray(panField), (a, b) => (byte)(a ^ b)).ToArray();
            string text = TelsaLio.utils.ByteArrayToHexString(NextKsn()) + (fieldSeparator == 0 ? "" : fieldSeparator.ToString()) + TelsaLio.utils.ByteArrayToHexString(block);
            return new[] { OK }.Concat(Ascii(text)).ToArray();
        }

        #endregion

        #region EMV

        static byte[] Tlv(string tag, byte[] value)
        {
            var result = TelsaLio.utils.HexStringToByteArray(tag).ToList();
            if (value.Length >= 0x100) result.AddRange(new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length });
            else if (value.Length >= 0x80) result.AddRange(new byte[] { 0x81, (byte)value.Length });
            else result.Add((byte)value.Length);
            result.AddRange(value);
            return result.ToArray();
        }

        /// <summary>The objects of a TLV list: tag hex, value, and whether it is constructed.</summary>
        static IEnumerable<Tuple<string, byte[], bool>> Objects(byte[] data)
        {
            int i = 0;
            while (i < data.Length)
            {
                bool constructed = (data[i] & 0x20) != 0;
                string tag = ReadTag(data, ref i);
                if (i >= data.Length) yield break;
                int length = data[i++];
                if (length > 0x80)
                {
                    int count = length & 0x7F;
                    length = 0;
                    for (int n = 0; n < count && i < data.Length; n++) length = (length << 8) | data[i++];
                }
                if (length > data.Length - i) yield break;
                yield return Tuple.Create(tag, data.Skip(i).Take(length).ToArray(), constructed);
                i += length;
            }
        }

        static byte[] FindTag(byte[] data, string tag)
        {
            foreach (var o in Objects(data))
            {
                if (o.Item1 == tag) return o.Item2;
                if (o.Item3)
                {
                    byte[] inner = FindTag(o.Item2, tag);
                    if (inner != null) return inner;
                }
            }
            return null;
        }

        byte SmartCard(byte[] p, ref Action after)
        {
            if (p.Length < 18) return DATA_ERROR;
            string aid = Card("aid");
            string pan = Pan();
            if (aid.Length == 0 || pan.Length == 0) return DATA_ERROR;
            if (m_transaction != null) return NOT_IDLE;

            byte[] amount = p.Skip(5).Take(6).ToArray();
            byte transactionType = p[11];
            byte[] cashBack = p.Skip(12).Take(6).ToArray();
            bool quickChip = p.Length > 18 + 15 && p[18 + 15] == 1;
            m_counter++;
            byte[] atc = { (byte)(m_counter >> 8), (byte)m_counter };
            string panHex = pan.Length % 2 == 0 ? pan : pan + "F";
            byte[] cryptogram = new SHA256Managed().ComputeHash(Ascii(pan + TelsaLio.utils.ByteArrayToHexString(amount) + TelsaLio.utils.ByteArrayToHexString(cashBack) + transactionType + m_counter)).Take(8).ToArray();

            m_transaction = new[] {
                Tlv("9F02", amount), Tlv("9F03", cashBack), Tlv("9C", new[] { transactionType }),
                Tlv("5A", TelsaLio.utils.HexStringToByteArray(panHex)), Tlv("5F24", TelsaLio.utils.HexStringToByteArray(Expiry() + "31")),
                Tlv("9F06", TelsaLio.utils.HexStringToByteArray(aid)), Tlv("9F36", atc), Tlv("9F26", cryptogram) }.SelectMany(b => b).ToArray();
            m_cardSeated = true;
            byte[] arqc = Container(null, m_transaction);
            after = () =>
            {
                Send(INPUT_FRAME, EMV_ARQC, new[] { OK }, arqc);
                if (quickChip)
                {
                    // The card's own decision takes a moment, as on a real pad.
                    Thread.Sleep(100);
                    Batch(OK, Ascii("Y3"));
                }
            };
            return OK;
        }

        /// <summary>
        /// The F9 container of an ARQC or, with a status, a batch: KSN, serial, encryption type
        /// (none), padding, the EMV data both as SRED bytes and as the template FA, and the card's
        /// name, service code, AID and masked track 2.
        /// </summary>
        byte[] Container(byte? status, byte[] emv)
        {
            string track2 = Card("track2");
            int sep = track2.IndexOf('=');
            string serviceCode = sep >= 0 && track2.Length >= sep + 8 ? track2.Substring(sep + 5, 3) : "";
            var content = new List<byte[]>();
            if (status.HasValue) content.Add(Tlv("DFDF1A", new[] { status.Value }));
            content.Add(Tlv("DFDF33", NextKsn()));
            content.Add(Tlv("DFDF39", Ascii(m_serial)));
            content.Add(Tlv("DFDF45", new byte[] { 0 }));
            content.Add(Tlv("DFDF44", new byte[] { 0 }));
            content.Add(Tlv("DFDF46", emv));
            content.Add(Tlv("FA", emv));
            content.Add(Tlv("9F06", TelsaLio.utils.HexStringToByteArray(Card("aid"))));
            content.Add(Tlv("5F20", Ascii(Card("name"))));
            content.Add(Tlv("5F30", Ascii(serviceCode)));
            content.Add(Tlv("DFDF4D", Ascii(Mask(track2))));
            content.Add(Tlv("DFDF52", new byte[] { 0x02 }));
            content.Add(Tlv("DFDF53", new byte[] { 0x00 }));
            return Tlv("F9", content.SelectMany(b => b).ToArray());
        }

        /// <summary>Ends the chip transaction: 0x00 approved, 0x01 declined.</summary>
        void Batch(byte status, byte[] responseCode)
        {
            byte[] emv = m_transaction.Concat(Tlv("8A", responseCode)).Concat(Tlv("9F27", new[] { status == OK ? (byte)0x40 : (byte)0x00 })).ToArray();
            m_transaction = null;
            Send(INPUT_FRAME, EMV_BATCH, new[] { OK }, Container(status, emv));
        }

        /// <summary>
        /// SET stores each object of data; GET reads the tags listed in data (all when empty).
        /// Answers with the stored objects asked for.
        /// </summary>
        byte[] EmvTags(bool set, byte[] data)
        {
            List<string> tags = new List<string>();
            if (set)
            {
                foreach (var o in Objects(data))
                {
                    m_tags[o.Item1] = o.Item2;
                    tags.Add(o.Item1);
                }
            }
            else
            {
                tags = data.Length == 0 ? m_tags.Keys.ToList() : TagList(data);
            }
            return tags.Where(t => m_tags.ContainsKey(t)).SelectMany(t => Tlv(t, m_tags[t])).ToArray();
        }

        /// <summary>The tag at i in hex; i moves past it (one byte, or more where the low five bits are all set).</summary>
        static string ReadTag(byte[] data, ref int i)
        {
            int start = i;
            if ((data[i++] & 0x1F) == 0x1F)
            {
                while (i < data.Length && (data[i] & 0x80) != 0) i++;
                i++;
            }
            return TelsaLio.utils.ByteArrayToHexString(data.Skip(start).Take(Math.Min(i, data.Length) - start).ToArray());
        }

        static List<string> TagList(byte[] data)
        {
            var tags = new List<string>();
            int i = 0;
            while (i < data.Length)
            {
                tags.Add(ReadTag(data, ref i));
            }
            return tags;
        }

        #endregion
    }

    static class Program
    {
        static void Main(string[] args)
        {
            string cardPath = null, dial = null, serial = "B5A10427";
            int port = 26;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--card": cardPath = args[i + 1]; break;
                    case "--listen": port = int.Parse(args[i + 1]); break;
                    case "--dial": dial = args[i + 1]; break;
                    case "--serial": serial = args[i + 1]; break;
                }
            }
            if (cardPath == null)
            {
                Console.Error.WriteLine("usage: PinPad.exe --card FILE [--listen PORT | --dial HOST:PORT] [--serial SERIAL]");
                Environment.Exit(2);
            }
            var device = new PinPadDevice(PinPadDevice.ReadCard(cardPath), serial);
            if (dial != null)
            {
                string address = dial.Replace("IPSERVER://", "");
                Console.WriteLine("PIN pad dialing " + address);
                device.Dial(address.Split(':')[0], int.Parse(address.Split(':')[1]));
            }
            else
            {
                Console.WriteLine("PIN pad listening on 127.0.0.1:" + port);
                device.Listen(port);
            }
        }
    }
}
