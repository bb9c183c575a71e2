/*
 * Runs an actuator test against the active ECU from a view. Init reads the special function's view
 * parameters, builds polling routines for pre-conditions, identification, dynamic values and
 * results, passes their lists to the concrete view's abstract Init* methods, and then starts a
 * worker thread. That thread runs RunFuncProc, a state machine held in st that steps once per
 * delay milliseconds, or sooner when stopTrigger is set. It reports through UpdateState,
 * SetDataValue and the Update* callbacks. HandleActivity, Stop and Stop2 are called from the UI
 * side and steer the worker by writing Started, Stopped and st, with stopTrigger and stopDone as
 * the handshake between the two threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DorvoRia;
using galvovik;
using MileRa.DataModel;
using MileRa.Activity;

namespace MileRa.UIFlow
{
    /// <summary>
    /// Concrete views implement the abstract Init* and Update* members; UpdateState and
    /// SetDataValue are called on the worker thread, not on the caller of Init.
    /// </summary>
    public abstract class IViewRepairBleeding: IUIView
    {
        /// <summary>
        /// Set by the Act1 and Act3 events and reset only in Init; the worker waits on it in states
        /// 1 and 21 before running the actuator.
        /// </summary>
        Boolean Started = false;
        /// <summary>
        /// Abort flag shared with the worker: Stop and Stop2 set it, and the worker reacts in
        /// states 1, 3 and 21.
        /// </summary>
        Boolean Stopped = true;

        /// <summary>
        /// Set to 1 by the Act3 event when the mnemonic is not yet in curr_act, which tells it to
        /// add the mnemonic.
        /// </summary>
        public int isNewAct = 0;
        public string act_mnemonic;

        public System.Collections.Generic.List<Byte> bytes = new List<byte>();

        public int i = 1;
        public int idx = 0;
        public int res = 0;
        public string[] actData;
        /// <summary>
        /// Distinct actuator mnemonics started through Act3 whose run has not failed or been
        /// stopped; once it holds four entries, states 4, 5 and -1 read results, write EOL and end
        /// the worker.
        /// </summary>
        private List<string> curr_act = new List<string>();
        /// <summary>
        /// Adjustment mnemonic used by write_eol; when it is null, the EOL write service is
        /// skipped.
        /// </summary>
        private String adj_eol;
        private Adjustment adj;
        private Actuator act;
        private CommSession sess;
        protected List<Tuple<string, string, string>> B4List;
        protected List<Tuple<string, string, string>> AfterList;
        protected List<Tuple<string, string, string>> CurList;

        /// <summary>
        /// Worker state: 0 sets up polling, 1 checks pre-conditions, 2 and 21 prepare and wait, 3
        /// runs the actuator, 4 and 5 finish, 100 idles, 9 exits, -1 reports and then idles or
        /// exits.
        /// </summary>
        private int st = -1;
        /// <summary>
        /// The worker's WaitOne(delay) on this event returns early when it is set, so setting it
        /// makes the next state run without the usual pause.
        /// </summary>
        private AutoResetEvent stopTrigger = new AutoResetEvent(false);
        /// <summary>
        /// Signalled by the worker when it reaches an idle or end state, which releases Stop and
        /// Stop2 from their wait.
        /// </summary>
        private AutoResetEvent stopDone = new AutoResetEvent(false);

        private Diagroot dr;
        /// <summary>
        /// Poll interval in milliseconds for the worker loop; Init falls back to 100 when the
        /// configured Delay is not an integer.
        /// </summary>
        private int delay;

        /// <summary>
        /// Null when no SKDll is configured; when non-null, SKDll is loaded and runs in state 2 and
        /// in write_eol.
        /// </summary>
        private cCommParam skDllParam;
        private ECUVariant ecu;
        private SeedKeyLoader SKDll;

        private String name;


        private String diagSessParam;

        public abstract void SetDataValue(int idx, string status, string result);

        private Dictionary<string, DynVal> ident = new Dictionary<string, DynVal>();
        private Dictionary<string, DynVal> dynVals = new Dictionary<string, DynVal>();
        private Dictionary<string, DynVal> results = new Dictionary<string, DynVal>();

        /// <summary>
        /// Maps each pre-condition mnemonic to (min, max, pass); the worker updates the pass flag
        /// as new values arrive and checks it in state 1.
        /// </summary>
        private Dictionary<string, Edituple<float, float, bool>> preCondRes = new Dictionary<string, Edituple<float, float, bool>>();

        private List<Tuple<string, string, string>> dynValsList = new List<Tuple<string, string, string>>();
        private List<Tuple<string, string>> IdentList = new List<Tuple<string, string>>();
        private List<Tuple<string, string, string, string>> ParamList = new List<Tuple<string, string, string, string>>();
        private List<Tuple<string, string, string>> resultsList = new List<Tuple<string, string, string>>();

        public abstract View Content { get; }
        public abstract event UIEventHandler UIEvent;

        public View SubList { get { return new View() { ViewType = ViewType.Default }; } }
        public View MainList { get { return new View() { ViewType = ViewType.Default }; } }

        protected abstract void UpdateState(int st);

        /// <summary>
        /// True from the moment the test starts running in state 21; cleared by the idle, end and
        /// error paths.
        /// </summary>
        public bool IsLocked { get; private set; }

        public abstract void UpdatePreCond(string mne, float v, Edituple<float, float, bool> edituple);
        public abstract void UpdateIdent(string mne, string v);
        public abstract void UpdateDynVal(string mne, string v);
        public abstract void UpdateResVal(string mne, string v);
        public abstract void UpdateTime(List<Tuple<string, string, string>> p);
        public abstract void InitIdent(List<Tuple<string, string>> p);
        public abstract void InitDynResult(List<Tuple<string, string, string>> p);
        public abstract void InitPreCond(List<Tuple<string, string, string, string, string>> p);
        public abstract void InitDynList(List<Tuple<string, string, string>> p);
        public abstract void InitParameter(List<Tuple<string, string, string, string>> p);
        public abstract void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> p, List<Tuple<string, string, string>> dynVals,
            List<Tuple<string, string, string>> resList);

        /// <summary>
        /// Entry point for UI events. Act1 only lets a pending start go ahead. Act2 aborts without
        /// ending the worker. Act3 selects an actuator and restarts the sequence at state 2.
        /// </summary>
        public void HandleActivity(UIEvent ev, object data)
        {
            switch (ev)
            {
                case MileRa.UIFlow.UIEvent.Act1:
                    Started = true;
                    break;
                case MileRa.UIFlow.UIEvent.Act2:
                    Stop2();
                    break;
                case MileRa.UIFlow.UIEvent.Act3:
                    // Act3 data is "mnemonic,index". For example, "B,3" selects actuator B and
                    // result row 3.
                    actData = data.ToString().Split(',');
                    act_mnemonic = actData[0];
                    // The foreach sets isNewAct to 1 for every entry and drops it back to 0 on a
                    // match. With curr_act ["A"], "B" ends at 1 and is added, while "A" ends at 0
                    // and is not added again.
                    if (curr_act.Count == 0)
                    {
                        curr_act.Add(actData[0]);
                        act.Result = null;
                        isNewAct = 0;
                    }
                    else
                    {
                        foreach (var f in curr_act)
                        {
                            isNewAct = 1;
                            if (f == actData[0])
                            {
                                isNewAct = 0;
                                break;
                            }
                        }
                    }
                    if (isNewAct != 0)
                    {
                        curr_act.Add(actData[0]);
                    }

                    // Convert.ToInt16 throws when the second field is missing or not numeric, so
                    // the data must carry both fields.
                    idx = Convert.ToInt16(actData[1]);

                    // Replaces the actuator chosen in Init; ecu must already be set, so Init has
                    // to run before any Act3 event.
                    act = ecu.GetActuator(act_mnemonic);
                    act.Result = null;

                    Started = true;
                    Stopped = false;
                    // Writing st here makes the worker jump straight to the diag session and
                    // seed-key step, skipping the pre-condition loop.
                    st = 2;

                    break;
            }
        }

        /// <summary>
        /// Loads the configuration in a fixed order: the parsers fill the lists and routines that
        /// InitUI and the worker use, and RunFunc goes last so the thread starts with all of them
        /// in place. Throws when the configured actuator does not exist.
        /// </summary>
        public void Init(Diagroot dr, object routine)
        {
            this.name = routine.ToString();
            this.dr = dr;
            ecu = dr.ActiveECU.GetECU();
            isNewAct = 0;
            cSplFunc func = ecu.GetSplFunc(routine.ToString());
            SplFnEvacFill_Param viewParam = new SplFnEvacFill_Param(func.ViewParam);

            // TryParse leaves delay at 0 on failure, so the fallback assignment is needed. For
            // example, "abc" gives 100 ms and "250" gives 250 ms.
            if (!int.TryParse(viewParam.Delay, out delay)) delay = 100;

            act = ecu.GetActuator(viewParam.Actuator);
            if (act == null) throw new DorvoRia.InvalidDataEntryException("Actuator '" + viewParam.Actuator + "' not found");

            Started = false;
            Stopped = false;
            st = 0;

            sess = ECUSession.GetSession(dr.ActiveECU);

            //precon
            ParsePrecond(ecu, viewParam.PreCond.Split(';'));
            // The routine fields are passed by ref so each parser can dispose the old routine and
            // store the new one in the field.
            ParseIdent(ecu, viewParam.Ident, ref ident, ref IdentList, ref rtnIdent);
            ParseDynList_Res(ecu, viewParam.Result, ref results, ref resultsList, ref rtnDynRes);
            ParseParameter(ecu, viewParam.Parameter.Split(';'));
            ParseDynList(ecu, viewParam.DynVals, ref dynVals, ref dynValsList, ref rtnDynVal);
            adj_eol = viewParam.Adjustment;

            // A blank SKDll entry leaves skDllParam null, which turns off seed-key handling both
            // here and in the worker.
            skDllParam = string.IsNullOrWhiteSpace(viewParam.SKDll) ? null : ecu.GetCommParam(viewParam.SKDll);

            if (skDllParam != null)
            {
                SKDll = new SeedKeyLoader();
                SKDll.LoadDll(skDllParam);
            }


            diagSessParam = viewParam.DiagSession;

            InitUI(5, 5, preCondList, dynValsList, resultsList);

            RunFunc();
        }
      
        /// <summary>
        /// Splits the result mnemonics on ',' or ';', looks each one up on the ECU and skips
        /// unknown ones. It refills dic and list, reports the list through InitDynResult and
        /// replaces rtn with a new polling routine over the values found.
        /// </summary>
        private void ParseDynList_Res(ECUVariant ecu, string dynList, ref Dictionary<string,DynVal> dic, ref List<Tuple<string,string,string>> list, ref RtnDynVal rtn)
        {
            string[] mnes = dynList.Split(',',';');

            list.Clear();
            dic.Clear();
            if (rtn != null) rtn.Dispose();
            rtn = null;
            if (mnes.Length == 0) return;

            List<DynVal> tmpSeryDynVal = new List<DynVal>();
            dic.Clear();

            foreach (string dynMne in mnes)
            {
                try
                {
                    DynVal dynVal = ecu.GetDynValPar(dynMne);
                    if (dynVal != null)
                    {

                        tmpSeryDynVal.Add(dynVal);
                        // Dictionary.Add throws on a repeated mnemonic; the catch below turns that
                        // into the E37 exception.
                        dic.Add(dynVal.Mnemonic, dynVal);
                        list.Add(new Tuple<string, string, string>(dynVal.Mnemonic, dynVal.DispText, dynVal.Unit));
                    }
                }
                catch (Exception ex)
                {
                    DBG.LogEx(this, ex);
                    throw new DorvoRia.InvalidDataEntryException("E37: " + name + " Dyn List Failed");
                }
            }

            InitDynResult(list);
            rtn = new RtnDynVal(tmpSeryDynVal, false);
        }

        /// <summary>
        /// Same lookup as ParseDynList_Res, but reports through InitDynList and also stores the
        /// list in dynValsList.
        /// </summary>
        private void ParseDynList(ECUVariant ecu, string dynList, ref Dictionary<string, DynVal> dic, ref List<Tuple<string, string, string>> list, ref RtnDynVal rtn)
        {
            string[] mnes = dynList.Split(',', ';');

            list.Clear();
            dic.Clear();
            if (rtn != null) rtn.Dispose();
            rtn = null;
            if (mnes.Length == 0) return;

            List<DynVal> tmpSeryDynVal = new List<DynVal>();
            dic.Clear();

            foreach (string dynMne in mnes)
            {
                try
                {
                    DynVal dynVal = ecu.GetDynValPar(dynMne);
                    if (dynVal != null)
                    {

                        tmpSeryDynVal.Add(dynVal);
                        dic.Add(dynVal.Mnemonic, dynVal);
                        list.Add(new Tuple<string, string, string>(dynVal.Mnemonic, dynVal.DispText, dynVal.Unit));
                    }
                }
                catch (Exception ex)
                {
                    DBG.LogEx(this, ex);
                    throw new DorvoRia.InvalidDataEntryException("E37: " + name + " Dyn List Failed");
                }
            }

            // list is the same object as dynValsList when called from Init, so this assignment
            // only matters for other callers.
            dynValsList = list;
            InitDynList(list);

            rtn = new RtnDynVal(tmpSeryDynVal, false);
        }


        /// <summary>
        /// Starts the worker thread on a clean handshake: both events are reset and Stopped is
        /// cleared first, so an earlier stop cannot end the new run at once.
        /// </summary>
        private void RunFunc()
        {
            stopTrigger.Reset();
            stopDone.Reset();
            Stopped = false;
            new Thread(new ThreadStart(() =>
            {
                try
                {
                    RunFuncProc();
                }
                catch (Exception ex)
                {
                    // On an uncaught worker exception, this marks the current row as failed,
                    // releases any waiting Stop call and sets st to 100.
                    SetDataValue(idx, "failed", ex.Message);
                    DBG.LogEx(this, ex);
                    StatMsg = "Exception: " + ex.Message;
                    UpdateState(2);
                    stopDone.Set();
                    Stopped = true;
                    IsLocked = false;
                    st = 100;
                    // Starts a fresh worker that idles in state 100 until the next Act3 event.
                    // RunFunc clears the Stopped flag set just above.
                    RunFunc();
                }
            }))
            { Name = "Proc" + name }.Start();
            
        }

        RtnActuator rtnActuator;
        protected string StatMsg;
        private RtnDynVal rtnPreCondDynVal;
        private RtnDynVal rtnIdent;
        private RtnDynVal rtnDynVal;
        private RtnDynVal rtnDynRes;

        List<Tuple<string, string, string, string, string>> preCondList = new List<Tuple<string, string, string, string, string>>();
        private RtnDynVal rtnMDP;

        /// <summary>
        /// Each ';'-separated entry is "mnemonic,min,max". Unknown mnemonics are skipped, while
        /// missing or non-numeric bounds throw E38. The method always creates a new pre-condition
        /// routine, even when no entry matched.
        /// </summary>
        private void ParsePrecond(ECUVariant ecu, string[] l)
        {
            List<DynVal> preconlist = new List<DynVal>();

            // This local list is built fully and then copied into the field of the same name, so
            // InitPreCond and InitUI get the finished list.
            List<Tuple<string, string, string, string, string>> preCondList = new List<Tuple<string, string, string, string, string>>();
            preCondRes.Clear();
            foreach (string precon in l)
            {
                try
                {
                    string[] s1 = precon.Split(',');
                    DynVal dynVal = ecu.GetDynValPar(s1[0]);
                    if (dynVal != null)
                    {

                        preconlist.Add(dynVal);
                        // Each check starts as failed until the first value is read and found
                        // within bounds.
                        preCondRes.Add(dynVal.Mnemonic, new Edituple<float, float, bool>(float.Parse(s1[1]), float.Parse(s1[2]), false));
                        preCondList.Add(new Tuple<string, string, string, string, string>(dynVal.Mnemonic, dynVal.DispText, dynVal.Unit, s1[1], s1[2]));
                    }
                }
                catch (Exception ex)
                {
                    DBG.LogEx(this, ex);
                    throw new DorvoRia.InvalidDataEntryException("E38: SPCS Precond Failed");
                }
            }

            this.preCondList = preCondList;
            InitPreCond(preCondList);
            if (rtnPreCondDynVal != null) rtnPreCondDynVal.Dispose();
            rtnPreCondDynVal = new RtnDynVal(preconlist, false);

        }

        /// <summary>
        /// Splits the ident mnemonics on ',' only, skips unknown ones and reports (mnemonic, text)
        /// pairs through InitIdent before replacing the ident routine.
        /// </summary>
        private void ParseIdent(ECUVariant ecu, string identList, ref Dictionary<string, DynVal> dic, ref List<Tuple<string, string>> list, ref RtnDynVal rtn)
        {
            string[] mnes = identList.Split(',');
            list.Clear();
            dic.Clear();

            if (rtn != null) rtn.Dispose();
            rtn = null;

            List<DynVal> identdynvalList = new List<DynVal>();
            foreach (String identName in mnes)
            {
                try
                {
                    DynVal dynval = ecu.GetDynValPar(identName);
                    if (dynval != null)
                    {
                        identdynvalList.Add(dynval);
                        dic.Add(dynval.Mnemonic, dynval);
                        list.Add(new Tuple<string, string>(dynval.Mnemonic, dynval.DispText));
                    }
                }
                catch (Exception ex)
                {
                    DBG.LogEx(this, ex);
                    throw new DorvoRia.InvalidDataEntryException("E37: " + name + " Dyn List Failed");
                }
            }

            InitIdent(list);
            rtn = new RtnDynVal(identdynvalList, false);
        }
        /// <summary>
        /// Each ';'-separated entry must have at least four ','-separated fields. Empty entries,
        /// such as the one after a trailing ';', are skipped, and fewer fields throw E37.
        /// </summary>
        private void ParseParameter(ECUVariant ecu, string[] l)
        {
            ParamList.Clear();

            foreach (string s in l)
            {
                try
                {
                    if (s != "")
                    {
                        string[] parameter = s.Split(',');
                        ParamList.Add(new Tuple<string, string, string, string>(parameter[0].ToString(), parameter[1].ToString(), parameter[2].ToString(), parameter[3].ToString()));
                    }
                }
                catch (Exception ex)
                {
                    DBG.LogEx(this, ex);
                    throw new DorvoRia.InvalidDataEntryException("E37: " + name + " Parameter List Failed");
                }
            }
            InitParameter(ParamList);

        }

        /// <summary>
        /// Writes the EOL value by first running the seed-key step, if configured, and then sending
        /// the adjustment's write service. Any failure throws, and the worker's catch in RunFunc
        /// handles it.
        /// </summary>
        private void write_eol(byte val)
        {
            RtnGenSendRecv rtnEOL = new RtnGenSendRecv()
            {
                Param = new RoutineParam()
                {
                    FF = sess.ECU.FF
                }
            };

            string reason;
            ECUResponse badResp;
            // When skDllParam is null, the && short-circuits, so SKDll is never touched.
            if (skDllParam != null && !SKDll.Execute(dr, out reason, out badResp))
            {
                throw new DorvoRia.InvalidDataEntryException(" Test Completed, EOL_WRITE FAILED: " + reason);
            }


            if (adj_eol != null)
            {
                adj = ecu.GetAdjustment(adj_eol);
                Adjustment_Type1 eol_param = adj.GetRoutineParam();

                // The value is appended in decimal. For example, 0xAA becomes WriteParam + ",170".
                rtnEOL.Param.Service = MileRa.DataModel.Service.Get(ecu, eol_param.WriteSrvc,
                    eol_param.WriteParam + "," + val.ToString());
                
                if (!rtnEOL.ExecSync(sess))
                {
                    throw new DorvoRia.InvalidDataEntryException(" Test Completed, EOL_WRITE FAILED");
                }
               
            }
        }

        public void Reload()
        {
        }


        /// <summary>
        /// Aborts the current run but keeps the worker alive. The caller blocks until the worker
        /// signals stopDone from an idle, end or error state, and only then is the actuator routine
        /// disposed.
        /// </summary>
        public void Stop2()
        {
            if (Stopped) return;

            Stopped = true;
            stopTrigger.Set();
            if (rtnActuator != null) rtnActuator.Stop();
            StatMsg = "User Aborted";
            // If the worker never reaches one of the states that set stopDone, this wait does not
            // return.
            stopDone.WaitOne();
            if (rtnActuator != null) rtnActuator.Dispose();
        }

        /// <summary>
        /// Like Stop2, but sets st to 9 so the worker signals stopDone and exits its loop.
        /// </summary>
        public void Stop()
        {
            if (Stopped) return;
            st = 9;
            Stopped = true;
            stopTrigger.Set();
            if (rtnActuator != null) rtnActuator.Stop();
            StatMsg = "User Aborted";
            stopDone.WaitOne();
            if (rtnActuator != null) rtnActuator.Dispose();
        }

        /// <summary>
        /// Worker loop. Each pass waits up to delay ms, then runs one step of the state machine
        /// chosen by st. Returning from this method ends the thread, which happens only in state 9
        /// and in state -1 after four actuators.
        /// </summary>
        private void RunFuncProc()
        {
            bool skdllCmnd = false; //for some routines, ignore Common SKDLLs
            bool diagSessCmnd = false; //for some routines, ignore Common DiagSession
            while (true)
            {
                // The return value is ignored; a signalled stopTrigger only shortens the pause.
                stopTrigger.WaitOne(delay);

                switch (st)
                {
                    // Wiring only: it starts the ident and pre-condition routines and attaches
                    // their change handlers, then moves to pre-condition polling.
                    case 0: //start
                        rtnIdent.Init(sess);
                        rtnIdent.Valchanged += (string mne, string v) =>
                        {
                            UpdateIdent(mne, v);
                        };

                        if (rtnPreCondDynVal != null)
                        {
                            rtnPreCondDynVal.Init(sess);
                            rtnPreCondDynVal.Valchanged += (string mne, string v) =>
                            {
                                float min = preCondRes[mne].Item1;
                                float max = preCondRes[mne].Item2;

                                float val;
                                // A value passes when min <= val <= max. For example, with bounds
                                // 10 and 14, "12.5" passes, "15" fails, and text that will not
                                // parse fails and is reported as 0.
                                preCondRes[mne].Item3 = float.TryParse(v, out val) ? ((val > max) ? false : (val < min) ? false : true) : false;
                                UpdatePreCond(mne, val, preCondRes[mne]);
                            };
                        }
                        st = 1;
                        break;

                    // Polls ident and pre-condition values on each pass and stays here until every
                    // check passes and a start has been requested.
                    case 1: //Loop
                        if (Stopped)
                        {
                            st = 5;//abort
                            break;
                        }
                        if (rtnPreCondDynVal == null)
                        {
                            st = 2;
                            UpdateState(st);
                            break;
                        }

                        rtnIdent.ExecSync(sess);

                        bool isAllPass = true;
                        rtnPreCondDynVal.ExecSync(sess);
                        // One failing check is enough to report failure and stay in state 1 for
                        // another poll.
                        foreach (var a in preCondRes)
                        {
                            if (!a.Value.Item3)
                            {
                                StatMsg = "Pre-Conditions Failed";
                                UpdateState(st);
                                isAllPass = false;
                                break;
                            }
                        }
                        if (isAllPass)
                        {
                            StatMsg = "Pre-Conditions Passed";
                            UpdateState(2);
                            // When checks pass but Started is still false, the state stays 1 and
                            // the checks repeat on each pass.
                            if (Started) st = 2;

                        }
                        break;

                    case 2:
                        // DiagSession has the form "service:param". Any other number of
                        // ':'-separated fields throws E265 into the worker's catch.
                        if (!string.IsNullOrWhiteSpace(diagSessParam))
                        {
                            diagSessCmnd = true;
                            string[] param = diagSessParam.Split(':');
                            if (param.Length != 2) throw new DorvoRia.InvalidDataEntryException("E265: DiagSession Service");

                            RtnGenSendRecv rtnDiagSess = new RtnGenSendRecv()
                            {
                                Param = new RoutineParam()
                                {
                                    FF = sess.ECU.FF,
                                    Service = MileRa.DataModel.Service.Get(ecu, param[0], param[1])
                                }
                            };

                            if (!rtnDiagSess.ExecSync(sess))
                            {
                                StatMsg = "DiagSession Err: " + rtnDiagSess.Resp.Result;
                                st = -1;
                                UpdateState(st);
                                IsLocked = false;
                                break;
                            }
                        }

                        // Running the seed-key step here sets skdllCmnd, which tells the actuator
                        // routine in state 3 not to repeat its common SKDLL step.
                        if (skDllParam != null)
                        {
                            skdllCmnd = true;
                            string reason;
                            ECUResponse badResp;
                            if (!SKDll.Execute(dr, out reason, out badResp))
                            {
                                StatMsg = reason;
                                st = -1;
                                UpdateState(st);
                                break;
                            }
                        }
                       
                            st = 21;
                        break;
                    // Waits for Started. A stop request still wins, because the Stopped check runs
                    // after the move to state 3.
                    case 21:
                        if (Started)
                        {    
                            st = 3;
                            StatMsg = "Test Running...";
                            UpdateState(st);
                            IsLocked = true;

                        }
                            if (Stopped) st = 5;
                            break;
                       

                    case 3: //Start Actuator
                        rtnActuator = new RtnActuator(dr, act, () =>
                        {
                            // Runs when the actuator routine calls back: after 100 ms it pushes
                            // the actuator's status and result into row idx.
                            Thread.Sleep(100);
                            SetDataValue(idx, act.Status, act.Result);
                        })
                        {
                            IgnoreCommonDiagSession = diagSessCmnd,
                            IgnoreCommonSKDLL = skdllCmnd,
                            Retry = 3
                        };

                        // A failed or stopped run removes its mnemonic from curr_act, so that
                        // actuator does not count toward the four needed to finish.
                        if (!rtnActuator.ExecSync(sess))
                        {
                            curr_act.Remove(actData[0]);
                            st = 100;
                            StatMsg = name + " Run failed: " + galvovik.NegResp.Translate(rtnActuator.Resp);
                        }                    
                        else if (Stopped)
                        {
                            curr_act.Remove(actData[0]);
                            // After a stop, results are still read in state 4 only when the
                            // routine reports AllowStop; otherwise it goes straight to state 5.
                            st = rtnActuator.AllowStop ? 4 : 5;
                            act.Result = "Success";
                        }
                        else st = 4;
                        break;

                    // Idle state: it leaves st unchanged, so the worker keeps waiting here until
                    // Act3 sets st to 2. The reset clears any pending stop signal so the idle loop
                    // keeps its normal pause.
                    case 100:
                        StatMsg = " ";
                        UpdateState(2);
                        stopTrigger.Reset();
                        IsLocked = false;
                        Stopped = false;
                        stopDone.Set();
                        break;

                    case 4://End Actuator
                        //Execute DynVal
                        if (curr_act.Count == 4)
                        {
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
                                    StatMsg = name + " Results Read failed: " + galvovik.NegResp.Translate(rtnDynRes.Resp);
                                    UpdateState(st);
                                    break;
                                }
                            }
                        }
                        st = 5;
                        break;

                    case 5:
                        // st is set first so the next pass reports and idles even when this step
                        // does not write EOL.
                        st = -1;
                        //Execute EOL when all Actuator are completed.
                        if (curr_act.Count == 4)
                        {
                            StatMsg = name + ": " + act.Status + ", " + act.Result;

                            if (act.Status == "Completed")
                            {
                                // EOL is written only when the last actuator reports "Completed".
                                // A write failure throws into the worker's catch.
                                write_eol(0xAA);
                            }
                           
                        }

                        UpdateState(2);

                        break;

                    // Final state set by Stop: it signals the waiting Stop caller and ends the
                    // thread.
                    case 9: //END
                        stopTrigger.Set();
                        IsLocked = false;
                        Stopped = true;
                        //Aborted
                        stopDone.Set();
                        return;

                    // Reports the current row, then either ends the thread after a full set of
                    // four actuators, clearing the list, or returns to idle state 100 for the next
                    // Act3 event.
                    case -1:
                    default:
                        stopTrigger.Set();
                        IsLocked = false;
                        Stopped = true;
                        //Aborted
                        stopDone.Set();
                        SetDataValue(idx, act.Status, act.Result);
                        if (curr_act.Count == 4)
                        {
                            curr_act.Clear();
                            return;
                        }
                        else
                        {
                            st = 100;
                        }
                        break;
                }
            }
        }
    }
}
