/*
 * Runs an actuator routine on the active ECU in a fixed order: scale the requested time, prepare
 * the session, send the start request, then poll until a timer runs out, a monitored value changes
 * or the user stops it, then send the stop request if allowed and read the result. The dynamic
 * parameter p gives service names by index (0 start, 1 stop, 2 result, 3 monitor) with their
 * arguments and expected values. Each step writes progress into act and reports it through
 * statusCallback.
 */
using System;
using System.Threading;
using DorvoRia;
using MileRa.DataModel;
using System.Linq;
using System.Diagnostics;

namespace MileRa.Activity
{
    public partial class RtnActuator : IRoutine
    {
        bool ExecAuto_EOL(CommSession sess, dynamic p)
        {
            ECUVariant ecu = dr.ActiveECU.GetECU();
            RtnGetVal r = new RtnGetVal();
            // The scaled value replaces the stored string, e.g. "5" with conv 2 becomes "10".
            act.time[0] = (Convert.ToUInt32(act.time[0]) * p.conv).ToString();
            // p.Timer is compared with elapsed milliseconds below, so "10" here gives 100 ms.
            p.Timer = Convert.ToUInt32(act.time[0]) * 10;

            if (!Prepare(sess, ecu, eCommParamType.DiagSession, eCommParamType.SKDll1))
                return false;

            var type = p.GetType();

            // Stopping is offered unless the parameter type is Actuator_START_TIMER_RES_Param or
            // no stop service is given.
            AllowStop = type != typeof(Actuator_START_TIMER_RES_Param) && !String.IsNullOrEmpty(p.Services[1]);
            // Monitoring needs "MON" in the type name and a monitor service; timing, next, needs
            // "TIMER" and a positive timer.
            bool isMon = type.ToString().Contains("MON") && !String.IsNullOrEmpty(p.Services[3]);
            bool isTimer = type.ToString().Contains("TIMER") && p.Timer > 0;
            // A routine with neither timer nor monitor can only end by a user stop, so it is
            // always stoppable.
            mayStop = AllowStop || (!isTimer && !isMon);

            // One time value gives "Start,time0"; two or more repeat Start for each of the first
            // two, e.g. "S,10,S,20".
            if (act.time.Count < 2)
            {
                if (!ExecRtn(r, sess, ecu, p.Services[0], p.Start + "," + act.time[0]))
                {
                    act.Status = "Failed";
                    act.Result = r.Resp.Result;
                    Resp = r.Resp;
                    statusCallback.Invoke();
                    return false;
                }
            }
            else
            {
                if (!ExecRtn(r, sess, ecu, p.Services[0],
                    p.Start + "," + act.time[0] + "," + p.Start + "," + act.time[1]))
                {
                    act.Status = "Failed";
                    act.Result = r.Resp.Result;
                    Resp = r.Resp;
                    statusCallback.Invoke();
                    return false;
                }
            }

            _exitReason exitReason = _exitReason.EXP;
            DateTime start = DateTime.Now;

            while (true)
            {
                // Elapsed time counts from after the start request succeeded.
                double timer = (DateTime.Now - start).TotalMilliseconds;
                if (isTimer && timer >= p.Timer)
                {
                    exitReason = _exitReason.TIMER;
                    break;
                }
                if (isMon)
                {
                    if (!ExecRtn(r, sess, ecu, p.Services[3], p.Mon))
                    {
                        act.Status = "Monitor: Failed";
                        act.Result = r.Resp.Result;
                        Resp = r.Resp;
                        statusCallback.Invoke();
                        return false;
                    }
                    Debug.Print(r.Resp.Result);
                    // Any monitor result differing from p.MonVal ends the loop as a normal
                    // completion.
                    if (r.Resp.Result != p.MonVal)
                    {
                        exitReason = _exitReason.MON;
                        break;
                    }
                }

                string exec_status;
                if (isTimer && !isMon)
                {
                    exec_status = "Remaining: " + ((p.Timer - timer) / 1000).ToString("0.0") + " s";
                }
                else if (isMon)
                {
                    exec_status = "Running: " + (timer / 1000d).ToString("0.0") + " s";
                }
                else
                {
                    exec_status = "Started";
                }
                act.Status = exec_status;
                statusCallback.Invoke();
                // Each pass waits up to 100 ms, which also paces monitor polling; a stop request
                // is ignored for timed or monitored routines without a stop service.
                if (userFlag.WaitOne(new TimeSpan(0, 0, 0, 0, 100)) && stopped)
                {
                    if (AllowStop || (!isTimer && !isMon))
                    {
                        exitReason = _exitReason.STOP;
                        break;
                    }
                }
            }
            // Resp is taken here because the stop and result requests below reuse r.
            Resp = r.Resp;

            if (AllowStop)
            {
                if (!ExecRtn(r, sess, ecu, p.Services[1], p.Stop))
                {
                    act.Status = "Failed";
                    act.Result = r.Resp.Result;
                    statusCallback.Invoke();
                    return false;
                }
            }

            if (!ExecRtn(r, sess, ecu, p.Services[2], p.Res))
            {
                act.Status = "Get Result: Failed";
                act.Result = r.Resp.Result;
                statusCallback.Invoke();
                return false;
            }

            switch (exitReason)
            {
                case _exitReason.MON:
                    act.Status = "Completed";
                    break;
                case _exitReason.STOP:
                    // A user stop counts as "Stopped" only for timed or monitored routines.
                    act.Status = isTimer || isMon ? "Stopped" : "Completed";
                    act.Result = "Aborted by User";
                    break;
                case _exitReason.TIMER:
                    // On a monitored routine the timer ran out before the value changed.
                    act.Status = !isMon ? "Completed" : "Timeout[" + p.Timer + "]";
                    break;
                default:
                    act.Status = "Unknown";
                    break;
            }

            // Show result
            var hasResVal = !String.IsNullOrEmpty(p.ResVal);
            var isMatch = r.Resp.Result == p.ResVal;
            // "Stopped" keeps "Aborted by User"; otherwise the result is Success or Unsuccess
            // against p.ResVal when one is given, else the raw response.
            if (act.Status != "Stopped")
                act.Result = hasResVal ? (isMatch ? "Success" : "Unsuccess") : r.Resp.Result;
            statusCallback.Invoke();

            return true;
        }
    }
}
