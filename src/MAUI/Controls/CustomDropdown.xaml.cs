/*
 * Shows a drop-down whose item list, chosen item and open state are bindable properties. A button
 * click handler only flips IsDropdownOpen and writes the new state to the console. Opening,
 * closing and item display are left to whatever is bound to IsDropdownOpen and Items.
 */
using MileRa.DataModel;
using System.Collections.ObjectModel;

namespace MAUI.Controls
{
	public partial class CustomDropdown : ContentView
	{
        /// <summary>
        /// The default collection is created once, when the type loads. Every CustomDropdown given
        /// no Items of its own therefore shares that same instance.
        /// </summary>
        public static readonly BindableProperty ItemsProperty =
            BindableProperty.Create(nameof(Items), typeof(ObservableCollection<DropdownItem>), typeof(CustomDropdown),
                defaultValue: new ObservableCollection<DropdownItem>(), defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// OneWayToSource pushes the control's selection out to the bound source but never reads a
        /// value back from it.
        /// </summary>
        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(DropdownItem), typeof(CustomDropdown),defaultValue:null, defaultBindingMode: BindingMode.OneWayToSource);

        public static readonly BindableProperty IsDropdownOpenProperty =
            BindableProperty.Create(nameof(IsDropdownOpen), typeof(bool), typeof(CustomDropdown), false, defaultBindingMode: BindingMode.TwoWay);

        public ObservableCollection<DropdownItem> Items
        {
            get => (ObservableCollection<DropdownItem>)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        public DropdownItem SelectedItem
        {
            get => (DropdownItem)GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public bool IsDropdownOpen
        {
            get => (bool)GetValue(IsDropdownOpenProperty);
            set => SetValue(IsDropdownOpenProperty, value);
        }

        public CustomDropdown()
		{
			InitializeComponent();
        }

        private void OnDropdownButtonClicked(object sender, EventArgs e)
        {
            // Because the binding mode is TwoWay, the bound source also receives the flipped
            // value.
            IsDropdownOpen = !IsDropdownOpen;
             
            Console.WriteLine($"Dropdown is {(IsDropdownOpen ? "open" : "closed")}");
        }



    }
}
