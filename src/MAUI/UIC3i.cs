/*
 * Adapts a ViewC3i widget to IViewC3i by forwarding field updates and UI setup, and routes the
 * widget's UIEvent into HandleActivity.
 */
using MileRa.UIFlow;
using View = MileRa.UIFlow.View;

using MAUI.Views;

namespace MAUI;

internal class UIC3i : IViewC3i
{
    ViewC3i viewC3i;

    public UIC3i(ViewC3i viewC3i)
    {
        this.viewC3i = viewC3i;
        viewC3i.UIEvent += HandleActivity;
    }

    public override void UpdateFields(string?[] data, string err)
    {
        // A null data array is replaced with an empty one before it reaches the widget.
        viewC3i.UpdateFields(data ?? [], err);
    }

    public override void InitUI(int count, int codeLen, string imagePath)
    {
        viewC3i.InitUI(count, codeLen, imagePath);
    }

    public override View Content => new() { ViewType = ViewType.Service, Widget = viewC3i };
}
