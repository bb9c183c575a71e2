/*
 * Adapts a ViewRecord widget to IViewRecord. SetDataFields passes the log file and column names,
 * and SetLog passes the running flag, a millisecond value and log lines to the widget's
 * SetDataValue. Widget events reach HandleActivity together with their data.
 */
using MileRa.UIFlow;
using View = MileRa.UIFlow.View;

using MAUI.Views;

namespace MAUI;

internal class UIRecord : IViewRecord
{
    ViewRecord view;
    public UIRecord(ViewRecord view)
    {

        this.view = view;
        this.view.UIEvent += (UIEvent e, object d)=>
        {
            HandleActivity(e,d);
        };
    }

    public override View Content => new() { ViewType = ViewType.Service, Widget = view };

    public override void SetDataFields(string file, List<string>name)
    {
        view.SetDataFields(file, name);
    }

    public override void SetLog(bool running, double ms, List<string>data)
    {
        view.SetDataValue( running, ms, data);
    }
}
