/*
 * Runs general coolant test routines from a single Tests menu entry whose panel is a Parameter
 * view listing routine categories. Start and Stop toggle the button pair and its colours, raise
 * START or STOP through UIEvent, and drive the CoolantRoutineManager, which receives this view at
 * construction. isCoolantRoutineActive gates status messages. A Low value passed to UpdateDynVal
 * for Coolant_Level stops the routine. On load the Tests item is selected, so its panel appears
 * without a tap.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using MAUI.CustomControls;
using MileRa;
using MileRa.DataModel;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.Maui.ApplicationModel;
using System.Threading.Tasks;
using EV_Diag.CustomControls;
using MileRa.UIFlow;

namespace MAUI.Views;

public partial class ViewGenRtn : ContentView
{
    internal Action<UIEvent> UIEvent;
    PreCondition preCond;
    Measurement measureCond;
    UIResult resCond;
    public Parameter perCond;
    CoolantRoutineManager coolantRoutineManager;
    bool initFlag1;
    bool initFlag2;
    public ObservableCollection<MethodDetail> Methods { get; set; }
    public ViewGenRtn()
    {
        InitializeComponent();
        coolantRoutineManager = new CoolantRoutineManager(this);
        preCond = new PreCondition();
        measureCond = new Measurement();
        resCond = new UIResult();
        perCond = new Parameter();
        Methods = new ObservableCollection<MethodDetail>
            {
                  new MethodDetail { Name = "Tests" }
            };

        DynMenu.ItemsSource = Methods;
    }

    internal void EnableState(bool canStart, bool canStop)
    {
        Dispatcher.Dispatch(() =>
        {
            btnStart.IsEnabled = canStart;
            btnStop.IsEnabled = canStop;
        });
    }

    internal void InitUI(string content,string imagePath, List<Tuple<string, string, string, string, string>> preCondList, List<Tuple<string, string, string>> dynVals, List<Tuple<string, string, string>> resList)
    {
        InitPreCond(preCondList);
        measureCond.Init(dynVals);
        resCond.Init(resList);
        Dispatcher.Dispatch(() =>
        {
            RoutinePnl.Children.Clear();
            foreach (var v in new Microsoft.Maui.IView[] { new Microsoft.Maui.Controls.Image { Source = imagePath }, new Label { Text = content }, preCond, measureCond, resCond })
                RoutinePnl.Children.Add(v);
        });
    }

    internal void SetStatusMsg(string statMsg)
    {
        // Status text is dropped unless a routine is running, so messages arriving after Stop or
        // an abort never reach the label.
        if (!isCoolantRoutineActive) return; 
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Debug.WriteLine("Status: " + statMsg);  
            lblStatus.Text = statMsg; 

        });
    }

    /// <summary>
    /// Coolant_Level = Low aborts: the routine is stopped, the abort message posted while the flag
    /// is still set, and then the flag cleared.
    /// </summary>
    internal void UpdateDynVal(string mne, string v)
    {
        measureCond.Update(mne, v);
        if (mne == "Coolant_Level")
        {
            if (v == "Low")
            {
                coolantRoutineManager?.StopRoutine(); 
                SetStatusMsg("Coolant Level Low. Routine Aborted.");
                isCoolantRoutineActive = false;
            }
        }
    }

    private void MenuOnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        MethodDetail selectedItem = e.CurrentSelection.FirstOrDefault() as MethodDetail;

        if (selectedItem != null)
        {
            if (selectedItem.Name == "Tests")
            {
                ContentSPnl.Children.Clear();

                if (perCond != null)
                {
                    // Semicolon-separated category list passed to the Parameter view; Init runs
                    // each time Tests is selected.
                    var categories = "Series Cooling;Series Heating;Parallel Cooling;Parallel Heating;Mixed;";

                    perCond.Init(categories);
                    ContentSPnl.Children.Add(perCond);
                }
            }
        }
    }

    internal void InitPreCond(List<Tuple<string, string, string, string, string>> p)
    {
        preCond.Init(p);
    }

    internal void UpdatePreCond(string mne, float v, Edituple<float, float, bool> e)
    {
        preCond.Update(mne, v, e);
    }

    internal void UpdateResVal(string mne, string v)
    {
        resCond.Update(mne, v);
    }
    /// <summary>
    /// Tracks the highlighted menu Border by instance, since MethodDetail carries no colour to
    /// bind.
    /// </summary>
    private Border _previousTappedBorder = null;

    private void OnBorderTapped(object sender, EventArgs e)
    {
        if (sender is Border tappedBorder)
        {
           
            if (_previousTappedBorder != null)
            {
                _previousTappedBorder.BackgroundColor = Color.FromArgb("#FFFFFF");
            }

           
            tappedBorder.BackgroundColor = Color.FromArgb("#F47F21");

           
            _previousTappedBorder = tappedBorder;
        }
    }
    bool isCoolantRoutineActive = false;
    /// <summary>
    /// Sets the flag first so status messages during the routine are shown, then swaps the buttons
    /// before awaiting the routine. The handler resumes only after StartRoutineAsync finishes.
    /// </summary>
    private async void btnStart_Clicked(object sender, EventArgs e)
    {
        isCoolantRoutineActive = true;
    
        Debug.WriteLine("Start button clicked");

        btnStart.IsEnabled = false;
        btnStop.IsEnabled = true;
        btnStart.BackgroundColor = Color.FromArgb("#939598");
        btnStop.BackgroundColor = Color.FromArgb("#F47F21");
        UIEvent?.Invoke(MileRa.UIFlow.UIEvent.START);
        await coolantRoutineManager.StartRoutineAsync();
    }

    /// <summary>
    /// Restores the idle button state on the UI thread and unsubscribes itself, so a later timer
    /// completion no longer calls it.
    /// </summary>
    private void OnTimerCompleted()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            btnStart.IsEnabled = true;
            btnStop.IsEnabled = false;
            btnStart.BackgroundColor = Color.FromArgb("#F47F21");
            btnStop.BackgroundColor = Color.FromArgb("#939598");
         
        });
        perCond.OnSelectedTimerCompleted -= OnTimerCompleted;
    }
    /// <summary>
    /// Clears the flag before stopping, so status messages from the shutdown are ignored. It stops
    /// both the routine manager and the Parameter view's timer.
    /// </summary>
    private void btnStop_Clicked(object sender, EventArgs e)
    {
        isCoolantRoutineActive = false;
        UIEvent?.Invoke(MileRa.UIFlow.UIEvent.STOP);
        coolantRoutineManager?.StopRoutine();
        perCond.StopSelectedTimer();
        btnStart.IsEnabled = true;
        btnStop.IsEnabled = false;
        btnStart.BackgroundColor = Color.FromArgb("#F47F21");
        btnStop.BackgroundColor = Color.FromArgb("#939598"); 

    }

    /// <summary>
    /// Selecting the item in code raises SelectionChanged, which builds the Tests panel on load.
    /// </summary>
    private void OnLoaded(object sender, EventArgs e)
    {
        var defaultItem = Methods.FirstOrDefault(m => m.Name == "Tests");
        if (defaultItem != null)
        {
            DynMenu.SelectedItem = defaultItem;
        }

    }

    public class MethodDetail
    {
        public string Name { get; set; }
    }
}
