/*
 * Holds the abstract screen bases of a diagnostics UI for live values, adjustments, actuators and
 * recording, plus the container that tracks which view is active. IViewDynVal.Init builds the L1
 * menu from the active ECU, and choosing an L1 entry builds the L2 menu with ProcessItem as its
 * handler. ProcessItem gathers the entries of groupType for the chosen L1/L2 pair and hands the
 * rows to the concrete view through SetDataFields. The live-value path then polls RtnDynVal on a
 * background thread until Stop signals it. Adjustments read their values once and write on user
 * edits, actuators run RtnActuator under IsLocked, and recording emits one log row per Period.
 */
using MileRa.Activity;
using MileRa.DataModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace MileRa.UIFlow
{
    // UIContainer has all views, maintains instances of Service routine pages

    public abstract class IViewAdjustments : IViewDynVal
    {
        /// <summary>
        /// Rebuilt by each ProcessItem in the same order as the rows passed to SetDataFields, so
        /// the idx given to OnValueSet selects the matching adjustment, its DynVal and its
        /// Adjustment_Type1 parameters.
        /// </summary>
        private List<Tuple<Adjustment,DynVal, Adjustment_Type1>> adjList = new List<Tuple<Adjustment, DynVal, Adjustment_Type1>>();
        /// <summary>
        /// Each row is (text, current value, unit, UI param); OnValueSet receives the row index and
        /// the string the user entered.
        /// </summary>
        public abstract void SetDataFields(List<Tuple<string, string, string, string>> name_value_unit_uiparam, Action<int, string> OnValueSet);

        /// <summary>
        /// Unlike the base version this does not start the polling thread: values are read once
        /// here and again only after a write. While IsLocked is set it returns false and the
        /// selection is refused.
        /// </summary>
        protected override bool ProcessItem(string l2)
        {
            if (IsLocked) return false;
            var e = dr.ActiveECU.GetECU();
            var L = e.GetDataList(groupType, actL1, l2);

            List<Tuple<string, string, string, string>> lst = new List<Tuple<string, string, string, string>>();
            List<DynVal> lv = new List<DynVal>();

            // Cleared before refilling so that row indices match the new list rather than the
            // previous L2 item.
            adjList.Clear();
            foreach(var l in L)
            {
                var adj = e.GetAdjustment(l);
                // Entries with no adjustment are skipped, so row indices count only the
                // adjustments that were found.
                if (adj == null)
                {
                    continue;
                }

                var ap = adj.GetRoutineParam() as Adjustment_Type1;
                var dyn = e.GetDynValPar(ap.DynVal);
                // A single missing DynVal aborts the whole list with an exception and no rows are
                // shown.
                if (dyn == null) throw new DorvoRia.InvalidDataEntryException("DynVal: " + ap.DynVal + " in Adj " + adj.Mnemonic + " not Available");
                lv.Add(dyn);

                adjList.Add(new Tuple<Adjustment, DynVal, Adjustment_Type1>(adj, dyn, ap));
            }

            // One synchronous read of every collected DynVal fills dyn.Value before the rows are
            // built below.
            var sess = ECUSession.GetSession(dr.ActiveECU);
            IRoutine rtn = new RtnDynVal(lv, true);
            rtn.Init(sess);
            rtn.ExecSync(sess);

            foreach(var ln in adjList)
            {
                var adj = ln.Item1;
                var dyn = ln.Item2;
                var ap = ln.Item3;
                lst.Add(new Tuple<string, string, string, string>(adj.Text, dyn.Value, dyn.Unit, ap.UIParam));
            }

            SetDataFields(lst, (int idx, string v) =>
            {
                var ln = adjList[idx];
                var ap = ln.Item3;
                var dyn = ln.Item2;
                string txv;
                
                // Conversion order: a special conversion type wins, then enum mapping, otherwise
                // numeric conversion with ap.Conv; the last two are formatted with "0", so the
                // value is written as a whole number.
                if (ln.Item2.SplType != null)
                {
                    txv = IRoutineParam.ApplySplConv(ln.Item2.SplType, v);
                }
                else if (ln.Item2.IsEnum)
                {
                    txv = (IRoutineParam.ApplyEnum(ln.Item2, v)).ToString("0");
                }
                else
                {
                    txv = IRoutineParam.ApplyConv(ap.Conv, v).ToString("0");
                }

                // With a colon, WriteParam is "prefix:len;start", e.g. "X:2;16" gives len 2 and
                // start 16, so HexLib reads from byte offset 16/8 = 2 of dyn.Frame and the text
                // becomes "X,<hex>,<value>". A field that fails to parse becomes 0.
                var param = ap.WriteParam.Split(':');
                if (param.Length>1)
                {
                    var p2 = param[1].Split(';');
                    int.TryParse(p2[0], out int len);
                    int.TryParse(p2[1], out int start);
                    txv = param[0] + "," + HexLib.GetHexString(dyn.Frame, start / 8, len) + "," + txv;
                }
                else
                {
                    // Without a colon the whole WriteParam is the prefix, giving
                    // "WriteParam,<value>".
                    txv = ap.WriteParam + "," + txv;
                }

                rtn = new RtnDiagSKGen(dr, ap.WriteSrvc, txv);
                rtn.ExecSync(sess);
                // On a negative response the row shows the response result. On a positive one only
                // this DynVal is read back, so the row shows the value the ECU now reports rather
                // than the one the user typed.
                if (!rtn.Resp.IsPositive)
                {
                    SetDataValue(idx, rtn.Resp.Result);
                }
                else
                {
                    rtn = new RtnDynVal(new DynVal[] { dyn }, false);
                    rtn.Init(sess);
                    rtn.ExecSync(sess);
                    SetDataValue(idx, dyn.Value);
                }
            });

            return true;
        }

        public override void SetDataFields(List<Tuple<string, string>> name_unit)
        {
            throw new NotImplementedException();
        }

        public override void SetDataValue(int idx, string val)
        {
            throw new NotImplementedException();
        }
    }

    public abstract class IViewActuators : IViewDynVal
    {
        /// <summary>
        /// act and rtn are shared by the three callbacks below, so Stop and SetValue always act on
        /// the most recently started actuator routine.
        /// </summary>
        private List<DataModel.Actuator> actList = new List<DataModel.Actuator>();
        private DataModel.Actuator act;
        private IRoutine rtn;
        public abstract void SetDataFields(List<Tuple<string, string, string, string>> name_stat_res, Action<int> OnStart, Action<int> OnStop, Action<string> OnValueSet);
       
        /// <summary>
        /// Stores status and result on the cached actuator so that later reads of act.Status and
        /// act.Result stay in step with the row.
        /// </summary>
        public virtual void SetDataValue(int idx, string stat, string res)
        {
            actList[idx].Status = stat;
            actList[idx].Result = res;
        }
        
        protected override bool ProcessItem(string l2)
        {
            if (IsLocked) return false;
            var e = dr.ActiveECU.GetECU();
            var L = e.GetDataList(groupType, actL1, l2);
            List<Tuple<string, string, string, string>> lst = new List<Tuple<string, string, string, string>>();
            // Cleared before refilling so that the idx passed to OnStart and OnStop matches the
            // rows handed to SetDataFields.
            actList.Clear();
            foreach (var l in L)
            {
                var act = e.GetActuator(l);
                if (act == null)
                {
                    continue;
                }
                var ap = act.GetRoutineParam();

                lst.Add(new Tuple<string, string, string, string>(act.Text, act.Status, act.Result, ap.UIParam));
                actList.Add(act);
            }

            SetDataFields(lst, (int idx)=>
            {
                // Locking here makes Init's L1 handler and ProcessItem refuse navigation while the
                // actuator runs.
                IsLocked = true;
                act = actList[idx];
                // Status and result are blanked and pushed to the row before the routine starts,
                // so stale output from an earlier run is not shown.
                act.Status = "";
                act.Result = "";
                Thread.Yield();
                SetDataValue(idx, act.Status, act.Result);

                // The callback passed to RtnActuator pushes act's current status and result to the
                // row each time the routine invokes it.
                rtn = new RtnActuator(dr, act, () =>
                {
                    SetDataValue(idx, act.Status, act.Result);
                });
                var sess = ECUSession.GetSession(dr.ActiveECU);
                // ExecSync blocks until the routine ends, so OnStop and OnValueSet can only take
                // effect meanwhile if another thread calls them.
                rtn.ExecSync(sess);
                IsLocked = false;
            }, (int idx)=>
            {
                if (!IsLocked) return;
                // The lock is released only when rtn.Stop reports success; otherwise it stays set
                // until OnStart returns.
                if (rtn.Stop()) IsLocked = false;
            }, (string v)=>
            {
                // Before any actuator has been started rtn is null and the value is dropped.
                rtn?.SetValue(v);
            });

            return true;
        }

        public override void SetDataFields(List<Tuple<string, string>> name_unit)
        {
            throw new NotImplementedException();
        }

        public override void SetDataValue(int idx, string val)
        {
            throw new NotImplementedException();
        }
    }

    public abstract class IViewDynVal : IUIView
    {
        /// <summary>
        /// Set by the L1 menu handler in Init and combined with groupType and l2 when ProcessItem
        /// looks up the data list.
        /// </summary>
        protected string actL1;
        /// <summary>
        /// The group type this screen lists, as Init's param gives it.
        /// </summary>
        protected EGroupType groupType = EGroupType.DynVal;
        /// <summary>
        /// Row order for SetDataValue. The polling thread reads it, so ProcessItem stops that
        /// thread before clearing and refilling the list.
        /// </summary>
        private List<DataModel.DynVal> dynList = new List<DataModel.DynVal>();
        private readonly Dictionary<string, int> valList = new Dictionary<string, int>();
        protected DataModel.Diagroot dr;
        private MileRa.Activity.RtnDynVal rtn;
        System.Threading.Thread thDynList = null;
        /// <summary>
        /// Auto-reset signal that ends the polling loop; Reload resets it before each new thread
        /// starts.
        /// </summary>
        private AutoResetEvent stopSignal = new AutoResetEvent(false);
        public abstract View Content { get; }
        public View MainList { get => new View { ViewType = ViewType.Default }; }
        public View SubList { get => new View { ViewType = ViewType.Default }; }
        public bool IsLocked { get; protected set; }
        public event UIEventHandler UIEvent = delegate { throw new NotImplementedException(); };
        public abstract void SetDataFields(List<Tuple<string, string>> name_unit);
        public abstract void SetDataValue(int idx, string val);
        public abstract void SetL2Menu(string[] v, SelectionHandler callback);
        public abstract void SetL1Menu(string[] l1, SelectionHandler callback);

        public void HandleActivity(UIEvent ev, object data)
        {

        }

        /// <summary>
        /// param must be an EGroupType, otherwise the cast throws. If the ECU returns no L1 menu,
        /// no menu is set and ProcessItem is never reached through it.
        /// </summary>
        public virtual void Init(DataModel.Diagroot dr, object param)
        {
            this.dr = dr;
            EGroupType gt = (EGroupType)param;
            groupType = gt;
            string[] sl = dr.ActiveECU.GetECU().GetL1Menu(gt);
            if (sl != null)
                SetL1Menu(sl, (string l1) => {
                    // Returning false while locked refuses the L1 selection, so the L2 list cannot
                    // change during an actuator run.
                    if (IsLocked) return false;
                    actL1 = l1;
                    SetL2Menu(dr.ActiveECU.GetECU().GetL2List(gt, l1), ProcessItem);
                    return true;
                });
        }
        
        protected virtual bool ProcessItem(string l2)
        {
            // Ends any running poll before dynList is rebuilt, so the thread never reads a list
            // that is being changed.
            Stop();
            var e = dr.ActiveECU.GetECU();
            var L = e.GetDataList(groupType, actL1, l2);
            List<Tuple<string, string>> lst = new List<Tuple<string, string>>();
            dynList.Clear();
            foreach (var l in L)
            {
                var dv = e.GetDynValPar(l);
                if (dv == null)
                {
                    continue;
                }
                lst.Add(new Tuple<string, string>(dv.DispText, dv.Unit));
                dynList.Add(dv);
            }
            SetDataFields(lst);
            Reload();
            return true;
        }

        /// <summary>
        /// Sets the signal, asks the routine to stop and joins the thread, so the caller blocks
        /// until the loop has exited. Clearing thDynList makes a repeated call do nothing.
        /// </summary>
        public void Stop()
        {
            if (thDynList != null)
            {
                stopSignal.Set();
                rtn?.Stop();
                thDynList.Join();
                thDynList = null;
            }
        }

        public void Reload()
        {
            // Resetting after Stop keeps a leftover signal from ending the new loop on its first
            // wait.
            Stop();
            stopSignal.Reset();
            thDynList = new Thread(() => {
                try
                {
                    var sess = ECUSession.GetSession(dr.ActiveECU);
                    rtn = new RtnDynVal(dynList, false);
                    rtn.Valchanged += (string d, string v) =>
                    {
                        // Each value change is matched by mnemonic with a linear scan, and every
                        // row with that mnemonic is updated. SetDataValue therefore runs on the
                        // polling thread, not the UI thread.
                        for (int i = 0; i < dynList.Count; i++)
                        {
                            if (dynList[i].Mnemonic == d)
                                SetDataValue(i, v);
                        }
                    };
                    rtn.Init(sess);
                    // Waits up to 10 ms between read cycles and leaves the loop once stopSignal is
                    // set. A failed cycle is logged and polling goes on, while a failure during
                    // setup ends the thread.
                    while (!stopSignal.WaitOne(10))
                    {
                        try
                        {
                            rtn.ExecSync(sess);
                        }
                        catch (ThreadAbortException) { break; }
                        catch(Exception e)
                        {
                            DBG.LogEx(this, e);
                        }
                    }
                }
                catch (ThreadAbortException) { }
                catch (Exception e)
                {
                    Debug.Print("DynValEx: "+ e.Message);
                }
                finally
                {
                    Debug.Print("DynValEx Exit");
                }
            })
            { Name = "ProcDynVal" };
            thDynList.Start();
        }
    }

    public abstract class IViewRecord : IUIView
    {
        private DataModel.Diagroot dr;
        private Activity.CommSession sess;
        /// <summary>
        /// Keyed by mnemonic, so Valchanged can increment the New counter of the value named in
        /// each change.
        /// </summary>
        private Dictionary<string, DataModel.DynVal> recDynVals;
        private Activity.RtnDynVal rtn;
        private Thread thDynList;
        private AutoResetEvent stopSignal = new AutoResetEvent(false);
        /// <summary>
        /// Milliseconds between log rows; the Act1 event replaces it before each Start.
        /// </summary>
        public int Period = 1000;

        public abstract View Content { get; }
        public View MainList { get => new View { ViewType = ViewType.Default }; }
        public View SubList { get => new View { ViewType = ViewType.Hide }; }
        public bool IsLocked { get; private set; }
        public event UIEventHandler UIEvent = delegate { throw new NotImplementedException(); };

        public abstract void SetDataFields(string file, List<string> name);
        public abstract void SetLog(bool running, double ms, List<string> data);
        public void Init(DataModel.Diagroot dr, object param)
        {
            this.dr = dr;
            // The session is looked up once here and reused by every recording thread.
            sess = ECUSession.GetSession(dr.ActiveECU);
            var e  = dr.ActiveECU.GetECU();
            recDynVals = e.GetRecDynVals();
            // With no recording values nothing is shown, and Start then only reports a stopped
            // log.
            if (recDynVals == null) return;
            List<string> L = new List<string>();
            foreach(var l in recDynVals.Values)
            {
                L.Add(l.Mnemonic);
                l.New = 0;
            }
            // The record name joins the licence name, OEM, vehicle model and registration number
            // with underscores and is passed to the view as the file name.
            var fn = ((dynamic)DiagData.Lic).Name + "_" + dr.ActiveOEM + "_" + dr.ActiveVeh.ModelName + "_" + dr.ActiveVeh.RegNo;
            SetDataFields(fn, L);
        }

        public void HandleActivity(UIEvent ev, object data)
        {
            switch(ev)
            {
                case MileRa.UIFlow.UIEvent.Act1:
                    // For Act1, data must be a boxed int, otherwise the cast throws.
                    Period = (int)data;
                    Start();
                    break;
                case MileRa.UIFlow.UIEvent.Act2:
                    Stop();
                    break;
            }
        }

        public void Reload()
        {

        }

        public void Start()
        {
            if (recDynVals == null)
            {
                SetLog(false, 0, null);
                return;
            }
            // IsLocked keeps a second recording thread from starting; the running thread clears it
            // when it exits.
            if (IsLocked) return;
            IsLocked = true;
            stopSignal.Reset();
            thDynList = new Thread(() => {
                try
                {
                    rtn = new Activity.RtnDynVal(recDynVals.Values, false);
                    rtn.Valchanged += (string d, string v) =>
                    {
                        recDynVals[d].New++;
                    };
                    rtn.Init(sess);

                    // st is when the first row falls due, and rows report time relative to it.
                    // With Period 1000 the first row reports 0 ms and the next about 1000 ms. Each
                    // deadline is measured from when the previous row was written, so loop delays
                    // add up.
                    DateTime st = DateTime.Now.AddMilliseconds(Period);
                    DateTime to = st;
                    while (!stopSignal.WaitOne(10))
                    {
                        try
                        {
                            rtn.ExecSync(sess);
                        }
                        catch (ThreadAbortException) { break; }
                        catch (Exception e)
                        {
                            DBG.LogEx(this, e);
                        }

                        if (to <= DateTime.Now)
                        {
                            List<string> vl = new List<string>();
                            foreach(var l in recDynVals.Values)
                            {
                                // A value is logged only if it changed since the last row;
                                // otherwise its column is empty. The counter is then reset for the
                                // next period.
                                vl.Add(l.New > 0 ? l.Value:"");
                                l.New = 0;
                            }
                            SetLog(true, (to - st).TotalMilliseconds, vl);
                            to = DateTime.Now.AddMilliseconds(Period);
                        }
                    }
                }
                catch (ThreadAbortException) { }
                catch (Exception e)
                {
                    DBG.LogEx(this, e);
                }
                // Runs however the loop ended, so the view always sees the stop and the lock is
                // released.
                SetLog(false, 0, null);
                IsLocked = false;
            })
            { Name = "ProcRecord" };
            thDynList.Start();
        }

        public void Stop()
        {
            // Only signals the thread and does not wait; the thread reports the stop through
            // SetLog when it exits.
            stopSignal.Set();
        }
    }

    public abstract class UIContainer
    {
        protected DataModel.Diagroot dr;
        /// <summary>
        /// Set only through ShowView; overrides that display the view should call the base so
        /// ActView stays current.
        /// </summary>
        public IUIView ActView { get; private set; }
        public object DefaultContent { get; protected set; }
        public object DefaultSubList { get; protected set; }
        public object DefaultMainList { get; protected set; }

        public abstract IUIView VehSelection { get; }
        public abstract IUIView Ident { get; }
        public abstract IUIView Report { get; }
        public abstract IUIView Record { get; }
        public abstract IUIView DTC { get; }
        public abstract IUIView DTCHist { get; }
        public abstract IUIView DynVal { get; }
        public abstract IUIView Actuator { get; }
        public abstract IUIView Adjustment { get; }
        public abstract IUIView SplFn { get; }

        public abstract IUIView SplFnC3i { get; }
        public abstract IUIView SplFnDPF { get; }
        public abstract IUIView SplFnSPCS { get; }
        public abstract IUIView SplFnGenRtn { get; }
        public abstract IUIView SplFnEvacRoutine { get; }
        public abstract IUIView SplFnEOL { get; }
        public abstract IUIView SplFnRepairBleed { get; }
        public abstract void InitMainList(string[] l, SelectionHandler calback);
        public abstract void InitSubList(string[] l, SelectionHandler calback);
        public abstract IUIView GetView(string f);
        public abstract void WaitForECUConnection(Action<bool> cb);
        public virtual void ShowView(IUIView view)
        {
            ActView = view;
        }

        public abstract void ShowEx(Exception ex);

        public virtual void Init(DataModel.Diagroot dr)
        {
            this.dr = dr;
        }
    }
}
