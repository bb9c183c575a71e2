/*
 * Result popup of the repair bleeding: Show sets the result text, OK closes the popup.
 */
using MauiPopup;
using MauiPopup.Views;

namespace EV_Diag.CustomControls;

public partial class RepairBleedingResultPopup : BasePopupPage
{
    public RepairBleedingResultPopup()
    {
        InitializeComponent();
    }

    public void Show(string result)
    {
        lblResult.Text = result;
    }

    private void btnOk_Clicked(object sender, EventArgs e)
    {
        PopupAction.ClosePopup(this);
    }
}
