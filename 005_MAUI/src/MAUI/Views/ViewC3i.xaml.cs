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

    }
    internal void UpdateFields(string[] data, string err)
	{

    }
}
