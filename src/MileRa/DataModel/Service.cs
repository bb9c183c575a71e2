/*
 * Holds one diagnostic service with a working request buffer built from its RequestFrame template.
 * Setting ReqParam parses parameter text into bytes and writes them into that buffer at the
 * configured positions, and AppendReq extends the buffer. ReParse restores the template and
 * discards earlier substitutions.
 */
using DorvoRia;
using System;

namespace MileRa.DataModel
{
    public class Service : cService
    {
        public byte[] Req { get; private set; }
        public bool IsLit;
        public ByteConfig ReqByteConfig;
        public ByteConfig ResByteConfig;

        /// <summary>
        /// Without aBytePos, the value fills the main slot. Otherwise it must have one more
        /// comma-separated part than aBytePos has entries: the first part goes to iBytePos and part
        /// i+1 goes to aBytePos[i] with aBitLen[i]/8 bytes, e.g. two extra positions need 'a,b,c'.
        /// </summary>
        public string ReqParam
        {
            set
            {
                if (ReqByteConfig.aBytePos == null)
                {
                    Subst(value, ReqByteConfig.iBitLen, ReqByteConfig.ByteLen, ReqByteConfig.iBytePos);
                    return;
                }
                string[] d = value.Split(',');
                if (d.Length - 1 != ReqByteConfig.aBytePos.Length)
                    throw new InvalidDataEntryException("Count mismatch in Multi Service");
                Subst(d[0], ReqByteConfig.iBitLen, ReqByteConfig.ByteLen, ReqByteConfig.iBytePos);
                for (int i = 0; i < ReqByteConfig.aBytePos.Length; i++)
                {
                    Subst(d[i + 1], ReqByteConfig.aBitLen[i], ReqByteConfig.aBitLen[i] / 8, ReqByteConfig.aBytePos[i]);
                }
            }
        }

        /// <summary>
        /// Blank text leaves the slot untouched. Text with an inner space is parsed as a byte list;
        /// other text is parsed as a number of bitLen bits in IsLit order. A result longer than the
        /// slot is dropped silently, a shorter one fills the slot's first bytes, and writing past the
        /// end of Req throws.
        /// </summary>
        private void Subst(string v, int bitLen, int bytLen, int bytPos)
        {
            if (String.IsNullOrWhiteSpace(v))
                return;
            byte[] vb = v.Trim().Contains(" ") ? ParseFrame(v, 0) : ParseInt(v, bitLen, IsLit);

            if (bytLen < vb.Length) return;
            for (int i = 0; i < vb.Length; i++)
            {
                if (bytPos + i >= Req.Length)
                    throw new InvalidDataEntryException("E24: Incorrect request config in service: " + ServiceName);
                Req[bytPos + i] = vb[i];
            }
        }

        public Service(cService s, bool isLit)
        {
            this.IsLit = isLit;
            MemberCopy(s);
            ReParse();
        }

        public void ReParse()
        {
            ReqByteConfig = new ByteConfig(base.ReqByteConfig);
            ResByteConfig = new ByteConfig(base.ResByteConfig);
            Req = ParseFrame(RequestFrame, ReqByteConfig.iBitLen); 
        }

        /// <summary>
        /// Builds a fresh Service, separate from ECUVariant.ServiceCache, and applies requestParam;
        /// an unknown service name throws.
        /// </summary>
        public static Service Get(ECUVariant ecu, string service, string requestParam = "")
        {
            foreach (cService c in ecu.ServiceList)
                if (c.ServiceName == service)
                {
                    Service s = new Service(c, ecu.IsLit);
                    s.ReqParam = requestParam;
                    return s;
                }
            throw new InvalidDataEntryException("E25: Service: " + service + " not present");
        }

        /// <summary>
        /// Replaces Req with a longer copy that has len bytes of d, taken from idx, appended.
        /// </summary>
        public void AppendReq(byte[] d, long idx, long len)
        {
            byte[] newReq = new byte[Req.Length + len];
            Array.Copy(Req, newReq, Req.Length);
            Array.Copy(d, idx, newReq, Req.Length, len);
            Req = newReq;
        }
    }
}
