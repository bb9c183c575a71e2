/*
 * Content view that only loads its XAML-defined layout when constructed.
 */
using Microsoft.Maui.Controls;

namespace MAUI.CustomControls;
public partial class DashboardButton : ContentView
{
	public DashboardButton()
	{
		InitializeComponent();
	}
}
