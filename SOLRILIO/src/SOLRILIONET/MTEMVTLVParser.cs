using System;
using System.Collections.Generic;

namespace NSMTEMVTLVParser
{
    /// <summary>
    /// BER-TLV parser for the data the PIN pad sends. Tags of one or more bytes, lengths in the
    /// short form or the long form (0x81, 0x82 ...). With parseNested true the content of every
    /// constructed tag (bit 0x20 of its first byte) is parsed as well, so a tag inside a template
    /// is found by getValueForTag. Where a tag occurs twice, the first one is kept.
    /// </summary>
    public class MTEMVTLVParser
    {
        private Dictionary<string, byte[]> m_tags = new Dictionary<string, byte[]>();

        public MTEMVTLVParser(byte[] data, bool parseNested)
        {
            if (data != null)
            {
                parse(data, 0, data.Length, parseNested);
            }
        }

        private void parse(byte[] data, int offset, int end, bool parseNested)
        {
            int i = offset;
            while (i < end)
            {
                // Padding between objects.
                if (data[i] == 0x00 || data[i] == 0xFF)
                {
                    i++;
                    continue;
                }

                int tagStart = i;
                bool constructed = (data[i] & 0x20) != 0;
                if ((data[i++] & 0x1F) == 0x1F)
                {
                    while (i < end && (data[i] & 0x80) != 0)
                    {
                        i++;
                    }
                    i++;
                }
                if (i >= end)
                {
                    return;
                }
                string tag = BitConverter.ToString(data, tagStart, i - tagStart).Replace("-", "");

                int length = data[i++];
                if (length > 0x80)
                {
                    int count = length & 0x7F;
                    length = 0;
                    for (int n = 0; n < count && i < end; n++)
                    {
                        length = (length << 8) | data[i++];
                    }
                }
                else if (length == 0x80)
                {
                    return;
                }
                if (length > end - i)
                {
                    return;
                }

                byte[] value = new byte[length];
                Array.Copy(data, i, value, 0, length);
                if (!m_tags.ContainsKey(tag))
                {
                    m_tags.Add(tag, value);
                }
                if (constructed && parseNested)
                {
                    parse(data, i, i + length, parseNested);
                }
                i += length;
            }
        }

        /// <summary>
        /// The value of the tag given in hex, such as "9F06", or null when it is absent.
        /// </summary>
        public byte[] getValueForTag(string tag)
        {
            byte[] value;
            if (tag != null && m_tags.TryGetValue(tag.ToUpperInvariant(), out value))
            {
                return value;
            }
            return null;
        }

        public byte[] getKSN() { return getValueForTag("DFDF33"); }
        public byte[] getDeviceSerial() { return getValueForTag("DFDF39"); }
        public byte[] getNumberOfPaddedBytes() { return getValueForTag("DFDF44"); }
        public byte[] getTransactionDataEncryptionType() { return getValueForTag("DFDF45"); }
        public byte[] getEMVSREDBytes() { return getValueForTag("DFDF46"); }
        public byte[] getMaskedICCTrack2() { return getValueForTag("DFDF4D"); }
        public byte[] getMerchantData() { return getValueForTag("DFDF4B"); }
        public byte[] getCardType() { return getValueForTag("DFDF52"); }
        public byte[] getFallBackIndicator() { return getValueForTag("DFDF53"); }
        public byte[] getTransactionStatus() { return getValueForTag("DFDF1A"); }
        public byte[] getCardHolderName() { return getValueForTag("5F20"); }
        public byte[] getServiceCode() { return getValueForTag("5F30"); }
    }
}
