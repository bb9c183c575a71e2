/*
 * Builds a request frame whose first byte holds the payload length, stores it in Req with a new
 * array on each call, and returns it.
 */
using MileRa.Sim;

namespace galvovik
{
    public class FFType3 : FFType1
    {
        public FFType3(string ecuId,string testerId) : base(ecuId, testerId)
        {

        }

        public override byte[] GetReq(byte[] r)
        {
            // Payloads under eight bytes get an eight-byte frame, so seven bytes fill it exactly;
            // eight bytes give nine.
            if (r.Length < 8) Req = new byte[8]; else Req = new byte[r.Length+1];
            Req[0] = (byte)r.Length;
            for (int i=0;i<r.Length;i++) Req[i+1] = r[i];
            return Req;
        }
    }
}
