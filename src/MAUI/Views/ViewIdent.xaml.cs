/*
 * Shows a vehicle's identification fields and their values, a list of diagnostic trouble codes, a
 * vehicle image and the active ECU name in a status bar. The caller must call SetDataFields first:
 * it stores the event callback and builds one empty row per field label, and SetDataValue then
 * fills those rows by index. The Close and Refresh buttons report back through that stored
 * callback with UIFlow events. The status bar reads DiagData.DR's active ECU and is refreshed on
 * construction, ECU selection, spinner display and parent or binding changes.
 */
using MileRa;
using MileRa.DataModel;
using DorvoRia;
using System.ComponentModel;
using System.Windows.Input;

namespace MAUI.Views;

public partial class ViewIdent : ContentView
{
    EV_Diag.Conversions conversions;
    /// <summary>
    /// Stays null until SetDataFields runs. Close checks it for null before invoking it, and
    /// Refresh invokes it directly.
    /// </summary>
    WinUIEventHandler _callback;
    public ICommand SelectECUCommand { get; private set; }

    List<string> dtList = new List<string>();
    List<string> dtListVal = new List<string>();
    private Border _previousTappedBorder = null;

    /// <summary>
    /// Rows for collectionViewVehicle, where row i holds the label fields[i + 1].
    /// </summary>
    List<IdentModelClass> list = new List<IdentModelClass>();

    public ViewIdent()
	{
		InitializeComponent();
        conversions = new EV_Diag.Conversions();
        SelectECUCommand = new Command<string>(OnECUSelected);
        // Binding to the view itself lets the XAML reach SelectECUCommand.
        BindingContext = this;
        UpdateStatusBar();
    }

    internal void SetDataFields(string[] fields,WinUIEventHandler callback)
    {
        _callback = callback;
        // fields[0] is the vehicle name, so the array needs at least one element.
        vehicleName.Text = fields[0]; APP.Log("App: ViewIdent: Count: " + fields.Length);
        list = new List<IdentModelClass>();
        // Starts at 1 to skip the name, so {"Car","VIN","SW"} gives rows VIN (index 0) and SW
        // (index 1).
        for (int i = 1; i < fields.Length; i++)
        {
            var model = new IdentModelClass() { Name = fields[i], Value = "" };
            list.Add(model);
        }
        collectionViewVehicle.ItemsSource = list;
    }

    internal void SetDataValue(int idx, string val)
    {
        APP.Log("App: ViewIdent: SetDataValue["+ idx + "]: " + val);
        // idx follows the row numbering from SetDataFields, so idx 0 is fields[1].
        list[idx].Value = val;
        // Assigning a new list instance changes ItemsSource, so the view rebinds the rows with the
        // updated values.
        collectionViewVehicle.ItemsSource = list.ToList();
    }

    internal void SetDTCCode(Tuple<string, string, string>[] result)
    {
        // This local list shadows the field, so the identification rows are left untouched.
        List<DTCModelClass> list = new List<DTCModelClass>();
        for (int i = 0; i < result.Length; i++)
        {
            // Id is the 1-based position, and Item3 is passed through conversions to produce the
            // displayed status.
            var model = new DTCModelClass() { Id = (i+1).ToString(), Code = result[i].Item1, Text = result[i].Item2,Status= conversions.GetStringConversion(result[i].Item3) };
            list.Add(model);
        }
        collectionDtc.ItemsSource = list;
    }

    internal void SetImage(string file)
    {
        vImage.Source = file;
    }
    async private void Button_Close(object sender, EventArgs e)
    {
        Button closeButton = (Button)sender;
        // The button stays orange with black text for the 1.5 s close delay and then goes back to
        // grey with white text.
        closeButton.BackgroundColor = Color.FromArgb("#F47F21");
        closeButton.TextColor = Color.FromHex("#000000");

        await PerformCloseOperationAsync();

        closeButton.BackgroundColor = Color.FromArgb("#939598");
        closeButton.TextColor = Color.FromHex("#FFFFFF");
    }

    private async Task PerformCloseOperationAsync()
    {
        await Task.Delay(1500);
        _callback?.Invoke(UIFlow.UIEvent.DISPLAY_MAIN_MENU);
        APP.Log("Close operation performed.");
    }

    private void Button_Refresh(object sender, EventArgs e)
    {
        _callback.Invoke(UIFlow.UIEvent.IDENT);
    }

    internal void ShowSpinner(Action<bool> cb)
    {
        var lp = new MAUI.CustomControls.LoadingPopup(DiagData.DR, (bool cancelled) =>
        {
            cb(cancelled);
        });
        UpdateStatusBar();
        MauiPopup.PopupAction.DisplayPopup(lp);
    }

    internal void UpdateStatusBar()
    {
        // If DR, ActiveECU or ECUName is null, the placeholder text is shown.
        statusBar.Text = (DiagData.DR?.ActiveECU?.ECUName == null) ? " No ECU Selected" : DiagData.DR.ActiveECU.ECUName;
    }
    // Event handler for ECU selection
    private void OnECUSelected(string ecuName)
    {
        if (!string.IsNullOrEmpty(ecuName))
        {
            // Make the selected ECU the active one
            DiagData.DR.SelectECU(ecuName);
            // Refresh the status bar
            UpdateStatusBar();
        }
    }


    private void OnBorderTapped(object sender, EventArgs e)
    {
    }

    private void OnDiagDataChanged(object sender, PropertyChangedEventArgs e)
    {
        // Trigger UI update
        if (e.PropertyName == "ActiveECU")
        {
            UpdateStatusBar();
        }
    }

    protected override void OnParentSet()
    {
        base.OnParentSet();
        // Scrolls back to the top whenever the view is attached to a new parent.
        InfoScrollView?.ScrollToAsync(0, 0, false);

        UpdateStatusBar();
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        UpdateStatusBar();

    }
}
