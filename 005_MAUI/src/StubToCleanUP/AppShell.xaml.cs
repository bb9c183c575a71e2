/*
 * Declares empty window types; three carry a nullable callback taking a UI event, two of them with
 * an extra object argument.
 */
namespace StubToCleanUP;

internal class ViewAdjustments : ContentView {
    internal void SetDataFields(List<Tuple<string, string, string, string>> name_val_unit_uiparam, Action<int, string> onValueSet) => throw new NotImplementedException();
    internal void SetDataValue(int idx, string val) => throw new NotImplementedException();
    internal void SetL2Menu(string[] l2, MileRa.UIFlow.SelectionHandler callback) => throw new NotImplementedException();
}

internal class ViewRecord : ContentView
{
    public Action<MileRa.UIFlow.UIEvent, object>? UIEvent { get; internal set; }
    internal void SetDataFields(string file, List<string> names) => throw new NotImplementedException();
    internal void SetDataValue(bool running, double ms, List<string> data) => throw new NotImplementedException();
}

internal class ViewDPF : ContentView
{
    internal Action<MileRa.UIFlow.UIEvent, object>? UIEvent;
    internal void InitUI(Tuple<int, string>[] cases, string ecuName) => throw new NotImplementedException();
    internal void UpdateFields(Tuple<string, string, string, string, bool>[] dyns) => throw new NotImplementedException();
    internal void UpdateStatus(bool success, string text) => throw new NotImplementedException();
}

internal class ViewSPCS : ContentView {
    public Action<MileRa.UIFlow.UIEvent>? UIEvent { get; internal set; }
    internal void InitMDPList(int injCount, int arrCount) => throw new NotImplementedException();
    internal void UpdateMDPList(int v, List<Tuple<string, string, string>> list) => throw new NotImplementedException();
    internal void SetStatusMsg(string msg) => throw new NotImplementedException();
    internal void EnableState(bool done, bool tout) => throw new NotImplementedException();
    internal void InitPreCond(List<Tuple<string, string, string, string, string>> p) => throw new NotImplementedException();
    internal void UpdatePreCond(string mne, float v, MileRa.DataModel.Edituple<float, float, bool> e) => throw new NotImplementedException();
}

internal class ViewReport : ContentView {
    internal void SetIdentFields(Tuple<string, string>[] fields, Action<MileRa.UIFlow.UIEvent> cb) => throw new NotImplementedException();
    internal void SetUserFields(Tuple<string, string>[] fields) => throw new NotImplementedException();
    internal void SetDynFields(Tuple<string, string, string>[] fields) => throw new NotImplementedException();
    internal void SetDTCCode(Tuple<string, string, string>[] result) => throw new NotImplementedException();
}
