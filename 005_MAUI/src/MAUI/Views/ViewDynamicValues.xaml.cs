using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace MAUI.Views;

public partial class ViewDynVal : ContentView
{
    private MileRa.UIFlow.SelectionHandler _callback;
    private Thread bgw;
    private List<DyModelClass> dyModel;
    private List<DynModelClass> list;
    private AutoResetEvent dgvDVChanged = new AutoResetEvent(false);
    private DyModelClass previousSelectedItem;
    private Border _previousTappedBorder = null;
    public ViewDynVal()
    {
        InitializeComponent();
    }

    public class DyModelClass : INotifyPropertyChanged
    {
        public string Name { get; set; }
        private Color backgroundColor = Color.FromArgb("#999999");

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
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    internal void SetDataFields(List<Tuple<string, string>> name_unit)
    {
        list = new List<DynModelClass>();
        for (int i = 0; i < name_unit.Count; i++)
        {
            var eachItem = new DynModelClass
            {
                Name = name_unit[i].Item1,
                Value = "",
                Unit = name_unit[i].Item2
            };
            list.Add(eachItem);
        }
        // Reset the ItemsSource
        collectionViewDV.ItemsSource = null;
        collectionViewDV.ItemsSource = list;

        // Scroll to the first element
        Device.BeginInvokeOnMainThread(() =>
        {
            if (list.Count > 0)
            {
                collectionViewDV.ScrollTo(index: 0, position: ScrollToPosition.Start);
            }
        });
    }

    internal void SetDataValue(int idx, string val)
    {
        
        list[idx].Value = val; 
        dgvDVChanged.Set();
        Thread.Yield();
    }

    internal void SetL2Menu(string[] l2, MileRa.UIFlow.SelectionHandler callback)
    {
        _callback = callback;
        dyModel = new List<DyModelClass>();
        int count = 1;
        foreach (var lab in l2)
        {
            if (count == 1)
            {
                dyModel.Add(new DyModelClass { Name = lab, BackgroundColor = Color.FromArgb("#939598") });
                count++;
            }
            else
            {
                dyModel.Add(new DyModelClass { Name = lab, BackgroundColor = Color.FromArgb("#939598") });
                count++;
            }
            

        }
        DynMenu.ItemsSource = dyModel;
        ProcessSelection(l2[0]);
    }

    private void ProcessSelection(string v)
    {
        _callback(v);
    }

    private void MenuOnSelectionChanged(object? sender, Microsoft.Maui.Controls.SelectionChangedEventArgs e)
    {
        // Reset the previous color
        dyModel.ElementAt(0).BackgroundColor = Color.FromArgb("#939598");
        if (previousSelectedItem != null)
        {
            previousSelectedItem.BackgroundColor = Color.FromArgb("#939598");

        }
        DyModelClass currentSelected = e.CurrentSelection.FirstOrDefault() as DyModelClass;
        if (currentSelected != null)
        {
            currentSelected.BackgroundColor = Color.FromArgb("#F47F21");
            previousSelectedItem = currentSelected;
            ProcessSelection(currentSelected.Name);
        }
    }

    private void OnBorderTapped(object sender, EventArgs e)
    {
        if (sender is Border currentBorder)
        {
            if (_previousTappedBorder != null)
            {
                _previousTappedBorder.BackgroundColor = Color.FromArgb("#FFFFFF"); // Reset the previous selection
            }
            currentBorder.BackgroundColor = Color.FromArgb("#F47F21"); // Set the current back  ground color
            _previousTappedBorder = currentBorder; // Update to track the currently selected border
        }
    }
}
