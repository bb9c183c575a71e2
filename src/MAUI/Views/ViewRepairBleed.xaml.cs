/*
 * Runs a repair bleeding procedure in two stages, listed in a side menu as "Pre-Conditions" and
 * "Tests". Each stage swaps either the PreCondition view or the RepairBleeding_Parameter view into
 * ContentSPnl. A controller fills these child views through the Init methods and pushes live
 * values through the Update and SetDataValues methods. The view reports Start and Stop back
 * through UIEvent. Next moves from the precondition stage to the test stage, shows instruction
 * popups, and replaces the Next button with Start and Stop. EnableState and SetStatusMsg run their
 * control updates through the Dispatcher. A status containing "Completed, 1" opens a result popup.
 */
using DorvoRia;
using MAUI.CustomControls;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using EV_Diag.CustomControls;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui.Platform;
using MauiPopup;
using MileRa;
using MileRa.DataModel;

namespace MAUI.Views;

public partial class ViewRepairBleed : ContentView
{
    System.Action<string> OnStart;
    System.Action<string> OnStop;
    PreCondition preCond;
    /// <summary>
    /// Filled by InitResList and updated by UpdateResVal.
    /// </summary>
    UIResult resCond;

    RepairBleeding_Parameter parameterView;
    EV_Diag.CustomControls.RepairBleedingResultPopup _repairBleedingResultPopup;
    PrePopup prePopup;
    MenuLoadingBar _menuloadingbar;
    /// <summary>
    /// Raised with a UIFlow event and a string payload, which is null for Stop.
    /// </summary>
    public event WinUIDataEventHandler UIEvent;

    public ObservableCollection<MethodDetail> Methods { get; set; }

    public ViewRepairBleed()
    {
        InitializeComponent();
        preCond = new PreCondition();
        resCond = new UIResult();
        prePopup = new PrePopup();
        _menuloadingbar = new MenuLoadingBar();
        PopupAction.ClosePopup(_menuloadingbar);

        parameterView = new RepairBleeding_Parameter();
        // These names must match the string comparisons in MenuOnSelectionChanged, InitUI and
        // btnNext_Clicked.
        Methods = new ObservableCollection<MethodDetail>
       {
           new MethodDetail { Name = "Pre-Conditions" },
           new MethodDetail { Name = "Tests" }
       };

        DynMenu.ItemsSource = Methods;

    }
    private void MenuOnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The result is null when the selection is cleared, and then nothing changes.
        var selectedMethod = e.CurrentSelection.FirstOrDefault() as MethodDetail;
        if (selectedMethod != null)
        {
            if (selectedMethod.Name == "Pre-Conditions")
            {
                ContentSPnl.Children.Clear();
                if (preCond == null)
                    return;
                ContentSPnl.Children.Add(preCond);
            }
            else if (selectedMethod.Name == "Tests")
            {
                ContentSPnl.Children.Clear();
                if (parameterView == null)
                    return;
                ContentSPnl.Children.Add(parameterView);
            }
            // Moves the highlight only after the content has been swapped.
            UpdateMenuBackground(selectedMethod.Name);
        }
    }

    internal void UpdatePreCond(string mne, float v, Edituple<float, float, bool> e)
    {
        preCond.Update(mne, v, e);
    }
    internal void InitPreCond(List<Tuple<string, string, string, string, string>> p)
    {   
        try
        {           
            // Exceptions from Init are printed to the debug output and not rethrown to the caller.
            preCond.Init(p);
        }
        catch (Exception ex) { Debug.Print(ex.Message); }
    }
    internal void InitIdent(List<Tuple<string, string>> p)
    {
        try
        {
            preCond.InitIdent(p);
            // The three instruction screens are handed to a new PrePopup together.
            Screen[] screens = new Screen[]
            {
            new Screen {Name = "screen1", Points = new List<string> { "Check and verify ECU identifications and Press Next." }},
            new Screen {Name = "screen1", Points = new List<string> { "Turn Ignition ON.","Press Next When Ready." }},
            new Screen {Name = "screen1", Points = new List<string> { "Attach power bleeder and set to 29 PSI/2 Bar.","Press Next When Ready." }}
            };

            var pop = new PrePopup();
            pop.show(screens);
            if (pop != null)
            {
                // Posts the popup display to the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                    {
                        PopupAction.DisplayPopup(pop);
                    });
            }
            else
            {
                Debug.Print("Popup instance is null.");
            }
        }
        catch (Exception ex) { Debug.Print(ex.Message); }
    }
    internal void UpdateIdent(string mne, string v)
    {
        preCond.Update(mne, v);
    }
    internal void SetDataValues(int idx, string status, string result)
    {
        // idx selects the row in the parameter view.
        parameterView.SetDataValues(idx, status, result);
    }
    internal void InitParameter(List<Tuple<string, string, string, string>> p)
    {
        try
        {
            parameterView.Init(p);
        }
        catch (Exception ex) { Debug.Print(ex.Message); }
    }

    internal void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> p, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList)
    {
        // With an empty p the content stays as it is, but the menu highlight below still moves to
        // "Pre-Conditions".
        if (p.Count != 0)
        {
            preCond.Init(p);
            ContentSPnl.Children.Clear();
            if (preCond == null)
                return;
            ContentSPnl.Children.Add(preCond);
            btnStart.IsVisible = false;
            btnStop.IsVisible = false;
            // Only Next is shown at this stage, so a test cannot start until btnNext_Clicked swaps
            // the buttons.
            btnNext.IsVisible = true;
        }
        UpdateMenuBackground("Pre-Conditions");
    }
 
    /// <summary>
    /// Unlike the five-argument overload, this one leaves the button visibility and the menu
    /// highlight unchanged.
    /// </summary>
    internal void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> p)
    {
        preCond.Init(p);
        if (p != null)
        {
            ContentSPnl.Children.Clear();
            if (preCond == null)
                return;
            ContentSPnl.Children.Add(preCond);
        }
    }

    private async void btnStart_Clicked(object sender, EventArgs e)
    {
        // The selection and the row list are read from static members of RepairBleeding_Parameter.
        var selectedParameter = RepairBleeding_Parameter.SelectedItem;
        var list = RepairBleeding_Parameter.list;
        // Selecting the third row gives "2".
        var idx = list.IndexOf(selectedParameter).ToString();

        // With no selection, Start stays enabled, Stop is disabled and popupView is shown.
        if (selectedParameter == null)
        {
            btnStart.IsEnabled = true;
            btnStop.IsEnabled = false;
            EnableState(btnStart.IsEnabled, btnStop.IsEnabled);
            popupView.Show();
        }
        else
        {
            // The payload is the upper-cased name with spaces turned into underscores, a comma,
            // and the index, so "Rear Left" at index 0 becomes "REAR_LEFT,0".
            UIEvent?.Invoke(UIFlow.UIEvent.REPAIRBLEED_EXECUTE, selectedParameter.Name.ToUpper().Replace(' ', '_') + "," + idx);
        }
    }

    private void ShowAlert(string title, string message)
    {
        Device.BeginInvokeOnMainThread(() =>
        {
            Application.Current.MainPage.DisplayAlert(title, message, "OK");
        });
    }

    private void btnNext_Clicked(object sender, EventArgs e)
    {
        ContentSPnl.Children.Clear();
        if (parameterView == null)
            return;
        ContentSPnl.Children.Add(parameterView);
        // Instruction screens for the test stage, shown when entering it.
        Screen[] screens = new Screen[]
        {
        new Screen {Name = "screen1", Points = new List<string> { "The brake pedal must be pumped continuously once the bleeder is opened", "Follow the test sequence as","Rear Left(RL)", "Front Left(FL)", "Front Rear(FR)", "Rear Right(RR)" }},
        new Screen {Name = "screen1", Points = new List<string> { "Select start and then open the first bleeder in the sequence.", "Once the bleeder is open start pumping the brake pedal." }}
        };
        var pop = new PrePopup();
        pop.show(screens);
        PopupAction.DisplayPopup(pop);

        // Swaps the precondition button set for the test button set.
        btnStart.IsVisible = true;
        btnStop.IsVisible = true;
        btnNext.IsVisible = false;

        UpdateMenuBackground("Tests");
    }

    internal void EnableState(bool canStart, bool canStop)
    {
        // Ensure UI updates are applied on the main thread
        Dispatcher.Dispatch(() =>
        {
            btnStart.IsEnabled = canStart;
            btnStop.IsEnabled = canStop;
        });
    }

    internal void SetStatusMsg(string statMsg)
    {
        Dispatcher.Dispatch(() =>
        {
            lblStatus.Text = statMsg;
            // The popup receives the text before the first comma, so "Bleed Completed, 1" shows
            // "Bleed Completed".
            if (statMsg.Contains("Completed, 1"))
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _repairBleedingResultPopup = new RepairBleedingResultPopup();
                    _repairBleedingResultPopup.Show(statMsg.Split(',')[0]);
                    PopupAction.DisplayPopup(_repairBleedingResultPopup);
                });
            }
        });
    }

    private void BtnStop_Click(object sender, EventArgs e)
    {
        var selectedParameter = RepairBleeding_Parameter.SelectedItem;

        UIEvent?.Invoke(UIFlow.UIEvent.REPAIRBLEED_EXECUTE_STOP, null);
    }

    internal void UpdateResVal(string mne, string v)
    {
        resCond.Update(mne, v);
    }

    /// <summary>
    /// The matching entry turns orange and every other entry turns grey, so a name with no match
    /// leaves all entries grey.
    /// </summary>
    private void UpdateMenuBackground(string selectedMethodName)
    {
        // Update MenuView background color
        foreach (var item in Methods)
        {
            if (item.Name == selectedMethodName)
            {
                item.BackgroundColor = Color.FromArgb("#F47F21");
            }
            else
            {
                item.BackgroundColor = Color.FromArgb("#939598");
            }
        }
    }

    internal void InitResList(List<Tuple<string, string, string>> p)
    {
        resCond.Init(p);
    }

    /// <summary>
    /// A menu entry that raises PropertyChanged, so the bound menu recolors when
    /// UpdateMenuBackground sets BackgroundColor.
    /// </summary>
    public class MethodDetail : INotifyPropertyChanged
    {
        private string _name;
        private Color _backgroundColor = Colors.Transparent; // Default background color

        public string Name
        {
            get => _name;
            set
            {
                // Raises the notification only on an actual change, which avoids redundant
                // rebinding.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged();
                }
            }
        }

        public Color BackgroundColor
        {
            get => _backgroundColor;
            set
            {
                if (_backgroundColor != value)
                {
                    _backgroundColor = value;
                    OnPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the name of the calling property when no name is given.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
