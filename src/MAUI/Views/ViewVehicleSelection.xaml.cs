/*
 * Lists the chosen manufacturer's vehicle models in a picker and, for the picked model, shows its
 * picture and a tappable list of its control units, all fetched through a caller-supplied
 * callback. Init stores the callback and fills the picker; setting the picker's index then runs
 * OnPickerSelectedIndexChanged, which sets sVehicle, the bound image and Items. Tapping a unit
 * marks only that unit and sends a comma-separated start string back through the callback. Init
 * must run before any picker change, because the handlers call _callback.
 */
namespace MAUI.Views;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics.Platform;
using System.Threading.Tasks;
using MAUI.Page;
using Microsoft.Maui.Controls.Xaml;

public partial class ViewVehicleSelection : ContentView
{
    /// <summary>
    /// Raises PropertyChanged only for IsSelected, and only when the value really changes, so a
    /// bound unit tile can redraw its marked state; Name and Img send no notice and are set once
    /// when the item is created.
    /// </summary>
    public class Item : INotifyPropertyChanged
    {
        private bool _isSelected;
        public string Name { get; set; } = "";
        public string Img { get; set; } = "";
        public bool IsSelected 
        {
            get { return _isSelected; }
            set 
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
    private GetListEventHandler _callback;

    public string Img { get; set; } = "";
    public string oemName { get; set; } = "";
    public string sVehicle { get; set; } = "";
    public ObservableCollection<Item> Items { get; set; }
    private bool doEvents = false;
    public ImageViewModel imageModel;
    /// <summary>
    /// Holds the full unit entries that contain "/", for example "ABS/x", while the matching Item
    /// keeps only "ABS" as its Name.
    /// </summary>
    List<string> WkUpList = new List<string>();

    public ViewVehicleSelection()
    {
        InitializeComponent();
    }

    // oem = OEM name, Vehicle Name
    internal void Init(string[] oem, GetListEventHandler callback)
    {
        _callback = callback;
        oemName = oem[0];

        // The callback must return at least one model, because items[0] is read.
        string[] items = callback(ListType.OEM, oem[0]);
        string[] img = callback(ListType.Image, items[0]);

        myPicker.ItemsSource = items;
        // Setting the index to 0 raises SelectedIndexChanged, which loads the first model's image
        // and units.
        myPicker.SelectedIndex = 0;
        APP.Log("App: ViewVehicleSelection screen");
    }

    internal void SetImage(string file)
    {
    }


    private async void OnEcuTapped(object sender, TappedEventArgs e)
    {
        var tappedItem = e.Parameter as Item;
        if (tappedItem != null)
        {
            if (Items != null)
            {
                foreach (var item in Items)
                {
                    if (item.IsSelected && item != tappedItem)
                    {
                        item.IsSelected = false;
                    }
                }
            }
            tappedItem.IsSelected = true;

            string wakeup = "";

            // Matching is by the unit's name before the "/". With "ABS/x" stored, tapping "ABS"
            // gives "Oem,Model,ABS/x,,"; with no stored entry it gives "Oem,Model,ABS,,".
            if (WkUpList.Any(x => x.StartsWith(tappedItem.Name + "/")))
            {
                wakeup = WkUpList.FirstOrDefault(x => x.StartsWith(tappedItem.Name + "/"));
                wakeup = oemName + "," + sVehicle + "," + wakeup + ",," ;
            }
            else
            {
                wakeup = oemName + "," + sVehicle + "," + tappedItem.Name + ",,";
            }

            // done
            _callback(ListType.Done, wakeup);
            APP.Log("App: ECU Start: " + wakeup);
            // The handler is async void, so the tap returns at once and the mark clears five
            // seconds later.
            await Task.Delay(5000);
            tappedItem.IsSelected = false;
        }
    }


    private void OnPickerSelectedIndexChanged(object sender, EventArgs e)
    {
        // The picker reports -1 when nothing is picked.
        if (myPicker.SelectedIndex != -1)
        {
            var selectedItem = myPicker.Items[myPicker.SelectedIndex];

            // vehicle
            sVehicle = selectedItem;
            string[] img = _callback(ListType.Image, selectedItem);

            if (imageModel == null)
            {
                imageModel = new ImageViewModel();
                this.BindingContext = imageModel;
            }

            imageModel.ImageUrl = img[0].ToString();

            string[] EcuList = _callback(ListType.Ecu, selectedItem);


            // A new collection replaces the previous model's units and their marks; it is bound
            // again after the loop.
            Items = new ObservableCollection<Item>();

            // Entries from the previous model are cleared so they can't match this model's units.
            WkUpList.Clear();

            // The units arrive as one string in EcuList[0], separated by comma and space.
            var strings = EcuList[0].Split(", ");
            foreach (var s in strings)
            {
                if (s.Contains("/") == false)
                {
                    string[] ecuImg = _callback(ListType.EcuImage, s);
                    Items.Add(new Item { Name = s, Img = ecuImg[0].ToString() });
                }
                else
                {
                    string[] ecuImg = _callback(ListType.EcuImage, s.Split("/")[0]);
                    Items.Add(new Item { Name = s.Split("/")[0], Img = ecuImg[0].ToString() });
                    WkUpList.Add(s);
                }
            }
            collectionECUs.ItemsSource = Items;

        }
    }

    private async void OnBackButtonClicked(object sender, EventArgs e)
    {
        // Pushes a new Dashboard onto the navigation stack rather than popping this screen.
        await this.Navigation.PushAsync(new Dashboard());
    }

    private void ImageButton_Pressed(object sender, EventArgs e)
    {
        PressedBackground.IsVisible = true;
    }

    private void ImageButton_Released(object sender, EventArgs e)
    {
        PressedBackground.IsVisible = false;
    }

    public void ResetECUSelection()
    {
        // Items stays null until the first model has loaded.
        if (Items != null)
        {
            foreach (var item in Items)
                item.IsSelected = false;
        }
    }
}
