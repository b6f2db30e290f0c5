using System;
using System.Collections.Generic;
using System.Text;
using CSharpUtils.CSLogger;

namespace CertUtil
{
    /// <summary>
    /// Exception thrown when reading unauthenticated attributes fails
    /// </summary>
    public class CertUtilError : Exception
    {
        public int ErrorCode { get; }

        private static string Format(string message, int code)
        {
            return message + " (error code: 0x" + code.ToString("x") + ")";
        }
    }

    /// <summary>
    /// One value inside an unauthenticated attribute.
    /// </summary>
    public sealed class UnauthAttributeValue
    {
        public byte[] Data { set; get; } = Array.Empty<byte>();

        public string ToHexString()
        {
            var sb = new StringBuilder(Data.Length * 3);
            for (int i = 0; i < Data.Length; i++)
            {
                if (i != 0) sb.Append(' ');
                sb.Append(HexDigit(Data[i] >> 4));
                sb.Append(HexDigit(Data[i] & 0x0F));
            }
            return sb.ToString();
        }

        public string ToUtf8String()
        {
            var sb = new StringBuilder(Data.Length);
            foreach (byte b in Data)
                sb.Append(b >= 0x20 && b <= 0x7E ? (char)b : '.');
            return sb.ToString();
        }

        private static char HexDigit(int v) => "0123456789abcdef"[v];
    }

    /// <summary>
    /// One unauthenticated attribute from a signature.
    /// </summary>
    public sealed class UnauthAttribute
    {
        public string Oid { set; get; } = string.Empty;
        public List<UnauthAttributeValue> Values { get; } = new List<UnauthAttributeValue>();
    }
}
