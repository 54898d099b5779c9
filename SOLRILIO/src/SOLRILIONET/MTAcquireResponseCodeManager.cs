using System;
using System.Collections.Generic;

namespace SOLRILIONET
{
    /// <summary>
    /// Builds the acquirer response (ARPC) that the PIN pad takes after an ARQC: a template F9
    /// holding the KSN (DFDF33) and device serial (DFDF39) of the ARQC, the authorisation
    /// response code 8A ("00" when approvalStatus is 0, else "05"), and, when given, the issuer
    /// authentication data 91 and the issuer script templates 71 and 72.
    /// </summary>
    public class MTAcquireResponseCodeManager
    {
        public byte[] ConstructARPCFromIssuerRespData(byte[] ksn, byte[] deviceSerial, bool hasScript, int approvalStatus, byte[] issuerAuthenticationData, byte[] scriptTemplate1, byte[] scriptTemplate2)
        {
            if (ksn == null || deviceSerial == null)
            {
                return null;
            }

            List<byte> content = new List<byte>();
            content.AddRange(tlv(new byte[] { 0xDF, 0xDF, 0x33 }, ksn));
            content.AddRange(tlv(new byte[] { 0xDF, 0xDF, 0x39 }, deviceSerial));
            content.AddRange(tlv(new byte[] { 0x8A }, System.Text.Encoding.ASCII.GetBytes(approvalStatus == 0 ? "00" : "05")));
            if (issuerAuthenticationData != null)
            {
                content.AddRange(tlv(new byte[] { 0x91 }, issuerAuthenticationData));
            }
            if (hasScript && scriptTemplate1 != null && scriptTemplate1.Length > 0)
            {
                content.AddRange(tlv(new byte[] { 0x71 }, scriptTemplate1));
            }
            if (hasScript && scriptTemplate2 != null && scriptTemplate2.Length > 0)
            {
                content.AddRange(tlv(new byte[] { 0x72 }, scriptTemplate2));
            }
            return tlv(new byte[] { 0xF9 }, content.ToArray());
        }

        private static byte[] tlv(byte[] tag, byte[] value)
        {
            List<byte> result = new List<byte>(tag);
            if (value.Length < 0x80)
            {
                result.Add((byte)value.Length);
            }
            else if (value.Length <= 0xFF)
            {
                result.Add(0x81);
                result.Add((byte)value.Length);
            }
            else
            {
                result.Add(0x82);
                result.Add((byte)(value.Length >> 8));
                result.Add((byte)value.Length);
            }
            result.AddRange(value);
            return result.ToArray();
        }
    }
}
