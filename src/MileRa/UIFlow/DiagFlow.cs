/*
 * Runs the screen flow of a diagnostic session. Run wires up the hardware, the sessions and the
 * UI, then waits for Next on vehicle selection. That event opens the ECU session, optionally after
 * a wake-up exchange, and builds the function list once the connection wait ends. Later view
 * changes pass through OnUIEvent, which moves its subscription from each view to the next.
 */
using System;
using galvovik;
using DorvoRia;
using MileRa.Activity;
using MileRa.DataModel;

namespace MileRa.UIFlow
{
    public class DiagFlow
    {

        UIContainer _ui;
        IUIView _next;
        IHwLayer _hw;
        CommSession _comm;

        public DiagFlow(UIContainer ui)
        {
            _ui = ui;
        }

        public void Run(Diagroot dr, IHwLayer hw)
        {
            _hw = hw;
            dr.ActHw = hw;
            ECUSession.Init(hw);
            _ui.Init(dr);
            _ui.VehSelection.UIEvent += (s, e, n) =>
            {
                if (e == UIEvent.Next)
                {
                    var ecu = dr.ActiveECU.GetECU();
                    _comm = ECUSession.GetSession(dr.ActiveECU);
                    // The wake-up routine runs over the first ECU's session. Then the part of
                    // WkUpECU before the first '/' becomes the active ECU (e.g. "A/B" selects
                    // "A"), and ecu and _comm are replaced for the code below.
                    if (dr.WkUpECU != null)
                    {
                        var wakeup = new RtnIdent(dr);
                        wakeup.ExecSync_WkUp(_comm);
                        dr.SelectECU(dr.WkUpECU.Split('/')[0]);
                        ecu = dr.ActiveECU.GetECU();
                        ECUSession.Close(_comm.ECU);
                        _comm = ECUSession.GetSession(dr.ActiveECU);
                    }
                    _ui.WaitForECUConnection(
                    cancelled =>
                    {
                        // A cancelled wait closes the session and never builds the main list.
                        if (cancelled)
                        {
                            ECUSession.Close(_comm.ECU);
                            return;
                        }
                        var functions = Translator.GetFunctionArray(dr.ActiveECU.VisibleFunctions);
                        var splfunc = ecu.GetSplFuncGroup();
                        if (splfunc.Count > 0)
                        {
                            var funcList = new System.Collections.Generic.List<string>();
                            funcList.AddRange(functions);
                            // The group goes right after the "Special Functions" entry; if that
                            // entry is absent, IndexOf gives -1 and the group lands at index 0.
                            funcList.InsertRange(funcList.IndexOf("Special Functions") + 1, splfunc);
                            functions = funcList.ToArray();
                        }
                        _ui.InitMainList(functions, new SelectionHandler(f =>
                        {
                            // Returning false refuses the pick while the active view is locked.
                            if (_ui.ActView.IsLocked) return false;
                            OnUIEvent(_ui.ActView, UIEvent.Next, _ui.GetView(f));
                            return true;
                        }));
                    });
                }
            };
            _ui.ShowView(_ui.VehSelection);
        }

        void OnUIEvent(IUIView src, UIEvent ev, IUIView next)
        {
            if (next == null) next = _next;
            switch (ev)
            {
                case UIEvent.Next:
                case UIEvent.Back:
                    // A locked view ignores navigation; moving the subscription lets the new
                    // view's events, not the old one's, reach this method.
                    if (src.IsLocked) return;
                    src.Stop();
                    src.UIEvent -= OnUIEvent;
                    next.UIEvent += OnUIEvent;
                    _ui.ShowView(next);
                    break;
                case UIEvent.Home:
                    if (src.IsLocked) return;
                    // Home closes the session; a later Next on vehicle selection gets one again.
                    ECUSession.Close(_comm.ECU);
                    src.UIEvent -= OnUIEvent;
                    _ui.ShowView(_ui.VehSelection);
                    break;
                case UIEvent.Reload:
                    // Reload is passed on even while the view is locked.
                    src.Reload();
                    break;
                case UIEvent.Act1:
                    src.HandleActivity(ev, null);
                    break;
            }
        }
    }
}
