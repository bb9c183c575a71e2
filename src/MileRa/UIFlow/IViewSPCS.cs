/*
 * Runs an actuator routine as a staged state machine on a worker thread, reading a grid of dynamic
 * values before, during and after the run and checking precondition values against min/max ranges.
 * Init parses the routine parameters, builds both value readers on the shared ECU session, hooks a
 * handler that flags each precondition as in or out of range, optionally loads a seed-key library
 * and starts the worker. Every delay milliseconds the worker takes one stage step and reports
 * through UpdateState and UpdateMDPList. Act1 sets Started, and Act2 or Stop sets Stopped, wakes
 * the worker and waits for it to end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DorvoRia;
using MileRa.DataModel;
using galvovik;
using MileRa.Activity;

namespace MileRa.UIFlow
{
    public abstract class IViewSPCS : IUIView
    {
        /// <summary>
        /// Receives the mnemonic, the parsed value (0 when it does not parse) and that
        /// precondition's min, max and pass flag.
        /// </summary>
        public abstract void UpdatePreCond(string mne, float v, Edituple<float, float, bool> edituple);
        
        /// <summary>
        /// Set by Act1; the worker only goes past the precondition stage and the wait-for-start
        /// stage once this is true.
        /// </summary>
        bool Started = false;
        Dictionary<string, DynVal> mdpList = new Dictionary<string, DynVal>();
        RtnDynVal rtnPreCondDynVal, rtnMDP;
        /// <summary>
        /// Mnemonic to (min, max, passed); passed starts false and only the value-changed handler
        /// sets it, so a precondition fails until its value has been reported.
        /// </summary>
        Dictionary<string, Edituple<float, float, bool>> precond = new Dictionary<string, Edituple<float, float, bool>>();
        DataModel.Actuator act;
        /// <summary>
        /// Worker stage: 0 read before, 1 preconditions, 2 seed-key, 21 wait for start, 3 actuator
        /// run, 4 read after, 5 finish, -1 end; Init sets it to 0.
        /// </summary>
        int st = -1;
        CommSession sess;
        protected List<Tuple<string, string, string>> B4List, AfterList, CurList;

        /// <summary>
        /// stopTrigger cuts the worker's delay wait short; stopDone is set when the worker ends, so
        /// Stop can block until then.
        /// </summary>
        AutoResetEvent stopTrigger = new AutoResetEvent(false), stopDone = new AutoResetEvent(false);
        /// <summary>
        /// Starts true, so Stop before any run returns at once.
        /// </summary>
        bool Stopped = true;
        DataModel.Diagroot dr;
        int delay;

        DorvoRia.cCommParam skDllParam;
        DataModel.ECUVariant ecu;
        SeedKeyLoader SKDll;
        RtnActuator rtnActuator;
        protected string StatMsg;

        protected abstract void UpdateState(int st);
        /// <summary>
        /// The first argument is 0 for values read before the run, 1 during it and 2 after it.
        /// </summary>
        public abstract void UpdateMDPList(int v, List<Tuple<string, string, string>> b4List);
        
        protected abstract void InitMDPList(int injCount, int arrCount);
        public abstract void InitPreCond(List<Tuple<string, string, string, string, string>> p);
        public abstract View Content { get; }

        public View SubList { get { return new View() { ViewType = ViewType.Default }; } }
        public View MainList { get { return new View() { ViewType = ViewType.Default }; } }

        public event UIEventHandler UIEvent = delegate { };
        public bool IsLocked { get; set; }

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
            }
        }

        /// <summary>
        /// Each entry is "mnemonic,min,max"; unknown mnemonics are skipped, while a repeated
        /// mnemonic, a missing bound or a non-numeric bound throws and is rethrown as E38.
        /// </summary>
        private void ParsePrecond(DataModel.ECUVariant ecu, string[] l)
        {
            List<DynVal> dvl = new List<DynVal>();
            List<Tuple<string,string,string,string,string>> t = new List<Tuple<string,string,string,string,string>>();
            precond.Clear();
            foreach (string s in l)
            {
                try
                {
                    string[] dynVal = s.Split(',');
                    DynVal d = ecu.GetDynValPar(dynVal[0]);
                    if (d != null)
                    {
                        dvl.Add(d);
                        precond.Add(d.Mnemonic, new Edituple<float, float, bool>(float.Parse(dynVal[1]), float.Parse(dynVal[2]), false));
                        t.Add(new Tuple<string, string, string, string, string>(d.Mnemonic, d.DispText, d.Unit, dynVal[1], dynVal[2]));
                    }
                }
                catch (Exception ex) { DBG.LogEx(this, ex); throw new InvalidDataEntryException("E38: SPCS Precond Failed"); };
            }
            InitPreCond(t);            
            if (rtnPreCondDynVal != null) rtnPreCondDynVal.Dispose();
            rtnPreCondDynVal = new RtnDynVal(dvl, false);
        }
        /// <summary>
        /// Looks up names MDP_i_j: MDP "Q" with 2 injectors and 3 entries tries Q_0_0 through
        /// Q_1_2, six names, and skips any that are not found.
        /// </summary>
        private void ParseMDP(ECUVariant ecu, string mdp, int injCount, int arrCount)
        {
            List<DynVal> dvl = new List<DynVal>();
            mdpList.Clear();
            for (int i = 0; i < injCount; i++)
                for (int j = 0; j < arrCount; j++)
                {
                    try
                    {
                        DynVal d = ecu.GetDynValPar(mdp + "_" + i + "_" + j);
                        if (d != null)
                        {
                            dvl.Add(d);
                            mdpList.Add(d.Mnemonic, d);
                        }
                    }
                    catch (Exception ex) { 
                        DBG.LogEx(this, ex); 
                        throw new InvalidDataEntryException("E39: SPCS MDP List Failed"); 
                    }
                }
            if (rtnMDP != null) rtnMDP.Dispose();
            rtnMDP = new RtnDynVal(dvl,false);
        }

        public void Init(DataModel.Diagroot dr, object routine)
        {
            this.dr = dr;
            ecu = dr.ActiveECU.GetECU();
            var routineParam = ecu.GetSplFunc(routine.ToString());
            DataModel.SplFnSPCS_Param p = new DataModel.SplFnSPCS_Param(routineParam.ViewParam);
            // A Delay that is not an integer falls back to a 100 ms loop interval.
            if (! int.TryParse(p.Delay, out delay)) 
                delay = 100;
            this.act = ecu.GetActuator(p.Actuator);
            if (act == null) throw new InvalidDataEntryException("Actuator '" + p.Actuator + "' not found");

            Started = false;
            Stopped = false;
            this.st = 0;
            this.sess = ECUSession.GetSession(dr.ActiveECU);

            // The UI grid is sized before the readers are built; both readers are then bound to
            // the session before the worker starts using them.
            InitMDPList(p.InjCount, p.ArrCount);            
            ParseMDP(ecu, p.MDP,p.InjCount,p.ArrCount);
            ParsePrecond(ecu, p.PreCond.Split(';'));
            
            rtnMDP.Init(sess);
            rtnPreCondDynVal.Init(sess);
            rtnPreCondDynVal.Valchanged += new StrValchanged(
                delegate(string mne, string v) 
                {
                    float min = precond[mne].Item1;
                    float max = precond[mne].Item2;
                    float f;
                    // Inclusive range check: with min 10 and max 20, "15" passes, while "25" and
                    // unparsable text fail.
                    precond[mne].Item3 = ((float.TryParse(v, out f)) ? ((f > max) ? 0 : (f < min) ? 0 : 1) : 0) != 0;
                    UpdatePreCond(mne, f, precond[mne]);
                });


            // A blank SKDll setting means no seed-key step; a library that fails to load stops
            // Init with E144.
            skDllParam = string.IsNullOrWhiteSpace(p.SKDll) ? null : ecu.GetCommParam(p.SKDll);
            if (skDllParam != null)
            {
                SKDll = new SeedKeyLoader();
                if (!SKDll.LoadDll(skDllParam))
                    throw new DorvoRia.InvalidDataEntryException("E144: Seed Key dll load fault");
            }
            RunFunc();
        }

        private void RunFunc()
        {
            // Both events and Stopped are reset before the thread starts, so a signal left by an
            // earlier run or Stop does not end this run at once.
            stopTrigger.Reset();
            stopDone.Reset();
            Stopped = false;
            new Thread(delegate()
            {
                try
                {
                    RunFuncProc();
                }
                catch (Exception e)
                {
                    DBG.LogEx(this, e);
                    StatMsg = "Ëxception: " + e.Message;
                    UpdateState(-1);
                    stopDone.Set();
                    Stopped = true;
                    IsLocked = false;
                }
            }) { Name = "ProcSPCS" }.Start();

        }

        private void RunFuncProc()
        {

            while (true)
            {
                // Waits up to delay milliseconds or until Stop signals, then runs one step of the
                // current stage.
                stopTrigger.WaitOne(delay);
                switch (st)
                {                    
                    case 0:     // stage 1
                        if (!rtnMDP.ExecSync(sess))
                        {
                            StatMsg = "MDP Read failed: " + NegResp.Translate(rtnMDP.Resp);
                            st = -1; UpdateState(st);
                        }
                        else
                        {
                            B4List = new List<Tuple<string, string, string>>();
                            CurList = new List<Tuple<string, string, string>>();
                            AfterList = new List<Tuple<string, string, string>>();

                            foreach (DynVal d in mdpList.Values)
                                B4List.Add(new Tuple<string, string, string>(d.DispText, d.Value,d.Unit));
                            UpdateMDPList(0, B4List);
                            st = 1;
                            if (Stopped) st = 5;
                        }
                        break;

                    // Until Started, this stage repeats every tick, re-reading the preconditions
                    // and reporting whether they pass; it only moves to seed-key once all pass and
                    // Start was given.
                    case 1:    // stage 2
                        if (Stopped) this.st = 5;
                        else if (rtnPreCondDynVal == null) { this.st = 2; UpdateState(this.st); }
                            else 
                            {
                                bool pass = true;
                                rtnPreCondDynVal.ExecSync(sess);
                                foreach (KeyValuePair<string, Edituple<float, float, bool>> n in precond)
                                    if (!n.Value.Item3)
                                    {
                                        StatMsg = "Precondtion not passed";
                                        UpdateState(this.st);
                                        pass = false;
                                        break;
                                    }
                                if (pass)
                                {
                                    StatMsg = "Precondtion OK, waiting for Start";
                                    UpdateState(2);
                                    if (Started) st = 2;
                                }
                            }
                        break;

                    case 2:         // stage 3: Do Seedkey
                        if (skDllParam != null)
                        {
                            // The library is loaded again before every seed-key run.
                            SKDll.LoadDll(skDllParam);
                            string ss; ECUResponse r;
                            if (!SKDll.Execute(dr, out ss, out r))
                            {
                                StatMsg = ss;
                                st = -1; UpdateState(st);
                                break;
                            }
                        }
                        st = 21;
                        break;
                    // Stopped is checked after Started, so a stop wins when both are set.
                    case 21:        // stage 3.1: wait start
                        if (Started)
                        {
                            st = 3;
                            StatMsg = "Test Running...";
                            UpdateState(st);
                            IsLocked = true;
                        }
                        if (Stopped) st = 5;
                        break;

                    case 3:    // stage 3
                        // The callback reads the value grid again after 100 ms and reports it as
                        // the during-run list on each call from the actuator routine.
                        rtnActuator = new RtnActuator(dr, act,
                            new Action(
                            delegate
                            {
                                Thread.Sleep(100);
                                if (rtnMDP.ExecSync(sess))
                                {
                                    CurList.Clear();
                                    foreach (DynVal d in mdpList.Values)
                                    {
                                        CurList.Add(new Tuple<string, string, string>(d.DispText, d.Value, d.Unit));
                                    }                                    
                                    UpdateMDPList(1, CurList);
                                }
                            })) { Retry = 3 };
                        if (!rtnActuator.ExecSync(sess))
                        {
                            st = -1;
                            StatMsg = "SPCS Run failed: " + NegResp.Translate(rtnActuator.Resp);                            
                            UpdateState(st);
                        }
                        else
                        {
                            st = 4;
                            if (Stopped) st = 5;
                        }
                        break;

                    case 4:    // stage 4
                        if (!rtnMDP.ExecSync(sess))
                        {
                            st = -1;
                            StatMsg = "MDP Read failed: " + NegResp.Translate(rtnMDP.Resp);
                            UpdateState(st);
                        }
                        else
                        {   
                            foreach (DynVal d in mdpList.Values) 
                                AfterList.Add(new Tuple<string, string, string>(d.DispText, d.Value, d.Unit));                            
                            UpdateMDPList(2,AfterList);
                            st = 5;
                        }
                        break;
                    // The message depends on whether Stopped was set; the next tick then ends the
                    // worker.
                    case 5:
                        st = -1;
                        StatMsg = (Stopped) ? "SPCS Aborted" : "SPCS Completed Successfully...";
                        UpdateState(st);
                        break;
                    // Releases the lock, marks the worker stopped and signals stopDone before the
                    // thread exits.
                    case -1: default:
                        stopTrigger.Set();
                        IsLocked = false;
                        Stopped = true;
                        stopDone.Set();

                        return;                    
                }
            }
        }

        public void Reload()
        {
            
        }

        /// <summary>
        /// Calls Stop on the actuator routine, if one exists, before waiting for the worker, and
        /// disposes the routine and readers only after the worker has ended.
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
            if (rtnMDP != null) rtnMDP.Dispose();
            if (rtnPreCondDynVal != null) rtnPreCondDynVal.Dispose();
        }


       
    }
}
