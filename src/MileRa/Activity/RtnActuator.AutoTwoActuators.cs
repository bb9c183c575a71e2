/*
 * Runs two actuator routines over one diagnostic session and reports progress through `act` and
 * `statusCallback`. The first routine starts at once. The second starts once, after its delay in
 * `act.time[1]` has passed. A polling loop then waits until the first routine's timer runs out,
 * its monitored value changes, or the user stops it. After that, the first routine is stopped if
 * allowed, its result is read, and the second routine is stopped. On any failure along the way, a
 * second routine that has already started is stopped before the method returns false.
 */
using System;
using System.Threading;
using MileRa.DataModel;
using DorvoRia;
using galvovik;


namespace MileRa.Activity
{
    public partial class RtnActuator : IRoutine
    {
        /// <summary>
        /// Returns false with `act.Status` set on validation or service failure, and true once the
        /// result has been read and both routines have been stopped.
        /// </summary>
        private bool ExecAuto(CommSession sess, dynamic p, dynamic p2)
        {
            ECUVariant ecu = dr.ActiveECU.GetECU();

            RtnGetVal rg = new RtnGetVal();

            System.Diagnostics.Debug.Print(act.time[0]);
            // Converts seconds to milliseconds: "10" and "3" give `p.Timer` = 10000 and `p2.Timer`
            // = 3000; a non-numeric string makes `Convert.ToUInt32` throw.
            p.Timer = Convert.ToUInt32(act.time[0]) * 1000;
            p.Timer2 = Convert.ToUInt32(act.time[1]) * 1000;
            p2.Timer = p.Timer2;
            // The second routine's start delay must not exceed the first routine's run time, so
            // "3" and "10" would be rejected here.
            if (p2.Timer > p.Timer)
            {
                act.Status = "Timer error";
                statusCallback();
                return false;
            }

            if (!Prepare(sess, ecu, eCommParamType.DiagSession, eCommParamType.SKDll1))
                return false;

            var paramType = p.GetType();
            // Stopping is allowed whenever a stop service exists, except for the
            // `Actuator_START_TIMER_RES_Param` type.
            AllowStop = paramType != typeof(Actuator_START_TIMER_RES_Param) && !String.IsNullOrEmpty(p.Services[1]);
            bool useMonitor = paramType.ToString().Contains("MON") && !String.IsNullOrEmpty(p.Services[3]);
            bool useTimer = paramType.ToString().Contains("TIMER") && p.Timer > 0;
            mayStop = AllowStop || (!useTimer && !useMonitor);

            // The start payload is `p.Start` with the raw time strings appended textually, for
            // example `p.Start` + "10" + "3".
            if (!ExecRtn(rg, sess, ecu, p.Services[0], p.Start + act.time[0] + act.time[1]))
            {
                act.Status = "Failed";
                act.Result = rg.Resp.Result;
                Resp = rg.Resp;
                statusCallback();
                return false;
            }

            _exitReason exitReason = _exitReason.EXP;
            DateTime timerStartTime = DateTime.Now;
            int pumpMotorStarts = 0;

            while (true)
            {
                double timerElapsedTime_msec = (DateTime.Now - timerStartTime).TotalMilliseconds;

                // The `pumpMotorStarts` counter ensures the second routine is started exactly
                // once, on the first pass at or after its delay.
                if (timerElapsedTime_msec >= p2.Timer && pumpMotorStarts == 0)
                {
                    pumpMotorStarts++;
                    if (!ExecRtn(rg, sess, ecu, p2.Services[0], p2.Start))
                    {
                        act.Status = " pump Motor Turn ON failed";
                        act.Result = rg.Resp.Result;
                        Resp = rg.Resp;
                        statusCallback();
                        return false;
                    }
                }

                if (useTimer && timerElapsedTime_msec >= p.Timer)
                {
                    exitReason = _exitReason.TIMER;
                    break;
                }

                if (useMonitor)
                {
                    if (!ExecRtn(rg, sess, ecu, p.Services[3], p.Mon))
                    {
                        // A fresh `RtnGetVal` is used here so that `rg` still holds the monitor
                        // failure for reporting.
                        if (pumpMotorStarts > 0) ExecRtn(new RtnGetVal(), sess, ecu, p2.Services[1], p2.Stop);
                        act.Status = "Monitor: Failed";
                        act.Result = rg.Resp.Result;
                        Resp = rg.Resp;
                        statusCallback();
                        return false;
                    }
                    // Any monitored value other than `p.MonVal` ends the loop as a normal
                    // completion.
                    if (rg.Resp.Result != p.MonVal)
                    {
                        exitReason = _exitReason.MON;
                        break;
                    }
                }

                String timerRem;
                if (useTimer && !useMonitor)
                {
                    timerRem = "Remaining: " + ((p.Timer - timerElapsedTime_msec) / 1000).ToString("0.0") + " s";
                }
                else if (useMonitor)
                {
                    timerRem = "Running: " + (timerElapsedTime_msec / 1000.0).ToString("0.0") + " s";
                }
                else
                {
                    timerRem = "Started";
                }

                act.Status = timerRem;
                statusCallback();

                // The 100 ms wait both paces the loop and picks up the user signal. A stop request
                // is honoured only when stopping is allowed, or when neither a timer nor a monitor
                // would otherwise end the loop.
                if (userFlag.WaitOne(new TimeSpan(0, 0, 0, 0, 100)) && stopped)
                {
                    if (AllowStop || (!useTimer && !useMonitor))
                    {
                        exitReason = _exitReason.STOP;
                        break;
                    }
                }
            }

            // `Resp` is captured before the stop and result calls overwrite `rg`.
            Resp = rg.Resp;

            if (AllowStop)
            {
                if (!ExecRtn(rg, sess, ecu, p.Services[1], p.Stop)) {
                    if (pumpMotorStarts > 0) ExecRtn(new RtnGetVal(), sess, ecu, p2.Services[1], p2.Stop);
                    act.Status = "Failed";
                    act.Result = rg.Resp.Result;
                    statusCallback();
                    return false;
                }
            }

            if (!ExecRtn(rg, sess, ecu, p.Services[2], p.Res)) {
                if (pumpMotorStarts > 0) ExecRtn(new RtnGetVal(), sess, ecu, p2.Services[1], p2.Stop);
                act.Status = "Get Result: Failed";
                act.Result = rg.Resp.Result;
                statusCallback();
                return false;
            }

            // The second routine is stopped after the result is read, using `p2.Stop`.
            if (!ExecRtn(rg, sess, ecu, p2.Services[1], p2.Stop))
            {
                act.Status = "Get Result: PumpMotor Failed";
                act.Result = rg.Resp.Result;
                statusCallback();
                return false;
            }

            switch (exitReason)
            {
            case _exitReason.MON:
                    act.Status = "Completed";
                    break;
            case _exitReason.STOP:
                    // A user stop counts as completion only when nothing else could end the loop.
                    act.Status = !(useTimer || useMonitor) ? "Completed" : "Stopped";
                    break;
            case _exitReason.TIMER:
                    // Reaching the timer is a timeout only when a monitor was expected to end the
                    // routine first.
                    act.Status = !useMonitor ? "Completed" : "Timeout[" + p.Timer + "]";
                    break;
            default:
                    act.Status = "Unknown";
                    break;
            }

            var hasResVal = !String.IsNullOrEmpty(p.ResVal);
            var resMatch = rg.Resp.Result == p.ResVal;
            // With an expected `ResVal`, the result becomes "Success" or "Unsuccess"; without one,
            // the raw result text is shown.
            act.Result = hasResVal ? (resMatch ? "Success" : "Unsuccess") : rg.Resp.Result;
            statusCallback();
            return true;
        }
    }
}
