// Stand-in for the MauiPopup package, which no registry here serves: a popup is a page pushed
// modally on the app's window; only the members the program calls.
using Microsoft.Maui.Controls;

namespace MauiPopup.Views
{
    public class BasePopupPage : ContentPage
    {
    }
}

namespace MauiPopup
{
    public static class PopupAction
    {
        static INavigation Navigation => Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation;

        public static Task DisplayPopup(Page page) => Navigation?.PushModalAsync(page) ?? Task.CompletedTask;

        public static Task ClosePopup(Page page) => ClosePopup();

        public static async Task ClosePopup()
        {
            var nav = Navigation;
            if (nav != null && nav.ModalStack.Count > 0) await nav.PopModalAsync();
        }
    }
}
