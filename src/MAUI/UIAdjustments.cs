/*
 * Adapts a ViewAdjustments widget to the IViewAdjustments contract. Data fields, indexed value
 * updates and the second-level menu go to the widget, while the first-level menu is shown through
 * the parent MAUIContainer's sub-list. Init gives the base a fixed Adjustment group type instead
 * of the param it receives.
 */
using MileRa.UIFlow;
using View = MileRa.UIFlow.View;
using MileRa.DataModel;

using MAUI.Views;

namespace MAUI;

internal class UIAdjustments : IViewAdjustments
{
    ViewAdjustments viewAdjustments;
    MAUIContainer parent;
    public UIAdjustments(ViewAdjustments viewAdjustments, MAUIContainer parent)
    {
        this.viewAdjustments = viewAdjustments;
        this.parent = parent;
    }

    /// <summary>
    /// Each read builds a new View wrapper that marks the widget as a Service view.
    /// </summary>
    public override View Content => new() { ViewType = ViewType.Service, Widget = viewAdjustments };
    /// <summary>
    /// The param argument is ignored, so callers cannot change the group type.
    /// </summary>
    public override void Init(Diagroot dr, object param)
    {
        base.Init(dr, EGroupType.Adjustment);
    }
    public override void SetDataFields(List<Tuple<string, string, string, string>> name_val_unit_uiparam, Action<int, string> OnValueChange)
    {
        viewAdjustments.SetDataFields( name_val_unit_uiparam, OnValueChange );
    }
    public override void SetDataValue(int idx, string val)
    {
        viewAdjustments.SetDataValue(idx, val);
    }

    public override void SetL1Menu(string[] l1, SelectionHandler callback)
    {
        parent.InitSubList(l1, callback);
    }

    public override void SetL2Menu(string[] l2, SelectionHandler callback)
    {
        viewAdjustments.SetL2Menu(l2, callback);
    }
}
