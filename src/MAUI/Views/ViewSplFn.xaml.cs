/*
 * Holds one swappable ContentView: setting ContentPanel replaces ContentPnl's children, and
 * getting it returns this view.
 */
using MAUI.CustomControls;

namespace MAUI.Views;

public partial class ViewSplFn : ContentView
{
	public ViewSplFn()
	{
        InitializeComponent();
    }
	public object ContentPanel
	{
		get
		{
			return this;
		}
		set
		{
			ContentPnl.Children.Clear();
			if (value is ContentView el)
				ContentPnl.Children.Add(el);
		}
	}
}
