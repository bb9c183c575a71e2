/*
 * Instruction popup: show takes the pages, each a list of points, and displays the first; Next
 * displays the following page and closes the popup after the last one.
 */
using MauiPopup;
using MauiPopup.Views;
using MAUI;

namespace EV_Diag.CustomControls;

public partial class PrePopup : BasePopupPage
{
    Screen[] screens = new Screen[0];
    int index;

    public PrePopup()
    {
        InitializeComponent();
    }

    public void show(Screen[] screens)
    {
        this.screens = screens ?? new Screen[0];
        index = 0;
        ShowPage();
    }

    void ShowPage()
    {
        PointsPnl.Children.Clear();
        if (index >= screens.Length) return;
        foreach (var point in screens[index].Points ?? new List<string>())
            PointsPnl.Children.Add(new Label { Text = point });
    }

    private void btnNext_Clicked(object sender, EventArgs e)
    {
        index++;
        if (index >= screens.Length)
            PopupAction.ClosePopup(this);
        else
            ShowPage();
    }
}
