using MileRa.UIFlow;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;

namespace MAUI.Views;

/// <summary>
/// The list of L2 groups on the left of Dynamic Values, Actuators and Adjustments: shows the
/// groups, marks the chosen one and hands its name to the flow's callback, unless the view is busy
/// (an actuator running, a value being written).
/// </summary>
internal class L2Menu
{
    internal static readonly Color Normal = Color.FromArgb("#939598");
    internal static readonly Color Selected = Color.FromArgb("#F47F21");

    readonly CollectionView view;
    readonly Func<bool> busy;
    List<ViewDynVal.DyModelClass> items = new List<ViewDynVal.DyModelClass>();
    ViewDynVal.DyModelClass selected;
    SelectionHandler callback;
    bool ignoreSelection;

    public L2Menu(CollectionView view, Func<bool> busy)
    {
        this.view = view;
        this.busy = busy;
    }

    /// <summary>The L2 groups shown.</summary>
    public IReadOnlyList<string> Names => items.Select(m => m.Name).ToList();

    public void Set(string[] l2, SelectionHandler callback)
    {
        this.callback = callback;
        items = (l2 ?? new string[0]).Select(n => new ViewDynVal.DyModelClass { Name = n, BackgroundColor = Normal }).ToList();
        selected = null;
        ignoreSelection = true;
        view.ItemsSource = items;
        view.SelectedItem = null;
        ignoreSelection = false;
        if (items.Count > 0) Select(items[0].Name);
    }

    /// <summary>Chooses an L2 group as a tap on it does.</summary>
    public void Select(string name)
    {
        var item = items.FirstOrDefault(m => m.Name == name);
        if (item == null) return;
        if (view.SelectedItem == item) Select(item);
        else view.SelectedItem = item; // raises SelectionChanged
    }

    /// <summary>The list's SelectionChanged.</summary>
    public void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        if (ignoreSelection) return;
        if (e.CurrentSelection.FirstOrDefault() is ViewDynVal.DyModelClass item)
            Select(item);
    }

    void Select(ViewDynVal.DyModelClass item)
    {
        if (callback == null || busy()) return;
        if (selected != null) selected.BackgroundColor = Normal;
        item.BackgroundColor = Selected;
        selected = item;
        callback(item.Name);
    }
}
