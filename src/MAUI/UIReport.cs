/*
 * Adapts a ViewReport widget to IViewReport by forwarding ident, user and dynamic field tuples and
 * DTC codes to the report screen.
 */
using MileRa.UIFlow;
using View = MileRa.UIFlow.View;
using MAUI.Views;

namespace MAUI;

internal class UIReport : IViewReport
{
    ViewReport view;
    public UIReport(ViewReport view)
    {
        this.view = view;
    }

    public override View Content => new() { ViewType = ViewType.Service, Widget = view};

    public override event UIEventHandler? UIEvent;

    public override void SetIdentFields(Tuple<string, string>[] fields)
    { 
        // Only the ident fields get a callback; its events are re-raised as this adapter's UIEvent
        // with itself as sender and null data, so user and dynamic fields raise no event through
        // this adapter.
        view.SetIdentFields( fields,(ev)=>UIEvent!.Invoke(this,ev,null));
        
    }

    public override void SetUserFields(Tuple<string, string>[] fields)
    {
        view.SetUserFields(fields);
    }

    public override void SetDynFields(Tuple<string, string, string>[] fields)
    {
        view.SetDynFields( fields);
    }

    public override void SetDTCCode(Tuple<string, string, string>[] result)
    {
        view.SetDTCCode(result);
    }
}
