/*
 * Declares empty window types; three carry a nullable callback taking a UI event, two of them with
 * an extra object argument.
 */
namespace StubToCleanUP;

internal class ViewAdjustments : Microsoft.Maui.Controls.Window {
}

internal class ViewRecord : Window
{
    public Action<MileRa.UIFlow.UIEvent, object>? UIEvent { get; internal set; }
}

internal class ViewDPF : Window
{
    internal Action<MileRa.UIFlow.UIEvent, object>? UIEvent;
}

internal class ViewSPCS : Window {
    public Action<MileRa.UIFlow.UIEvent>? UIEvent { get; internal set; }
}

internal class ViewReport : Window {
}
