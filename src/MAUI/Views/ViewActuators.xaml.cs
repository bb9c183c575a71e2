using MileRa.UIFlow;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using MAUI.CustomControls;

namespace MAUI.Views;

/// <summary>
/// Actuators: the L2 groups of the chosen L1 on the left; the actuators of the chosen group with
/// status and result, the value control of the selected actuator (by its UIParam), and Start /
/// Stop. Selecting an actuator in the list (CollectionView selection, the one selection form of
/// this view) configures the value control; Start runs the actuator on its own thread, and the
/// rows update in place as the routine reports.
/// </summary>
public partial class ViewActuators
{
    ObservableCollection<ActuatorsClass> list = new ObservableCollection<ActuatorsClass>();
    readonly L2Menu menu;
    Action<int> OnStart;
    Action<int> OnStop;
    bool ignoreSelection;
    volatile int runningIdx = -1;
    public bool VerticalMode { get; set; }

    public ViewActuators()
    {
        InitializeComponent();
        menu = new L2Menu(ActMenu, () => runningIdx >= 0);
    }

    /// <summary>The rows shown.</summary>
    internal IReadOnlyList<ActuatorsClass> Rows => list;
    /// <summary>The L2 groups shown.</summary>
    internal IReadOnlyList<string> L2Items => menu.Names;
    /// <summary>The value control of the selected actuator.</summary>
    internal UCActControl ValueControl => ucActCtrl;
    internal bool CanStart => btnStart.IsEnabled;
    internal bool CanStop => btnStop.IsEnabled;

    internal void SetDataFields(List<Tuple<string, string, string, string>> name_stat_res, Action<int> OnStart, Action<int> OnStop, Action<string> OnValueChange)
    {
        APP.Log("App: ViewActuators: Count: " + name_stat_res.Count.ToString());
        this.OnStart = OnStart;
        this.OnStop = OnStop;
        list = new ObservableCollection<ActuatorsClass>(name_stat_res.Select((n, i) => new ActuatorsClass
        {
            Name = n.Item1,
            Status = n.Item2,
            Result = n.Item3,
            UIParam = n.Item4,
            Index = i,
        }));
        ignoreSelection = true;
        collectionViewAct.SelectedItem = null;
        collectionViewAct.ItemsSource = list;
        ignoreSelection = false;
        ucActCtrl.ValueChanged = OnValueChange;
        ucActCtrl.SetUIParam("");
        UpdateButtons();
    }

    /// <summary>Called from the routine's thread as it reports.</summary>
    internal void SetDataValue(int idx, string stat, string res)
    {
        var l = list;
        if (idx < 0 || idx >= l.Count) return;
        l[idx].Status = stat;
        l[idx].Result = res;
    }

    internal void SetL2Menu(string[] l2, SelectionHandler callback) => menu.Set(l2, callback);

    /// <summary>Chooses an L2 group as a tap on it does.</summary>
    internal void SelectL2(string name) => menu.Select(name);

    /// <summary>Selects an actuator row as a tap on it does.</summary>
    internal void SelectActuator(int idx)
    {
        collectionViewAct.SelectedItem = idx >= 0 && idx < list.Count ? list[idx] : null;
    }

    void MenuOnSelectionChanged(object sender, SelectionChangedEventArgs e) => menu.OnSelectionChanged(e);

    void CollectionViewAct_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ignoreSelection) return;
        var selected = e.CurrentSelection.FirstOrDefault() as ActuatorsClass;
        if (runningIdx < 0)
            ucActCtrl.SetUIParam(selected?.UIParam);
        UpdateButtons();
    }

    void UpdateButtons()
    {
        var selected = collectionViewAct.SelectedItem as ActuatorsClass;
        bool running = runningIdx >= 0;
        btnStart.IsEnabled = selected != null && !running;
        btnStop.IsEnabled = running;
        ucActCtrl.SetEnable(running);
    }

    /// <summary>
    /// Starts the selected actuator on its own thread; returns that thread, or null when nothing
    /// is selected or an actuator is running.
    /// </summary>
    internal Thread StartSelected()
    {
        if (collectionViewAct.SelectedItem is not ActuatorsClass a || runningIdx >= 0 || OnStart == null)
            return null;
        int idx = list.IndexOf(a);
        if (idx < 0) return null;
        var start = OnStart;
        runningIdx = idx;
        UpdateButtons();
        var th = new Thread(() =>
        {
            try
            {
                start(idx);
            }
            finally
            {
                runningIdx = -1;
                OnUI(UpdateButtons);
            }
        })
        {
            Name = "MAUIActuators",
            IsBackground = true,
        };
        th.Start();
        return th;
    }

    internal void StopRunning()
    {
        int idx = runningIdx;
        if (idx >= 0) OnStop?.Invoke(idx);
    }

    void BtnStart_Click(object sender, EventArgs e)
    {
        StartSelected();
    }

    void BtnStop_Click(object sender, EventArgs e)
    {
        StopRunning();
    }

    void OnUI(Action a)
    {
        IDispatcher d = null;
        try { d = Dispatcher; } catch (Exception) { }
        if (d == null || !d.IsDispatchRequired) a();
        else d.Dispatch(a);
    }
}
