using System;
using System.Collections.Generic;

namespace FENLAFEN
{
    /// <summary>
    /// SLIP framing bytes. A frame opens with INIT and closes with END; END and ESCAPE inside the
    /// data are sent as ESCAPE followed by END_ESCAPE or ESCAPE_ESCAPE.
    /// </summary>
    public enum SlipperBytes : byte
    {
        INIT = 0xC0,
        END = 0xC0,
        ESCAPE = 0xDB,
        END_ESCAPE = 0xDC,
        ESCAPE_ESCAPE = 0xDD
    }

    /// <summary>
    /// Reverses MTSliperOut: bytes may arrive in any pieces, and each complete frame is raised
    /// once through OnDataReady. Empty frames, such as the one between END and the next INIT,
    /// are dropped.
    /// </summary>
    public class MTSlipperIn
    {
        private List<byte> m_frame = new List<byte>();
        private bool m_escape = false;

        public event EventHandler<byte[]> OnDataReady;

        public void Add(byte[] data)
        {
            if (data == null)
            {
                return;
            }

            foreach (byte b in data)
            {
                if (m_escape)
                {
                    m_escape = false;
                    if (b == (byte)SlipperBytes.END_ESCAPE)
                    {
                        m_frame.Add((byte)SlipperBytes.END);
                    }
                    else if (b == (byte)SlipperBytes.ESCAPE_ESCAPE)
                    {
                        m_frame.Add((byte)SlipperBytes.ESCAPE);
                    }
                    else
                    {
                        m_frame.Add(b);
                    }
                }
                else if (b == (byte)SlipperBytes.ESCAPE)
                {
                    m_escape = true;
                }
                else if (b == (byte)SlipperBytes.END)
                {
                    if (m_frame.Count > 0)
                    {
                        byte[] frame = m_frame.ToArray();
                        m_frame.Clear();
                        if (OnDataReady != null)
                        {
                            OnDataReady(this, frame);
                        }
                    }
                }
                else
                {
                    m_frame.Add(b);
                }
            }
        }
    }
}
