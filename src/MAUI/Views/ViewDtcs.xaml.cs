/*
 * Shows a list of trouble codes and a second environment list, with a status bar naming the active
 * ECU on the shared DiagData.DR. UpdateCode fills numbered code rows and stores a callback;
 * tapping a row highlights its border and passes the row's code to that callback, while UpdateEnv
 * fills the second list. Erase and reload raise EraseDTC and UploadDTC through UIEvent, and erase
 * does so only after a yes/no prompt. The view is its own binding context for ShowErase and
 * SelectECUCommand.
 */
using EV_Diag;
using MileRa.DataModel;
using MileRa.UIFlow;
using MAUI.CustomControls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace MAUI.Views;

// ViewModel class for binding
public class DTCModelClass
{
    public string Id { get; set; }
    public string Code { get; set; }
    public string Text { get; set; }
    public string Status { get; set; }
    public string Link { get; set; }
}
public partial class ViewDtcs
{
    /// <summary>
    /// Turns each code's raw status into display text in UpdateCode; UpdateEnv shows its status
    /// unconverted.
    /// </summary>
    Conversions conversions;
    SelectionHandler envCallback;
    public System.Windows.Input.ICommand SelectECUCommand { get; private set; }

    public ViewDtcs()
    {
        InitializeComponent();
        // Erase is hidden until something sets ShowErase; the setter raises PropertyChanged so
        // bound controls follow.
        ShowErase = false;
        conversions = new Conversions();
        SelectECUCommand = new Command<string>(OnECUSelected);
        BindingContext = this;
        UpdateStatusBar();
    }
    bool showErase;
    public bool ShowErase { get { return showErase; } set { showErase = value; OnPropertyChanged(); } }

    public event WinUIEventHandler? UIEvent;
    string basePath = "";
    /// <summary>
    /// A null array clears the list; rows carry only code, text and raw status, with Id and Link
    /// left null.
    /// </summary>
    internal void UpdateEnv(Tuple<string, string, string>[]? code)
    {
        var list = new List<DTCModelClass>();
        if (code != null)
            for (int i = 0; i < code.Length; i++)
            {
                DTCModelClass model = new DTCModelClass();
                model.Code = code[i].Item1;
                model.Text = code[i].Item2;
                model.Status = code[i].Item3;
                list.Add(model);
            }
        collectionViewEnv.ItemsSource = list;
    }

    internal void UpdateCode(string basePath, Tuple<string, string, string>[] code, SelectionHandler callback)
    {
        // A blank path clears basePath; otherwise it is trimmed and resolved against the current
        // directory, so "logs" becomes an absolute path.
        if (!String.IsNullOrWhiteSpace(basePath))
            this.basePath = Path.GetFullPath(basePath.Trim());
        else
            this.basePath = "";
        APP.Log("App: ViewDtcs: Count: " + code.Length.ToString());
        var list = new List<DTCModelClass>();
        // The callback is cleared before the rows are built and set again only after, so a failure
        // while building leaves no callback attached.
        envCallback = null;

        for (int i = 0; i < code.Length; i++)
        {
            DTCModelClass model = new DTCModelClass()
            {
                Id = (i + 1).ToString(),
                Code = code[i].Item1,
                Text = code[i].Item2,
                Status = conversions.GetStringConversion(code[i].Item3),
                Link = code[i].Item1
            };
            list.Add(model);
        }
        envCallback = callback;
        collectionViewDtc1.ItemsSource = list;
    }
    internal void ShowSpinner(Action<bool> cb)
    {
        var loadingPopup = new LoadingPopup(MileRa.DataModel.DiagData.DR, (cancelled) =>
        {
            cb(cancelled);
        });
        UpdateStatusBar();
        MauiPopup.PopupAction.DisplayPopup(loadingPopup);
    }

    internal void UpdateStatusBar()
    {
        // Falls back to " No ECU Selected" when there is no DiagData, active ECU or ECU name.
        statusBar.Text = $"{(DiagData.DR?.ActiveECU?.ECUName != null ? DiagData.DR.ActiveECU.ECUName : " No ECU Selected")}";
    }

    void OnECUSelected(string ecuName)
    {
        if (!string.IsNullOrEmpty(ecuName))
        {
            DiagData.DR.SelectECU(ecuName);
            UpdateStatusBar();
        }
    }
    private async void Button_Erase(object sender, EventArgs e)
    {
        if (sender is Button btnErase)
        {
            // The button stays orange while the prompt is open and returns to grey after either
            // answer.
            btnErase.BackgroundColor = Microsoft.Maui.Graphics.Color.FromHex("#F47F21");
            bool result = await Application.Current.MainPage.DisplayAlert("Erase DTC", "Do you want to Erase DTC?", "Yes", "No");
            if (result)
            {
                UIEvent?.Invoke(MileRa.UIFlow.UIEvent.EraseDTC);
            }
            btnErase.BackgroundColor = Microsoft.Maui.Graphics.Color.FromHex("#939598");
        }
    }
	
	 private void Button_Reload(object sender, EventArgs e)
    {
        if (sender is Button btnReload)
        {
            btnReload.BackgroundColor = Microsoft.Maui.Graphics.Color.FromHex("#F47F21");
            // Keeps the button orange for about a second on a background task, then raises
            // UploadDTC and restores grey on the main thread; the handler itself returns at once.
            Task.Run(() =>
            {
                Thread.Sleep(1000);
                Device.BeginInvokeOnMainThread(() =>
                {
                    UIEvent?.Invoke(MileRa.UIFlow.UIEvent.UploadDTC);
                    btnReload.BackgroundColor = Microsoft.Maui.Graphics.Color.FromHex("#939598");
                });
            });
        }
	}
	
    /// <summary>
    /// The one border kept highlighted; each new tap turns it white again before marking the new
    /// one.
    /// </summary>
    private Border? _previousTappedBorder = null;
 
    private void OnBorderTapped(object sender, EventArgs e)
    {
        var currentBorder = sender as Border;

        if (currentBorder != null)
        {
            // Reset background of the previously tapped Border, if any
            if (_previousTappedBorder != null)
            {
                _previousTappedBorder.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF"); // Original color
            }

            // Apply background color to the currently tapped Border
            currentBorder.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#F47F21"); // New color

            // Store the currently tapped Border as the previous one for the next tap
            _previousTappedBorder = currentBorder;
        }
		
		// Rows whose Link trims to empty or to "----" are highlighted but never reach envCallback;
		// a Link of " ---- " is skipped this way.
		if (currentBorder?.BindingContext is DTCModelClass model && model.Link.Trim() is not ("" or "----"))
        {
            envCallback?.Invoke(model.Link);
        }
    }

    private void OnDiagDataChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to ActiveECU refresh the status bar.
        if (e.PropertyName == nameof(DiagData.ActiveECU))
        {
            UpdateStatusBar();
        }
    }
    protected override void OnParentSet()
    {
        base.OnParentSet();
        UpdateStatusBar();
    }
    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        UpdateStatusBar();
    }
}
