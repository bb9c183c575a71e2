/*
 * Runs an end-of-line actuator test for one named special function of the active ECU, with the
 * test itself on a background worker thread. Init reads the function's view parameters and parses
 * the identification, precondition, parameter, switch-off and value lists, handing each to an
 * abstract Init hook of the derived view, then starts the worker through RunFunc. RunFuncProc is a
 * state machine on st: it waits until all preconditions are in range and Started is set,
 * optionally opens a diagnostic session and runs the seed-key loader, steps through ParamList
 * switching or running actuators, then switches the Actlist actuators off and reads results. UI
 * events arrive through HandleActivity, and Stop coordinates with the worker through the
 * stopTrigger and stopDone events. Progress goes back to the derived view through UpdateState,
 * SetDataValue and the Update callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using galvovik;
using DorvoRia;
using MileRa.Activity;
using MileRa.DataModel;
using Service = MileRa.DataModel.Service;

namespace MileRa.UIFlow
{
    /// <summary>
    /// Derived views supply all display work; UpdateState and SetDataValue are called from the
    /// worker thread started by RunFunc, while the Init hooks and InitUI are called on the thread
    /// that calls Init.
    /// </summary>
    public abstract class IViewEOL : IUIView
    {
        /// <summary>
        /// The initializer gives the event a handler that throws NotImplementedException, so the
        /// event is never null and raising it runs that handler along with any subscribed ones.
        /// </summary>
        public event UIEventHandler UIEvent = (b,c,d) => { throw new NotImplementedException(); };
        private string[] timesplit;
        /// <summary>
        /// Four routines built by the Parse methods: precondition values and identification are
        /// read in state 1, live values are started in state 21, and results are read in state 4.
        /// </summary>
        private RtnDynVal rtnPreCondDynVal;
        private RtnDynVal rtnIdent;
        private RtnDynVal rtnDynVal;
        private RtnDynVal rtnDynRes;
        /// <summary>
        /// Starts as the actuator named by the Actuator parameter, then state 99 replaces it with
        /// each ParamList entry's actuator; its time list, Status and Result feed SetDataValue and
        /// the final status message.
        /// </summary>
        private Actuator act;
        /// <summary>
        /// Holds the actuator last looked up by the list and string overloads of Act_OnOff.
        /// </summary>
        private Actuator splact;
        private CommSession sess;
        private DataModel.Diagroot dr;
        private string name;
        /// <summary>
        /// Wait in milliseconds between worker loop iterations; Init falls back to 500 when the
        /// Delay parameter is not an integer.
        /// </summary>
        private int delay;
        private ECUVariant ecu;
        private RtnActuator rtnActuator;
        private RtnActuator rtnActuator2;
        /// <summary>
        /// Set before each UpdateState call so the derived view can show text matching the new
        /// state.
        /// </summary>
        protected string StatMsg;
        /// <summary>
        /// Started gates the worker out of states 1 and 21 and is set only by HandleActivity;
        /// Stopped is true while no run is active, which makes Stop return at once.
        /// </summary>
        private bool Started = false;
        private bool Stopped = true;

        /// <summary>
        /// All three dictionaries are keyed by mnemonic; a repeated mnemonic makes Dictionary.Add
        /// throw, which the Parse methods rethrow as InvalidDataEntryException.
        /// </summary>
        private Dictionary<string, DynVal> ident = new Dictionary<string, DynVal>();
        private Dictionary<string, DynVal> dynVals = new Dictionary<string, DynVal>();
        private Dictionary<string, DynVal> results = new Dictionary<string, DynVal>();
        /// <summary>
        /// Per precondition mnemonic: minimum, maximum, and whether the last reading fell inside
        /// them, which starts false.
        /// </summary>
        private Dictionary<string, Edituple<float, float, bool>> preCondRes = new Dictionary<string, Edituple<float, float, bool>>();

        private List<Tuple<string, string>> IdentList = new List<Tuple<string, string>>();
        private List<Tuple<string, string, string>> dynValsList = new List<Tuple<string, string, string>>();
        private List<Tuple<string, string, string>> resultsList = new List<Tuple<string, string, string>>();
        /// <summary>
        /// Three-field entries from the Parameter string; only Item1, an actuator name, is read by
        /// the worker.
        /// </summary>
        private List<Tuple<string, string, string>> ParamList = new List<Tuple<string, string, string>>();
        private List<Tuple<string, string>> actlist = new List<Tuple<string, string>>();
        /// <summary>
        /// Actuators switched off at the end of a run, after an exception, and (first entry only)
        /// by the Act4 event.
        /// </summary>
        private List<string> Actlist = new List<string>();
        /// <summary>
        /// Filled by position from Act4 event data and read by index i in state 99, so their
        /// entries must line up with ParamList.
        /// </summary>
        private List<string> ActTime = new List<string>();
        private List<string> DelayTime = new List<string>();
        /// <summary>
        /// Current RunFuncProc state; Init sets 0, and -1 or any other unlisted value leads to the
        /// default branch, which ends the worker.
        /// </summary>
        private int st = -1;
        /// <summary>
        /// i indexes ParamList, ActTime and DelayTime, while idx is the row passed to SetDataValue;
        /// both advance together in states 99 and 3, but only i is reset when the parameter list is
        /// exhausted.
        /// </summary>
        private int i = 0;
        private int idx = 0;
        /// <summary>
        /// stopTrigger cuts the worker's delay wait short; stopDone is signalled by the worker as
        /// it exits so that Stop can block until then.
        /// </summary>
        private AutoResetEvent stopTrigger = new AutoResetEvent(false);
        private AutoResetEvent stopDone = new AutoResetEvent(false);
        /// <summary>
        /// Receives the states 1, 2, 99 and -1 from the worker, plus 2 from the exception handler.
        /// </summary>
        protected abstract void UpdateState(int st);
        private List<Tuple<string, string, string, string, string>> preCondList;
        /// <summary>
        /// Counts successful calls of the list and string overloads of Act_OnOff; a nonzero count
        /// makes the exception handler switch Actlist off.
        /// </summary>
        public int onOffCount = 0;
        /// <summary>
        /// Receives the mnemonic, the parsed reading (0 when the text does not parse) and the
        /// shared min/max/passed entry.
        /// </summary>
        public abstract void UpdatePreCond(string mne, float v, Edituple<float, float, bool> edituple);
        public abstract void SetDataValue(int idx, string status, string result);

        public abstract void recievedIndex(int targetIndex);
        /// <summary>
        /// True from the start of live values in state 21 until the worker exits or the diagnostic
        /// session fails.
        /// </summary>
        public bool IsLocked { get; private set; }
        /// <summary>
        /// Stop blocks until any running worker has exited, so Init can then reparse the same
        /// function and start a fresh thread.
        /// </summary>
        public void Reload()
        {
            Stop();
            Init(dr, name);
        }
        /// <summary>
        /// Stopped is set before waking the worker so the states it checks see it; the wait on
        /// stopDone keeps the caller blocked until the worker reaches its default branch or
        /// exception handler, and the routines are disposed only afterwards, when the worker no
        /// longer uses them.
        /// </summary>
        public void Stop()
        {
            if (Stopped) return;
            Stopped = true;
            stopTrigger.Set();
            rtnActuator?.Stop();
            StatMsg = "User Aborted";
            stopDone.WaitOne();
            rtnActuator?.Dispose();
            rtnDynVal?.Dispose();
            rtnPreCondDynVal?.Dispose();
        }

        /// <summary>
        /// One RtnGenSendRecv is reused for every actuator with only its Service swapped:
        /// Services[0] switches on and Services[1] off, both with the Start value. The first
        /// failure returns false without touching the rest or onOffCount; an empty list returns
        /// true and still increments the count once.
        /// </summary>
        public bool Act_OnOff(List<string> l, bool On)
        {
            var rtnCode = new RtnGenSendRecv() { Param = new RoutineParam { FF = sess.ECU.FF } };
            foreach (var actut in l)
            {
                // A name that GetActuator does not resolve leaves splact null, and the next line
                // then throws NullReferenceException.
                splact = ecu.GetActuator(actut);
                var actutParam = splact.GetRoutineParam();
                if (On)
                {
                    rtnCode.Param.Service = Service.Get(ecu, actutParam.Services[0], actutParam.Start);
                }
                else
                {
                    rtnCode.Param.Service = Service.Get(ecu, actutParam.Services[1], actutParam.Start);
                }
                if (!rtnCode.ExecSync(sess))
                {
                    return false;
                }
            }
            onOffCount++;
            return true;
        }
        /// <summary>
        /// Same switching as the list overload for a single actuator name; HandleActivity uses it
        /// to switch off the first Actlist entry.
        /// </summary>
        public bool Act_OnOff(string l, bool On)
        {
            var rtnCode = new RtnGenSendRecv() { Param = new RoutineParam { FF = sess.ECU.FF } };
            splact = ecu.GetActuator(l);
            var actutParam = splact.GetRoutineParam();
            if (On)
            {
                rtnCode.Param.Service = Service.Get(ecu, actutParam.Services[0], actutParam.Start);
            }
            else
            {
                rtnCode.Param.Service = Service.Get(ecu, actutParam.Services[1], actutParam.Start);
            }
            if (!rtnCode.ExecSync(sess))
            {
                return false;
            }

            onOffCount++;
            return true;
        }
        /// <summary>
        /// Returns false for a null actuator and never changes onOffCount; the ref parameter is not
        /// reassigned, so the caller's variable keeps its value. sess must already be set by Init
        /// because it is read before the null check.
        /// </summary>
        public bool Act_OnOff(ref Actuator splact, bool On)
        {
            var rtnCode = new RtnGenSendRecv() { Param = new RoutineParam { FF = sess.ECU.FF } };
            if (splact == null) return false;
            var actutParam = splact.GetRoutineParam();
            if (On)
            {
                rtnCode.Param.Service = Service.Get(ecu, actutParam.Services[0], actutParam.Start);
            }
            else
            {
                rtnCode.Param.Service = Service.Get(ecu, actutParam.Services[1], actutParam.Start);
            }

            if (rtnCode.ExecSync(sess))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// act.time is cleared for every event, so Init must have set act before any event arrives.
        /// </summary>
        public void HandleActivity(UIEvent ev, object data)
        {
            act.time.Clear();
            switch (ev)
            {
                case MileRa.UIFlow.UIEvent.Act1:
                    Started = true;
                    break;
                case MileRa.UIFlow.UIEvent.Act2:
                    Stop();
                    break;
                // data must be a List of string pairs or the cast throws; for example
                // [("5","1"),("2","0")] gives ActTime ["5","2"] and DelayTime ["1","0"]. Started
                // is set only if switching off the first Actlist actuator succeeds, and an empty
                // Actlist throws ArgumentOutOfRangeException.
                case MileRa.UIFlow.UIEvent.Act4:
                    i = idx = 0;
                    ActTime.Clear();
                    DelayTime.Clear();
                    foreach (var item in (List<Tuple<string, string>>)data)
                    {
                        ActTime.Add(item.Item1);
                        DelayTime.Add(item.Item2);
                    }
                    if (Act_OnOff(Actlist[0], false)) Started = true;
                    break;
            }
        }
        /// <summary>
        /// Keeps every non-empty comma-separated name in order, so "A,,B" gives [A, B].
        /// </summary>
        private void ParseAct_precond(ECUVariant ecu, string[] l)
        {
            Actlist.Clear();
            foreach (var item in l)
            {
                try
                {

                    if (item != "")
                    {
                        Actlist.Add(item);
                    }
                }
                catch (Exception e)
                {
                    DBG.LogEx(this, e);
                    throw new InvalidDataEntryException("E37: " + name + " Parameter List Failed");
                }
            }
        }
        /// <summary>
        /// Entries are separated by semicolons and fields by commas; each non-empty entry needs at
        /// least three fields, extra fields are ignored, and a short entry throws
        /// IndexOutOfRangeException, which is rethrown as InvalidDataEntryException.
        /// </summary>
        private void ParseParameter(ECUVariant ecu, string[] l)
        {
            ParamList.Clear();
            foreach (var item in l)
            {
                try
                {

                    if (item != "")
                    {
                        var spltItem = item.Split(',');
                        ParamList.Add(new Tuple<string, string, string>(spltItem[0].ToString(), spltItem[1].ToString(), spltItem[2].ToString()));
                    }
                }
                catch (Exception e)
                {
                    DBG.LogEx(this, e);
                    throw new InvalidDataEntryException("E37: " + name + " Parameter List Failed");
                }
            }
            InitParameter(ParamList);
        }
        /// <summary>
        /// The order matters: every list is parsed before InitUI receives them, and RunFunc comes
        /// last so the worker starts with the session, state and parsed lists already in place.
        /// </summary>
        public void Init(DataModel.Diagroot dr, object fnName)
        {
            name = fnName.ToString();
            this.dr = dr;
            ecu = dr.ActiveECU.GetECU();
            var spltFunc = ecu.GetSplFunc(name);
            var par = new SplFnEOL_Param(spltFunc.ViewParam);
            // A missing or non-numeric Delay such as "abc" leaves the poll interval at 500 ms.
            if (!int.TryParse(par.Delay, out delay)) delay = 500;
            act = ecu.GetActuator(par.Actuator);
            if (act == null) throw new InvalidDataEntryException("Actuator '" + par.Actuator + "' not found");
            Started = false;
            // The flags and state are reset here so a new worker starts in state 0 with no pending
            // start.
            Stopped = false;
            st = 0;



            sess = ECUSession.GetSession(dr.ActiveECU);

            ParseIdent(ecu, par.Ident, ref ident, ref IdentList, ref rtnIdent);


            
            ParsePrecond(ecu, par.PreCond.Split(';'));
            ParseParameter(ecu, par.Parameter.Split(';'));
            ParseAct_precond(ecu, par.Act_precond.Split(','));
            ParseDynList(ecu, par.DynVals, ref dynVals, ref dynValsList, ref rtnDynVal);
            ParseDynList_Res(ecu, par.Result, ref results, ref resultsList, ref rtnDynRes);
            // A blank SKDll parameter skips the seed-key step, and the loader is created only when
            // the lookup returns a parameter.
            skDllParam = string.IsNullOrWhiteSpace(par.SKDll) ? null : ecu.GetCommParam(par.SKDll);
            if (skDllParam != null)
            {
                SKDll = new SeedKeyLoader();
                SKDll.LoadDll(skDllParam);
            }
            diagSessParam = par.DiagSession;
            InitUI(5 , 5, preCondList, dynValsList, resultsList);
            RunFunc();
        }
        private SeedKeyLoader SKDll;
        private cCommParam skDllParam;
        private string diagSessParam;

        /// <summary>
        /// The previous routine is disposed through the ref before the list is rebuilt. Items may
        /// be separated by commas or semicolons, and names that GetDynValPar does not resolve are
        /// skipped.
        /// </summary>
        private void ParseDynList(ECUVariant ecu, string dynList, ref Dictionary<string, DynVal> dic,
            ref List<Tuple<string, string, string>> list, ref RtnDynVal rtn)
        {
            list.Clear();
            dic.Clear();
            rtn?.Dispose();
            rtn = null;
            dic.Clear();
            var spltList = dynList.Split(',', ';');
            if (spltList.Length == 0) return;
            var dynVals = new List<DynVal>();
            foreach (var l in spltList)
            {
                try
                {
                    var dv = ecu.GetDynValPar(l);
                    if (dv != null)
                    {
                        dynVals.Add(dv);
                        dic.Add(dv.Mnemonic, dv);
                        list.Add(new Tuple<string, string, string>(dv.Mnemonic, dv.DispText, dv.Unit));
                    }
                }
                catch (Exception e)
                {
                    DBG.LogEx(this, e);
                    throw new InvalidDataEntryException("E37: " + name + " Dyn List Failed");
                }

            }
            dynValsList = list;
            InitDynList(list);
            // The routine is created even when no name resolved, so rtnDynVal is non-null once
            // Init has run.
            rtn = new RtnDynVal(dynVals, false);
        }

        /// <summary>
        /// Same parsing as ParseDynList for the result values, reported through InitResList; the
        /// routine is read once, in state 4.
        /// </summary>
        private void ParseDynList_Res(ECUVariant ecu, string dynList, ref Dictionary<string, DynVal> dic,
            ref List<Tuple<string, string, string>> list, ref RtnDynVal rtn)
        {
            list.Clear();
            dic.Clear();
            rtn?.Dispose();
            rtn = null;
            dic.Clear();
            var spltList = dynList.Split(',', ';');
            if (spltList.Length == 0) return;
            var dynVals = new List<DynVal>();
            foreach (var l in spltList)
            {
                try
                {
                    var dv = ecu.GetDynValPar(l);
                    if (dv != null)
                    {
                        dynVals.Add(dv);
                        dic.Add(dv.Mnemonic, dv);
                        list.Add(new Tuple<string, string, string>(dv.Mnemonic, dv.DispText, dv.Unit));
                    }
                }
                catch (Exception e)
                {
                    DBG.LogEx(this, e);
                    throw new InvalidDataEntryException("E37: " + name + " Dyn List Failed");
                }

            }
            InitResList(list);
            rtn = new RtnDynVal(dynVals, false);
        }

        /// <summary>
        /// Both events are reset first: the default branch leaves stopTrigger signalled, which
        /// would otherwise cut short the first wait of the new run.
        /// </summary>
        private void RunFunc()
        {
            stopTrigger.Reset();
            stopDone.Reset();
            Stopped = false;
            new Thread(() =>
            {
                try
                {
                    RunFuncProc();
                }
                catch (Exception e)
                {
                    if (onOffCount != 0)              //when exception occurs the exception will call this function to null the device.
                    {
                        Act_OnOff(Actlist, false);
                    }
                    SetDataValue(idx, "failed", e.Message);
                    DBG.LogEx(this, e);
                    StatMsg = "Exception: " + e.Message;
                    UpdateState(2);
                    stopDone.Set();
                    Stopped = true;
                    IsLocked = false;
                }

            })
            { Name = "Proc" + name }.Start();
        }

        /// <summary>
        /// Each semicolon-separated entry reads "mnemonic,min,max"; for example "X,700,900" stores
        /// (700, 900, false), so that value counts as failing until its first reading. Unresolved
        /// mnemonics are skipped, and unparsable bounds throw, which is rethrown as
        /// InvalidDataEntryException.
        /// </summary>
        private void ParsePrecond(ECUVariant ecu, string[] l)
        {
            var dynVals = new List<DynVal>();
            var dynList = new List<Tuple<string, string, string, string, string>>();
            preCondRes.Clear();
            foreach (var item in l)
            {
                try
                {
                    var spltItem = item.Split(',');
                    var dv = ecu.GetDynValPar(spltItem[0]);
                    if (dv != null)
                    {
                        dynVals.Add(dv);
                        preCondRes.Add(dv.Mnemonic, new Edituple<float, float, bool>(float.Parse(spltItem[1]), float.Parse(spltItem[2]), false));
                        dynList.Add(new Tuple<string, string, string, string, string>(dv.Mnemonic, dv.DispText, dv.Unit, spltItem[1], spltItem[2]));
                    }
                }
                catch (Exception e)
                {
                    DBG.LogEx(this, e);
                    throw new InvalidDataEntryException("E38: SPCS Precond Failed");
                }
            }
            preCondList = dynList;
            InitPreCond(dynList);

            // The routine is always recreated, even when no entry resolved.
            if (rtnPreCondDynVal != null) rtnPreCondDynVal.Dispose();
            rtnPreCondDynVal = new RtnDynVal(dynVals, false);
        }
        /// <summary>
        /// Identification names are split on commas only, and unresolved names are skipped; the
        /// caller passes IdentList by ref, so list and IdentList are the same list.
        /// </summary>
        private void ParseIdent(ECUVariant ecu, string identList, ref Dictionary<string, DynVal> dic,
                       ref List<Tuple<string, string>> list, ref RtnDynVal rtn)
        {
            IdentList.Clear();
            dic.Clear();
            list.Clear();
            var spltList = identList.Split(',');
            var dynVals = new List<DynVal>();
            foreach (var l in spltList)
            {
                try
                {
                    var dv = ecu.GetDynValPar(l);
                    if (dv != null)
                    {
                        dynVals.Add(dv);
                        dic.Add(dv.Mnemonic, dv);
                        list.Add(new Tuple<string, string>(dv.Mnemonic, dv.DispText));
                    }
                }
                catch (Exception e)
                {
                    DBG.LogEx(this, e);
                    throw new InvalidDataEntryException("E37: " + name + " Dyn List Failed");
                }

            }

            InitIdent(list);
            rtn = new RtnDynVal(dynVals, false);
        }

        private void RunFuncProc()
        {
            bool diagSessionUsed = false;
            bool blnSKDllUsed = false;
            while (true)
            {
                // Every state step is paced by this wait, so with the 500 ms default the path
                // 1→2→21→99 takes about two seconds; a Stop call sets the event and ends the wait
                // early.
                stopTrigger.WaitOne(delay);
                switch (st)
                {
                    // Entered once per RunFunc, so each handler is attached once to routines that
                    // Init has freshly created.
                    case 0:
                        rtnIdent.Init(sess);
                        rtnIdent.Valchanged += (mne, v) => { UpdateIdent(mne, v); };

                        if (rtnPreCondDynVal != null)
                        {
                            rtnPreCondDynVal.Init(sess);
                            rtnPreCondDynVal.Valchanged += (mne, v) =>
                            {
                                float min = preCondRes[mne].Item1;
                                float max = preCondRes[mne].Item2;
                                bool parsed = float.TryParse(v, out float n);
                                // The bounds are inclusive: with min 700 and max 900, "900"
                                // passes, while "901" and "abc" fail; a failed parse also passes n
                                // as 0 to UpdatePreCond.
                                preCondRes[mne].Item3 = !parsed ? false : n > max ? false : n < min ? false : true;
                                UpdatePreCond(mne, n, preCondRes[mne]);
                            };
                        }
                        st = 1;
                        break;
                    // Polls the precondition and identification values once per iteration and
                    // stays in state 1 while any flag is false; an empty precondition set passes
                    // at once. After the preconditions pass, it reports state 2 on every iteration
                    // but moves on only once Started is set.
                    case 1:
                        if (Stopped) { st = 5; break; }
                        if (rtnPreCondDynVal == null)
                        {
                            st = 2;
                            UpdateState(st);
                        }
                        else
                        {
                            bool passed = true;
                            rtnPreCondDynVal.ExecSync(sess);
                            rtnIdent.ExecSync(sess);
                            foreach (var item in preCondRes)
                            {
                                if (!item.Value.Item3)
                                {
                                    StatMsg = "Precondtion not passed";
                                    UpdateState(st);
                                    passed = false;
                                    st = 1;
                                    break;
                                }
                            }
                            if (passed)
                            {
                                StatMsg = "Precondtion OK, waiting for Start";
                                UpdateState(2);

                                if (Started)
                                    st = 2;
                            }
                        }
                        break;
                    // diagSessParam must have exactly two colon-separated parts, so "A:B" becomes
                    // Service.Get(ecu, "A", "B"); any other shape throws into the thread's
                    // exception handler. Setting -1 ends the worker on the next iteration.
                    case 2:
                        if (!string.IsNullOrWhiteSpace(diagSessParam))
                        {
                            diagSessionUsed = true;
                            var splt = diagSessParam.Split(':');
                            if (splt.Length != 2) throw new InvalidDataEntryException("E265: DiagSession Service");
                            var rtnCode = new RtnGenSendRecv()
                            {
                                Param = new RoutineParam
                                {
                                    FF = sess.ECU.FF,
                                    Service = Service.Get(ecu, splt[0], splt[1])
                                }
                            };
                            if (!rtnCode.ExecSync(sess))
                            {
                                StatMsg = "DiagSession Err: " + rtnCode.Resp.Result;
                                st = -1;
                                UpdateState(st);
                                IsLocked = false;
                                break;
                            }
                        }
                        // The seed-key loader runs after the optional session; on failure its
                        // message becomes the status and the worker ends.
                        if (skDllParam != null)
                        {
                            blnSKDllUsed = true;
                            if (!SKDll.Execute(dr, out string msg, out ECUResponse r))
                            {
                                StatMsg = msg;
                                st = -1;
                                UpdateState(st);
                                break;
                            }
                        }
                        // The two flags set above are passed to every RtnActuator created in state
                        // 3.
                        st = 21;
                        break;

                    // If Started and Stopped are both set, the Stopped check runs second and sends
                    // the worker to state 5 instead of 99.
                    case 21:
                        if (Started)
                        {
                            st = 99;
                            UpdateState(st);
                            rtnDynVal.Init(sess);
                            rtnDynVal.Valchanged += (mne, v) =>
                            {
                                UpdateDynVal(mne, v);
                            };
                            IsLocked = true; // cannot be interrupted
                        }
                        if (Stopped) st = 5;
                        break;
                    // For each ParamList entry, act.time is rebuilt from scratch. With four
                    // entries: i=0 runs state 3 with [ActTime0]; i=1 switches its actuator on and
                    // reports "pump Turned ON", or fails the run; i=2 adds ActTime2 and switches
                    // on, advancing even on failure; i=3 runs state 3 with [ActTime3, DelayTime3];
                    // and i=4 moves to state 4.
                    case 99:
                        act.time.Clear();
                        if (i >= ParamList.Count)
                        {
                            st = 4;
                            i = 0;
                        }
                        else
                        {
                            act = ecu.GetActuator(ParamList[i].Item1);
                            // ActTime must have an entry at every index used here, otherwise
                            // ArgumentOutOfRangeException ends the run through the exception
                            // handler.
                            if (i == 0) { act.time.Add(ActTime[i]); }
                            if (i == 1)
                            {
                                if (Act_OnOff(ref act, true))
                                {
                                    SetDataValue(idx, "pump Turned ON", act.Result);
                                    st = 99;
                                    i++;
                                    idx++;
                                }
                                else
                                {
                                    st = -1;
                                    StatMsg = name + " Run failed: pump not turned ON";
                                    UpdateState(st);
                                }
                            }
                            else if (i == 2)
                            {
                                act.time.Add(ActTime[i]);
                                if (Act_OnOff(ref act, true)) SetDataValue(idx, "Inlet Valves Turned ON", act.Result);
                                st = 99;
                                i++;
                                idx++;
                            }
                            else
                            {
                                if (i != 0 && i != 1)
                                {
                                    act.time.Add(ActTime[i]);
                                    act.time.Add(DelayTime[i]);
                                }
                                StatMsg = "Test Running...";
                                UpdateState(99);
                                st = 3;
                            }
                        }
                        break;
                    case 3:
                        // A new routine is made for each entry and kept in the field so that Stop
                        // can interrupt it from another thread; its callback waits 100 ms before
                        // reporting act.Status and act.Result on row idx.
                        rtnActuator = new RtnActuator(dr, act, () => { Thread.Sleep(100); SetDataValue(idx, act.Status, act.Result); }) { IgnoreCommonDiagSession = diagSessionUsed, IgnoreCommonSKDLL = blnSKDllUsed, Retry = 3 };
                        if (!rtnActuator.ExecSyncEOL(sess))
                        {
                            st = -1;
                            StatMsg = name + " Run failed: " + NegResp.Translate(rtnActuator.Resp);
                            UpdateState(st);
                            break;
                        }
                        else if (Stopped)
                        {
                            // After a Stop, AllowStop chooses between switching off and reading
                            // results (state 4) or only reporting (state 5).
                            st = rtnActuator.AllowStop ? 4 : 5;
                        }
                        else
                        {
                            st = 99;
                            i++;
                            idx++;
                        }
                        break;
                    // Results are read only when switching off all Actlist actuators succeeds; a
                    // failed switch-off still goes on to state 5.
                    case 4:
                        if (Act_OnOff(Actlist, false))
                        {
                            if (rtnDynRes != null)
                            {
                                rtnDynRes.Init(sess);
                                rtnDynRes.Valchanged += (mne, v) => { UpdateResVal(mne, v); };
                                if (!rtnDynRes.ExecSync(sess))
                                {
                                    st = -1;
                                    StatMsg = name + " Results Read failed: " + NegResp.Translate(rtnDynRes.Resp);
                                    UpdateState(st);
                                    break;
                                }
                            }
                        }
                        st = 5;
                        break;

                    // The final message uses the current act, which is the last ParamList actuator
                    // processed.
                    case 5:
                        st = -1;
                        StatMsg = name + ": " + act.Status + ", " + act.Result;
                        UpdateState(st);
                        break;
                    // Handles -1 and any unlisted state: Stopped and stopDone release a blocked
                    // Stop, and the stopTrigger signal left here is cleared by RunFunc before the
                    // next run.
                    default:
                        stopTrigger.Set();
                        IsLocked = false;
                        Stopped = true;
                        stopDone.Set();
                        return;
                }
            }
        }

        public abstract View Content { get; }
        public abstract void UpdateIdent(string mne, string v);
        public abstract void UpdateDynVal(string mne, string v);
        public abstract void UpdateResVal(string mne, string v);
        /// <summary>
        /// Both lists return a new default View on every read.
        /// </summary>
        public View SubList => new View { ViewType = ViewType.Default };

        public View MainList => new View { ViewType = ViewType.Default };

        public abstract void UpdateTime(List<Tuple<string, string, string>> p);
        /// <summary>
        /// InitIdent gets (mnemonic, display text) pairs, and InitPreCond gets (mnemonic, text,
        /// unit, min, max) with the bounds as written in the parameter string.
        /// </summary>
        public abstract void InitIdent(List<Tuple<string, string>> p);
        public abstract void InitPreCond(List<Tuple<string, string, string, string, string>> p);
        /// <summary>
        /// Both receive (mnemonic, display text, unit) triples.
        /// </summary>
        public abstract void InitDynList(List<Tuple<string, string, string>> p);
        public abstract void InitResList(List<Tuple<string, string, string>> p);

        public abstract void InitDynResult(List<Tuple<string, string, string>> p);
        public abstract void InitParameter(List<Tuple<string, string, string>> p);
        /// <summary>
        /// Called once from Init after all lists are parsed, with preCondList, dynValsList and
        /// resultsList.
        /// </summary>
        public abstract void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> p, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList);
        public abstract void InitUI(string content, string imagePath, List<Tuple<string, string, string, string, string>> preCond, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList);
    }
}
