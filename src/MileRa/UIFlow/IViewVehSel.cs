/*
 * Defines View, which pairs a display mode with an untyped widget. Also defines IViewVehSel, a
 * base view that hides both lists, does nothing on Stop, Reload or activity, and is never locked.
 */
using MileRa.DataModel;

namespace MileRa.UIFlow
{
    public class View
    {
        public ViewType ViewType;
        public dynamic Widget;
    }

    public abstract class IViewVehSel : IUIView
    {
        public View SubList => new View { ViewType = ViewType.Hide };

        public View MainList => new View { ViewType = ViewType.Hide };

        public abstract View Content { get; }
        public abstract event UIEventHandler UIEvent;

        public void Stop() { }
        public void Reload() { }

        public void HandleActivity(UIEvent ev, dynamic data) { }

        public abstract void Init(Diagroot dr, dynamic param);

        public bool IsLocked => false;
    }
}
