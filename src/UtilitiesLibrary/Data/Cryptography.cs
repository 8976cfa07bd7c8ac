/*
 * Hashes data with SHA1, SHA256, SHA384, SHA512 or MD5, and converts bytes to and from hex, Base64
 * and URL-safe Base64. Each public algorithm wrapper creates a new HashAlgorithm and passes it to
 * the private ToHash, ToHex or ToBase64 overloads. String input is encoded first, with UTF-8 as
 * the default. A digest comes back as raw bytes, as uppercase hex or as Base64. The decoders
 * return null for null input and an empty result for empty input.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace UtilitiesLibrary.Data
{
    internal static class Cryptography
    {
        /// <summary>
        /// Used by every overload without an Encoding parameter, so ToHexSHA256("abc") hashes the
        /// three UTF-8 bytes of "abc".
        /// </summary>
        static readonly Encoding UTF8;

        static Cryptography()
        {
            UTF8 = new UTF8Encoding(false);
        }

        #region SHA1

        /// <summary>
        /// ComputeHash reads the stream from its current position to the end.
        /// </summary>
        public static byte[] ToSHA1(Stream stream)
        {
            // Each call gets a fresh algorithm object, so no hashing state is shared between
            // calls.
            return ToHash(SHA1.Create(), stream);
        }

        public static byte[] ToSHA1(byte[] data)
        {
            return ToHash(SHA1.Create(), data);
        }

        public static byte[] ToSHA1(string data, Encoding encoding)
        {
            return ToHash(SHA1.Create(), data, encoding);
        }

        public static byte[] ToSHA1(string data)
        {
            return ToHash(SHA1.Create(), data);
        }

        /// <summary>
        /// A SHA1 digest is 20 bytes, so the hex string is 40 characters.
        /// </summary>
        public static string ToHexSHA1(byte[] data)
        {
            return ToHex(SHA1.Create(), data);
        }

        public static string ToHexSHA1(string data, Encoding encoding)
        {
            return ToHex(SHA1.Create(), data, encoding);
        }

        public static string ToHexSHA1(string data)
        {
            return ToHex(SHA1.Create(), data);
        }

        /// <summary>
        /// 20 digest bytes become 28 Base64 characters ending in one '='.
        /// </summary>
        public static string ToBase64SHA1(byte[] data)
        {
            return ToBase64(SHA1.Create(), data);
        }

        public static string ToBase64SHA1(string data, Encoding encoding)
        {
            return ToBase64(SHA1.Create(), data, encoding);
        }

        public static string ToBase64SHA1(string data)
        {
            return ToBase64(SHA1.Create(), data);
        }

        #endregion

        #region SHA256

        public static byte[] ToSHA256(Stream stream)
        {
            return ToHash(SHA256.Create(), stream);
        }

        public static byte[] ToSHA256(byte[] data)
        {
            return ToHash(SHA256.Create(), data);
        }

        public static byte[] ToSHA256(string data, Encoding encoding)
        {
            return ToHash(SHA256.Create(), data, encoding);
        }

        public static byte[] ToSHA256(string data)
        {
            return ToHash(SHA256.Create(), data);
        }

        /// <summary>
        /// A SHA256 digest is 32 bytes, giving 64 hex characters.
        /// </summary>
        public static string ToHexSHA256(byte[] data)
        {
            return ToHex(SHA256.Create(), data);
        }

        public static string ToHexSHA256(string data, Encoding encoding)
        {
            return ToHex(SHA256.Create(), data, encoding);
        }

        public static string ToHexSHA256(string data)
        {
            return ToHex(SHA256.Create(), data);
        }

        /// <summary>
        /// 32 bytes become 44 Base64 characters ending in one '='.
        /// </summary>
        public static string ToBase64SHA256(byte[] data)
        {
            return ToBase64(SHA256.Create(), data);
        }

        public static string ToBase64SHA256(string data, Encoding encoding)
        {
            return ToBase64(SHA256.Create(), data, encoding);
        }

        public static string ToBase64SHA256(string data)
        {
            return ToBase64(SHA256.Create(), data);
        }

        #endregion

        #region SHA384

        public static byte[] ToSHA384(Stream stream)
        {
            return ToHash(SHA384.Create(), stream);
        }

        public static byte[] ToSHA384(byte[] data)
        {
            return ToHash(SHA384.Create(), data);
        }

        public static byte[] ToSHA384(string data, Encoding encoding)
        {
            return ToHash(SHA384.Create(), data, encoding);
        }

        public static byte[] ToSHA384(string data)
        {
            return ToHash(SHA384.Create(), data);
        }

        /// <summary>
        /// A SHA384 digest is 48 bytes, giving 96 hex characters.
        /// </summary>
        public static string ToHexSHA384(byte[] data)
        {
            return ToHex(SHA384.Create(), data);
        }

        public static string ToHexSHA384(string data, Encoding encoding)
        {
            return ToHex(SHA384.Create(), data, encoding);
        }

        public static string ToHexSHA384(string data)
        {
            return ToHex(SHA384.Create(), data);
        }

        /// <summary>
        /// 48 bytes divide evenly into 3-byte groups, so the Base64 string is 64 characters with no
        /// '='.
        /// </summary>
        public static string ToBase64SHA384(byte[] data)
        {
            return ToBase64(SHA384.Create(), data);
        }

        public static string ToBase64SHA384(string data, Encoding encoding)
        {
            return ToBase64(SHA384.Create(), data, encoding);
        }

        public static string ToBase64SHA384(string data)
        {
            return ToBase64(SHA384.Create(), data);
        }

        #endregion

        #region SHA512

        public static byte[] ToSHA512(Stream stream)
        {
            return ToHash(SHA512.Create(), stream);
        }

        public static byte[] ToSHA512(byte[] data)
        {
            return ToHash(SHA512.Create(), data);
        }

        public static byte[] ToSHA512(string data, Encoding encoding)
        {
            return ToHash(SHA512.Create(), data, encoding);
        }

        public static byte[] ToSHA512(string data)
        {
            return ToHash(SHA512.Create(), data);
        }

        /// <summary>
        /// A SHA512 digest is 64 bytes, giving 128 hex characters.
        /// </summary>
        public static string ToHexSHA512(byte[] data)
        {
            return ToHex(SHA512.Create(), data);
        }

        public static string ToHexSHA512(string data, Encoding encoding)
        {
            return ToHex(SHA512.Create(), data, encoding);
        }

        public static string ToHexSHA512(string data)
        {
            return ToHex(SHA512.Create(), data);
        }

        /// <summary>
        /// 64 bytes become 88 Base64 characters ending in "==".
        /// </summary>
        public static string ToBase64SHA512(byte[] data)
        {
            return ToBase64(SHA512.Create(), data);
        }

        public static string ToBase64SHA512(string data, Encoding encoding)
        {
            return ToBase64(SHA512.Create(), data, encoding);
        }

        public static string ToBase64SHA512(string data)
        {
            return ToBase64(SHA512.Create(), data);
        }

        #endregion

        #region MD5

        public static byte[] ToMD5(Stream stream)
        {
            return ToHash(MD5.Create(), stream);
        }

        public static byte[] ToMD5(byte[] data)
        {
            return ToHash(MD5.Create(), data);
        }

        public static byte[] ToMD5(string data, Encoding encoding)
        {
            return ToHash(MD5.Create(), data, encoding);
        }

        public static byte[] ToMD5(string data)
        {
            return ToHash(MD5.Create(), data);
        }

        /// <summary>
        /// An MD5 digest is 16 bytes, giving 32 hex characters.
        /// </summary>
        public static string ToHexMD5(byte[] data)
        {
            return ToHex(MD5.Create(), data);
        }

        public static string ToHexMD5(string data, Encoding encoding)
        {
            return ToHex(MD5.Create(), data, encoding);
        }

        public static string ToHexMD5(string data)
        {
            return ToHex(MD5.Create(), data);
        }

        /// <summary>
        /// 16 bytes become 24 Base64 characters ending in "==".
        /// </summary>
        public static string ToBase64MD5(byte[] data)
        {
            return ToBase64(MD5.Create(), data);
        }

        public static string ToBase64MD5(string data, Encoding encoding)
        {
            return ToBase64(MD5.Create(), data, encoding);
        }

        public static string ToBase64MD5(string data)
        {
            return ToBase64(MD5.Create(), data);
        }

        #endregion

        #region HASH

        /// <summary>
        /// Public, unlike the other ToHash overloads, so callers can hash a stream with any
        /// HashAlgorithm they supply.
        /// </summary>
        public static byte[] ToHash(HashAlgorithm algorithm, Stream stream)
        {
            return algorithm.ComputeHash(stream);
        }

        static byte[] ToHash(HashAlgorithm algorithm, byte[] data)
        {
            return algorithm.ComputeHash(data);
        }

        /// <summary>
        /// The encoding is part of the input: the same text as UTF-8 and as UTF-16 gives different
        /// bytes and so a different digest.
        /// </summary>
        static byte[] ToHash(HashAlgorithm algorithm, string data, Encoding encoding)
        {
            return ToHash(algorithm, encoding.GetBytes(data));
        }

        static byte[] ToHash(HashAlgorithm algorithm, string data)
        {
            return ToHash(algorithm, data, UTF8);
        }

        #endregion

        #region HEX

        /// <summary>
        /// Hashes first, then hex-encodes the digest through the public ToHex(byte[]).
        /// </summary>
        static string ToHex(HashAlgorithm algorithm, byte[] data)
        {
            return ToHex(ToHash(algorithm, data));
        }

        static string ToHex(HashAlgorithm algorithm, string data, Encoding encoding)
        {
            return ToHex(algorithm, encoding.GetBytes(data));
        }

        static string ToHex(HashAlgorithm algorithm, string data)
        {
            return ToHex(algorithm, data, UTF8);
        }

        #endregion

        #region Base64

        /// <summary>
        /// Hashes first, then Base64-encodes the digest through the public ToBase64(byte[]).
        /// </summary>
        static string ToBase64(HashAlgorithm algorithm, byte[] data)
        {
            return ToBase64(ToHash(algorithm, data));
        }

        static string ToBase64(HashAlgorithm algorithm, string data, Encoding encoding)
        {
            return ToBase64(algorithm, encoding.GetBytes(data));
        }

        static string ToBase64(HashAlgorithm algorithm, string data)
        {
            return ToBase64(algorithm, data, UTF8);
        }

        #endregion

        #region FromHex / ToHex

        /// <summary>
        /// Two uppercase hex digits per byte, so {0x0A, 0xFF} gives "0AFF". The builder capacity is
        /// exactly twice the byte count.
        /// </summary>
        public static string ToHex(byte[] data)
        {
            StringBuilder stringBuilder = new StringBuilder(data.Length * 2);
            foreach (byte theByte in data)
            {
                stringBuilder.Append(theByte.ToString("X2"));
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Hex of the encoded text itself, with no hashing; "A" in UTF-8 gives "41".
        /// </summary>
        public static string ToHex(string textString, Encoding encoding)
        {
            return ToHex(encoding.GetBytes(textString));
        }

        public static string ToHex(string textString)
        {
            return ToHex(textString, UTF8);
        }

        /// <summary>
        /// Returns null for null or odd-length input and an empty array for "". Byte.Parse with
        /// HexNumber accepts both cases, so "0aFF" gives {0x0A, 0xFF}, while a non-hex pair throws
        /// FormatException.
        /// </summary>
        public static byte[] FromHex(string data)
        {
            if (data == null) return null;
            if (data.Length == 0) return new byte[0];
            if (data.Length % 2 != 0) return null;
            byte[] array = new byte[(data.Length / 2)];
            // i steps through the string two characters at a time, and i2 is the matching output
            // index.
            for (int i = 0, i2 = 0; i < data.Length; i += 2, i2++)
            {
                array[i2] = Byte.Parse(data.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return array;
        }

        public static string FromHex(string data, Encoding encoding)
        {
            byte[] bytes = FromHex(data);
            // Null from FromHex, whether from null or odd-length input, is passed on instead of
            // being decoded.
            if (bytes == null) return null;
            return encoding.GetString(bytes);
        }

        #endregion

        #region FromBase64 / ToBase64

        public static string ToBase64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public static string ToBase64(string data, Encoding encoding)
        {
            return ToBase64(encoding.GetBytes(data));
        }

        public static string ToBase64(string data)
        {
            return ToBase64(data, UTF8);
        }

        public static byte[] FromBase64(string data)
        {
            if (data == null) return null;
            if (data.Length == 0) return new byte[0];
            // Input that is not valid Base64 throws FormatException from Convert.
            return Convert.FromBase64String(data);
        }

        public static string FromBase64(string data, Encoding encoding)
        {
            if (data == null) return null;
            if (data.Length == 0) return String.Empty;
            // The encoding must match the one used to encode: FromBase64(ToBase64(s, e), e) gives
            // back s.
            return encoding.GetString(FromBase64(data));
        }

        #endregion

        #region FromBase64Web / ToBase64Web

        /// <summary>
        /// Makes the URL-safe form by swapping '+' for '-' and '/' for '_', then dropping the '='
        /// padding. Bytes {0xFB, 0xFF} give "+/8=", then "-_8".
        /// </summary>
        public static string ToBase64Web(byte[] data)
        {
            string value = ToBase64(data);
            value = value.Replace("+", "-");
            value = value.Replace("/", "_");
            value = value.TrimEnd('=');
            return value;
        }

        public static string ToBase64Web(string data, Encoding encoding)
        {
            return ToBase64Web(encoding.GetBytes(data));
        }

        public static string ToBase64Web(string data)
        {
            return ToBase64Web(data, UTF8);
        }

        public static byte[] FromBase64Web(string data)
        {
            if (data == null) return null;
            if (data.Length == 0) return new byte[0];
            data = data.Replace("-", "+");
            data = data.Replace("_", "/");
            // Restores padding to a multiple of 4. Length 3 ("-_8" after the swap) adds (4-3)%4 =
            // 1 '=', giving "+/8="; length 8 adds (4-0)%4 = 0.
            data = data.PadRight(data.Length + (4 - data.Length % 4) % 4, '=');
            return FromBase64(data);
        }

        public static string FromBase64Web(string data, Encoding encoding)
        {
            if (data == null) return null;
            if (data.Length == 0) return String.Empty;
            // Empty input gives String.Empty without decoding; other input is decoded through
            // FromBase64Web and then the encoding.
            return encoding.GetString(FromBase64Web(data));
        }

        #endregion
    }
}
