using galvovik;

namespace MileRa.Activity
{
    /// <summary>
    /// Sends Param.Service; positive on a positive reply, Resp.Result set on failure.
    /// </summary>
    public class RtnGenSendRecv : IRoutine
    {
        public override bool ExecSync(CommSession sess)
        {
            Resp = sess.ExecService(Param.Service);
            if (Resp == null) Resp = new ECUResponse { ErrType = ECUResponse.ErrorType.Timeout };
            if (!Resp.IsPositive && Resp.Result == null) Resp.Result = NegResp.Translate(Resp);
            return Resp.IsPositive;
        }
    }

    /// <summary>
    /// Sends Param.Service and decodes the value that RespByteConfig (or the service's own) places
    /// in the reply into Resp.Result as decimal text; the NRC text on failure.
    /// </summary>
    public class RtnGetVal : RtnGenSendRecv
    {
        public override bool ExecSync(CommSession sess)
        {
            if (!base.ExecSync(sess)) return false;
            var bc = Param.RespByteConfig ?? Param.Service.ResByteConfig;
            int len = bc.iBitLen <= 0 ? 0 : (bc.iBitLen + 7) / 8;
            if (len == 0 || len > 8 || Resp.Payload.Length < bc.iBytePos + len)
            {
                Resp.Result = "";
                return true;
            }
            ulong v = 0;
            for (int i = 0; i < len; i++)
                v = (v << 8) | Resp.Payload[bc.iBytePos + i];
            if (bc.iBitLen < len * 8)
                v = (v >> bc.iBitPos) & ((1UL << bc.iBitLen) - 1);
            Resp.Result = v.ToString();
            return true;
        }
    }
}
