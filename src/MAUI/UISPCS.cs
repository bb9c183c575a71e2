/*
 * Holds two adapters that bind the ViewSPCS and ViewGenRtn widgets to their IView contracts. Both
 * send widget events to HandleActivity with null data and pass precondition and value updates
 * through unchanged. Each overrides UpdateState the same way: it shows the base's StatMsg, then
 * maps the numeric state onto the widget's two EnableState flags. UISPCS also builds and refreshes
 * an MDP list sized by injector and array counts, while UIGenRtn sets up its whole screen in one
 * InitUI call.
 */
using MileRa.UIFlow;
using View = MileRa.UIFlow.View;

using MAUI.Views;

namespace MAUI;

internal class UISPCS : IViewSPCS
{
    public ViewSPCS viewSPCS;
    public UISPCS(ViewSPCS viewSPCS)
    {
        this.viewSPCS = viewSPCS;
        this.viewSPCS.UIEvent += (e)=> { HandleActivity(e,null); };
    }

    public override View Content => new() { ViewType = ViewType.Service, Widget = viewSPCS };
    protected override void InitMDPList(int injCount, int arrCount)
    {
        viewSPCS.InitMDPList(injCount, arrCount);
    }

    public override void UpdateMDPList(int v, List<Tuple<string, string, string>> list)
    {
        viewSPCS.UpdateMDPList(v, list);
    }

    /// <summary>
    /// The message is set before the switch so it appears for every state. Worked cases: stDone
    /// gives EnableState(true, false), stTout gives EnableState(false, true), and any other state
    /// clears both flags.
    /// </summary>
    protected override void UpdateState(int st)
    {
        viewSPCS.SetStatusMsg(this.StatMsg);
        switch (st)
        {
            case (int)ItemWave.State.stDone:
                viewSPCS.EnableState(true, false);
                break;
            case (int)ItemWave.State.stTout:
                viewSPCS.EnableState(false, true);
                break;
            default:
                viewSPCS.EnableState(false, false);
                break;
        }
    }

    public override void InitPreCond(List<Tuple<string, string, string, string, string>> p)
    {
        viewSPCS.InitPreCond(p);
    }

    public override void UpdatePreCond(string mne, float v, MileRa.DataModel.Edituple<float, float, bool> e)
    {
        viewSPCS.UpdatePreCond(mne, v, e);
    }
}

/// <summary>
/// Its UpdateState mirrors UISPCS.UpdateState, so a change to the state-to-flag mapping must be
/// made in both to keep the two screens consistent.
/// </summary>
internal class UIGenRtn : IViewGenRtn
{
    public ViewGenRtn view;
    public UIGenRtn(ViewGenRtn view)
    {
        this.view = view;
        this.view.UIEvent += (e) => { HandleActivity(e, null); };
    }

    public override View Content => new() { ViewType = ViewType.Service, Widget = view };

    protected override void UpdateState(int st)
    {
        view.SetStatusMsg(this.StatMsg);
        switch (st)
        {
            case (int)ItemWave.State.stDone:
                view.EnableState(true, false);
                break;
            case (int)ItemWave.State.stTout:
                view.EnableState(false, true);
                break;
            default:
                view.EnableState(false, false);
                break;
        }
    }

    public override void UpdatePreCond(string mne, float v, MileRa.DataModel.Edituple<float, float, bool> e)
    {
        view.UpdatePreCond(mne, v, e);
    }

    public override void UpdateDynVal(string mne, string v)
    {
        view.UpdateDynVal(mne, v);
    }

    public override void UpdateResVal(string mne, string v)
    {
        view.UpdateResVal(mne, v);
    }

    public override void InitUI(string content, string imagePath, List<Tuple<string, string, string, string, string>> preCond, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList)
    {
        view.InitUI(content, imagePath, preCond, dynVals, resList);
    }
}
