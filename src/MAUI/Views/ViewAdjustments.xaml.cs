using MileRa.UIFlow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MAUI.CustomControls;

namespace MAUI.Views;

/// <summary>
/// Adjustments: the L2 groups of the chosen L1 on the left; the adjustments of the chosen group
/// with their value read from the ECU and unit; the value control of the selected adjustment (by
/// its UIParam) and Write. Write sends the control's value on its own thread; the row then shows
/// the value read back, or the ECU's refusal.
/// </summary>
public partial class ViewAdjustments
{
    List<DynModelClass> list = new List<DynModelClass>();
    List<string> uiParams = new List<string>();
    readonly L2Menu menu;
    Action<int, string> onValueSet;
    bool ignoreSelection;
    volatile bool writing;

    public ViewAdjustments()
    {
        InitializeComponent();
        menu = new L2Menu(AdjMenu, () => writing);
        ucAdjCtrl.Applied = v => WriteSelected(v);
        btnWrite.IsEnabled = false;
    }

    /// <summary>The rows shown: name, value, unit.</summary>
    internal IReadOnlyList<DynModelClass> Rows => list;
    /// <summary>The L2 groups shown.</summary>
    internal IReadOnlyList<string> L2Items => menu.Names;
    /// <summary>The value control of the selected adjustment.</summary>
    internal UCActControl ValueControl => ucAdjCtrl;

    internal void SetDataFields(List<Tuple<string, string, string, string>> name_val_unit_uiparam, Action<int, string> onValueSet)
    {
        this.onValueSet = onValueSet;
        list = name_val_unit_uiparam.Select(n => new DynModelClass { Name = n.Item1, Value = n.Item2, Unit = n.Item3 }).ToList();
        uiParams = name_val_unit_uiparam.Select(n => n.Item4).ToList();
        ignoreSelection = true;
        collectionViewAdj.SelectedItem = null;
        collectionViewAdj.ItemsSource = list;
        ignoreSelection = false;
        ucAdjCtrl.SetUIParam("");
        btnWrite.IsEnabled = false;
    }

    /// <summary>Called from the writing thread with the value read back or the refusal.</summary>
    internal void SetDataValue(int idx, string val)
    {
        var l = list;
        if (idx >= 0 && idx < l.Count)
            l[idx].Value = val;
    }

    internal void SetL2Menu(string[] l2, SelectionHandler callback) => menu.Set(l2, callback);

    /// <summary>Chooses an L2 group as a tap on it does.</summary>
    internal void SelectL2(string name) => menu.Select(name);

    /// <summary>Selects an adjustment row as a tap on it does.</summary>
    internal void SelectRow(int idx)
    {
        collectionViewAdj.SelectedItem = idx >= 0 && idx < list.Count ? list[idx] : null;
    }

    void MenuOnSelectionChanged(object sender, SelectionChangedEventArgs e) => menu.OnSelectionChanged(e);

    void CollectionViewAdj_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ignoreSelection) return;
        int idx = e.CurrentSelection.FirstOrDefault() is DynModelClass row ? list.IndexOf(row) : -1;
        if (idx < 0)
        {
            ucAdjCtrl.SetUIParam("");
            btnWrite.IsEnabled = false;
            return;
        }
        ucAdjCtrl.SetUIParam(uiParams[idx]);
        ucAdjCtrl.SetVal(list[idx].Value);
        ucAdjCtrl.SetEnable(!writing);
        btnWrite.IsEnabled = !writing;
    }

    /// <summary>
    /// Writes v (or the control's value) to the selected adjustment on its own thread; returns
    /// that thread, or null when nothing is selected or a write is running.
    /// </summary>
    internal Thread WriteSelected(string v = null)
    {
        int idx = collectionViewAdj.SelectedItem is DynModelClass row ? list.IndexOf(row) : -1;
        var set = onValueSet;
        if (idx < 0 || set == null || writing) return null;
        v ??= ucAdjCtrl.GetVal();
        if (string.IsNullOrWhiteSpace(v)) return null;
        writing = true;
        btnWrite.IsEnabled = false;
        ucAdjCtrl.SetEnable(false);
        var th = new Thread(() =>
        {
            try
            {
                set(idx, v.Trim());
            }
            catch (Exception ex)
            {
                DBG.LogEx(this, ex);
                SetDataValue(idx, ex.Message);
            }
            finally
            {
                writing = false;
                OnUI(() =>
                {
                    btnWrite.IsEnabled = collectionViewAdj.SelectedItem != null;
                    ucAdjCtrl.SetEnable(true);
                });
            }
        })
        {
            Name = "MAUIAdjustments",
            IsBackground = true,
        };
        th.Start();
        return th;
    }

    void BtnWrite_Click(object sender, EventArgs e)
    {
        WriteSelected();
    }

    void OnUI(Action a)
    {
        IDispatcher d = null;
        try { d = Dispatcher; } catch (Exception) { }
        if (d == null || !d.IsDispatchRequired) a();
        else d.Dispatch(a);
    }
}
