/*
 * Runs an evacuate-and-fill routine on the active ECU as a step state machine on its own worker
 * thread, and leaves all display work to a subclass through the abstract Init/Update methods. Init
 * reads the routine's view parameters, resolves two actuators and several lists of dynamic values,
 * sets up seed-key and adjustment support, then calls InitUI and starts the worker. The worker
 * moves through its steps: precondition polling, optional diagnostic session and seed-key, waiting
 * for Start, running the actuator, reading results, and writing the end-of-line value when the
 * actuator reports "Completed". HandleActivity and Stop are called from the UI side. They talk to
 * the worker through the Started and Stopped flags and two AutoResetEvents, and Stop blocks until
 * the worker signals that it has finished.
 */
using DorvoRia;
using MileRa.Activity;
using MileRa.DataModel;
using galvovik;
using System;
using System.Collections.Generic;
using System.Threading;

namespace MileRa.UIFlow
{
    public abstract class IViewEvacFill : IUIView
    {

        /// <summary>
        /// Set by HandleActivity (Act1 or Act3). Steps 1 and 21 only move on once this is true.
        /// </summary>
        private bool Started = false;
        /// <summary>
        /// Current step of RunFuncProc: 0, 1, 2, 21, 3, 4 or 5. Any other value, such as -1 after
        /// an end or a failure, makes the worker run its default branch and exit.
        /// </summary>
        private int st = -1;
        private Actuator act;
        private Actuator act2;
        private string adj_eol;
        /// <summary>
        /// stopTrigger cuts short the per-step wait when Stop is called. stopDone is set by the
        /// worker as it exits, which releases the thread blocked in Stop.
        /// </summary>
        private AutoResetEvent stopTrigger = new AutoResetEvent(false);
        private AutoResetEvent stopDone = new AutoResetEvent(false);
        private Dictionary<string, DynVal> ident = new Dictionary<string, DynVal>();
        private Dictionary<string, DynVal> dynVals = new Dictionary<string, DynVal>();
        private Dictionary<string, DynVal> results = new Dictionary<string, DynVal>();
        /// <summary>
        /// Maps each precondition mnemonic to its min, its max, and whether the last read value
        /// fell inside that inclusive range.
        /// </summary>
        private readonly Dictionary<string, Edituple<float,float,bool>> preCondRes = new Dictionary<string, Edituple<float,float,bool>>();
        private List<System.Tuple<string, string, string>> dynValsList = new List<System.Tuple<string, string, string>>();
        private List<System.Tuple<string, string>> IdentList = new List<System.Tuple<string, string>>();
        private List<System.Tuple<string, string, string, string>> ParamList = new List<System.Tuple<string, string, string, string>>();
        private List<System.Tuple<string, string, string>> resultsList = new List<System.Tuple<string, string, string>>();
        protected List<System.Tuple<string, string, string>> B4List;
        protected List<System.Tuple<string, string, string>> AfterList;
        protected List<System.Tuple<string, string, string>> CurList;
        private DataModel.Diagroot dr;
        private int delay;
        private cCommParam skDllParam;
        private DataModel.ECUVariant ecu;
        private SeedKeyLoader SKDll;
        private string name;
        private string diagSessParam;
        private DataModel.SplFnEvacFill_Param param;
        private DataModel.Adjustment adj;
        private RtnActuator rtnActuator;
        protected string StatMsg;
        private RtnDynVal rtnPreCondDynVal;
        private RtnDynVal rtnIdent;
        private RtnDynVal rtnDynVal;
        private RtnDynVal rtnDynRes;
        private bool Stopped = true;
        private List<Tuple<string, string, string, string, string>> preCondList;

        public event UIEventHandler UIEvent;
        public bool IsLocked { get; private set; }
        public View SubList
        {
            get
            {
                return new View() { ViewType = ViewType.Default };
            }
        }
        public View MainList
        {
            get
            {
                return new View() { ViewType = ViewType.Default };
            }
        }

        /// <summary>
        /// Act3 replaces the actuator's time list with Item2 of each supplied pair and then starts
        /// the test, the same as Act1.
        /// </summary>
        public void HandleActivity(UIEvent ev, object data)
        {
            switch (ev)
            {
                case MileRa.UIFlow.UIEvent.Act1:
                    Started = true;
                    break;
                case MileRa.UIFlow.UIEvent.Act2:
                    Stop();
                    break;
                case MileRa.UIFlow.UIEvent.Act3:
                    List<Tuple<string, string>> times = (List<Tuple<string, string>>)data;
                    act.time.Clear();
                    foreach (Tuple<string, string> t in times)
                    {
                        act.time.Add(t.Item2);
                    }
                    Started = true;
                    break;
            }
        }
        
        /// <summary>
        /// The order matters here: sess is assigned before ParseIdent because ParseIdent calls
        /// TestIdent, which reads identification values over that session straight away. The worker
        /// is only started after every list has been parsed and InitUI has run.
        /// </summary>
        public void Init(DataModel.Diagroot dr, object routine)
        {
            name = routine.ToString();
            this.dr = dr;

            ecu = this.dr.ActiveECU.GetECU();
            cSplFunc func = ecu.GetSplFunc(routine.ToString());

            param = new SplFnEvacFill_Param(func.ViewParam);

            // If Delay is not an integer, the worker waits 500 ms between steps.
            if (!int.TryParse(param.Delay, out delay))delay = 500;

            // Actuator must hold exactly two comma-separated names, for example "A,B". A value
            // such as "A" or "A,B,C" throws.
            string[] strActs = param.Actuator.Split(',');
            if (strActs.Length != 2) throw new InvalidDataEntryException("Actuator '" + param.Actuator + "' should be in the form act1,act2");
            act = ecu.GetActuator(strActs[0]);
            act2 = ecu.GetActuator(strActs[1]);
            if (act == null) throw new InvalidDataEntryException("Actuator '" + param.Actuator + "' not found");

            Started = false;
            Stopped = false;
            st = 0;
            sess = ECUSession.GetSession(dr.ActiveECU);
            ParsePrecond(ecu, param.PreCond.Split(';'));
            ParseIdent(ecu, param.Ident, ref ident, ref IdentList, ref rtnIdent);
            ParseParameter(ecu, param.Parameter.Split(';'));
            ParseDynList(ecu, param.DynVals, ref dynVals, ref dynValsList, ref rtnDynVal);
            adj_eol = param.Adjustment;
            // A seed-key DLL is loaded only when SKDll names a comm parameter. Otherwise
            // skDllParam stays null, and both write_eol and step 2 skip seed-key handling.
            skDllParam = string.IsNullOrWhiteSpace(param.SKDll) ? null : ecu.GetCommParam(param.SKDll);
            if(skDllParam != null)
            {
                SKDll = new SeedKeyLoader();
                SKDll.LoadDll(skDllParam);
            }
            diagSessParam = param.DiagSession;
            ParseDynList_Res(ecu, param.Result, ref results, ref resultsList, ref rtnDynRes);
            InitUI(5, 5, preCondList, dynValsList, resultsList); 
            RunFunc();
        }
        /// <summary>
        /// Unlocks via the seed-key DLL if one is configured, then writes val through the
        /// configured adjustment's write service, with val appended to its write parameters after a
        /// comma. Either failure throws, and the worker thread's catch turns that into a failed
        /// state.
        /// </summary>
        private void write_eol(byte val)
        {
            RtnGenSendRecv rtn = new RtnGenSendRecv()
            { Param = new RoutineParam() { FF = sess.ECU.FF } };

            if (skDllParam != null)
            {
                if (!SKDll.Execute(dr, out string Message, out galvovik.ECUResponse ecuResponse))
                {
                    throw new InvalidDataEntryException(" Test Completed, EOL_WRITE FAILED: " + Message);
                }
            }
            if (adj_eol != null)
            {
                adj = ecu.GetAdjustment(adj_eol);
                DataModel.Adjustment_Type1 adjparam = adj.GetRoutineParam();
                rtn.Param.Service = DataModel.Service.Get(ecu, adjparam.WriteSrvc, adjparam.WriteParam + "," + val.ToString());

                if (!rtn.ExecSync(sess))
                {
                    throw new InvalidDataEntryException(" Test Completed, EOL_WRITE FAILED");
                }
            }
        }

        /// <summary>
        /// Same parsing as ParseDynList, but the results go to InitDynResult, and the routine built
        /// here is read once in step 4 instead of being polled during the test.
        /// </summary>
        private void ParseDynList_Res(DataModel.ECUVariant ecu, string dynList, ref Dictionary<string, DynVal> dic, ref List<Tuple<string, string, string>> list, ref RtnDynVal rtn)
        {
            // Entries may be separated by commas or semicolons. Any entry for which GetDynValPar
            // returns null is silently left out.
            string[] strDynVals = dynList.Split(new char[] { ',', ';' });
            list.Clear();
            dic.Clear();
            // Disposes any routine left from an earlier parse before a new one is built from the
            // current list.
            rtn?.Dispose();
            rtn = null;

            if (strDynVals.Length == 0) return;

            List<DynVal> dynVals = new List<DynVal>();
            dic.Clear();
            foreach (string mnemodirdid in strDynVals)
            {
                try
                {
                    DynVal dyn;
                    dyn = ecu.GetDynValPar(mnemodirdid);
                    if (dyn != null)
                    {
                        dynVals.Add(dyn);
                        // A mnemonic listed twice makes Add throw, and the catch below reports
                        // that as the E37 list failure.
                        dic.Add(dyn.Mnemonic, dyn);
                        list.Add(new System.Tuple<string, string, string>(dyn.Mnemonic, dyn.DispText, dyn.Unit));
                    }
                }
                catch (Exception ex)
                {
                    DBG.LogEx(this, ex);
                    throw new InvalidDataEntryException("E37: " + name + " Dyn List Failed");
                }

            }
            InitDynResult(list);
            rtn = new RtnDynVal(dynVals, false);

        }

        /// <summary>
        /// Resolves each mnemonic to a DynVal and fills the lookup dictionary, the display list and
        /// a polling routine that step 3 runs after each actuator cycle. Any lookup exception
        /// aborts Init with E37.
        /// </summary>
        private void ParseDynList(DataModel.ECUVariant ecu, string dynList, ref Dictionary<string, DynVal> dic, ref List<Tuple<string, string, string>> list, ref RtnDynVal rtn)
        {
            string[] strDynVals = dynList.Split(new char[] { ',', ';' });
            list.Clear();
            dic.Clear();
            rtn?.Dispose();
            rtn = null;

            if (strDynVals.Length == 0) return;

            List<DynVal> dynVals = new List<DynVal>();
            dic.Clear();
            foreach (string mnemodirdid in strDynVals)
            {
                try
                {
                    DynVal dyn;
                    dyn = ecu.GetDynValPar(mnemodirdid);
                    if (dyn != null)
                    {
                        dynVals.Add(dyn);
                        dic.Add(dyn.Mnemonic, dyn);
                        list.Add(new System.Tuple<string, string, string>(dyn.Mnemonic, dyn.DispText, dyn.Unit));
                    }
                }
                catch (Exception ex)
                {
                    DBG.LogEx(this, ex);
                    throw new InvalidDataEntryException("E37: " + name + " Dyn List Failed");
                }

            }
            // The ref list is the dynValsList field itself, so this keeps the field pointing at
            // the list that was just filled.
            dynValsList = list;
            InitDynList(list);
            rtn = new RtnDynVal(dynVals, false);
        }

        /// <summary>
        /// The events are reset and Stopped is cleared before the thread starts, so an earlier Stop
        /// signal cannot end the new run at once.
        /// </summary>
        private void RunFunc()
        {
            stopTrigger.Reset();
            stopDone.Reset();
            Stopped = false;
            new Thread(new ThreadStart(() => {
                try
                {
                    RunFuncProc();
                }
                catch (Exception ex)
                {
                    DBG.LogEx(this, ex);
                    StatMsg = "Exception: " + ex.Message;
                    UpdateState(-1);
                    stopDone.Set();
                    Stopped = true;
                    IsLocked = false;
                }
            }
            ))
            { Name = "Proc" + name }.Start();

        }
       
        private CommSession sess;
        /// <summary>
        /// Each ';'-separated entry must be "mnemonic,min,max". A missing field or a non-numeric
        /// bound throws E38, and unknown mnemonics are skipped. Every condition starts as not
        /// passed until step 1 reads it.
        /// </summary>
        private void ParsePrecond(DataModel.ECUVariant ecu, string[] l)
        {
            List<DynVal> dynVals = new List<DynVal>();
            List<Tuple<string, string, string,string,string>> list = new List<Tuple<string, string, string, string, string>>();
            preCondRes.Clear();
            foreach (string v in l)
            {
                try
                {
                    string[] strKV = v.Split(',');
                    DynVal dyn;
                    dyn = ecu.GetDynValPar(strKV[0]);
                    if (dyn != null)
                    {
                        dynVals.Add(dyn);
                        preCondRes.Add(dyn.Mnemonic, new Edituple<float, float, bool>(float.Parse(strKV[1]), float.Parse(strKV[2]), false));      
                        list.Add(new System.Tuple<string, string, string, string, string>(dyn.Mnemonic, dyn.DispText, dyn.Unit, strKV[1], strKV[2]));
                    }
                }
                catch (Exception ex)
                {
                    DBG.LogEx(this, ex);
                    throw new InvalidDataEntryException("E38: SPCS Precond Failed");
                }
            }
            preCondList = list;
            InitPreCond(list); 
            // Any earlier precondition routine is disposed before it is replaced.
            if(rtnPreCondDynVal != null)rtnPreCondDynVal.Dispose();
            rtnPreCondDynVal = new RtnDynVal(dynVals, false);
        }

        /// <summary>
        /// Identification values are resolved, shown through InitIdent, and read once at once by
        /// TestIdent, so they appear before the test starts.
        /// </summary>
        private void ParseIdent(DataModel.ECUVariant ecu, string identList, ref Dictionary<string, DynVal> dic, ref List<System.Tuple<string, string>> list, ref RtnDynVal rtn)
        {
            IdentList.Clear();
            dic.Clear();
            list.Clear(); 
            string[] strIdent = identList.Split(',');
            List<DynVal> dynVals = new List<DynVal>();
            foreach (string mnemodirdid in strIdent)
            {
                try
                {
                    DynVal dyn;
                    dyn = ecu.GetDynValPar(mnemodirdid);
                    if (dyn != null)
                    {
                        dynVals.Add(dyn);
                        dic.Add(dyn.Mnemonic, dyn);
                        list.Add(new System.Tuple<string, string>(dyn.Mnemonic, dyn.DispText));
                    }
                }
                catch (Exception ex)
                {
                    DBG.LogEx(this, ex);
                    throw new InvalidDataEntryException("E37: " + name + " Dyn List Failed");
                }

            }
            InitIdent(list);
            rtn = new RtnDynVal(dynVals, false);
            TestIdent();

        }

        /// <summary>
        /// Each non-empty ';'-separated entry needs at least three comma fields, and each becomes a
        /// row headed "Evac &amp; Fill Test". Fewer fields throw E37.
        /// </summary>
        private void ParseParameter(DataModel.ECUVariant ecu, string[] l)
        {
            ParamList.Clear();
            foreach (string v in l)
            {
                try
                {
                    if(v != "")
                    {
                        string[] strKV = v.Split(',');
                        ParamList.Add(new System.Tuple<string, string, string, string>("Evac & Fill Test", strKV[0].ToString(), strKV[1].ToString(), strKV[2].ToString()));
                    }

                }
                catch (Exception ex)
                {
                    DBG.LogEx(this, ex);
                    throw new InvalidDataEntryException("E37: " + name + " Parameter List Failed");
                }

            }
            InitParameter(ParamList); 
        }
        public void Reload()
        {
        }

        /// <summary>
        /// Does nothing if the run has already stopped. Otherwise it signals the worker, asks a
        /// running actuator to stop, and blocks until the worker exits before it disposes the
        /// polling routines. Calling it from the worker thread itself would wait on its own signal.
        /// </summary>
        public void Stop()
        {
            if (Stopped) return;
            Stopped = true;
            stopTrigger.Set();
            if (rtnActuator != null) rtnActuator.Stop();
            StatMsg = "User Aborted";
            stopDone.WaitOne();
            if (rtnActuator != null) rtnActuator.Dispose();
            if (rtnDynVal != null) rtnDynVal.Dispose();
            if (rtnPreCondDynVal != null) rtnPreCondDynVal.Dispose();
        }

        /// <summary>
        /// Runs from Init on the caller's thread, and each value read is passed to UpdateIdent.
        /// </summary>
        private void TestIdent()
        {
            rtnIdent.Init(sess);
            rtnIdent.Valchanged += (string mne, string v) =>
            {
                UpdateIdent(mne, v);
            };
            rtnIdent.ExecSync(sess);
        }

        private void RunFuncProc()
        {
            bool runDiagSess = false;
            bool runSKDLL = false;

            // Each pass waits up to delay ms, or less once stopTrigger is set, then runs one step.
            // A step that sets st = -1 and breaks is finished off by the default branch on the
            // next pass.
            while (true)
            {
                stopTrigger.WaitOne(delay);
                switch (st)
                {
                    case 0:
                        // Wires up the routines that later steps poll. Results of the precondition
                        // reads update preCondRes through the handler below.
                        rtnIdent.Init(sess);
                        rtnIdent.Valchanged += (string mne, string v) => { UpdateIdent(mne, v); };
                        
                        if (rtnPreCondDynVal != null)
                        {
                            rtnPreCondDynVal.Init(sess);
                            rtnPreCondDynVal.Valchanged += (string mne, string v) =>
                            {
                                float min = preCondRes[mne].Item1;
                                float max = preCondRes[mne].Item2;
                                float n;
                                // A value passes only if it parses and min <= n <= max. For
                                // example, with min 10 and max 20, "15" passes, while "25" or
                                // "abc" fails, and "abc" is reported with n = 0.
                                preCondRes[mne].Item3 = (float.TryParse(v, out n) ? (n > max) ? false : (n < min) ? false : true : false);
                                UpdatePreCond(mne, n, preCondRes[mne]);
                            };
                        }
                        st = 1;//goto next step
                        break;

                    // This step repeats every delay ms until all preconditions pass and Start has
                    // been pressed. Stopping here skips to step 5.
                    case 1: //check pre-cond
                        if (Stopped) { st = 5; break; }//goto step 5
                        if (rtnPreCondDynVal == null) { st = 2; UpdateState(st); break; }//goto step 2
                        {
                            bool prepassed = true;
                            rtnPreCondDynVal.ExecSync(sess);
                            // The first failed condition sets the message and ends the check for
                            // this pass, and the step stays at 1.
                            foreach (KeyValuePair<string, Edituple<float, float, bool>> kv in preCondRes)
                            {
                                if (!kv.Value.Item3)
                                {
                                    StatMsg = "Precondtion not passed";
                                    UpdateState(st);
                                    prepassed = false;
                                    st = 1;
                                    break;//break foreach loop
                                }
                            }
                            if (prepassed)
                            {
                                StatMsg = "Precondtion OK, waiting for Start";
                                UpdateState(2);
                                if (Started) st = 2;//goto step 2
                            }
                        }
                        break;

                    // Opens the diagnostic session and runs the seed-key DLL once before the test.
                    // The flags it sets let the actuator routine skip doing the same work again.
                    case 2: //common setup
                        if (!string.IsNullOrWhiteSpace(diagSessParam))
                        {
                            runDiagSess = true;
                            // diagSessParam must be "service:param", with exactly one colon.
                            string[] diagcol = diagSessParam.Split(':');
                            if (diagcol.Length != 2) throw new InvalidDataEntryException("E265: DiagSession Service");
                            RtnGenSendRecv rtn = new RtnGenSendRecv() { Param = new RoutineParam() { FF = sess.ECU.FF, Service = DataModel.Service.Get(ecu, diagcol[0], diagcol[1]) } };

                            if (!rtn.ExecSync(sess))
                            {
                                StatMsg = "DiagSession Err: " + rtn.Resp.Result;
                                st = -1; UpdateState(st);
                                IsLocked = false;
                                // This break leaves the switch only, so the next pass of the loop
                                // reaches the default branch and ends the worker.
                                break;
                            }
                        }
                        skDllParam = string.IsNullOrWhiteSpace(param.SKDll) ? null : ecu.GetCommParam(param.SKDll);
                        if (skDllParam != null)
                        {
                            runSKDLL = true;
                            if (!SKDll.Execute(dr, out string reason, out ECUResponse ecuResponse))
                            {
                                StatMsg = reason;
                                st = -1; UpdateState(st);
                                break;
                            }
                        }
                      
                        st = 21;
                        break;

                    // Waits for Start, then wires the live-value routine and locks the view for
                    // the test. A stop before Start ends via step 5.
                    case 21:
                        if (Started)
                        {
                            st = 3;//goto step 3

                            StatMsg = "Test Running...";
                            UpdateState(st);
                            rtnDynVal.Init(sess);
                            rtnDynVal.Valchanged += (string mne, string v) => { UpdateDynVal(mne, v); };
                            IsLocked = true;
                        }
                        if (Stopped) st = 5;//goto step 5
                        break;

                    case 3: //main test
                        // Each actuator callback waits 100 ms and then reads the live values, so
                        // the display follows the actuator while it runs. The routine is kept in a
                        // field so that Stop can interrupt it.
                        rtnActuator = new RtnActuator(dr, act, act2, () => 
                        {
                            System.Threading.Thread.Sleep(100);
                            rtnDynVal.ExecSync(sess);
                        })
                        { IgnoreCommonDiagSession = runDiagSess, IgnoreCommonSKDLL = runSKDLL, Retry = 3 };
                        if (!rtnActuator.ExecSync2(sess))
                        {
                            st = -1;
                            StatMsg = name + " Run failed: " + NegResp.Translate(rtnActuator.Resp);
                            UpdateState(st);
                        }
                        else
                        {
                            // After a stop the results are read only if the actuator allows it. A
                            // run that is not stopped always goes on to reading results.
                            if (Stopped) st = rtnActuator.AllowStop ? 4 : 5; else st = 4;//goto step 4 or 5
                        }
                        break;

                    case 4: //Read Result
                        // Reading results is skipped when no routine was built. A failed read ends
                        // with state -1 and does not write the end-of-line value.
                        if (rtnDynRes != null)
                        {
                            rtnDynRes.Init(sess);
                            rtnDynRes.Valchanged += (string mne, string v) =>
                            {
                                UpdateResVal(mne, v);
                            };
                           
                            if (!rtnDynRes.ExecSync(sess))
                            {
                                st = -1;
                                StatMsg = name + " Results Read failed: " + NegResp.Translate(rtnDynRes.Resp);
                                UpdateState(st);
                                break;
                            }
                        }
                        st = 5;//goto step 5
                        break;

                    // st is set to -1 first, so the loop ends on its next pass even if write_eol
                    // throws here. The end-of-line value is written only when the actuator status
                    // is exactly "Completed".
                    case 5: //ending
                        st = -1;
                        StatMsg = name + ": " + act.Status + ", " + act.Result;
                        if (act.Status == "Completed")
                        {
                            write_eol(170);
                        }
                        UpdateState(st);
                        break;

                    // Reached for st = -1 or any unknown step. It unlocks the view, marks the run
                    // as stopped and releases any Stop call waiting on stopDone.
                    default: //stop
                        stopTrigger.Set();
                        IsLocked = false;
                        Stopped = true;
                        stopDone.Set();
                        return;
                }
            }
        }

        

        /// <summary>
        /// Called from the worker thread with the step number, or -1 when the run ends or fails.
        /// StatMsg holds the text to show.
        /// </summary>
        protected abstract void UpdateState(int st);

        public abstract void UpdatePreCond(string mne, float v, Edituple<float, float, bool> edituple);

        public abstract void UpdateIdent(string mne, string v);

        public abstract void UpdateDynVal(string mne, string v);

        public abstract void UpdateResVal(string mne, string v);

        public abstract void UpdateTime(List<Tuple<string, string, string>> p);

        public abstract void InitIdent(List<Tuple<string, string>> p);

        public abstract void InitPreCond(List<Tuple<string, string, string, string, string>> p);

        public abstract void InitDynList(List<Tuple<string, string, string>> p);

        public abstract void InitDynResult(List<Tuple<string, string, string>> p);

        public abstract void InitParameter(List<Tuple<string, string, string, string>> p);

        /// <summary>
        /// Receives the precondition, live-value and result lists after all parsing in Init, just
        /// before the worker starts.
        /// </summary>
        public abstract void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> p, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList);

        public abstract View Content { get; }
    }
}
