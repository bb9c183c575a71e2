/*
 * Popup page that only shows its layout and closes through the popup service when its image button
 * is pressed.
 */
using MileRa.DataModel;

using MauiPopup.Views;

using System.Threading;

namespace MAUI.CustomControls;

public partial class MenuLoadingBar : BasePopupPage
{
    CancellationTokenSource cts = new CancellationTokenSource();
    public MenuLoadingBar()
	{
		InitializeComponent();
    }

    private void ImageButton_Clicked(object sender, EventArgs e)
    {
        MauiPopup.PopupAction.ClosePopup();
    }
}
