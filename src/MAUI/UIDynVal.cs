/*
 * Adapts a ViewDynVal widget to IViewDynVal for the dynamic-value screen. Name/unit field lists,
 * indexed value updates and the second-level menu go to the widget, whereas the first-level menu
 * is placed in the parent MAUIContainer's sub-list. Init reports the DynVal group type to the base
 * and ignores its param.
 */
using MileRa.UIFlow;
using View = MileRa.UIFlow.View;

using MAUI.Views;

// The tests drive the screen adapters and views, which are internal (the program's one such line).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("EV_Diag.Tests")]

namespace MAUI;
internal class UIDynVal : IViewDynVal
{
    ViewDynVal viewDynParam;
    MAUIContainer parent;

    public UIDynVal(ViewDynVal viewDynParam, MAUIContainer parent)
    {
        this.viewDynParam = viewDynParam;
        this.parent = parent;
    }
    public override View Content => new() { ViewType = ViewType.Service, Widget = viewDynParam };

    public override void Init(MileRa.DataModel.Diagroot dr, object param)
    {
        // The group type is fixed here, so a param passed by the caller has no effect.
        base.Init(dr, MileRa.DataModel.EGroupType.DynVal);
    }

    public override void SetDataFields(List<Tuple<string, string>> name_unit)
    {
        viewDynParam.SetDataFields(name_unit);
    }

    public override void SetDataValue(int idx, string val)
    {
        viewDynParam.SetDataValue(idx, val);
    }
    public override void SetL1Menu(string[] l1, SelectionHandler callback)
    {
        // Level-one entries live in the container's shared sub-list rather than in this widget.
        parent.InitSubList(l1, callback);
    }
    public override void SetL2Menu(string[] l2, SelectionHandler callback)
    {
        viewDynParam.SetL2Menu(l2, callback);
    }
}
