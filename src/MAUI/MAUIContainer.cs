/*
 * Adapts the app's MAUI views to the UIFlow screen interfaces, maps menu strings to screens and
 * swaps the visible panels when a screen is shown. Each screen is created on first request and
 * then reused. The EvacFill, RepairBleeding and EOL adapters forward every init and update call to
 * their wrapped view, and route the view's UIEvent into HandleActivity. ShowView runs an async
 * path: for every screen except vehicle selection it raises the loading popup and waits, then
 * calls Init, closes the popup and hands the main, sub and content widgets to the page callback.
 * The shared _isLoading flag is changed only while _loadingSemaphore is held.
 */
using MileRa.DataModel;
using MileRa.UIFlow;
using Microsoft.Maui.Controls;
using MauiPopup;
using MauiPopup.Views;
using CommunityToolkit.Maui.Views;
using MAUI.Views;
using MAUI.CustomControls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace MAUI
{
    /// <summary>
    /// Adapter that lets the UIFlow logic drive a ViewEvacFill; each override passes its arguments
    /// unchanged to the view.
    /// </summary>
    class EvacFill : IViewEvacFill
    {
        private ViewEvacFill viewEvacFill = null;
        public EvacFill(ViewEvacFill viewEvacFill)
        {
            this.viewEvacFill = viewEvacFill;
            
            // Subscribing in the constructor means every user action raised by the view reaches
            // the base-class HandleActivity for the lifetime of both objects; the adapter never
            // unsubscribes.
            this.viewEvacFill.UIEvent += HandleActivity;
        }

        /// <summary>
        /// The status text is set first, so every state, including ones not listed, shows StatMsg.
        /// stDone passes (true, false), stTout passes (false, true), and any other value passes
        /// (false, false); for example st equal to stTout gives EnableState(false, true).
        /// </summary>
        protected override void UpdateState(int st)
        {
            viewEvacFill.SetStatusMsg(StatMsg);
            switch (st)
            {
                case (int)ItemWave.State.stDone:
                    viewEvacFill.EnableState(true, false);
                    break;
                case (int)ItemWave.State.stTout:
                    viewEvacFill.EnableState(false, true);
                    break;
                default:
                    viewEvacFill.EnableState(false, false);
                    break;
            }
        }

        public override void UpdatePreCond(string mne, float v, Edituple<float, float, bool> edituple)
        {
            viewEvacFill.UpdatePreCond(mne, v, edituple);
        }

        public override void UpdateDynVal(string mne, string v)
        {
            viewEvacFill.UpdateDynVal(mne, v);
        }

        public override void UpdateResVal(string mne, string v)
        {
            viewEvacFill.UpdateResVal(mne, v);
        }

        public override void UpdateTime(List<Tuple<string, string, string>> p)
        {
            viewEvacFill.UpdateTime(p);
        }

        public override void InitPreCond(List<Tuple<string, string, string, string, string>> p)
        {
            viewEvacFill.InitPreCond(p);
        }

        public override void InitParameter(List<Tuple<string, string, string, string>> p)
        {
            viewEvacFill.InitParameter(p);
        }

        public override void UpdateIdent(string mne, string v)
        {
            viewEvacFill.UpdateIdent(mne, v);
        }

        public override void InitIdent(List<Tuple<string, string>> p)
        {
            viewEvacFill.InitIdent(p);
        }

        public override void InitDynList(List<Tuple<string, string, string>> p)
        {
            viewEvacFill.InitDynList(p);
        }

        /// <summary>
        /// The interface calls this the dynamic result list, but the view receives it through
        /// InitResList.
        /// </summary>
        public override void InitDynResult(List<Tuple<string, string, string>> p)
        {
            viewEvacFill.InitResList(p);
        }

        public override void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> preCond, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList)
        {
            viewEvacFill.InitUI(count, codeLen, preCond, dynVals, resList);
        }

        /// <summary>
        /// Each read builds a new View wrapper around the same widget, tagged Miscellaneous, so the
        /// widget itself never changes between reads.
        /// </summary>
        public override MileRa.UIFlow.View Content
        {
            get
            {
                return new MileRa.UIFlow.View() { ViewType = MileRa.UIFlow.ViewType.Miscellaneous, Widget = viewEvacFill };
            }
        }
    }

    /// <summary>
    /// Same forwarding pattern as EvacFill, for a ViewRepairBleed, plus SetDataValue for writing
    /// one indexed row.
    /// </summary>
    class RepairBleeding : IViewRepairBleeding
    {
        private ViewRepairBleed viewRepairBleed = null;

        public RepairBleeding(ViewRepairBleed viewRepairBleed)
        {
            this.viewRepairBleed = viewRepairBleed;
            // As in EvacFill, view events are routed to the base-class HandleActivity for as long
            // as the adapter lives.
            this.viewRepairBleed.UIEvent += HandleActivity;
        }

        public override event UIEventHandler UIEvent;

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// The singular interface name maps to the view's SetDataValues; idx picks the row, and
        /// status and result are written to it as given.
        /// </summary>
        public override void SetDataValue(int idx, string status, string result)
        {
            viewRepairBleed.SetDataValues(idx, status, result);
        }

        public override void InitDynList(List<Tuple<string, string, string>> p)
        {
        }

        public override void InitIdent(List<Tuple<string, string>> p)
        {
            viewRepairBleed.InitIdent(p);
        }

        public override void InitParameter(List<Tuple<string, string, string, string>> p)
        {
            viewRepairBleed.InitParameter(p);
        }

        public override void InitPreCond(List<Tuple<string, string, string, string, string>> p)
        {
            viewRepairBleed.InitPreCond(p);
        }

        public override void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> preCond, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList)
        {
            viewRepairBleed.InitUI(count, codeLen, preCond, dynVals, resList);
        }

        public override string ToString()
        {
            return base.ToString();
        }

        public override void UpdateIdent(string mne, string v)
        {
            viewRepairBleed.UpdateIdent(mne, v);
        }

        public override void UpdatePreCond(string mne, float v, Edituple<float, float, bool> edituple)
        {
            viewRepairBleed.UpdatePreCond(mne, v, edituple);
        }

        public override void UpdateResVal(string mne, string v)
        {
            viewRepairBleed.UpdateResVal(mne, v);
        }

        public override void UpdateDynVal(string mne, string v)
        {
        }

        public override void UpdateTime(List<Tuple<string, string, string>> p)
        {
        }

        /// <summary>
        /// Same mapping as EvacFill: the status text is always set first, then stDone gives (true,
        /// false), stTout gives (false, true) and anything else gives (false, false).
        /// </summary>
        protected override void UpdateState(int st)
        {
            viewRepairBleed.SetStatusMsg(StatMsg);
            switch (st)
            {
                case (int)ItemWave.State.stDone:
                    viewRepairBleed.EnableState(true, false);
                    break;
                case (int)ItemWave.State.stTout:
                    viewRepairBleed.EnableState(false, true);
                    break;
                default:
                    viewRepairBleed.EnableState(false, false);
                    break;
            }
        }

        public override void InitDynResult(List<Tuple<string, string, string>> p)
        {
            viewRepairBleed.InitResList(p);
        }

        public override MileRa.UIFlow.View Content
        {
            get
            {
                return new MileRa.UIFlow.View() { ViewType = MileRa.UIFlow.ViewType.Miscellaneous, Widget = viewRepairBleed };
            }
        }
    }
    /// <summary>
    /// Forwarding adapter for ViewEOL. Unlike the other two, its parameter tuples have three
    /// fields, it exposes InitResList directly and it passes a selected index through
    /// recievedIndex.
    /// </summary>
    class EOL : IViewEOL
    {
        private ViewEOL viewEol = null;
       

        public EOL(ViewEOL viewEol)
        {
            this.viewEol = viewEol;
            this.viewEol.UIEvent += HandleActivity;
        }

        public override MileRa.UIFlow.View Content
        {
            get
            {
                return new MileRa.UIFlow.View() { ViewType = MileRa.UIFlow.ViewType.Miscellaneous, Widget = viewEol };
            }
        }

        public override void InitDynList(List<Tuple<string, string, string>> p)
        {
            viewEol.InitDynList(p);
        }

        public override void SetDataValue(int idx, string status, string result)
        {
            viewEol.SetDataValues(idx, status, result);
        }

        public override void InitIdent(List<Tuple<string, string>> p)
        {
            viewEol.InitIdent(p);
        }

        public override void InitParameter(List<Tuple<string, string, string>> p)
        {
            viewEol.InitParameter(p);
        }

        public override void InitPreCond(List<Tuple<string, string, string, string, string>> p)
        {
            viewEol.InitPreCond(p);
        }

        public override void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> p, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList)
        {
            viewEol.InitUI(count, codeLen, p,dynVals,resList);
        }

        public override string ToString()
        {
            return base.ToString();
        }

        public override void UpdateIdent(string mne, string v)
        {
            viewEol.UpdateIdent(mne, v);
        }

        public override void UpdatePreCond(string mne, float v, Edituple<float, float, bool> edituple)
        {
            viewEol.UpdatePreCond(mne, v, edituple);
        }

        public override void UpdateResVal(string mne, string v)
        {
            viewEol.UpdateResVal(mne, v);
        }

        public override void UpdateDynVal(string mne, string v)
        {
            viewEol.UpdateDynVal(mne, v);
        }

        public override void UpdateTime(List<Tuple<string, string, string>> p)
        {
            viewEol.UpdateTime(p);
        }

        public override void InitDynResult(List<Tuple<string, string, string>> p)
        {
            viewEol.InitResList(p);
        }

        public override void InitUI(string content, string imagePath, List<Tuple<string, string, string, string, string>> preCond, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList)
        {
        }

        protected override void UpdateState(int st)
        {
            viewEol.SetStatusMsg(StatMsg);
            switch (st)
            {
                case (int)ItemWave.State.stDone:
                    viewEol.EnableState(true, false);
                    break;
                case (int)ItemWave.State.stTout:
                    viewEol.EnableState(false, true);
                    break;
                default:
                    viewEol.EnableState(false, false);
                    break;
            }
        }

        /// <summary>
        /// The index is forwarded unchanged; the view alone decides what it selects.
        /// </summary>
        public override void recievedIndex(int targetIndex)
        {
            viewEol.recievedIndex(targetIndex);
        }

        public override void InitResList(List<Tuple<string, string, string>> p)
        {
            viewEol.InitResList(p);
        }
    }
    /// <summary>
    /// Owns the page, the panel callback and one cached adapter per screen; all screen getters and
    /// GetView return these cached instances.
    /// </summary>
    public class MAUIContainer : UIContainer
    {
        private readonly ContentPage frm;
        /// <summary>
        /// Invoked three times for each shown screen, once each for the main, sub and content
        /// panels, in that order.
        /// </summary>
        private readonly SetViewContentHandler callback;
        /// <summary>
        /// Static, so every container shares one popup instance, and each newly constructed
        /// container replaces it.
        /// </summary>
        public static MenuLoadingBar menuLoadingBar;
        private UIVehSel _uiVehSel = null;
        private UIIdent _uiIdent = null;
        private UIReport _uiReport = null;
        private UIRecord _uiRecord = null;
        private UIDTC _uiDTC = null;
        private UIDTC _uiDTCHist = null;
        private IViewDynVal _uiDynVal = null;
        private IViewActuators _uiActuator = null;
        private IViewAdjustments _uiAdjustment = null;
        private IViewSplFn _uiSplFn = null;
        private IViewC3i _uiC3i = null;
        private IViewEvacFill _uiEvac = null;
        private IViewRepairBleeding _uiRepairBleed = null;
        private IViewEOL _uiEol = null;
        private IViewDPF _uiDPF = null;
        private IViewGenRtn _uiGenRtn = null;
        private IViewSPCS _uiSPCS = null;

        /// <summary>
        /// The default menus and the loading bar are created here, so InitMainList, InitSubList and
        /// showLoading can use them before any screen is shown.
        /// </summary>
        public MAUIContainer(ContentPage frm, SetViewContentHandler callback)
        {
            this.frm = frm;
            this.callback = callback;
            DefaultMainList = new CustomControls.MainMenuControl();
            DefaultSubList = new CustomControls.SubMenuControl();
            menuLoadingBar = new CustomControls.MenuLoadingBar();
        }

        public override void ShowEx(Exception ex)
        {
            frm.DisplayAlert("Error", ex.Message, "OK");
        }
        /// <summary>
        /// Assumes DefaultMainList is still a MainMenuControl: the as-cast is not null-checked, so
        /// another type throws NullReferenceException, whereas InitSubList skips quietly.
        /// </summary>
        public override void InitMainList(string[] l, SelectionHandler calback)
        {
            CustomControls.MainMenuControl menulist = DefaultMainList as CustomControls.MainMenuControl;
            menulist.SetItems(l,calback);
        }

        public override void InitSubList(string[] l, SelectionHandler calback)
        {
            CustomControls.SubMenuControl menulist = DefaultSubList as CustomControls.SubMenuControl;
            menulist?.SetItems(l, calback);
        }
        /// <summary>
        /// frm must be a MainPage; any other ContentPage throws InvalidCastException here. The
        /// callback is passed on unchanged.
        /// </summary>
        public override void WaitForECUConnection(Action<bool> cb)
        {
            
            ((MainPage)frm).ShowSpinner(cb);

        }
        /// <summary>
        /// Like every screen getter below, this builds the adapter on first access and returns the
        /// same instance afterwards, so a screen keeps its view and state between visits.
        /// </summary>
        public override IUIView VehSelection
        {
            get
            {
                if (_uiVehSel == null)
                    _uiVehSel = new UIVehSel(this, new ViewVehicleSelection());

                return _uiVehSel;
            }
        }
        public override IUIView Ident
        {
            get
            {
                if (_uiIdent == null)
                    _uiIdent = new UIIdent(new ViewIdent());
                return _uiIdent;
            }
        }
        public override IUIView Report
        {
            get
            {
                if (_uiReport == null)
                    _uiReport = new UIReport(new ViewReport());
                return _uiReport;
            }
        }

        public override IUIView Record
        {
            get
            {
                if (_uiRecord == null)
                    _uiRecord = new UIRecord(new ViewRecord());
                return _uiRecord;
            }
        }

        public override IUIView DTC
        {
            get
            {
                if (_uiDTC == null)
                    _uiDTC = new UIDTC(new  ViewDtcs() {ShowErase=true });
                return _uiDTC;
            }
        }

        /// <summary>
        /// Uses the same UIDTC type as the DTC screen, but as a separate instance built with an
        /// extra true argument, so the two screens never share a view.
        /// </summary>
        public override IUIView DTCHist
        {
            get
            {
                if (_uiDTCHist == null)
                    _uiDTCHist = new UIDTC(new ViewDtcs() { ShowErase = true }, true);
                return _uiDTCHist;
            }
        }

        /// <summary>
        /// The DynVal, Actuator and Adjustment adapters also receive this container.
        /// </summary>
        public override IUIView DynVal
        {
            get
            {
                if (_uiDynVal == null)
                    _uiDynVal = new UIDynVal(new ViewDynVal(),this);
                return _uiDynVal;
            }
        }

        public override IUIView Actuator
        {
            get
            {
                if (_uiActuator == null)
                    _uiActuator = new  UIActuators(new ViewActuators(),this);
                return _uiActuator;
            }
        }

        public override IUIView Adjustment
        {
            get
            {
                if (_uiAdjustment == null)
                    _uiAdjustment = new UIAdjustments(new ViewAdjustments(),this);
                return _uiAdjustment;
            }
        }

        public override IUIView SplFn
        {
            get
            {
                if (_uiSplFn == null)
                    _uiSplFn = new UISplFn(this, new ViewSplFn());
                return _uiSplFn;
            }
        }

        public override IUIView SplFnC3i
        {
            get
            {
                if (this._uiC3i == null)
                    this._uiC3i = new UIC3i(new ViewC3i());
                return this._uiC3i;
            }
        }
        public override IUIView SplFnEvacRoutine
        {
            get
            {
                if (_uiEvac == null)
                    _uiEvac = new EvacFill(new ViewEvacFill());
                return _uiEvac;
            }
        }

        public override IUIView SplFnRepairBleed
        {
            get
            {
                if (_uiRepairBleed == null)
                    _uiRepairBleed = new RepairBleeding(new ViewRepairBleed());
                return _uiRepairBleed;
            }
        }

        public override IUIView SplFnEOL
        {
            get
            {
                if (_uiEol == null)
                    _uiEol = new EOL(new ViewEOL());
                return _uiEol;
            }
        }

        public override IUIView SplFnDPF
        {
            get
            {
                if (_uiDPF == null)
                    _uiDPF = new UIDPF(new ViewDPF());
                return _uiDPF;
            }
        }

        public override IUIView SplFnGenRtn
        {
            get
            {
                if (_uiGenRtn == null)
                    _uiGenRtn = new UIGenRtn(new  ViewGenRtn());
                return _uiGenRtn;
            }
        }

        public override IUIView SplFnSPCS
        {
            get
            {
                if (_uiSPCS == null)
                    _uiSPCS = new UISPCS(new ViewSPCS());
                return _uiSPCS;
            }
        }
        /// <summary>
        /// show view method initializes the given IUIView object
        /// and invokes the callback to set the content view objects on MAUI
        /// </summary>
        /// <param name="view">view object</param>
        public override async void ShowView(IUIView view)
        {
            // Because this is async void, callers cannot await the switch and regain control at
            // the first await inside ShowViewAsync; that method catches everything, so no
            // exception escapes here.
            await ShowViewAsync(view);
        }
        /// <summary>
        /// A count of one means showLoading and closeLoading never run their check-and-change of
        /// _isLoading at the same time; neither calls the other, which this non-reentrant semaphore
        /// requires.
        /// </summary>
        private SemaphoreSlim _loadingSemaphore = new SemaphoreSlim(1, 1);

        // Add a flag to track if loading is currently displayed
        private bool _isLoading = false;

        // ShowViewAsync with loading management
        private async Task ShowViewAsync(IUIView view)
        {
            // The order is: popup and delay, then Init, then close the popup, then base.ShowView,
            // then the three panel callbacks, so the new panels are handed over only after the
            // popup is closed.
            try
            {
                // Relies on the widget's ToString giving its full type name, which object.ToString
                // does unless overridden; only the vehicle selection screen skips the popup and
                // the delay.
                var widgetName = view.Content.Widget.ToString();
                if (widgetName != "MAUI.Views.ViewVehicleSelection")
                {
                    // Only show loading once
                    if (!_isLoading)
                    {
                       // This unlocked check avoids waiting on the semaphore when the popup is
                       // already up; showLoading checks the flag again under the lock.
                       await showLoading();
                    }

                    // Simulate connecting to ECU
                    await Task.Delay(3000);
                }

                // Init runs only after the wait has finished, so the loading popup covers the
                // whole setup.
                view.Init(dr);

                // Make sure loading is closed before showing the view
                if (_isLoading)
                {
                    // Closing here means the second close in finally normally finds _isLoading
                    // false and does nothing.
                    await closeLoading();
                }

                base.ShowView(view);

                // Each widget is cast to ContentView. A widget of another type throws
                // InvalidCastException, which the catch logs, and the panels after it are not
                // updated.
                callback.Invoke(PanelType.Main, view.MainList.ViewType, (ContentView)view.MainList.Widget);
                callback.Invoke(PanelType.Sub, view.SubList.ViewType, (ContentView)view.SubList.Widget);
                callback.Invoke(PanelType.Content, view.Content.ViewType, (ContentView)view.Content.Widget);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller never sees a failure; panels
                // already handed over before the error stay in place.
                Debug.WriteLine($"Error in ShowViewAsync: {ex.Message}");
            }
            finally
            {
                // Ensure loading is always closed, even if exceptions occur
                if (_isLoading)
                {
                    // This is reached after a failure in Init or a callback, so the popup cannot
                    // stay open.
                    await closeLoading();
                }
            }
        }

        // Show loading with proper flag management
        public async Task showLoading()
        {
            // The wait is asynchronous, so the calling thread is not blocked while closeLoading
            // holds the semaphore.
            await _loadingSemaphore.WaitAsync();
            try
            {
                if (!_isLoading)
                {
                    // The flag is set before the popup is queued, so any later caller sees loading
                    // as active at once.
                    _isLoading = true;
                    // The popup is posted to the main thread and not awaited, so showLoading can
                    // return before the popup appears, and exceptions from displaying it are not
                    // caught by this catch.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await PopupAction.DisplayPopup(menuLoadingBar);
                     });
                   
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error displaying popup: {ex.Message}");
            }
            finally
            {
                // Released in finally, so an exception cannot leave later show or close calls
                // waiting forever.
                _loadingSemaphore.Release();
            }
        }

        // Close loading with proper flag management
        public async Task closeLoading()
        {
            await _loadingSemaphore.WaitAsync();
            try
            {
                if (_isLoading)
                {
                   // The flag is cleared only after ClosePopup completes; if it throws, _isLoading
                   // stays true and the next closeLoading tries again.
                   await PopupAction.ClosePopup(menuLoadingBar);
                    _isLoading = false;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error closing popup: {ex.Message}");
            }
            finally
            {
                _loadingSemaphore.Release();
            }
        }
        /// <summary>
        /// Maps a menu string to its cached screen; matching is exact and case-sensitive.
        /// </summary>
        public override IUIView GetView(string f)
        {
            switch (f)
            {
                case "Read Info": return Ident;
                case "Generate Report": return Report;
                case "Record": return Record;
                case "Dynamic Values": return DynVal;
                case "VehSel":  return VehSelection;
                case "DTC":     return DTC ;
                case "DTC History":return DTCHist;
                case "Actuators": return Actuator;
                case "Adjustments": return Adjustment;
                case "C3i":return SplFnC3i ;
                case "DPF": return SplFnDPF;
                case "SPCS":return SplFnSPCS;
                case "GenericRoutine": return SplFnGenRtn;
                case "Evac":return SplFnEvacRoutine;
                case "RepairBleed":return SplFnRepairBleed ;
                case "EOL":return SplFnEOL ;
                // "Special Functions" and any unmatched string fall through to the
                // special-function screen with f as its main group; for example, GetView("Body")
                // calls SetMainGroup("Body") and returns that screen.
                case "Special Functions":
                default:
                    // The cast always succeeds, because SplFn returns the field typed IViewSplFn.
                    IViewSplFn view = (IViewSplFn)SplFn;
                    view.SetMainGroup(f);
                    return view;
            }
        }
    }
}
