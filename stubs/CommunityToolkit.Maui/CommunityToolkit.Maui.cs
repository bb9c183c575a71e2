// Stand-in for the CommunityToolkit.Maui package, which no registry here serves: only the members
// the program calls.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>A popup view; Close removes it from the page that shows it.</summary>
    public class Popup : ContentView
    {
        public void Close()
        {
            if (Parent is Layout layout) layout.Remove(this);
            else if (Parent is ContentPage page && page.Navigation.ModalStack.Contains(page)) page.Navigation.PopModalAsync();
        }
    }
}

namespace CommunityToolkit.Maui.Core.Extensions
{
    public static class ColorExtensions
    {
        public static Color WithRed(this Color c, double red) => new Color((float)red, c.Green, c.Blue, c.Alpha);
        public static Color WithGreen(this Color c, double green) => new Color(c.Red, (float)green, c.Blue, c.Alpha);
        public static Color WithBlue(this Color c, double blue) => new Color(c.Red, c.Green, (float)blue, c.Alpha);
    }
}
