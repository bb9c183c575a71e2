/*
 * Copies a byte layout and adds ByteLen as the whole bytes in iBitLen (12 bits gives 1) and sets
 * IsValid.
 */
using DorvoRia;

namespace MileRa.DataModel
{
    public class ByteConfig : cByteConfig
    {
        public ByteConfig(cByteConfig src)
        {
            MemberCopy(src);
            ByteLen = iBitLen / 8;
            IsValid = true;
        }

        public readonly int ByteLen;
        public readonly bool IsValid;
    }
}
