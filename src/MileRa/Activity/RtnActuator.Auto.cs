/*
 * Runs an actuator routine on the active ECU. After Prepare it sends the start service, then loops
 * about every 100 ms until a timer runs out, a monitored value leaves its expected value, or an
 * allowed user stop arrives. It then sends the stop service if stopping is allowed and reads back
 * the result service. act.Status and act.Result are set from the exit reason, with statusCallback
 * after each update.
 */
using DorvoRia;
using MileRa.DataModel;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using galvovik;

namespace MileRa.Activity
{
	/******************************************************/
	/// <summary>
	/// Exec Actuator Routine
	/// </summary>
	/******************************************************/
	public partial class RtnActuator : IRoutine
	{
	#region Function 
		private bool ExecAuto(CommSession sess, dynamic p)
		{
			ECUVariant ecu = dr.ActiveECU.GetECU();
			RtnGetVal check = new RtnGetVal();
			bool monitorable, timerable;
			_exitReason exitReason = _exitReason.EXP;
			if (!Prepare(sess, ecu, eCommParamType.ActuatorDiagSession, eCommParamType.ActuatorSKDll))
				return false;
			dynamic paramType = p.GetType();

			// Stopping needs a non-empty Services[1] and is refused for
			// Actuator_START_TIMER_RES_Param. Monitoring and timing depend on the run-time type
			// name containing "MON" or "TIMER".
			AllowStop = paramType != typeof(Actuator_START_TIMER_RES_Param) && !string.IsNullOrEmpty(p.Services[1]);
			monitorable = paramType.ToString().Contains("MON") && !string.IsNullOrEmpty(p.Services[3]);
			timerable = paramType.ToString().Contains("TIMER") && p.Timer > 0;
			// A routine with neither timer nor monitor can only end through a user stop, so it is
			// always stoppable.
			mayStop = AllowStop || (!timerable && !monitorable);

			if (!ExecRtn(check, sess, ecu, p.Services[0], p.Start)) 
			{ //start now
				act.Status = "Failed";
				act.Result = check.Resp.Result;
				Resp = check.Resp;
				statusCallback();
				return false;
			}
			else 
			{
				exitReason = _exitReason.EXP;
				DateTime origT = DateTime.Now;
				int monAttempts = 0;

				while (true) {

					var t = (DateTime.Now - origT).TotalMilliseconds;

					if (timerable && t >= p.Timer) {
						exitReason = _exitReason.TIMER;
		
						break;
					}

					if (monitorable) // execute Monitoring command
					{
						if (!ExecRtn(check, sess, ecu, p.Services[3], p.Mon)) 
						{
							// The counter is never reset, so failures need not be consecutive. The
							// first two failures pass (0→1, 1→2), and the third fails the routine.
							if (monAttempts++ >= 2)
							{
								act.Status = "Monitor: Failed";
								act.Result = check.Resp.Result;
								Resp = check.Resp;
								statusCallback();
								return false;
							}
						}
						else
						{
							Debug.Print(check.Resp.Result);
							// Any response other than MonVal ends the loop as a monitor exit.
							if (check.Resp.Result != p.MonVal) 
							{
								exitReason = _exitReason.MON;
								break;
							}
						}
					}
					
					
					string s;

					if (timerable && !monitorable)
						s = "Remaining: " + ((p.Timer - t)/1000).ToString("0.0") + " s";
					else if (monitorable)
						s = "Running: " + (t/1000.0).ToString("0.0") + " s";
					else
						s = "Started";

					act.Status = s;
					statusCallback();

					// The 100 ms wait also paces the loop. A signal counts only when stopped is
					// set and stopping is allowed.
					if (userFlag.WaitOne(new TimeSpan(0,0,0,0, 100)) && stopped)
					{  //used stopped by user
						if ( (AllowStop || (!timerable && !monitorable)) ) {
							exitReason = _exitReason.STOP;
							break;
						}
					}
			
					
				}
				// Keeps the last loop response, because check is reused by the stop and result
				// services.
				Resp = check.Resp;
				if (AllowStop) 
				{ //shutoff if AllowStop true
					if (!ExecRtn(check, sess, ecu, p.Services[1], p.Stop)) 
					{
						act.Status = "Failed";
						act.Result = check.Resp.Result;
						statusCallback();
						return false;
					}
				}
				// read back result service
				if (!ExecRtn(check, sess, ecu, p.Services[2], p.Res)) 
				{
					act.Status = "Get Result: Failed";
					act.Result = check.Resp.Result;
					statusCallback();
					return false;
				}
				switch(exitReason) 
				{
				case _exitReason.MON:
					act.Status = "Completed";
					break;
				case _exitReason.STOP:
					act.Status = (timerable || monitorable) ? "Stopped" : "Completed";
					act.Result = "Aborted by User";
					break;
				case _exitReason.TIMER:
					// Running out of time is a timeout only when monitoring was expected to end
					// the routine.
					act.Status = monitorable ? "Timeout[" + p.Timer + "]" : "Completed";
					break;
				default:
					act.Status = "Unknown";
					break;
				}
				var hasResVal = !string.IsNullOrEmpty(p.ResVal);
				var matched = check.Resp.Result == p.ResVal;
				// "Stopped" keeps "Aborted by User". Otherwise ResVal "OK" with result "OK" gives
				// "Success", and an empty ResVal shows the raw result.
				if (act.Status != "Stopped")
					act.Result = hasResVal ? (matched ? "Success" : "Unsuccess") : check.Resp.Result;
				statusCallback();

				return true;
			}
		}
	#endregion !Function 
	}
}
