/*
 * Main menu page that binds six icon/label pairs as menu tiles through the page's own binding
 * context. Hovering paints a tile orange and moving the pointer off paints it white. A tap keeps
 * the tapped tile orange, whitens the previously tapped one and, after a short pause, navigates
 * only for the ECU Diagnostics entry. The back button and a pressed-state overlay are handled here
 * too.
 */
using CommunityToolkit.Maui.Views;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace MAUI.Page;
public partial class Dashboard : ContentPage
{
    /// <summary>
    /// Each tuple is (icon file, label), and OnItemTapped compares Item2 to pick the destination
    /// page.
    /// </summary>
    public ObservableCollection<Tuple<string, string>> MenuItems { get; set; }
    public Command<Tuple<string, string>> ItemTappedCommand { get; }
    /// <summary>
    /// Last tapped tile, kept so the next tap can restore its white background.
    /// </summary>
    private Border _previouslySelectedBorder;
    public Dashboard()
	{
		InitializeComponent();        
        MenuItems = new ObservableCollection<Tuple<string, string>>
        {
            new Tuple<string, string>("squares.png", "Dashboard"),
            new Tuple<string, string>("chipp.png", "ECU Diagnostics"),
            new Tuple<string, string>("deliverytruck.png", "ECU Flash"),
            new Tuple<string, string>("compliance.png", "Settings"),
            new Tuple<string, string>("clipboard.png", "Reports"),
            new Tuple<string, string>("question.png", "Help")
        };        
        // Set after MenuItems is created so bindings to the page's properties see the filled
        // collection.
        BindingContext = this;
    }
    private void Border_PointerEntered(object sender, PointerEventArgs e)
    {
        if (sender is Border border)
        {
            border.BackgroundColor = Color.FromArgb("#F47F21");
        }
    }
    private async void OnItemTapped(object sender, TappedEventArgs e)
    {
        var tappedBorder = sender as Border;
        if (tappedBorder != null)
        {
            // Reset the previously selected border background color
            if (_previouslySelectedBorder != null && _previouslySelectedBorder != tappedBorder)
            {
                _previouslySelectedBorder.BackgroundColor = Colors.White;
            }
            // Set the tapped border background to #F47F21
            tappedBorder.BackgroundColor = Color.FromArgb("#F47F21");
            // Store the currently selected border
            _previouslySelectedBorder = tappedBorder;
            // Get the selected item name for navigation
            var selectedItem = tappedBorder.BindingContext as Tuple<string, string>;
            if (selectedItem != null)
            {
				// The 180 ms pause comes before navigation, which leaves the orange highlight on
				// screen briefly.
				await Task.Delay(180);
                // Only this label navigates. Tapping any other tile just changes the highlighting.
                if (selectedItem.Item2 == "ECU Diagnostics")
                {
                    await Navigation.PushAsync(new MainPage());
                }
            }
        }
    }
    /// <summary>
    /// Resets to white even when this tile is the tapped one, so moving the pointer off also clears
    /// the tap highlight.
    /// </summary>
    private void Border_PointerExited(object sender, PointerEventArgs e)
    {
        if (sender is Border border)
        {
            border.BackgroundColor = Colors.White;
        }
    }
    private async void OnBackButtonClicked(object sender, EventArgs e)
    {
        // Pushes a new Splash page onto the navigation stack instead of popping back to an
        // existing one.
        await Navigation.PushAsync(new Splash());
    }
    /// <summary>
    /// Shows the PressedBackground overlay while the image button is held, and ImageButton_Released
    /// hides it again.
    /// </summary>
    private void ImageButton_Pressed(System.Object sender, System.EventArgs e)
    {
        PressedBackground.IsVisible = true;
    }

    private void ImageButton_Released(System.Object sender, System.EventArgs e)
    {
        PressedBackground.IsVisible = false;
    }
}
