using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace MAUI.Views;

/// <summary>
/// Dynamic values: the L2 groups of the chosen L1 on the left, the values of the chosen group
/// (name, value, unit) on the right. Values arrive from the reading thread through SetDataValue
/// and update their rows in place.
/// </summary>
public partial class ViewDynVal : ContentView
{
    private readonly L2Menu menu;
    private List<DynModelClass> list = new List<DynModelClass>();
    private Border _previousTappedBorder = null;

    public ViewDynVal()
    {
        InitializeComponent();
        menu = new L2Menu(DynMenu, () => false);
    }

    public class DyModelClass : INotifyPropertyChanged
    {
        public string Name { get; set; }
        private Color backgroundColor = L2Menu.Normal;

        public Color BackgroundColor
        {
            get => backgroundColor;
            set
            {
                if (backgroundColor != value)
                {
                    backgroundColor = value;
                    OnPropertyChanged(nameof(BackgroundColor));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>The rows shown: name, value, unit.</summary>
    internal IReadOnlyList<DynModelClass> Rows => list;

    /// <summary>The L2 groups shown.</summary>
    internal IReadOnlyList<string> L2Items => menu.Names;

    internal void SetDataFields(List<Tuple<string, string>> name_unit)
    {
        list = name_unit.Select(n => new DynModelClass { Name = n.Item1, Value = "", Unit = n.Item2 }).ToList();
        collectionViewDV.ItemsSource = list;
        if (list.Count > 0)
            OnUI(() => collectionViewDV.ScrollTo(index: 0, position: ScrollToPosition.Start, animate: false));
    }

    /// <summary>
    /// Called from the reading thread; the row raises PropertyChanged, which the binding carries
    /// to the UI thread.
    /// </summary>
    internal void SetDataValue(int idx, string val)
    {
        var l = list;
        if (idx >= 0 && idx < l.Count)
            l[idx].Value = val;
    }

    internal void SetL2Menu(string[] l2, MileRa.UIFlow.SelectionHandler callback) => menu.Set(l2, callback);

    /// <summary>Chooses an L2 group as a tap on it does.</summary>
    internal void SelectL2(string name) => menu.Select(name);

    private void MenuOnSelectionChanged(object sender, Microsoft.Maui.Controls.SelectionChangedEventArgs e) => menu.OnSelectionChanged(e);

    private void OnBorderTapped(object sender, EventArgs e)
    {
        if (sender is Border currentBorder)
        {
            if (_previousTappedBorder != null)
                _previousTappedBorder.BackgroundColor = Color.FromArgb("#FFFFFF");
            currentBorder.BackgroundColor = L2Menu.Selected;
            _previousTappedBorder = currentBorder;
        }
    }

    private void OnUI(Action a)
    {
        IDispatcher d = null;
        try { d = Dispatcher; } catch (Exception) { }
        if (d == null || !d.IsDispatchRequired) a();
        else d.Dispatch(a);
    }
}
