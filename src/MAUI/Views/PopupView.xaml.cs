/*
 * Toggles the popup's visibility: Show makes it visible, while Hide and the close handler both
 * hide it.
 */
using System;

namespace MAUI.Views;

public partial class PopupView
{
    public PopupView()
    {
        InitializeComponent();
    }

    void OnClose(object sender, EventArgs e)
    {
        this.IsVisible = false;
    }

    public void Show()
    {
        this.IsVisible = true;
    }

    public void Hide()
    {
        this.IsVisible = false;
    }
}
