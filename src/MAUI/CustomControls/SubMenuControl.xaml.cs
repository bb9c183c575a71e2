/*
 * Builds a row of menu buttons from a string array and highlights the chosen one. Each choice
 * refreshes the status bar with the active ECU name and passes the button text to the caller's
 * callback. SetItems must run first, because it creates the button list that Select walks and it
 * stores the callback. ShowSpinner opens a loading popup that reports cancellation through the
 * action it is given.
 */
using MileRa.UIFlow;
using Microsoft.Maui.Controls.Shapes;
using MAUI.Controls;

using MauiPopup;

namespace MAUI.CustomControls;
public partial class SubMenuControl : ContentView
{
    List<Button> btns;
    SelectionHandler callback;

    public SubMenuControl()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Resets every button to the grey style, then restyles the chosen one in orange. Exactly one
    /// button shows as selected afterwards.
    /// </summary>
    private void Select(Button b)
    {
      
        foreach(var btn in btns)
        {
            btn.BackgroundColor = Color.FromHex("#939598");
            btn.TextColor = Color.FromHex("#000000"); 
            btn.HeightRequest = 40;
            btn.Padding =new Microsoft.Maui.Thickness(5);
            btn.Margin = new Microsoft.Maui.Thickness(5);
            btn.FontSize = 16;
            btn.FontAttributes = FontAttributes.Bold;
            btn.CornerRadius=0;
        }
        
        b.BackgroundColor = Color.FromHex("#F47F21");
        b.TextColor = Color.FromHex("#000000");
        b.HeightRequest = 40;
        b.Padding = new Microsoft.Maui.Thickness(5);
        b.Margin = new Microsoft.Maui.Thickness(5);
        b.FontSize = 16;
        b.FontAttributes= FontAttributes.Bold;
        b.CornerRadius = 0;
        UpdateStatus();
        // The callback receives the button's text, so items with the same text cannot be told
        // apart.
        callback?.Invoke(b.Text);
    }
    public void SetItems(string[] items, SelectionHandler callback)
    {
        btns = new List<Button>(); 
        this.callback = callback;

        menustacklayout.Children.Clear();
        foreach (string item in items)
        {
            Button b = new Button() { Text = item, };
            b.Clicked += (s,e) =>Select(b);
            menustacklayout.Children.Add(b);
            btns.Add(b);
        }
        // Selecting the first button here calls the callback during SetItems itself. An empty
        // array creates no buttons and makes no call.
        if (btns.Count>0)  Select(btns[0]);
    }

    internal void ShowSpinner(Action<bool> cb)
    {
		// The popup's cancelled flag is passed straight on to cb.
		var ppage = new LoadingPopup(MileRa.DataModel.DiagData.DR, (bool cancelled) => cb(cancelled));
        UpdateStatus();
        PopupAction.DisplayPopup(ppage);
	}

    /// <summary>
    /// The text update is queued rather than run at once, so the status bar changes after the
    /// method returns.
    /// </summary>
    internal void UpdateStatus()
    {
        // UI updates need to run on the main (UI) thread
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
        {
            // Safely update the value on the main thread
            if (MileRa.DataModel.DiagData.DR?.ActiveECU != null)
            {
                Console.WriteLine("ECU Name Updated: " + MileRa.DataModel.DiagData.DR.ActiveECU.ECUName);
                statusBar.Text = MileRa.DataModel.DiagData.DR.ActiveECU.ECUName;
            }
            else
            {
                Console.WriteLine("No Active ECU detected!");
                statusBar.Text = "No ECU Connected";
            }

            // Ensure the UI reflects changes (if any framework issue)
            statusBar.Dispatcher.Dispatch(() =>
            {
                statusBar.IsVisible = false;
                statusBar.IsVisible = true;
            });
        });
    }
}
