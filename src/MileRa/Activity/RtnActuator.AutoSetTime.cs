/*
 * Runs a timed or monitored actuator routine over a diagnostic session and reports progress
 * through act and statusCallback. ExecAuto_n prepares the session, sends the start service
 * (Services[0]), then polls until the timer runs out, the monitor result changes or the user stops
 * it. It then sends the stop service (Services[1]) when allowed and always the result service
 * (Services[2]), and maps the exit reason to a final status.
 */
using MileRa.DataModel;
using System;
using System.Diagnostics;
using System.Threading;

namespace MileRa.Activity
{
	public partial class RtnActuator : IRoutine
	{
		private bool ExecAuto_n(CommSession sess, dynamic p)
		{
			ECUVariant ecu = dr.ActiveECU.GetECU();
			RtnGetVal val = new RtnGetVal();
			// The time value is scaled by p.conv and later compared with elapsed milliseconds, so
			// time 5 with conv 1000 gives a 5000 ms timer.
			p.Timer = Convert.ToUInt32(act.time[0]) * p.conv;
			if (!Prepare(sess, ecu, eCommParamType.ActuatorDiagSession, eCommParamType.ActuatorSKDll))
				return false;
			{
				dynamic paramType = p.GetType();
				AllowStop = paramType != typeof(Actuator_START_TIMER_RES_Param) && !string.IsNullOrEmpty(p.Services[1]);
				bool hasMon = paramType.ToString().Contains("MON") && !string.IsNullOrEmpty(p.Services[3]);
				bool hasTimer = paramType.ToString().Contains("TIMER") && p.Timer > 0;
				// With neither a timer nor a monitor nothing else ends the loop, so the user must
				// be able to stop it.
				mayStop = AllowStop || (!hasTimer && !hasMon);
				if (!ExecRtn(val, sess, ecu, p.Services[0], p.Start))
				{
					act.Status = "Failed";
					act.Result = val.Resp.Result;
					Resp = val.Resp;
					statusCallback();
					return false;
				}
				_exitReason exitReason = _exitReason.EXP;
				DateTime start = DateTime.Now;
				while (true)
				{
					double elapsed = (DateTime.Now - start).TotalMilliseconds;
					if (hasTimer && elapsed >= p.Timer)
					{
						exitReason = _exitReason.TIMER;
						break;
					}
					if (hasMon)
					{
						if (!ExecRtn(val, sess, ecu, p.Services[3], p.Mon))
						{
							act.Status = "Monitor: Failed";
							act.Result = val.Resp.Result;
							Resp = val.Resp;
							statusCallback();
							return false;
						}
						Debug.Print(val.Resp.Result);
						// The loop runs while the monitor reply equals MonVal and exits on the
						// first different reply.
						if (val.Resp.Result != p.MonVal)
						{
							exitReason = _exitReason.MON;
							break;
						}
					}
					string status = ((hasTimer && !hasMon) ? ("Remaining: " + ((p.Timer - elapsed) / 1000).ToString("0.0") + " s") : (hasMon ? ("Running: " + (elapsed / 1000.0).ToString("0.0") + " s") : "Started"));
					act.Status = status;
					statusCallback();
					// The 100 ms wait also paces the loop and the monitor polling.
					if (userFlag.WaitOne(new TimeSpan(0, 0, 0, 0, 100)) && stopped && (AllowStop || (!hasTimer && !hasMon)))
					{
						exitReason = _exitReason.STOP;
						break;
					}
				}
				Resp = val.Resp;
				if (AllowStop && !ExecRtn(val, sess, ecu, p.Services[1], p.Stop))
				{
					act.Status = "Failed";
					act.Result = val.Resp.Result;
					statusCallback();
					return false;
				}
				if (!ExecRtn(val, sess, ecu, p.Services[2], p.Res))
				{
					act.Status = "Get Result: Failed";
					act.Result = val.Resp.Result;
					statusCallback();
					return false;
				}
				switch (exitReason)
				{
				case _exitReason.MON:
					act.Status = "Completed";
					break;
				case _exitReason.STOP:
					act.Status = ((!(hasTimer || hasMon)) ? "Completed" : "Stopped");
					act.Result = "Aborted by User";
					break;
				case _exitReason.TIMER:
					// A timer exit while monitoring means MonVal never changed, so this is
					// reported as a timeout.
					act.Status = ((!hasMon) ? "Completed" : ("Timeout[" + p.Timer + "]"));
					break;
				default:
					act.Status = "Unknown";
					break;
				}
			}
			dynamic hasResVal = !string.IsNullOrEmpty(p.ResVal);
			dynamic matched = val.Resp.Result == p.ResVal;
			string result = (hasResVal ? (matched ? "Success" : "Unsuccess") : val.Resp.Result);
			// A "Stopped" status keeps "Aborted by User" as its result.
			if (act.Status != "Stopped")
				act.Result = result;
			statusCallback();
			return true;
		}
	}
}
