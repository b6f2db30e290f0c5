/*
 * Pulls the PKCS#7 signature out of a signed file and returns the unsigned attributes of its
 * signers as raw byte values. GetUnauthenticatedAttributes calls ReadSignedCms, which calls
 * ReadSignatureBlob to get the signature bytes. A compound file (MSI) yields its whole
 * DigitalSignature stream; any other file is walked as a PE image to its certificate table. Read
 * failures, a missing signature and decode failures all leave ReadSignedCms as CertUtilError,
 * carrying either the caught exception's HResult or TRUST_E_NOSIGNATURE.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using CSharpUtils.CSLogger;
using OpenMcdf;

namespace CertUtil
{
    /// <summary>
    /// Exception thrown when reading unauthenticated attributes fails
    /// </summary>
    public class CertUtilError : Exception
    {
        /// <summary>
        /// Holds the code passed to the constructor, such as an HResult, so callers can test it
        /// without parsing the message.
        /// </summary>
        public int ErrorCode { get; }

        public CertUtilError(string message, int code) : base(Format(message, code))
        {
            ErrorCode = code;
        }

        private static string Format(string message, int code)
        {
            // Formats the code as unpadded lower-case hex, so a negative code prints its
            // two's-complement bits; TRUST_E_NOSIGNATURE gives "(error code: 0x800b0100)".
            return message + " (error code: 0x" + code.ToString("x") + ")";
        }
    }

    /// <summary>
    /// One value inside an unauthenticated attribute.
    /// </summary>
    public sealed class UnauthAttributeValue
    {
        /// <summary>
        /// Raw DER bytes of one attribute value, copied from AsnEncodedData.RawData.
        /// </summary>
        public byte[] Data { set; get; } = Array.Empty<byte>();

        /// <summary>
        /// Returns lower-case hex with two digits per byte and single spaces between bytes, so
        /// {0x0A, 0xFF} gives "0a ff"; an empty Data gives an empty string.
        /// </summary>
        public string ToHexString()
        {
            var sb = new StringBuilder(Data.Length * 3);
            for (int i = 0; i < Data.Length; i++)
            {
                if (i != 0) sb.Append(' ');
                // The high nibble comes first; both the shift and the mask leave 0..15, the range
                // HexDigit can index.
                sb.Append(HexDigit(Data[i] >> 4));
                sb.Append(HexDigit(Data[i] & 0x0F));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps each byte to exactly one char: printable ASCII 0x20..0x7E as itself and every other
        /// byte, including each byte of a multi-byte UTF-8 sequence, as '.'. The result therefore
        /// always has Data.Length characters, and text offsets equal byte offsets.
        /// </summary>
        public string ToUtf8String()
        {
            var sb = new StringBuilder(Data.Length);
            foreach (byte b in Data)
                sb.Append(b >= 0x20 && b <= 0x7E ? (char)b : '.');
            return sb.ToString();
        }

        /// <summary>
        /// v must be 0..15; any other value throws IndexOutOfRangeException.
        /// </summary>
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

    /// <summary>
    /// Reads the PKCS#7 signature embedded in a signed MSI (its "\u0005DigitalSignature" stream)
    /// or PE file (its certificate table) and the unauthenticated attributes of its signers.
    /// </summary>
    public static class DigitalSignCertUtil
    {
        private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
        /// <summary>
        /// Holds the first eight bytes of a compound file, read as a little-endian UInt64; a match
        /// sends the file down the MSI path.
        /// </summary>
        private const ulong COMPOUND_FILE_SIGNATURE = 0xE11AB1A1E011CFD0;
        private const string MSI_SIGNATURE_STREAM = "\u0005DigitalSignature";

        /// <summary>
        /// Optional. Every log call uses ?., so a null Logger just silences logging; because the
        /// property is static, the last assignment applies to all callers.
        /// </summary>
        public static ILogger Logger { get; set; }

        /// <summary>
        /// Flattens every unsigned attribute of every top-level signer into one list, one
        /// UnauthAttribute per attribute in signer order, each holding all of its values. A
        /// signature without unsigned attributes gives an empty list, and a CertUtilError from
        /// ReadSignedCms passes through uncaught.
        /// </summary>
        public static List<UnauthAttribute> GetUnauthenticatedAttributes(string filePath)
        {
            var attributes = new List<UnauthAttribute>();
            foreach (SignerInfo signer in ReadSignedCms(filePath).SignerInfos)
            {
                foreach (CryptographicAttributeObject unsignedAttribute in signer.UnsignedAttributes)
                {
                    var attribute = new UnauthAttribute { Oid = unsignedAttribute.Oid.Value };
                    foreach (AsnEncodedData value in unsignedAttribute.Values)
                    {
                        attribute.Values.Add(new UnauthAttributeValue { Data = value.RawData });
                    }
                    attributes.Add(attribute);
                }
            }
            Logger?.Info($"Unauthenticated attributes read: {attributes.Count} - file:{filePath}");
            return attributes;
        }

        /// <summary>
        /// The decoded signature of a signed MSI or PE file; CertUtilError when it has none or it
        /// cannot be read or decoded.
        /// </summary>
        internal static SignedCms ReadSignedCms(string filePath)
        {
            byte[] signature;
            try
            {
                signature = ReadSignatureBlob(filePath);
            }
            catch (Exception ex)
            {
                Logger?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex.ToString()}");
                // Wraps any I/O or parse failure and keeps the inner exception's HResult as the
                // error code.
                throw new CertUtilError($"Failed to read the signature of {filePath}: {ex.Message}", ex.HResult);
            }
            // ReadSignatureBlob returns null, rather than throwing, for a file that is recognised
            // as carrying no signature.
            if (signature == null)
            {
                Logger?.Error($"No signature found in {filePath}");
                throw new CertUtilError($"No signature found in {filePath}", TRUST_E_NOSIGNATURE);
            }
            try
            {
                var signedCms = new SignedCms();
                // Decode only parses the bytes; no signature or certificate chain is verified
                // here.
                signedCms.Decode(signature);
                return signedCms;
            }
            catch (Exception ex)
            {
                Logger?.Fatal($"Exception occurred msg:{ex.Message} - exc:{ex.ToString()}");
                throw new CertUtilError($"Failed to decode the signature of {filePath}: {ex.Message}", ex.HResult);
            }
        }

        private static byte[] ReadSignatureBlob(string filePath)
        {
            using (var reader = new BinaryReader(File.OpenRead(filePath)))
            {
                Stream file = reader.BaseStream;
                // The length test keeps ReadUInt64 from throwing on files shorter than eight
                // bytes; such files fall through to the PE checks, which reject them too.
                if (file.Length >= 8 && reader.ReadUInt64() == COMPOUND_FILE_SIGNATURE)
                {
                    file.Position = 0;
                    // LeaveOpen keeps the FileStream alive for the outer using, which is what
                    // disposes it.
                    using (RootStorage root = RootStorage.Open(file, StorageModeFlags.LeaveOpen))
                    {
                        // A compound file without the signature stream counts as unsigned and
                        // never falls through to the PE path.
                        if (!root.TryOpenStream(MSI_SIGNATURE_STREAM, out CfbStream stream)) return null;
                        using (stream)
                        using (var signature = new MemoryStream())
                        {
                            stream.CopyTo(signature);
                            return signature.ToArray();
                        }
                    }
                }
                // PE: DOS header -> "PE\0\0" -> COFF header -> optional header, whose data
                // directory 4 is the certificate table (a file offset) holding a WIN_CERTIFICATE.
                file.Position = 0;
                // The DOS header is 64 bytes long, and its first word must be the MZ magic.
                if (file.Length < 64 || reader.ReadUInt16() != 0x5A4D) return null;
                // e_lfanew at 0x3C gives the file offset of the PE signature.
                file.Position = 0x3C;
                file.Position = reader.ReadInt32();
                if (reader.ReadUInt32() != 0x00004550) return null;
                // Skips the 20-byte COFF file header to reach the optional header's magic word.
                file.Position += 20;
                bool isPe32Plus = reader.ReadUInt16() == 0x20B;
                // Data directories start at optional-header offset 96 for PE32 and 112 for PE32+,
                // and entry 4 lies 32 bytes further on. The 2-byte magic has already been read, so
                // skipping 126 lands on offset 128 and skipping 142 lands on 144.
                file.Position += isPe32Plus ? 142 : 126;
                uint certTableOffset = reader.ReadUInt32();
                uint certTableSize = reader.ReadUInt32();
                if (certTableOffset == 0 || certTableSize < 8) return null;
                file.Position = certTableOffset;
                // dwLength includes the 8-byte WIN_CERTIFICATE header, so the payload is dwLength
                // - 8. Only the first certificate entry is read, and a dwLength below 8 makes
                // ReadBytes throw.
                int certLength = reader.ReadInt32();
                reader.ReadUInt32(); // wRevision, wCertificateType
                return reader.ReadBytes(certLength - 8);
            }
        }
    }
}
