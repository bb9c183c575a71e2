/*
 * Decodes one live value from a response frame and encodes a value back into a request frame. The
 * constructor turns the text definition into ready-to-use fields: byte layout, special-type
 * marker, sign, bit mask, enum name, and linear factor and offset. Apply reads the raw integer in
 * the variant's byte order, applies mask, sign, bit shift and scaling, and stores display text in
 * Value, using the owning ECUVariant for enum texts. Reverse undoes the scaling and writes raw
 * bytes into a request.
 */
using System;
using DorvoRia;

namespace MileRa.DataModel
{
    public class DynVal : cDynVal
    {
        public readonly ECUVariant Ecu;
        public readonly bool IsEnum;
        public readonly string Enum;
        public ByteConfig ResByteConfig;

        /// <summary>
        /// Last decoded text. It starts as '0' and stays unchanged when Apply fails a bounds check
        /// or hits an exception.
        /// </summary>
        public string Value { get; private set; }
        /// <summary>
        /// Default scaling is identity, used when Formula is not exactly 'factor,offset'.
        /// </summary>
        private readonly float factor = 1.0f;
        private readonly float offset = 0f;
        private readonly bool signed = false;
        public readonly string SplType = null;
        /// <summary>
        /// -1 keeps every bit when masking; a parsed mask of 0 is also turned into -1.
        /// </summary>
        public long iBitMask = -1L;
        private readonly bool isLit = false;

        public int New = 0;

        public DynVal(cDynVal d, ECUVariant ecu)
        {
            try
            {
                this.Ecu = ecu;
                Value = "0";
                MemberCopy(d);

                isLit = ecu.IsLit;

                ResByteConfig = new ByteConfig(base.ResByteConfig);
                // A BitMask starting with '#' names a special decoder. Returning here leaves
                // scaling, sign, mask and enum at their defaults.
                if (BitMask.StartsWith("#"))
                {
                    SplType = BitMask;
                    return;
                }

                // A leading '-' marks the value as two's-complement signed and is removed before
                // the mask is parsed.
                if(BitMask.StartsWith("-"))
                { 
                    signed = true;
                    BitMask = BitMask.Substring(1);
                }

                iBitMask = DiagElement.ParseInt(BitMask);
                if (iBitMask == 0)
                    iBitMask = -1;

                // Unit 'EnumState,V' gives Enum 'EnumState' and Unit 'V'; the split is on the
                // first ',' or ';'.
                IsEnum = Unit.StartsWith("Enum");
                if (IsEnum)
                {
                    string[] x = Unit.Split(new char[] { ',', ';' });
                    Enum = x[0];
                    Unit = x.Length > 1 ? x[1] : "";
                }
                
                // Formula 'factor,offset' gives value = raw × factor + offset, e.g. '0.5,-40'
                // turns raw 130 into 25. Both are read with '.' as the decimal point in any culture.
                string[] vals = Formula.Split(',');
                if (vals.Length == 2)
                {
                    factor = float.Parse(vals[0], System.Globalization.CultureInfo.InvariantCulture);
                    offset = float.Parse(vals[1], System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e)
            {
                // Any parse failure is logged and rethrown as InvalidDataEntryException naming the
                // mnemonic.
                DBG.LogEx(this, e);
                throw new InvalidDataEntryException("E23: Invalid DynVal Entry: " + d.Mnemonic);
            }
        }

        public bool Apply(byte[] b, bool storeFrame = false) { return Apply(b, 0, storeFrame); }
        /// <summary>
        /// The last frame passed with storeFrame set, held by reference.
        /// </summary>
        public byte[] Frame { get; private set; }

        /// <summary>
        /// idx is the offset of the value's block inside frame, and every byte position is relative
        /// to it. Returns false on a null or too-short frame, a bit length over 32, or any
        /// exception; returns true once Value holds new text.
        /// </summary>
        public bool Apply(byte[] frame, int idx, bool storeFrame = false)
        {
            if (frame == null) return false;
            if (!ResByteConfig.IsValid)
                return false;

            if (storeFrame) Frame = frame;
            
            // Special types skip all numeric decoding.
            if (SplType != null)
                return ApplySplType(frame, idx);

            try
            {
                long Raw = 0;
                // Up to 8 bits: a single byte at iBytePos.
                if (ResByteConfig.iBitLen <= 8)
                {
                    // Bounds check against BytePosMax; a frame that is too short returns false
                    // instead of throwing.
                    if (idx + ResByteConfig.BytePosMax >= frame.Length) return false;

                    Raw = frame[idx + ResByteConfig.iBytePos];
                }
                else if (ResByteConfig.iBitLen <= 16)
                {
                    // With aBytePos, the byte at iBytePos is the most significant and each listed
                    // position follows in order, whatever IsLit says.
                    if (ResByteConfig.aBytePos != null)
                    {
                        if (ResByteConfig.aBytePos.Length < 1)
                            throw new InvalidDataEntryException("Multiple Bytepos len is less than 2");

                        if (idx + ResByteConfig.BytePosMax >= frame.Length) return false;

                        Raw = frame[idx + ResByteConfig.iBytePos];
                        Raw *= 256;
                        Raw += frame[idx + ResByteConfig.aBytePos[0]];
                    }
                    else
                    {
                        // Contiguous bytes start at iBytePos, and the extra +1 covers the second
                        // byte.
                        if (idx + ResByteConfig.BytePosMax + 1 >= frame.Length) return false;

                        // IsLit selects least-significant byte first: bytes 0x12 0x34 read as
                        // 0x1234 (4660) normally and as 0x3412 (13330) when IsLit is set.
                        if (!isLit)
                        {
                            Raw = frame[idx + ResByteConfig.iBytePos];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos + 1];
                        }
                        else
                        {
                            Raw = frame[idx + ResByteConfig.iBytePos + 1];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos];
                        }
                    }
                }
                else if (ResByteConfig.iBitLen <= 24)
                {
                    if (ResByteConfig.aBytePos != null)
                    {
                        if (ResByteConfig.aBytePos.Length < 2)
                            throw new InvalidDataEntryException("Multiple Bytepos len is less than 3");
                        if (idx + ResByteConfig.BytePosMax >= frame.Length) return false;

                        Raw = frame[idx + ResByteConfig.iBytePos];
                        Raw *= 256;
                        Raw += frame[idx + ResByteConfig.aBytePos[0]];
                        Raw *= 256;
                        Raw += frame[idx + ResByteConfig.aBytePos[1]];
                    }
                    else
                    {
                        if (idx + ResByteConfig.BytePosMax + 2 >= frame.Length) return false;

                        if (!isLit)
                        {
                            Raw = frame[idx + ResByteConfig.iBytePos];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos + 1];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos + 2];
                        }
                        else
                        {
                            Raw = frame[idx + ResByteConfig.iBytePos + 2];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos + 1];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos];
                        }
                    }
                }
                else if (ResByteConfig.iBitLen <= 32)
                {
                    if (ResByteConfig.aBytePos != null)
                    {
                        if (ResByteConfig.aBytePos.Length < 3)
                            throw new InvalidDataEntryException("Multiple Bytepos len is less than 4");

                        if (idx + ResByteConfig.BytePosMax >= frame.Length) return false;

                        Raw = frame[idx + ResByteConfig.iBytePos];
                        Raw *= 256;
                        Raw += frame[idx + ResByteConfig.aBytePos[0]];
                        Raw *= 256;
                        Raw += frame[idx + ResByteConfig.aBytePos[1]];
                        Raw *= 256;
                        Raw += frame[idx + ResByteConfig.aBytePos[2]];
                    }
                    else
                    {
                        if (idx + ResByteConfig.BytePosMax + 3 >= frame.Length) return false;

                        if (!isLit)
                        {
                            Raw = frame[idx + ResByteConfig.iBytePos];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos + 1];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos + 2];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos + 3];
                        }
                        else
                        {
                            Raw = frame[idx + ResByteConfig.iBytePos + 3];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos + 2];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos + 1];
                            Raw *= 256;
                            Raw += frame[idx + ResByteConfig.iBytePos];
                        }
                    }
                }
                else
                {
                    // Longer values are not decoded; Value reports this and false is returned.
                    Value = "Unsupported bit len";
                    return false;
                }
                // The mask is applied before the sign test and the shift, so iBitMask uses the
                // unshifted raw layout.
                Raw &= iBitMask;

                // Moves the field down to bit 0 after masking.
                if (ResByteConfig.iBitPos > 0)
                    Raw >>= ResByteConfig.iBitPos;

                // For lengths that are not a multiple of 8, the result is cut to iBitLen bits,
                // e.g. 12 bits keeps the low 0xFFF.
                if (ResByteConfig.iBitLen % 8 != 0)
                    Raw &= (1 << ResByteConfig.iBitLen) - 1;

                if (signed)
                {
                    // The sign bit is bit iBitLen−1. When it is set, 2^iBitLen is subtracted, e.g.
                    // 16-bit 0xFFFE (65534) becomes −2.
                    long BitMax = 1L << (ResByteConfig.iBitLen - 1);
                    if ((Raw & BitMax) != 0)
                    {
                        Raw -= BitMax * 2;
                    }
                }

                float fVal = Raw * factor + offset;

                string val;
                // Enum values use the scaled number truncated to long; an unknown value gives
                // empty text.
                if (IsEnum)
                {
                    val = Ecu.GetEnumText(Enum, (long)fVal);
                }
                else
                {
                    // An invalid DispFmt falls back to default formatting instead of failing the
                    // decode.
                    try
                    {
                        val = fVal.ToString(DispFmt);
                    }
                    catch
                    {
                        val = fVal.ToString();
                    }
                }
                Value = val;

                return true;
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception e)
            {
                // Errors other than thread aborts are logged and reported as false, leaving Value
                // unchanged.
                DBG.LogEx(this, e);
            }
            return false;
        }
        /// <summary>
        /// Only '#VIN' is known: it reads ByteLen ASCII characters starting at iBytePos. Any other
        /// marker sets Value to 'Invalid' and returns false.
        /// </summary>
        private bool ApplySplType(byte[] frame, int idx)
        {
            switch (SplType)
            {
                case "#VIN":
                    if (idx + ResByteConfig.iBytePos + ResByteConfig.ByteLen > frame.Length) return false;
                    Value = System.Text.Encoding.ASCII.GetString(frame, idx + ResByteConfig.iBytePos, ResByteConfig.ByteLen);
                    return true;
            }
            Value = "Invalid";
            return false;
        }

        /// <summary>
        /// Parses v with the current culture, computes (v − offset) / factor, and writes the result
        /// as 1 to 4 whole bytes at iBytePos in the byte order Apply uses for contiguous values.
        /// For example, factor 1, offset 0 and v '4660' give 0x1234, written as 0x12 then 0x34
        /// unless IsLit is set. Lengths over 32 bits throw NotSupportedException before anything is
        /// written.
        /// </summary>
        public void Reverse(byte[] req, string v)
        {
            double dV = Double.Parse(v);
            dV -= this.offset;
            dV /= this.factor;

            // The cast truncates toward zero, so 12.9 becomes 12.
            uint Raw = (uint)(long)dV;

            if (ResByteConfig.iBitLen <= 8)
            {
                req[ResByteConfig.iBytePos] = (byte)Raw;
            }
            else if (ResByteConfig.iBitLen <= 16)
            {
                if (isLit)
                {
                    req[ResByteConfig.iBytePos] = (byte)Raw;
                    req[ResByteConfig.iBytePos + 1] = (byte)(Raw >> 8);
                }
                else
                {
                    req[ResByteConfig.iBytePos + 1] = (byte)Raw;
                    req[ResByteConfig.iBytePos] = (byte)(Raw >> 8);
                }
            }
            else if (ResByteConfig.iBitLen <= 24)
            {
                if (isLit)
                {
                    req[ResByteConfig.iBytePos] = (byte)Raw;
                    req[ResByteConfig.iBytePos + 1] = (byte)(Raw >> 8);
                    req[ResByteConfig.iBytePos + 2] = (byte)(Raw >> 16);
                }
                else
                {
                    req[ResByteConfig.iBytePos + 2] = (byte)Raw;
                    req[ResByteConfig.iBytePos + 1] = (byte)(Raw >> 8);
                    req[ResByteConfig.iBytePos] = (byte)(Raw >> 16);
                }
            }
            else if (ResByteConfig.iBitLen <= 32)
            {
                if (isLit)
                {
                    req[ResByteConfig.iBytePos] = (byte)Raw;
                    req[ResByteConfig.iBytePos + 1] = (byte)(Raw >> 8);
                    req[ResByteConfig.iBytePos + 2] = (byte)(Raw >> 16);
                    req[ResByteConfig.iBytePos + 3] = (byte)(Raw >> 24);
                }
                else
                {
                    req[ResByteConfig.iBytePos + 3] = (byte)Raw;
                    req[ResByteConfig.iBytePos + 2] = (byte)(Raw >> 8);
                    req[ResByteConfig.iBytePos + 1] = (byte)(Raw >> 16);
                    req[ResByteConfig.iBytePos] = (byte)(Raw >> 24);
                }

            }
            else throw new NotSupportedException("Unsupported bit len");
        }
    }
}
