/*
 * Hosts a special-function screen that swaps sub-views into its widget's content panel. The parent
 * container lists the functions. When one is picked, the handler looks up the view for that
 * function, places its widget in ViewSplFn.ContentPanel and reports the view to the caller. Reload
 * and Stop act only on the current sub-view.
 */
using MileRa.UIFlow;
using View = MileRa.UIFlow.View;
using MAUI.Views;
namespace MAUI;

internal class UISplFn : IViewSplFn
{
    MAUIContainer parent;
    ViewSplFn viewSplFn;
    public UISplFn(MAUIContainer frmUIContainer, ViewSplFn viewSplFn)
    {
        this.parent = frmUIContainer;
        this.viewSplFn = viewSplFn;
    }

    public override View Content => new() { ViewType = ViewType.Service, Widget = viewSplFn };

    IUIView? curView = null;
    public override void Reload()
    {
        curView?.Reload();
    }

    public override void Stop()
    {
        curView?.Stop();
    }

    public override void UpdateSubList(string[] l, SelectedUIHandler callback)
    {
        parent.InitSubList(l, (fn) =>
        {
            // A locked current view blocks the switch, so this returns false before curView is
            // replaced.
            if (curView is {IsLocked: true })
                return false;

            curView = parent.GetView(GetSplFnView(fn));
            // If no view is found, curView has already been set to null, so later Reload and Stop
            // calls do nothing.
            if (curView == null)
                return false;

            viewSplFn.ContentPanel = curView.Content.Widget;
            callback(curView, fn);
            return true;
        });
    }
}
