/*
 * Provides two reversible byte encodings used for update files, settings and server messages. The
 * instance transform is keyed by two integers: k1 picks one of four 16-entry nibble substitution
 * tables (_e to encode, _d to decode) and the low byte of k2 shifts each nibble before
 * substitution; each encoded block starts with a random key byte that is XORed into the data. The
 * static B64Enc/B64Dec pair is a base64-like text encoding over the KeyStr alphabet with a
 * one-byte XOR salt, which B64Dec can recover by itself when the plain text starts with '{'. Most
 * methods turn any failure into the private CryptException and drop the original exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Text;

namespace Dalverel.AutoUpdate
{
    internal class Crypt
    {
        /// <summary>
        /// Alphabet for B64Enc/B64Dec: indexes 0 to 63 carry six data bits and index 0x40 marks
        /// padding. Changing it breaks every stored 'locLic' setting and every server exchange.
        /// </summary>
        const string KeyStr = "TheQuickBrownF,xJ1mps4v32LazyD5gtHEqUICKbROWNf6Xj7MPS8V$9lAZYd0G.";
        readonly byte[] _e;
        readonly byte[] _d;
        /// <summary>
        /// Only _s mod 16 matters, since it is added to a nibble before % 16.
        /// </summary>
        readonly byte _s;

        internal Crypt(int k1, int k2)
        {
            try
            {
                _s = (byte)(k2 & 0xFF);
                // The cast to ushort makes a negative k1 select a table too: k1 = -1 becomes
                // 65535, and 65535 % 4 = 3 picks the default case.
                switch (((ushort)k1) % 4)
                {
                    case 0:
                        // Each _d must stay the exact inverse of its _e, or Dec stops undoing Enc;
                        // TestBytes checks all four pairs.
                        _e = new byte[] { 0x3, 0xA, 0x9, 0xC, 0x7, 0x1, 0xE, 0xD, 0x5, 0xB, 0x0, 0xF, 0x4, 0x8, 0x2, 0x6 };
                        _d = new byte[] { 0xA, 0x5, 0xE, 0x0, 0xC, 0x8, 0xF, 0x4, 0xD, 0x2, 0x1, 0x9, 0x3, 0x7, 0x6, 0xB };
                        break;
                    case 1:
                        _e = new byte[] { 0x7, 0xD, 0x5, 0x1, 0x9, 0x0, 0xC, 0xE, 0x6, 0xB, 0x3, 0xF, 0x4, 0x8, 0x2, 0xA };
                        _d = new byte[] { 0x5, 0x3, 0xE, 0xA, 0xC, 0x2, 0x8, 0x0, 0xD, 0x4, 0xF, 0x9, 0x6, 0x1, 0x7, 0xB };
                        break;
                    case 2:
                        _e = new byte[] { 0x8, 0xC, 0xB, 0xA, 0x1, 0x6, 0xF, 0x2, 0xE, 0xD, 0x7, 0x3, 0x5, 0x0, 0x9, 0x4 };
                        _d = new byte[] { 0xD, 0x4, 0x7, 0xB, 0xF, 0xC, 0x5, 0xA, 0x0, 0xE, 0x3, 0x2, 0x1, 0x9, 0x8, 0x6 };
                        break;
                    default:
                        _e = new byte[] { 0xC, 0x2, 0x7, 0x1, 0x8, 0x9, 0x3, 0xB, 0xA, 0x0, 0xF, 0x5, 0xE, 0x4, 0x6, 0xD };
                        _d = new byte[] { 0x9, 0x3, 0x1, 0x6, 0xD, 0xB, 0xE, 0x2, 0x4, 0x5, 0x8, 0x7, 0x0, 0xF, 0xC, 0xA };
                        break;
                }
            }
            catch
            {
                throw new CryptException();
            }
        }

        /// <summary>
        /// Turns each three bytes into four KeyStr symbols after XORing every byte with salt; a
        /// zero salt is replaced by a random one from 17 to 118. Output length is 4 × ceil(n / 3),
        /// so 4 bytes give 8 symbols, the last two being padding. The salt is not written out, so
        /// B64Dec must be given it or rely on the '{' rule.
        /// </summary>
        public static string B64Enc(byte[] bytes, int salt = 0)
        {
            try
            {
                string r = "";

                int s0, s1, s2;
                int i0, i1, i2, i3;
                int i = 0;

                if (salt == 0)
                    salt = new Random().Next(17, 119);

                // The first byte must be '{' so B64Dec can recover the salt; an empty array fails
                // here as well and becomes CryptException.
                if (bytes[0] != '{')
                    throw new CryptException();
                while (i < bytes.Length)
                {
                    s0 = salt ^ bytes[i++];
                    // 0x10000 marks a missing byte; its bits that would shift into i1 and i2 are
                    // masked away, leaving zeros.
                    s1 = i < bytes.Length ? salt ^ bytes[i++] : 0x10000;
                    s2 = i < bytes.Length ? salt ^ bytes[i++] : 0x10000;
                    i0 = (s0 >> 2) & 0b00111111;
                    i1 = ((s0 << 4) & 0b00110000) | ((s1 >> 4) & 0b00001111);
                    i2 = ((s1 << 2) & 0b00111100) | ((s2 >> 6) & 0b00000011);
                    i3 = (s2 & 0b00111111);
                    // One byte left in the last group gives two padding symbols, two bytes left
                    // give one.
                    if (s1 == 0x10000)
                    {
                        i1 &= 0xFF;
                        i2 = i3 = 0x40;//end
                    }
                    else if (s2 == 0x10000)
                    {
                        i2 &= 0xFF;
                        i3 = 0x40;
                    }
                    r += new string(new[] { KeyStr[i0], KeyStr[i1], KeyStr[i2], KeyStr[i3] });
                }

                return r;
            }
            catch
            {
                throw new CryptException();
            }
        }

        /// <summary>
        /// Reverses B64Enc four symbols at a time. With salt 0 it assumes the plain text began with
        /// '{' and derives the salt from the first decoded byte, salt = m0 ^ '{'. Input shorter
        /// than four symbols yields an empty array; a length that is not a multiple of four reads
        /// past the end and becomes CryptException.
        /// </summary>
        public static byte[] B64Dec(string input, int salt = 0)
        {
            try
            {
                List<byte> r = new List<byte>();

                int s0, s1, s2;
                int i0, i1, i2, i3;
                int i = 0;

                if (input.Length < 4)
                    return r.ToArray();
                while (i < input.Length)
                {
                    i0 = KeyStr.IndexOf(input[i++]);
                    i1 = KeyStr.IndexOf(input[i++]);
                    i2 = KeyStr.IndexOf(input[i++]);
                    i3 = KeyStr.IndexOf(input[i++]);

                    var m0 = ((i0 << 2) & 0b11111100) | ((i1 >> 4) & 0b00000011);
                    if (i == 4 && salt == 0)
                        salt = m0 ^ '{';

                    s0 = salt ^ m0;
                    s1 = salt ^ (((i1 << 4) & 0b11110000) | ((i2 >> 2) & 0b00001111));
                    s2 = salt ^ (((i2 << 6) & 0b11000000) | ((i3 >> 0) & 0b00111111));
                    r.Add((byte)s0);
                    // Padding in the third or fourth symbol drops the byte that position would
                    // carry.
                    if (i2 != 0x40)
                    {
                        r.Add((byte)s1);
                    }
                    if (i3 != 0x40)
                    {
                        r.Add((byte)s2);
                    }
                }
                return r.ToArray();
            }
            catch
            {
                throw new CryptException();
            }
        }

        internal static string B2S(byte[] b)
        {
            try
            {
                return new UTF8Encoding().GetString(b);
            }
            catch
            {
                throw new CryptException();
            }
        }

        internal static byte[] S2B(string s)
        {
            try
            {
                return new UTF8Encoding().GetBytes(s);
            }
            catch
            {
                throw new CryptException();
            }
        }

        /// <summary>
        /// Chains UTF-8 bytes, the keyed byte transform and B64Enc with a random salt; Dec(string)
        /// runs the same steps backwards.
        /// </summary>
        internal string Enc(string data)
        {
            try
            {
                byte[] bytes = S2B(data);
                byte[] b = Enc(bytes);
                return B64Enc(b);
            }
            catch
            {
                throw new CryptException();
            }
        }

        /// <summary>
        /// Output is one byte longer: a random key byte (0 to 254, XORed with 0x55) followed by
        /// each input byte XORed with that key and then nibble-substituted, so equal inputs encode
        /// differently on each call.
        /// </summary>
        internal byte[] Enc(byte[] bytes)
        {
            try
            {
                var rbytes = new byte[bytes.Length + 1];
                var r = (byte)(new Random().Next(0, 255) ^ 0x55);
                rbytes[0] = r;
                for (int i = 0; i < bytes.Length; i++)
                {
                    var b = (byte)(bytes[i] ^ r);
                    rbytes[i + 1] = Enc(b);
                }
                return rbytes;
            }
            catch
            {
                throw new CryptException();
            }
        }

        /// <summary>
        /// Each nibble is shifted by _s and then substituted. With _s = 56 and high nibble 0xF: (15
        /// + 56) % 16 = 7, and _e[7] becomes the new high nibble; the low nibble goes the same way.
        /// </summary>
        private byte Enc(byte b)
        {
            try
            {
                int n1 = (b >> 4) & 0x0f;
                int n2 = (b >> 0) & 0x0f;
                n1 = (n1 + _s) % 16;
                n2 = (n2 + _s) % 16;

                n1 = _e[n1];
                n2 = _e[n2];
                var r = (n1 << 4) | n2;
                return (byte)r;
            }
            catch
            {
                throw new CryptException();
            }
        }

        internal string Enc2Str(byte[] data)
        {
            try
            {
                var d2 = Enc(data);
                return B2S(d2);
            }
            catch
            {
                throw new CryptException();
            }
        }

        /// <summary>
        /// Undoes Enc(byte): substitute through _d, then subtract _s. C# % keeps the sign, hence
        /// the +16: with _s = 56 and a substituted nibble of 7, (7 - 56) % 16 = -1, plus 16 gives
        /// 15.
        /// </summary>
        private byte Dec(byte bytes)
        {
            try
            {
                int n1 = (bytes >> 4) & 0x0f;
                int n2 = (bytes >> 0) & 0x0f;
                n1 = _d[n1];
                n2 = _d[n2];
                n1 = (n1 - _s) % 16;
                n2 = (n2 - _s) % 16;
                if (n1 < 0)
                    n1 += 16;
                if (n2 < 0)
                    n2 += 16;

                var r = (n1 << 4) | n2;
                return (byte)r;
            }
            catch
            {
                throw new CryptException();
            }
        }

        /// <summary>
        /// Expects the layout Enc(byte[]) produces: byte 0 is the key and each later byte decodes
        /// to one output byte. A single byte gives an empty result; an empty array fails on the
        /// negative length and becomes CryptException.
        /// </summary>
        internal byte[] Dec(byte[] bytes)
        {
            try
            {
                var r = new byte[bytes.Length - 1];
                byte k = bytes[0];
                for (int i = 1; i < bytes.Length; i++)
                {
                    var b = Dec(bytes[i]);
                    r[i - 1] = (byte)(b ^ k);
                }
                return r;
            }
            catch
            {
                throw new CryptException();
            }
        }

        internal byte[] Dec2Bytes(string data)
        {
            try
            {
                var b = B64Dec(data);
                return Dec(b);
            }
            catch
            {
                throw new CryptException();
            }
        }

        /// <summary>
        /// Takes the encoded text as UTF-8 bytes, whereas Dec(string) takes it as a string.
        /// </summary>
        internal string Dec2Str(byte[] data)
        {
            try
            {
                byte[] e = B64Dec(B2S(data));
                return B2S(Dec(e));
            }
            catch
            {
                throw new CryptException();
            }
        }

        internal string Dec(string data)
        {
            try
            {
                byte[] bytes = B64Dec(data);
                return B2S(Dec(bytes));
            }
            catch
            {
                throw new CryptException();
            }
        }

        #region Test

        /// <summary>
        /// Round-trips all 256 byte values through Enc and Dec for 200 key pairs; j reaches every
        /// table at least twice and k covers all sixteen nibble shifts.
        /// </summary>
        static void TestBytes()
        {
            byte[] b1 = new byte[256];
            for (int i = 0; i < 256; i++)
                b1[i] = (byte)i;
            for (int j = 0; j < 10; j++)
                for (int k = 0; k < 20; k++)
                {
                    byte[] b2 = new Crypt(j, k).Enc(b1);
                    byte[] b3 = new Crypt(j, k).Dec(b2);
                    for (int i = 0; i < 256; i++)
                        Debug.Assert(b1[i] == b3[i]);
                }
        }

        /// <summary>
        /// Besides the round trip, it asserts that changing k1 from 12 to 11 (table 0 to table 3)
        /// or k2 from 56 to 55 changes the result. Debug.Assert only fires in debug builds.
        /// </summary>
        static void TestString(string inps)
        {
            string outs = new Crypt(12, 56).Enc(inps);
            string inps2 = new Crypt(12, 56).Dec(outs);
            string inps3 = new Crypt(11, 56).Dec(outs);
            string inps4 = new Crypt(12, 55).Dec(outs);
            Debug.Assert(inps == inps2);
            Debug.Assert(inps != inps3);
            Debug.Assert(inps != inps4);
        }

        internal static void Test()
        {

            // The four strings per pass have consecutive lengths, so every padding case of
            // B64Enc's three-byte grouping is covered.
            TestBytes();

            for (int i = 0; i < 100; i++)
            {
                TestString("The quick brown fox jumps over lazy dog 1234567" + i.ToString());
                TestString("The quick brown fox jumps over lazy dog 12345678" + i.ToString());
                TestString("The quick brown fox jumps over lazy dog 123456789" + i.ToString());
                TestString("The quick brown fox jumps over lazy dog 1234567890" + i.ToString());
            }
        }


        #endregion

        /// <summary>
        /// Copies the characters one at a time. The result is not made read-only, the caller owns
        /// it and should dispose it, and failures here are not wrapped in CryptException.
        /// </summary>
        internal static SecureString S2Ss(string plain)
        {
            SecureString p = new SecureString();
            var s2 = plain;
            for (int i = 0; i < s2.Length; i++)
            {
                var c = s2[i];
                p.AppendChar(c);
            }
            return p;
        }

        /// <summary>
        /// Sums each byte XORed with 0x55 and keeps the low 16 bits, e.g. {0x55, 0x00} gives 0 +
        /// 0x55 = 0x55; empty input gives 0.
        /// </summary>
        public static ushort GetCS16(byte[] bb)
        {
            int n = 0;
            foreach (var b in bb)
                n += b ^ 0x55;
            return (ushort)(n & 0xFFFF);
        }

        /// <summary>
        /// Needs at least 16 input bytes; a shorter array throws IndexOutOfRangeException rather
        /// than CryptException, and bytes past 16 are ignored. For example b[3] = 0x25 gives 0x25 ^
        /// 0x25 ^ 3 = 3.
        /// </summary>
        public static byte[] GenKey(byte[] b)
        {
            byte[] k = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                int t = b[i];
                t = t ^ 0x25 ^ i;
                k[i] = (byte)t;
            }
            return k;
        }

        /// <summary>
        /// Private, so code outside Crypt can catch it only as Exception; it carries no message and
        /// no inner exception.
        /// </summary>
        private class CryptException : Exception
        {
            public CryptException()
            {
            }
        }
    }
}
