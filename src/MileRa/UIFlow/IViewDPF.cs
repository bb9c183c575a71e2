/*
 * Base for a special-function view that reads a set of dynamic values from the active ECU and
 * writes edited values back for a chosen case. Init resolves the function's parameters, optionally
 * loads a seed-key library, builds the case and value tables and does a first Reload. Reload and
 * Write share one sequence: lock, optional diagnostic-session request, seed-key step, then the
 * read or write routine. Each reports through UpdateStatus and clears IsLocked before returning.
 * Subclasses supply the actual UI through InitUI, UpdateFields and UpdateStatus.
 */
using System;
using System.Collections.Generic;
using MileRa.Activity;
using MileRa.DataModel;
using DorvoRia;
using galvovik;
using Tuple = System.Tuple;

namespace MileRa.UIFlow
{
    public abstract class IViewDPF : IUIView
    {
        // UIProperties
        public bool IsLocked { get; private set; }

        /// <summary>
        /// Starts with an empty handler so raising the event needs no null check.
        /// </summary>
        public event UIEventHandler UIEvent = (b, c, d) => { };
        /// <summary>
        /// Each access builds a new default View.
        /// </summary>
        public View SubList { get { return new View { ViewType = ViewType.Default }; } }
        public View MainList { get { return new View { ViewType = ViewType.Default }; } }
        public abstract View Content { get; }

        /// <summary>
        /// 0 means show every loaded value; any other number selects an entry of cases by CaseNo.
        /// </summary>
        int curCase;
        Diagroot dr;
        SplFnDPF_Param param;
        cCommParam skDllParam;
        string RtnType;
        Dictionary<string, DynVal> allDyns;
        Dictionary<int, SplFnDPF_Case> cases;
        SeedKeyLoader SKDll;

        public abstract void InitUI(Tuple<int, string>[] cases, string ecuName);
        public abstract void UpdateFields(Tuple<string, string, string, string, bool>[] dyns);
        public abstract void UpdateStatus(bool success, string text);

        public void HandleActivity(UIEvent ev, object data)
        {
            switch (ev)
            {
                // data must be a boxed int case number; any other type throws InvalidCastException
                // on unboxing.
                case MileRa.UIFlow.UIEvent.Act1: // Change Case No
                    curCase = (int)data;
                    Reload();
                    break;
                case MileRa.UIFlow.UIEvent.Act2: // Write
                    var t = (Tuple<int, System.Tuple<string, string>[]>)data;
                    // Format and data-entry failures from Write become an error status. IsLocked,
                    // set at Write's start, is cleared here because Write's own unlock is skipped.
                    try
                    {
                        Write(t.Item1, t.Item2);
                    }
                    catch (Exception e) when (e is FormatException || e is InvalidDataEntryException)
                    {
                        UpdateStatus(false, "Write Err: " + e.Message);
                        IsLocked = false;
                    }
                    break;
            }
        }

        public void Init(Diagroot dr, object view)
        {
            this.dr = dr;
            var ecu = dr.ActiveECU.GetECU();
            // The special function is found by the view argument's ToString text; its RoutineParam
            // and ViewParam drive everything below.
            var func = ecu.GetSplFunc(view.ToString());
            RtnType = func.RoutineParam;
            param = new SplFnDPF_Param(func.ViewParam);
            // The seed-key library is loaded only when the parameters name one; a null SKDll later
            // skips the seed-key step in Reload and Write.
            if (!string.IsNullOrWhiteSpace(param.SKDll))
            {
                SKDll = new SeedKeyLoader();
                skDllParam = ecu.GetCommParam(param.SKDll);
                SKDll.LoadDll(skDllParam);
            }
            InitUI(GetCaseNames(param.Cases), dr.ActiveECU.ECUName);
            allDyns = GetDynVals(ecu, param.Dyns);
            curCase = 0;
            Reload();
        }

        Dictionary<string, DynVal> GetDynVals(ECUVariant ecu, string[] items)
        {
            var ret = new Dictionary<string, DynVal>();
            if (items != null)
                foreach (var item in items)
                {
                    var par = ecu.GetDynValPar(item);
                    // Mnemonics the ECU has no parameter for are dropped; a repeated mnemonic
                    // makes Dictionary.Add throw ArgumentException.
                    if (par == null) continue;
                    ret.Add(par.Mnemonic, par);
                }
            return ret;
        }

        Tuple<int, string>[] GetCaseNames(SplFnDPF_Case[] cases)
        {
            this.cases = new Dictionary<int, SplFnDPF_Case>();
            var ret = new List<Tuple<int, string>>();
            if (cases != null)
                foreach (var entry in cases)
                {
                    ret.Add(new Tuple<int, string>(entry.CaseNo, entry.CaseName));
                    // A repeated CaseNo makes Add throw ArgumentException.
                    this.cases.Add(entry.CaseNo, entry);
                }
            return ret.ToArray();
        }

        public void Reload()
        {
            IsLocked = true;
            var com = ECUSession.GetSession(dr.ActiveECU);
            var ecu = dr.ActiveECU.GetECU();
            // DiagSession is expected as two ':'-separated parts, e.g. "X:Y". Any other count
            // skips the session request here, while Write throws for it.
            var sessInfo = param.DiagSession.Split(':');
            if (sessInfo.Length == 2)
            {
                var diagSess = new RtnGenSendRecv { Param = new RoutineParam { FF = com.ECU.FF, Service = Service.Get(ecu, sessInfo[0], sessInfo[1]), } };
                if (!diagSess.ExecSync(com))
                {
                    UpdateStatus(false, "StartDiag Err: " + diagSess.Resp.Result);
                    IsLocked = false;
                    return;
                }
            }
            string keyStr; ECUResponse hwResp;
            if (SKDll != null && !SKDll.Execute(dr, out keyStr, out hwResp))
            {
                UpdateStatus(false, "Seed Key Err: " + hwResp.Result);
                IsLocked = false;
                return;
            }
            // All loaded values are read in one routine regardless of curCase; the loops below
            // then pick what to show.
            var rtn = new RtnDynVal(allDyns.Values, false);
            rtn.Init(com);
            if (!rtn.ExecSync(com))
            {
                UpdateStatus(false, "Read Err: " + rtn.Resp.Result);
                IsLocked = false;
                return;
            }
            var dyns = new List<Tuple<string, string, string, string, bool>>();
            // Case 0 lists every value with the last flag true. Another case lists only its own
            // mnemonics, skipping empty ones, with the flag false; a mnemonic missing from allDyns
            // throws KeyNotFoundException.
            if (curCase == 0)
            {
                foreach (var dyn in allDyns.Values)
                    dyns.Add(new Tuple<string, string, string, string, bool>
                        (dyn.Mnemonic, dyn.DispText, dyn.Value, dyn.Unit, true));
            }
            else
            {
                var ch = false;
                foreach (var dyn_mm in cases[curCase].Dyns)
                {
                    if (string.IsNullOrEmpty(dyn_mm)) continue;
                    var dyn = allDyns[dyn_mm];
                    dyns.Add(new Tuple<string, string, string, string, bool>
                        (dyn.Mnemonic, dyn.DispText, dyn.Value, dyn.Unit, ch));
                }
            }
            UpdateStatus(true, "Read Success");
            UpdateFields(dyns.ToArray());
            IsLocked = false;
        }

        public void Write(int caseNo, Tuple<string, string>[] data)
        {
            IsLocked = true;
            var com = ECUSession.GetSession(dr.ActiveECU);
            var ecu = dr.ActiveECU.GetECU();
            var sessInfo = param.DiagSession.Split(':');
            // Unlike Reload, writing requires a diagnostic session.
            if (sessInfo.Length != 2) throw new InvalidDataEntryException("E32: C3i-Diag Service");
            var diagSess = new RtnGenSendRecv { Param = new RoutineParam { FF = com.ECU.FF, Service = Service.Get(ecu, sessInfo[0], sessInfo[1]) } };
            if (!diagSess.ExecSync(com))
            {
                UpdateStatus(false, "StartDiag Err: " + diagSess.Resp.Result);
                IsLocked = false;
                return;
            }
            string keyStr; ECUResponse hwResp;
            if (SKDll != null && !SKDll.Execute(dr, out keyStr, out hwResp))
            {
                UpdateStatus(false, "Seed Key Err: " + hwResp.Result);
                IsLocked = false;
                return;
            }
            var wr = new RtnGenSendRecv { Param = new RoutineParam { FF = com.ECU.FF } };
            wr.Param.Service = Service.Get(ecu, param.WriteSrvc, "");
            // Request byte 3 carries the case number; the cast keeps the low 8 bits, so 258
            // becomes 2 in an unchecked context.
            wr.Param.Service.Req[3] = (byte)caseNo;
            for (var i = 0; i < data.Length; i++)
            {
                // Each entry pairs a mnemonic with entered text, which is passed with the request
                // bytes to that value's Reverse; an unknown mnemonic throws KeyNotFoundException.
                var dyn = allDyns[data[i].Item1];
                dyn.Reverse(wr.Param.Service.Req, data[i].Item2);
            }
            if (!wr.ExecSync(com))
            {
                UpdateStatus(false, "Write Err: " + wr.Resp.Result);
                IsLocked = false;
                return;
            }
            UpdateStatus(true, "Write Success");
            IsLocked = false;
        }

        /// <summary>
        /// Stop does nothing for this view, though OnUIEvent still calls it before switching.
        /// </summary>
        public void Stop()
        {
        }
    }
}
