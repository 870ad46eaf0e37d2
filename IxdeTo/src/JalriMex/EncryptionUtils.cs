/*
 * Provides the symmetric ciphers and the RSA signature check used around licensing data. Encrypt
 * and Decrypt are a matched 3DES pair that exchange Base64 text; their key comes from a SHA-1
 * digest of the Key constant. DecryptAES handles AES-CBC text, keyed either by a SHA-256 digest of
 * that same constant or by the raw legacy key. VerifySignature chains ReadPemPublicKey,
 * ExtractPublicKeyParameters and HexStringToByteArray to check a hex-encoded SHA-1 RSA signature
 * against a PEM public key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Eto;

namespace JalriMex
{
    internal class EncryptionUtils
    {
        /// <summary>
        /// ExtractPublicKeyParameters compares this byte for byte with the 15-byte algorithm block
        /// that follows the outer sequence header of the key.
        /// </summary>
        static readonly byte[] SeqOid =
        {
            0x30, 0xD, 0x6, 0x9, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0xD, 0x1, 0x1, 0x1, 0x5, 0x0
        };

        /// <summary>
        /// Legacy mode uses the UTF-8 bytes of this string directly as the AES key, so they must
        /// add up to 16, 24 or 32 bytes, or the Key setter throws.
        /// </summary>
        private const string OfflineLegacyKey = "OFFLINE_LEGACY_KEY_PLACEHOLDER__"; // 32-byte key
        private const string Key = "ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Shared by Encrypt and Decrypt, which must use the same mode and padding for text to
        /// round-trip.
        /// </summary>
        private const CipherMode DefaultCipherMode = CipherMode.ECB;
        private const PaddingMode DefaultPaddingMode = PaddingMode.PKCS7;

        /// <summary>
        /// 3DES Encrypt using a CSP
        /// </summary>
        public static string Encrypt(string toEncrypt)
        {
            // fix Key length...
            byte[] keyArray;
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);

            // SHA-1 gives 20 bytes, and only the first 16 are copied, which makes a 16-byte 3DES
            // key.
            SHA1CryptoServiceProvider hashMd5 = new SHA1CryptoServiceProvider();
            keyArray = hashMd5.ComputeHash(Encoding.UTF8.GetBytes(Key));
            hashMd5.Clear();
            hashMd5.Dispose();

            byte[] key = new byte[16];
            Array.Copy(keyArray, key, 16);
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider()
            {
                Key = key,
                Mode = DefaultCipherMode,
                Padding = DefaultPaddingMode,
            };

            var cTransform = tdes.CreateEncryptor();
            // With PKCS7 padding and 8-byte blocks, 5 input bytes become one 8-byte block and 8
            // input bytes become two blocks.
            var resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();
            tdes.Dispose();
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// 3DES Decrypt using a CSP
        /// </summary>
        public static string Decrypt(string cipherString)
        {
            // fix Key length...
            byte[] keyArray;
            // Invalid Base64 throws FormatException, and bad padding after decryption throws
            // CryptographicException; neither is caught here.
            byte[] toDecryptArray = Convert.FromBase64String(cipherString);

            SHA1CryptoServiceProvider hashMd5 = new SHA1CryptoServiceProvider();
            keyArray = hashMd5.ComputeHash(Encoding.UTF8.GetBytes(Key));
            hashMd5.Clear();
            hashMd5.Dispose();

            byte[] key = new byte[16];
            Array.Copy(keyArray, key, 16);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider()
            {
                Key = key,
                Mode = DefaultCipherMode,
                Padding = DefaultPaddingMode,
            };
            var cTransform = tdes.CreateDecryptor();
            var resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
            tdes.Clear();
            tdes.Dispose();
            return Encoding.UTF8.GetString(resultArray);
        }

        public static string DecryptAES(string cipher, bool legacyMode = false)
        {
            // Parse Base64 cipher string to bytes
            byte[] toDecryptArray = Convert.FromBase64String(cipher);
            byte[] keyArray;
            // Legacy mode takes the constant's bytes as they are. Otherwise SHA-256 of Key gives
            // exactly 32 bytes, a 256-bit AES key.
            if (legacyMode)
            {
                keyArray = Encoding.UTF8.GetBytes(OfflineLegacyKey);
            }
            else
            {
                // Hash full key to create a 32-byte array
                SHA256 hashMd5 = SHA256.Create();
                keyArray = hashMd5.ComputeHash(Encoding.UTF8.GetBytes(Key));
                hashMd5.Clear();
                hashMd5.Dispose();
            }

            // The IV is the UTF-8 bytes of a fixed 16-character string, so it is the same for
            // every message and has to match the IV used when the text was encrypted.
            AesCryptoServiceProvider aes = new AesCryptoServiceProvider()
            {
                Key = keyArray,
                Mode = CipherMode.CBC,
                IV = Encoding.UTF8.GetBytes("0000000000000000"),
                Padding = PaddingMode.PKCS7
            };
            var cTransform = aes.CreateDecryptor();
            var resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
            aes.Clear();

            aes.Dispose();
            return Encoding.UTF8.GetString(resultArray);
        }

        /// <summary>
        /// Reads two characters at each even index: "0aff" gives 0x0A and 0xFF. With an odd length,
        /// the last Substring runs past the end and throws. A pair that is not hex makes
        /// Convert.ToByte throw FormatException.
        /// </summary>
        public static byte[] HexStringToByteArray(string hexStr)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < hexStr.Length; i++)
            {
                if (i % 2 == 0)
                {
                    bytes.Add(Convert.ToByte(hexStr.Substring(i, 2), 16));
                }
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Removes the PEM header and footer lines and the line breaks, leaving only the Base64
        /// body of the DER-encoded key.
        /// </summary>
        public static byte[] ReadPemPublicKey(string publicKey)
        {
            return Convert.FromBase64String(publicKey.Replace("-----BEGIN PUBLIC KEY-----", string.Empty)
                .Replace("-----END PUBLIC KEY-----", string.Empty)
                .Replace("\r\n", string.Empty)
                .Replace("\n", string.Empty)
                .Trim());
        }

        /// <summary>
        /// Walks the DER bytes of a SubjectPublicKeyInfo by hand, fills param with the RSA modulus
        /// and exponent, and returns false at the first unexpected tag. The outer sequence, bit
        /// string, inner sequence and modulus must each use a long-form length with a 0x81 or 0x82
        /// prefix; a short-form length is rejected.
        /// </summary>
        public static bool ExtractPublicKeyParameters(string publicKey, out RSAParameters param)
        {
            byte[] x509key = ReadPemPublicKey(publicKey);
            // Assigned before parsing so the out argument holds a value even when false is
            // returned.
            param = new RSAParameters();

            byte[] modulus = new byte[0];
            byte[] exponent = new byte[0];
            byte[] seq = new byte[15];

            var mem = new MemoryStream(x509key);
            var binr = new BinaryReader(mem);  //wrap Memory Stream with BinaryReader for easy reading

            byte lowbyte = 0x00;
            byte highbyte = 0x00;

            ushort twobytes = 0;
            try
            {
                // ReadUInt16 reads little-endian, so the DER bytes 30 81 arrive as 0x8130; the
                // switch then skips the one or two length bytes that follow.
                twobytes = binr.ReadUInt16();
                switch (twobytes)
                {
                    case 0x8130:
                        binr.ReadByte();    //advance 1 byte
                        break;
                    case 0x8230:
                        binr.ReadInt16();   //advance 2 bytes
                        break;
                    default:
                        return false;
                }
                seq = binr.ReadBytes(15);       //read the Sequence OID
                if (!CompareBytearrays(seq, SeqOid))    //make sure Sequence for OID is correct
                    return false;

                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8103) //data read as little endian order (actual data order for Bit String is 03 81)
                    binr.ReadByte();    //advance 1 byte
                else if (twobytes == 0x8203)
                    binr.ReadInt16();   //advance 2 bytes
                else
                    return false;

                // The bit string's unused-bits count must be zero.
                if (binr.ReadByte() != 0x00)    //expect null byte next
                    return false;

                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8130) //data read as little endian order (actual data order for Sequence is 30 81)
                    binr.ReadByte();    //advance 1 byte
                else if (twobytes == 0x8230)
                    binr.ReadInt16();   //advance 2 bytes
                else
                    return false;

                // The modulus INTEGER header: a one-byte length goes into lowbyte, a two-byte
                // length is read high byte first.
                twobytes = binr.ReadUInt16();
                // Modulus
                if (twobytes == 0x8102) //data read as little endian
                    lowbyte = binr.ReadByte();    //advance 1 byte
                else if (twobytes == 0x8202)
                {
                    highbyte = binr.ReadByte();   //advance 2 bytes
                    lowbyte = binr.ReadByte();
                }
                else
                    return false;

                // Example: the bytes 02 82 01 01 give highbyte 0x01 and lowbyte 0x01, so modsize
                // is 257. The leading 0x00 sign byte is then skipped, leaving 256 modulus bytes, a
                // 2048-bit key.
                byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };   //reverse byte order since asn.1 key uses big endian order

                int modsize = BitConverter.ToInt32(modint, 0);
                if (binr.PeekChar() == 0x00)
                {
                    binr.ReadByte();            //skip this null byte
                    modsize -= 1;
                }
                // ReadBytes returns fewer bytes, without throwing, if the data ends early.
                modulus = binr.ReadBytes(modsize);

                if (binr.ReadByte() != 0x02)    //expect an Integer for the exponent data
                    return false;
                // The exponent length is read as a single byte, so only a short-form length works
                // here.
                int expbytes = (int)binr.ReadByte();    // should only need one byte for actual exponent data (for all useful values)
                exponent = binr.ReadBytes(expbytes);
            }
            finally
            {
                // Exceptions such as EndOfStreamException are not caught; they reach the caller
                // after the reader is closed.
                binr.Close();
            }

            param.Modulus = modulus;
            param.Exponent = exponent;
            return true;
        }

        private static bool CompareBytearrays(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the key parses and the signature matches a SHA-1 hash of the
        /// UTF-8 bytes of data. A malformed key, a bad hex string or any thrown error also gives
        /// false, so callers cannot tell a wrong signature from bad input.
        /// </summary>
        public static bool VerifySignature(string data, string hexSignature, string publicKey)
        {
            try
            {
                if (!ExtractPublicKeyParameters(publicKey, out RSAParameters param))
                {
                    return false;
                }

                // VerifyData with a hash OID checks a PKCS#1 v1.5 signature against the imported
                // modulus and exponent.
                using (var csp = new RSACryptoServiceProvider())
                {
                    csp.ImportParameters(param);

                    byte[] signatureBytes = HexStringToByteArray(hexSignature);
                    return csp.VerifyData(Encoding.UTF8.GetBytes(data), CryptoConfig.MapNameToOID("SHA1"), signatureBytes);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
