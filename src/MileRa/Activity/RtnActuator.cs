using DorvoRia;
using MileRa.DataModel;
using System;
using System.Threading;
using System.Diagnostics;

namespace MileRa.Activity
{
    /// <summary>
    /// Runs one actuator test (or two, for the two-actuator form) on the ECU. ExecSync picks the
    /// variant by the actuator's routine form: ExecAuto for START_STOP_RES, START_TIMER_RES,
    /// START_STOP_TIMER_RES and both START_MON_STOP_TIMER_RES forms, ExecAuto_n for the `_new`
    /// set-time form, ExecSet for START_STOP_SET. Status and result go to the actuator and the
    /// status callback as the routine runs. Stop ends a running routine when its form allows it;
    /// SetValue sends a value to a running START_STOP_SET actuator.
    /// </summary>
    public partial class RtnActuator : IRoutine
    {
        enum _exitReason { EXP, TIMER, MON, STOP }

        Diagroot dr;
        Actuator act;
        Actuator act2;
        private readonly Action statusCallback;
        public bool AllowStop;
        public bool IgnoreCommonDiagSession = false;
        public bool IgnoreCommonSKDLL = false;

        AutoResetEvent userFlag = new AutoResetEvent(false);

        public RtnActuator(Diagroot dr, Actuator act, Action statusCallback)
        {
            this.statusCallback = statusCallback ?? (() => { });
            this.dr = dr;
            this.act = act;
        }

        public RtnActuator(Diagroot dr, Actuator act,Actuator act2, Action statusCallback)
        {
            this.statusCallback = statusCallback ?? (() => { });
            this.dr = dr;
            this.act = act;
            this.act2 = act2;
        }

        string setVal;
        volatile bool stopped;
        volatile bool running;
        /// <summary>
        /// Whether a Stop may end the running form: set by each variant once it knows its form
        /// (AllowStop, or neither timer nor monitor to end it otherwise).
        /// </summary>
        volatile bool mayStop;

        /// <summary>
        /// The set time of the `_new` form in units of its conv when nothing set Actuator.time:
        /// one unit (for conv 1000, one second).
        /// </summary>
        public const string DefaultSetTime = "1";

        public override void SetValue(string v)
        {
            Interlocked.Exchange(ref setVal, v);
            userFlag.Set();
        }

        /// <summary>
        /// Asks a running routine to stop; true when it is running and its form may be stopped.
        /// </summary>
        public override bool Stop()
        {
            if (!running || !mayStop) return false;
            stopped = true;
            userFlag.Set();
            return true;
        }

        public override bool ExecSync(CommSession sess)
        {
            IRoutineParam p = act.GetRoutineParam();
            if (p == null) return Unknown(act);
            return Run(() =>
            {
                switch (p)
                {
                    case Actuator_START_STOP_SET_Param set:
                        return ExecSet(sess, set);
                    case Actuator_START_STOP_TIMER_RES_Param_new n:
                        if (act.time.Count == 0) act.time.Add(DefaultSetTime);
                        return ExecAuto_n(sess, n);
                    default:
                        return ExecAuto(sess, p);
                }
            });
        }

        /// <summary>
        /// The two-actuator form: act runs for act.time[0] s, act2 starts after act.time[1] s.
        /// </summary>
        public override bool ExecSync2(CommSession sess)
        {
            IRoutineParam p = act.GetRoutineParam();
            if (p == null) return Unknown(act);
            IRoutineParam p2 = act2?.GetRoutineParam();
            if (p2 == null) return Unknown(act2 ?? act);
            return Run(() => ExecAuto(sess, p, p2));
        }

        public override bool ExecSyncEOL(CommSession sess)
        {
            IRoutineParam p = act.GetRoutineParam();
            if (p == null) return Unknown(act);
            return Run(() => ExecAuto_EOL(sess, p));
        }

        bool Run(Func<bool> f)
        {
            stopped = false;
            mayStop = false;
            Interlocked.Exchange(ref setVal, null);
            userFlag.Reset();
            running = true;
            try
            {
                return f();
            }
            finally
            {
                running = false;
                mayStop = false;
            }
        }

        bool Unknown(Actuator a)
        {
            string result = "Unknown routine: " + a?.Routine;
            return Failed(new galvovik.ECUResponse { ErrType = galvovik.ECUResponse.ErrorType.InvalidResponse, Result = result }, result);
        }

        /// <summary>The actuator shows "Failed" with the reason; returns false.</summary>
        bool Failed(galvovik.ECUResponse resp, string result)
        {
            act.Status = "Failed";
            act.Result = result;
            Resp = resp;
            statusCallback();
            return false;
        }

        /// <summary>
        /// The common diagnostic session and security access before a routine, unless the caller
        /// did them already; on failure the actuator shows "Failed" with the reason.
        /// </summary>
        bool Prepare(CommSession sess, ECUVariant ecu, eCommParamType diag, eCommParamType sk)
        {
            if (!IgnoreCommonDiagSession)
            {
                cCommParam cp = ecu.GetCommParam(diag);
                if (cp != null)
                {
                    RtnGetVal r = new RtnGetVal();
                    if (!ExecRtn(r, sess, ecu, cp.Service, cp.RequestParam))
                        return Failed(r.Resp, r.Resp.Result);
                }
            }
            if (!IgnoreCommonSKDLL)
            {
                cCommParam cp = ecu.GetCommParam(sk);
                if (cp != null)
                {
                    SeedKeyLoader loader = new SeedKeyLoader();
                    loader.LoadDll(cp);
                    if (!loader.Execute(dr, out string msg, out galvovik.ECUResponse resp))
                        return Failed(resp, msg);
                }
            }
            return true;
        }

        /// <summary>
        /// START_STOP_SET: starts the control, then sends each value SetValue gives on the set
        /// service (converted by the form's conv) until Stop, and returns control to the ECU.
        /// </summary>
        private bool ExecSet(CommSession sess, Actuator_START_STOP_SET_Param p)
        {
            ECUVariant ecu = dr.ActiveECU.GetECU();
            RtnGetVal r = new RtnGetVal();
            if (!Prepare(sess, ecu, eCommParamType.ActuatorDiagSession, eCommParamType.ActuatorSKDll)) return false;

            AllowStop = true;
            if (!ExecRtn(r, sess, ecu, p.Services[0], p.Start))
                return Failed(r.Resp, r.Resp.Result);
            Resp = r.Resp;
            act.Status = "Started";
            act.Result = r.Resp.Result;
            mayStop = true;
            statusCallback();

            while (!stopped)
            {
                if (!userFlag.WaitOne(100)) continue;
                string v = Interlocked.Exchange(ref setVal, null);
                if (stopped || v == null) continue;
                string txv;
                try
                {
                    txv = string.IsNullOrEmpty(p.Conv) ? v : IRoutineParam.ApplyConv(p.Conv, v).ToString("0");
                }
                catch (Exception)
                {
                    act.Result = "Invalid value: " + v;
                    statusCallback();
                    continue;
                }
                if (!ExecRtn(r, sess, ecu, p.Services[2], txv))
                {
                    act.Status = "Set " + v + ": Failed";
                    act.Result = r.Resp.Result;
                    Resp = r.Resp;
                }
                else
                {
                    act.Status = "Set: " + v;
                    act.Result = r.Resp.Result;
                    Resp = r.Resp;
                }
                statusCallback();
            }

            if (!ExecRtn(r, sess, ecu, p.Services[1], p.Stop))
                return Failed(r.Resp, r.Resp.Result);
            Resp = r.Resp;
            act.Status = "Completed";
            act.Result = "Control returned to ECU";
            statusCallback();
            return true;
        }
    }
}
