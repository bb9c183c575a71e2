/*
 * Runs an end-of-line test screen: a three-entry side menu swaps one of several reused child views
 * into ContentSPnl, and the host feeds those views through the Init and Update methods. Control
 * moves through the screen in steps. InitUI shows the pre-conditions with only Next visible. Next
 * switches to the parameters and reveals Start and Stop. A status message containing "Completed,
 * 1" moves to the results. Start and Stop raise UIEvent; Start's payload is built from
 * EolParameter's static list, and the highlighted menu entry is kept in step by
 * UpdateMenuBackground.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Management;
using System.Security.Cryptography;
using System.Text.Json;
using MAUI.CustomControls;
using System.Runtime.CompilerServices;
using MileRa.DataModel;
using System;
using EV_Diag.CustomControls;

namespace MAUI.Views;

public partial class ViewEOL : ContentView
{
    /// <summary>
    /// The menu entries. Their names are matched as literal strings in MenuOnSelectionChanged,
    /// UpdateMenuBackground, SetStatusMsg and InitUI, so renaming an entry means changing every one
    /// of those strings.
    /// </summary>
    public ObservableCollection<MethodDetail> Methods { get; set; }

    /// <summary>
    /// Each child view is built once in the constructor and reused. Switching views only removes
    /// and re-adds it, so whatever a view holds survives menu changes.
    /// </summary>
    PreCondition preCond;
    Measurement measureCond;
    UIResult resCond;
    EolParameter parameterView;
    public static EolParameterModelClass SelectedItem;

    PrePopup prePopup;
    public ViewEOL()
    {
        InitializeComponent();
        preCond = new PreCondition();
        measureCond = new Measurement();
        resCond = new UIResult();
        parameterView = new EolParameter();
        prePopup = new PrePopup();
        Methods = new ObservableCollection<MethodDetail>
        {
            new MethodDetail { Name = "Pre Conditions" },
            new MethodDetail { Name = "Parameters" },
            new MethodDetail { Name = "Result" }
        };
        DynMenu.ItemsSource = Methods;
    }

    /// <summary>
    /// Raises PropertyChanged only when a value actually changes, so the menu's bindings repaint a
    /// highlight only when UpdateMenuBackground alters its colour.
    /// </summary>
    public class MethodDetail : INotifyPropertyChanged
    {
        private string _name;
        private Color _backgroundColor = Colors.Transparent;

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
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
                    OnPropertyChanged(nameof(BackgroundColor));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    private void MenuOnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // An empty selection gives null here, so nothing is swapped or highlighted.
        if (e.CurrentSelection.FirstOrDefault() is MethodDetail selectedMethod)
        {
            if (selectedMethod.Name == "Pre Conditions")
            {
                ContentSPnl.Children.Clear();
                var content = preCond;
                if (content == null) return;
                ContentSPnl.Children.Add(content);
            }
            else if (selectedMethod.Name == "Parameters")
            {
                ContentSPnl.Children.Clear();
                var content = parameterView;
                if (content == null) return;
                ContentSPnl.Children.Add(content);
            }
            else if (selectedMethod.Name == "Measurement")
            {
                ContentSPnl.Children.Clear();
                var content = measureCond;
                if (content == null) return;
                ContentSPnl.Children.Add(content);
            }
            else if (selectedMethod.Name == "Result")
            {
                ContentSPnl.Children.Clear();
                var content = resCond;
                if (content == null) return;
                ContentSPnl.Children.Add(content);
            }

            // The early returns above skip this line when a child view is null, leaving the old
            // highlight in place.
            UpdateMenuBackground(selectedMethod.Name);
        }
    }
    internal void InitPreCond(List<Tuple<string, string, string, string, string>> p)
    {
        try
        {
            preCond.Init(p);
            // Two instruction pages shown in a popup once the pre-conditions are loaded; both
            // pages carry the same Name.
            Screen[] screens = new Screen[]
        {
                    new Screen { Name = "screen1", Points = new List<string>{ "Check and verify ECU identifications and press next" } },
            new Screen { Name = "screen1", Points = new List<string>{ "Should match pre condition", "Choose the test method either manual or automatic", "Click Next" } },
        };
            PrePopup presnt = new PrePopup();
            presnt.show(screens);
            MauiPopup.PopupAction.DisplayPopup(presnt);

        }
        catch(Exception ex)
        {
            // Failures are only written to debug output. The caller gets no exception and no
            // result, and the same holds for the Init methods below.
            Debug.Print(ex.Message);
        }
    }

    internal void InitIdent(List<Tuple<string, string>> p)
    {
        try
        {
            preCond.InitIdent(p);
        }
        catch (Exception ex)
        {
            Debug.Print(ex.Message);
        }
    }

    internal void InitParameter(List<Tuple<string, string, string>> p)
    {
        try
        {
            parameterView.Init(p);
        }
        catch (Exception ex)
        {
            Debug.Print(ex.Message);
        }
    }
    internal void recievedIndex(int targetIndex)
    {
        parameterView.recievedIndex(targetIndex);
    }

    internal void InitDynList(List<Tuple<string, string, string>> p)
    {
        try
        {
            measureCond.Init(p);
        }
        catch (Exception ex)
        {
            Debug.Print(ex.Message);
        }
    }

    internal void InitResList(List<Tuple<string, string, string>> p)
    {
        try
        {
            resCond.Init(p);
        }
        catch (Exception ex)
        {
            Debug.Print(ex.Message);
        }
    }

    internal void UpdatePreCond(string mne, float v, Edituple<float, float, bool> e)
    {
        preCond.Update(mne, v, e);
        
    }

    internal void UpdateIdent(string mne, string v)
    {
        preCond.Update(mne, v);
    }

    internal void UpdateDynVal(string mne, string v)
    {
        measureCond.Update(mne, v);
    }

    internal void UpdateTime(List<Tuple<string, string, string>> p)
    {
    }
    /// <summary>
    /// Dispatch moves the button updates onto the UI thread, so this can be called from another
    /// thread.
    /// </summary>
    internal void EnableState(bool canStart, bool canStop)
    {
        
        Dispatcher.Dispatch(() =>
        {
            btnStart.IsEnabled = canStart;
            btnStop.IsEnabled = canStop;
        });
    }

    internal void SetDataValues(int idx, string status, string result)
    {
        parameterView.SetDataValues(idx, status, result);
    }

    internal void SetStatusMsg(string statMsg)
    {
        Dispatcher.Dispatch(() =>
        {
            lblStatus.Text = statMsg;
            // This is a substring test: any status text containing "Completed, 1" jumps to the
            // result view and highlights "Result".
            if (statMsg.Contains("Completed, 1")){
                ContentSPnl.Children.Clear();
                var content = resCond;
                if (content == null) return;
                ContentSPnl.Children.Add(content);
                UpdateMenuBackground("Result");
            }
        });
    }

    internal void UpdateResVal(string mne, string v)
    {
        resCond.Update(mne, v);
    }

    public event WinUIDataEventHandler UIEvent;

    /// <summary>
    /// Acts only when p has entries. Then it shows the pre-conditions, hides Start and Stop, and
    /// leaves Next as the only way forward.
    /// </summary>
    internal void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> p, List<Tuple<string, string, string>> dynVals, 
        List<Tuple<string, string, string>> resList)
    {
        if (p.Count != 0)
        {
            preCond.Init(p);

            ContentSPnl.Children.Clear();
            var content = preCond;
            if (content == null) return;
            ContentSPnl.Children.Add(content);
            btnStart.IsVisible = false;
            btnStop.IsVisible = false;
            btnNext.IsVisible = true;
            UpdateMenuBackground("Pre Conditions");
        }
    }
    private void btnStart_Clicked(object sender, EventArgs e)
    {
        var selectedItem = EolParameter.SelectedItem;
        var paramList = EolParameter.list;
        var timelist = new List<Tuple<string, string>>();

        // One (ActuationTime, DelayTime) pair per parameter row, in list order. This list is the
        // payload of the StartBleeding event.
        foreach (var item in paramList)
        {
            timelist.Add(new Tuple<string, string>(item.ActuationTime, item.DelayTime));
        }

        // With no parameter chosen, no event is raised; Start stays enabled and Stop is disabled
        // through the dispatcher.
        if (selectedItem == null)
        {
            btnStart.IsEnabled = true;
            btnStop.IsEnabled = false;
            EnableState(btnStart.IsEnabled, btnStop.IsEnabled);
        }
        else
        {
            UIEvent?.Invoke(MileRa.UIFlow.UIEvent.StartBleeding, timelist);
        }
    }

    /// <summary>
    /// This overload always passes p to preCond.Init. It switches to the pre-conditions view when p
    /// is not null, but it does not touch the visibility of the buttons.
    /// </summary>
    internal void InitUI(int count, int codeLen, List<Tuple<string, string, string, string, string>> p)
    {
        preCond.Init(p);
        if (p !=null)
        {
            ContentSPnl.Children.Clear();
            var content = preCond;
            if (content == null) return;
            ContentSPnl.Children.Add(content);
            UpdateMenuBackground("Pre Conditions");
        }

     
        
    }

    /// <summary>
    /// Moves from pre-conditions to parameters. It shows the timing notes in a popup and swaps Next
    /// for Start and Stop, the reverse of what the five-list InitUI sets.
    /// </summary>
    private void btnNext_Clicked(object sender, EventArgs e)
    {
        ContentSPnl.Children.Clear();
        var content = parameterView;
        if (content == null) return;
        ContentSPnl.Children.Add(content);
        Screen[] screens = new Screen[]
        {
            new Screen { Name = "screen1", Points = new List<string>{
                " The timings must be individually suited per the dynamic behavior of the vehicle on the test rig! All proposed times are recommended values by our and must be confirmed by trials.",
                "Dynamic Test ",
                "Test Sequence: FL FR→RL→RR", } },

        };
        PrePopup presnt = new PrePopup();
        presnt.show(screens);
        MauiPopup.PopupAction.DisplayPopup(presnt);
        btnStart.IsVisible = true;
        btnStop.IsVisible = true;
        btnNext.IsVisible = false;
        UpdateMenuBackground("Parameters");
    }

    private void btnStop_Clicked(object sender, EventArgs e)
    {
        var selectedItem = EolParameter.SelectedItem;
        // StopBleeding carries no payload; the handler receives null.
        UIEvent?.Invoke(MileRa.UIFlow.UIEvent.StopBleeding, null);
    }

    /// <summary>
    /// Paints the entry whose name matches orange and every other entry grey. A name that matches
    /// nothing leaves all the entries grey.
    /// </summary>
    private void UpdateMenuBackground(string selectedMethodName)
    {
        foreach (var method in Methods)
        {
            if (method.Name == selectedMethodName)
            {
                method.BackgroundColor = Color.FromArgb("#F47F21");
            }
            else
            {
                method.BackgroundColor = Color.FromArgb("#939598");
            }
        }
    }
}
