/*
 * Reads every identification entry of the active ECU variant. For each entry it creates the named
 * routine, gives it the entry's service, parameter, response byte layout and a frame formatter
 * built from the ECU's ids, and runs it. ExecSync raises Valchanged with the entry index and
 * response result after each entry; ExecSync_WkUp does the same reads without raising it. Both
 * ignore the individual routine results and return true.
 */
using DorvoRia;
using MileRa.DataModel;
using galvovik;

namespace MileRa.Activity
{
    public class RtnIdent : IRoutine
    {
        #region Event Handler
        public event IdxValchanged Valchanged;
        #endregion
        private Diagroot dr;
        public RtnIdent(Diagroot dr)
        {
            this.dr = dr;
        }

        public override bool ExecSync(CommSession sess)
        {
            cIdent[] ids = dr.ActiveECU.GetECU().Identification;
            // The ECU comes from dr, not from the session passed in, and each routine gets its own
            // frame formatter rather than sess.ECU.FF.
            ECU ecu = dr.ActiveECU;

            for (int i = 0; i < ids.Length; i++)
            {
                var id = ids[i];
                var r = RoutineFactory.Get(id.Routine);
                r.Param = new RoutineParam()
                {
                    Param = id.RoutineParam,
                    RespByteConfig = new ByteConfig(id.RespByteConfig),
                    Service = Service.Get(ecu.GetECU(), id.ServiceName, id.RequestParam.ToString()),
                    FF = IFrameFormatter.Get(ecu.FrameFormatter, ecu.ECUId, ecu.TesterId),
                };
                r.ExecSync(sess);
                Valchanged.Invoke(i, r.Resp.Result);
            }
            return true;
        }

        public override bool ExecSync_WkUp(CommSession sess)
        {
            cIdent[] ids = dr.ActiveECU.GetECU().Identification;
            ECU ecu = dr.ActiveECU;

            for (int i = 0; i < ids.Length; i++)
            {
                var id = ids[i];
                var r = RoutineFactory.Get(id.Routine);
                r.Param = new RoutineParam()
                {
                    Param = id.RoutineParam,
                    RespByteConfig = new ByteConfig(id.RespByteConfig),
                    Service = Service.Get(ecu.GetECU(), id.ServiceName, id.RequestParam.ToString()),
                    FF = IFrameFormatter.Get(ecu.FrameFormatter, ecu.ECUId, ecu.TesterId),
                };
                r.ExecSync(sess);
            }
            return true;
        }
    }
}
