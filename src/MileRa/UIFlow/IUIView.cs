/*
 * Declares the contract between the flow and its screens. A view exposes its content and lists and
 * is set up with Init. It reports user actions as UIEvent values through its UIEvent event,
 * passing the source view and a next view.
 */
using MileRa.DataModel;

namespace MileRa.UIFlow
{
    public enum ViewType { Default, Hide, ViewSingle, Service, Miscellaneous }

    /// <summary>
    /// Events a screen raises; the second names are those the views raise for the same event.
    /// </summary>
    public enum UIEvent
    {
        Next, Back, Home, Reload, Act1, Act2, Act3, Act4,
        /// <summary>
        /// Aliases share the base values: STOP, REPAIRBLEED_EXECUTE_STOP and StopBleeding all equal
        /// Act2, so a handler cannot tell them apart.
        /// </summary>
        Done = Next,
        START = Act1, STOP = Act2, START_WITH_PARAMS = Act3,
        REPAIRBLEED_EXECUTE = Act3, REPAIRBLEED_EXECUTE_STOP = Act2, StartBleeding = Act4, StopBleeding = Act2,
        EraseDTC = Act1, UploadDTC = Reload, IDENT = Reload, DISPLAY_MAIN_MENU = Home,
    }

    public delegate void UIEventHandler(IUIView src, UIEvent ev, IUIView next);
    public delegate bool SelectionHandler(string selected);
    public delegate void SelectedUIHandler(IUIView view, string fn);

    public interface IUIView
    {
        View Content { get; }
        View MainList { get; }
        View SubList { get; }
        bool IsLocked { get; }
        event UIEventHandler UIEvent;
        void Init(Diagroot dr, object param = null);
        void Reload();
        void Stop();
        void HandleActivity(UIEvent ev, object data);
    }
}
