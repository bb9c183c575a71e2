/*
 * Adapts a ViewDPF widget to IViewDPF by passing the status, dynamic field tuples, and the case
 * list with the ECU name to the widget unchanged.
 */
using MileRa.UIFlow;
using View = MileRa.UIFlow.View;

using MAUI.Views;

namespace MAUI;

internal class UIDPF : IViewDPF
{
    ViewDPF viewDPF;
    public UIDPF(ViewDPF viewDPF)
    {
        this.viewDPF = viewDPF;
        // The handler is attached once in the constructor, so widget events reach HandleActivity
        // for the whole life of this adapter.
        this.viewDPF.UIEvent += HandleActivity;
    }

    public override void UpdateStatus(bool success, string text)
    {
        viewDPF.UpdateStatus( success, text);
    }

    public override void UpdateFields(Tuple<string, string, string, string, bool>[] dyns)
    {
        viewDPF.UpdateFields(dyns);
    }

    public override void InitUI(Tuple<int, string>[] cases, string ecuName)
    {
        viewDPF.InitUI(cases, ecuName);
    }

    public override View Content => new() { ViewType = ViewType.Service, Widget = viewDPF };
}
