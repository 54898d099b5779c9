/*
 * Frames a byte sequence for sending: it opens with INIT, replaces each END byte with ESCAPE,
 * END_ESCAPE and each ESCAPE byte with ESCAPE, ESCAPE_ESCAPE, copies all other bytes, and closes
 * with END.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENLAFEN
{
    public class MTSliperOut
    {
        public byte[] Convert(IEnumerable<byte> data)
        {
            List<byte> _return = new List<byte>();

            _return.Add((byte)SlipperBytes.INIT);

            foreach (byte b in data)
            {
                switch (b)
                {
                    case (byte)SlipperBytes.END:
                        _return.Add((byte)SlipperBytes.ESCAPE);
                        _return.Add((byte)SlipperBytes.END_ESCAPE);
                        break;
                    case (byte)SlipperBytes.ESCAPE:
                        _return.Add((byte)SlipperBytes.ESCAPE);
                        _return.Add((byte)SlipperBytes.ESCAPE_ESCAPE);
                        break;
                    default:
                        _return.Add(b);
                        break;
                }
            }

            // No raw END remains inside the frame, so this trailing END marks where it stops;
            // empty input gives just INIT, END.
            _return.Add((byte)SlipperBytes.END);

            return _return.ToArray();
        }

    }
}
