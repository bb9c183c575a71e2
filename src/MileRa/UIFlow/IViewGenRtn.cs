/*
 * Runs an actuator test for the active ECU as a state machine on a background thread, and leaves
 * all display work to the abstract Update and InitUI methods. Init reads the special function's
 * view parameters, parses the precondition, live-value and result lists, optionally loads a
 * seed-key library, builds the UI and starts the worker. The worker steps once per delay through
 * these stages: precondition check, diagnostic session and seed-key, wait for start, actuator run,
 * result read and final report. HandleActivity either sets Started or calls Stop, which signals
 * the worker and waits for it to end. The two threads share st, Started, Stopped, StatMsg and
 * IsLocked.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DorvoRia;
using MileRa.DataModel;
using MileRa.Activity;
using galvovik;
namespace MileRa.UIFlow {
	public abstract class IViewGenRtn :  IUIView {
		private RtnDynVal rtnPreCondDynVal;
		private RtnDynVal rtnDynVal;
		private RtnDynVal rtnDynRes;
		/// <summary>
		/// Each tuple holds mnemonic, display text, unit, and the low and high bound texts; the
		/// list is handed to InitUI.
		/// </summary>
		private List<Tuple<string, string, string, string, string>> preCondList;
		private Actuator act;
		private CommSession sess;
		private Diagroot dr;
		private string name;
		private int delay;
		private cCommParam skDllParam;
		private string diagSessParam;
		private ECUVariant ecu;
		private SeedKeyLoader SKDll;
		private RtnActuator rtnActuator;

		protected abstract void UpdateState(int st);
		public abstract void UpdatePreCond(string mne, float v, Edituple<float, float, bool> edituple);
		public abstract void UpdateDynVal(string mne, string v);
		public abstract void UpdateResVal(string mne, string v);
		public abstract View Content { get; }
		public abstract void InitUI(string content, string imagePath, List<Tuple<string, string, string, string, string>> preCond, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList);
		public View SubList {
			get {
				return new View() { ViewType = ViewType.Default };
			}
		}
		public View MainList {
			get {
				return new View() { ViewType = ViewType.Default };
			}
		}
		public bool IsLocked { get; set; }

		/// <summary>
		/// Act1 only sets a flag, which the worker reads on its next tick in state 1 or 21.
		/// </summary>
		public void HandleActivity(UIEvent ev, object data) {
			switch (ev) {
			case MileRa.UIFlow.UIEvent.Act1:
				Started = true;
				break;
			case MileRa.UIFlow.UIEvent.Act2:
				Stop();
				break;
			}
		}

		/// <summary>
		/// The parameter is a semicolon-separated list of "mnemonic,low,high" entries. For example,
		/// "RPM,800,900" stores bounds 800 and 900 with the passed flag false. Mnemonics the ECU
		/// does not know are skipped. A missing bound, an unparsable number or a repeated mnemonic
		/// throws E36.
		/// </summary>
		private void ParsePrecond(ECUVariant ecu, string p) {
			if(string.IsNullOrEmpty(p)) {
				preCondList = null;
				rtnPreCondDynVal = null;
				return;
			}
			var dynValStrArr = p.Split(new char[] { ';' });
			List<DynVal> preCondDynValList = new List<DynVal>();
			preCondRes.Clear();
			preCondList = new List<Tuple<string, string, string, string, string>>();
			foreach(var par in dynValStrArr) {
				try {
					var parArr = par.Split(new char[] { ',' });
					DynVal dv = ecu.GetDynValPar(parArr[0]);
					if(dv != null) {
						preCondDynValList.Add(dv);
						preCondRes.Add(dv.Mnemonic, new Edituple<float, float, bool>(float.Parse(parArr[1]), float.Parse(parArr[2]), false));
						preCondList.Add(new Tuple<string, string, string, string, string>(dv.Mnemonic, dv.DispText, dv.Unit, parArr[1], parArr[2]));
					}
				} catch(Exception ex) {
					DBG.LogEx(this, ex);
					throw new InvalidDataEntryException("E36: " + name + "Parse Precond Failed");
				}
			}
			// The previous routine is disposed before it is replaced, for when Init runs again.
			rtnPreCondDynVal?.Dispose();
			rtnPreCondDynVal = new RtnDynVal(preCondDynValList, false);
		}

		/// <summary>
		/// Entries are split on both comma and semicolon, and each entry is one mnemonic. The
		/// outputs are cleared and the old routine disposed before parsing. Unknown mnemonics are
		/// skipped and a repeated one throws E37. rtn is assigned after the loop even when nothing
		/// matched, so it then wraps an empty list.
		/// </summary>
		private void ParseDynList(ECUVariant ecu, string dynList, ref Dictionary<string, DynVal> dic, ref List<Tuple<string, string, string>> list, ref RtnDynVal rtn) {
			var dynValStrArr = dynList.Split(new char[] { ',', ';' });
			list.Clear();
			dic.Clear();
			rtn?.Dispose();
			rtn = null;
			if(dynValStrArr.Length == 0)
				return;
			List<DynVal> dvList = new List<DynVal>();
			dic.Clear();
			foreach(var dynValStr in dynValStrArr) {
				try {
					var dynVal = ecu.GetDynValPar(dynValStr);
					if(dynVal != null) {
						dvList.Add(dynVal);
						dic.Add(dynVal.Mnemonic, dynVal);
						list.Add(new Tuple<string, string, string>(dynVal.Mnemonic, dynVal.DispText, dynVal.Unit));
					}
				} catch(Exception ex) {
					DBG.LogEx(this, ex);
					throw new InvalidDataEntryException("E37: " + name + " Dyn List Failed");
				}
			}
			rtn = new RtnDynVal(dvList, false);
		}


		/// <summary>
		/// The order matters: every field the worker reads must be set before RunFunc starts it,
		/// and InitUI receives null rather than an empty list. A non-numeric Delay falls back to
		/// 100 ms.
		/// </summary>
		public void Init(Diagroot dr, object fnName) {
			name = fnName.ToString();
			this.dr = dr;
			this.ecu = dr.ActiveECU.GetECU();
			var func = ecu.GetSplFunc(name);
			var p = new SplFnGenRtn_Param(func.ViewParam);
			if(!int.TryParse(p.Delay, out delay))
				delay = 100;
			this.act = ecu.GetActuator(p.Actuator);
			if(this.act == null)
				throw new InvalidDataEntryException("Actuator '" + p.Actuator + "' not found");
			Started = false;
			Stopped = false;
			st = 0;
			this.sess = ECUSession.GetSession(dr.ActiveECU);
			ParseReadInfo(ecu, p.PreCond);
			ParsePrecond(ecu, p.PreCond);
			ParseDynList(ecu, p.DynVals, ref dynVals, ref dynValsList, ref rtnDynVal);
			ParseDynList(ecu, p.Result, ref results, ref resultsList, ref rtnDynRes);
			diagSessParam = p.DiagSession;
			// A seed-key library is only looked up for a non-blank name. If it cannot be loaded,
			// E161 is thrown before any UI is built.
			skDllParam = string.IsNullOrWhiteSpace(p.SKDll) ? null : ecu.GetCommParam(p.SKDll);
			if(skDllParam != null) {
				SKDll = new SeedKeyLoader();
				if(!SKDll.LoadDll(skDllParam))
					throw new InvalidDataEntryException("E161: Seed Key dll load fault");
			}
			InitUI(p.Text, dr.GetImagePath(p.Image), preCondList, (dynValsList.Count > 0 ? dynValsList : null), (resultsList.Count > 0 ? resultsList : null));
			RunFunc();
		}

		private void ParseReadInfo(ECUVariant ecu, string preCond) {
			var ecuIdents = ecu.Identification;
			var from_ecu = new List<Tuple<string, string>>();
		}
		/// <summary>
		/// Both events are reset and Stopped is cleared before the thread starts, so a later Stop
		/// waits for this run. An escaping exception still sets stopDone, so Stop never blocks
		/// forever.
		/// </summary>
		private void RunFunc() {
			stopTrigger.Reset();
			stopDone.Reset();
			Stopped = false;
			var t = new Thread(() => {
				try {
					RunFuncProc();
				} catch(Exception ex) {
					DBG.LogEx(this, ex);
					StatMsg = "Exception: " + ex.Message;
					UpdateState(-1);
					stopDone.Set();
					Stopped = true;
					IsLocked = false;
				}
			}) { Name = "Proc" + name };
			t.Start();
		}
		private void RunFuncProc() {
			bool useCommonDiagSess = false;
			bool useCommonSKDLL = false;
			for(; ; ) {
				// This wait paces every state. When Stop sets stopTrigger, the wait ends early.
				stopTrigger.WaitOne(this.delay);
				switch(st) {
				case 0:		// check precond
					if(rtnPreCondDynVal != null) {
						rtnPreCondDynVal.Init(sess);
						// A precondition passes only when the text parses and lo <= value <= hi.
						// With 800 and 900, "850" passes, "950" fails, and "abc" fails and reports
						// 0.
						rtnPreCondDynVal.Valchanged += new StrValchanged((mne, v) => {
							var lo = preCondRes[mne].Item1;
							var hi = preCondRes[mne].Item2;
							float flt;
							preCondRes[mne].Item3 = float.TryParse(v, out flt) ? (flt > hi ? 0 : (flt < lo ? 0 : 1)) == 1 : false;
							UpdatePreCond(mne, flt, preCondRes[mne]);
						});
					}
					st = 1;
					break;
				// The worker stays in state 1, re-reading each tick, until every precondition
				// passes and Started is set. A stop jumps straight to the end state.
				case 1:		// check precond
					if(Stopped)
						st = 5;
					else if(rtnPreCondDynVal == null) {
						st = 2;
						UpdateState(st);
					} else {
						bool res = true;
						rtnPreCondDynVal.ExecSync(sess);
						foreach(var kv in preCondRes) {
							if(!kv.Value.Item3) {
								StatMsg = "Precondtion not passed";
								UpdateState(st);
								res = false;
								break;
							}
						}
						if(res) {
							StatMsg = "Precondtion OK, waiting for Start";
							UpdateState(2);
							if(Started)
								st = 2;
						}
					}
					break;
				case 2:		// diagsess
					// The parameter must split on ':' into exactly two parts, which name the
					// service. Any other count throws E265, which lands in RunFunc's handler.
					if(!string.IsNullOrWhiteSpace(diagSessParam)) {      // handle diagsess special function
						// These flags tell the actuator routine to skip its own common session and
						// seed-key steps, since they are done here.
						useCommonDiagSess = true;
						var param = diagSessParam.Split(new char[] { ':' });
						if(param.Length != 2)
							throw new InvalidDataEntryException("E265: DiagSession Service");
						var diagSess = new RtnGenSendRecv() { Param = new RoutineParam() { FF = sess.ECU.FF, Service = Service.Get(ecu, param[0], param[1]) } };
						if(!diagSess.ExecSync(sess))			// session is not created yet
						{
							StatMsg = "DiagSession Err: " + diagSess.Resp.Result;
							st = -1;
							UpdateState(st);
							IsLocked = false;
							break;
						}
					}
					if(skDllParam != null) {                // handle skdll special function
						useCommonSKDLL = true;
						string stat_msg;
						ECUResponse Resp;
						if(!SKDll.Execute(dr, out stat_msg, out Resp)) {
							StatMsg = stat_msg;
							st = -1;
							UpdateState(st);
							break;
						}
					}
					st = 21;
					break;

				// The live-value handler is attached only once the user starts. IsLocked stays
				// true until the fault state clears it.
				case 21:		// wait for start
					if(Started) {
						st = 3;
						StatMsg = "Test Running...";
						UpdateState(st);
						rtnDynVal.Init(sess);
						rtnDynVal.Valchanged += new StrValchanged((mne, v) => {
							UpdateDynVal(mne, v);
						});
						IsLocked = true;
					}
					if(Stopped)
						st = 5;
					break;
				case 3:		// targ cmd
					// The callback waits 100 ms and then reads the live values once. A failed run
					// reports the translated negative response.
					rtnActuator = new RtnActuator(dr, act, () => { Thread.Sleep(100); rtnDynVal.ExecSync(sess); }) {
						IgnoreCommonDiagSession = useCommonDiagSess,
						IgnoreCommonSKDLL = useCommonSKDLL,
						Retry = 3
					};
					if(!rtnActuator.ExecSync(sess)) {
						st = -1;
						StatMsg = name + " Run failed: " + NegResp.Translate(rtnActuator.Resp);
						UpdateState(st);
					} else if(Stopped)
						st = rtnActuator.AllowStop ? 4 : 5;
					else
						st = 4;
					break;
				case 4:		// read results
					if(rtnDynRes != null) {
						rtnDynRes.Init(sess);
						rtnDynRes.Valchanged += new StrValchanged((mne, v) => {
							UpdateResVal(mne, v);
						});
						if(!rtnDynRes.ExecSync(sess)) {
							st = -1;
							StatMsg = name + " Results Read failed: " + NegResp.Translate(rtnDynRes.Resp);
							UpdateState(st);
							break;
						}
					}
					st = 5;
					break;
				// The final message shows the actuator's status and result, then the worker moves
				// to the fault state to finish.
				case 5:     // end
					st = -1;
					StatMsg = name + ": " + act.Status + ", " + act.Result;
					UpdateState(st);
					break;
				// Both the fault state and any unknown st end the loop. This sets stopDone and
				// Stopped and releases the lock.
				case -1:    // fault
				default:
					stopTrigger.Set();
					IsLocked = false;
					Stopped = true;
					stopDone.Set();

					return;
				}// switch
			}// for
		}

		public void Reload() {
		}

		public event UIEventHandler UIEvent = (a, b, c) => { };

		private bool Started = false;
		private Dictionary<string, DynVal> dynVals = new Dictionary<string, DynVal>();
		private Dictionary<string, DynVal> results = new Dictionary<string, DynVal>();
		/// <summary>
		/// Keyed by mnemonic, each entry holds the low bound, the high bound and whether the latest
		/// reading was in range.
		/// </summary>
		private Dictionary<string, Edituple<float, float, bool>> preCondRes = new Dictionary<string, Edituple<float, float, bool>>();
		private List<Tuple<string, string>> InfoList = new List<Tuple<string, string>>();
		private List<Tuple<string, string, string>> dynValsList = new List<Tuple<string, string, string>>();
		private List<Tuple<string, string, string>> resultsList = new List<Tuple<string, string, string>>();
		/// <summary>
		/// Stays at -1 until Init sets 0.
		/// </summary>
		private int st = -1;
		private AutoResetEvent stopTrigger = new AutoResetEvent(false);
		private AutoResetEvent stopDone = new AutoResetEvent(false);

		private bool Stopped = true;
		protected string StatMsg;

		/// <summary>
		/// Nothing happens if no run is active. Stopped is set first so that states 1 and 21 head
		/// for the end state, and then the wait is cut short. The caller blocks on stopDone until
		/// the worker finishes, and only then are the routines disposed.
		/// </summary>
		public void Stop() {
			if(Stopped)
				return;
			Stopped = true;
			stopTrigger.Set();
			rtnActuator?.Stop();
			StatMsg = "User Aborted";
			stopDone.WaitOne();
			rtnActuator?.Dispose();
			rtnDynVal?.Dispose();
			rtnPreCondDynVal?.Dispose();
		}

	}
}
