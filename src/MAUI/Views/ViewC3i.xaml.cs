/*
 * Shows one entry per injector beside an image and hands read and write requests out through the
 * UIEvent callback. InitUI must run first to build the entries, and both InitUI and UpdateFields
 * run their work on the UI dispatcher.
 */
using MileRa.DataModel;
using MileRa.UIFlow;
using System;
using C = System.Console;

namespace MAUI.Views;

public partial class ViewC3i
{

	internal Action<UIEvent, object> UIEvent;

    public ViewC3i()
	{
		InitializeComponent();
	}
	internal void InitUI(int count, int codeLen, string imagePath)
	{
        Dispatcher.Dispatch(() =>
        {
            imgInj.Source = imagePath;
            InjPnl.Children.Clear();
            for (int i = 0; i < count; i++)
                InjPnl.Children.Add(new Entry { Placeholder = "Injector " + (i + 1), MaxLength = codeLen });
        });
    }
    internal void UpdateFields(string[] data, string err)
	{
        Dispatcher.Dispatch(() =>
        {
            // Fills entries in order up to the shorter of data and the entry list, so surplus
            // values or surplus entries are left as they are.
            for (int i = 0; i < data.Length && i < InjPnl.Children.Count; i++)
                ((Entry)InjPnl.Children[i]).Text = data[i];
            lblStatus.Text = err;
        });
    }

    private void btnRead_Clicked(object sender, EventArgs e)
    {
        UIEvent?.Invoke(MileRa.UIFlow.UIEvent.Act1, null);
    }

    // Injector 0 writes every injector's code as it stands in its field.
    private void btnWrite_Clicked(object sender, EventArgs e)
    {
        UIEvent?.Invoke(MileRa.UIFlow.UIEvent.Act2, new Tuple<int, string[]>(0, InjPnl.Children.Select(c => ((Entry)c).Text ?? "").ToArray()));
    }
}
