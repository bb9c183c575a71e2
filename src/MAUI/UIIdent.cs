/*
 * Adapts a ViewIdent widget to IViewIdent, passing field names, values, an image file and DTC code
 * tuples to it. Instead of calling HandleActivity, it re-raises the widget's field callbacks as
 * its own UIEvent.
 */
using MileRa.UIFlow;
using View = MileRa.UIFlow.View;

using MAUI.Views;

namespace MAUI;

internal class UIIdent: IViewIdent
{
    ViewIdent view;
    public UIIdent(ViewIdent view)
    {
        this.view = view;
    }

    public override View Content => new() { ViewType = ViewType.Service, Widget = view };

    public override event UIEventHandler? UIEvent;

    public override void SetDataFields(string[] fields)
    {
        // The callback is attached on each SetDataFields call and raises UIEvent with this adapter
        // as sender and null data.
        view.SetDataFields(fields, (e) => { UIEvent!.Invoke(this, e, null); });
    }

    public override void SetDataValue(int idx, string val)
    {
        view.SetDataValue(idx, val);
    }

    public override void SetImage(string file)
    {
        view.SetImage(file);
    }

    public override void SetDTCCode(Tuple<string, string, string>[] result)
    {
        view.SetDTCCode(result);
    }
}
