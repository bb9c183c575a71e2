using MileRa.UIFlow;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace MAUI.Views;

public partial class ViewActuators
{
	private SelectionHandler _callback;

	AutoResetEvent dgvDVChanged = new AutoResetEvent(false);
	Thread bgw;
	ObservableCollection<ActuatorsClass>? list;
	Action<int> OnStart;
	Action<int> OnStop;
	SelectionHandler callback;
    public bool VerticalMode { get; set; }

    public ViewActuators()
	{
		InitializeComponent();
		bgw = new Thread(() =>
		{
			try
			{
				while (true)
				{
					dgvDVChanged.WaitOne();
					Device.BeginInvokeOnMainThread(() =>
					{
						collectionViewAct.ItemsSource = null;
                        collectionViewAct.ItemsSource = list;
					});
					Thread.Sleep(100);
				}
			}
			catch (Exception ex)
			{
				DBG.LogEx(this, ex);
			}
		})
		{
			Name = "MAUIActuators"
		};
		bgw.Start();
	}
	internal void SetDataFields(List<Tuple<string, string, string,string>> name_stat_res, Action<int> OnStart, Action<int> OnStop, Action<string> OnValueChange)
	{
		APP.Log("App: ViewActuators: Count: " + name_stat_res.Count.ToString());
		list = new ObservableCollection<ActuatorsClass>();
		this.OnStart = OnStart;
		this.OnStop = OnStop;
		btnStart.IsEnabled = false;
		btnStop.IsEnabled = false;
		for (int i = 0; i < name_stat_res.Count; i++)
		{
			string status = "";
			string result = "";
			if (name_stat_res[i].Item2 == "Completed")
			{
				status = "Success";
				result = "Completed";
			}
            else
            {
                status = name_stat_res[i].Item3;
                result = name_stat_res[i].Item2;
            }
            ActuatorsClass actuatorsClass2 = new ActuatorsClass
			{
				Name = name_stat_res[i].Item1,
				Result = result,
				Status = status,
				UIParam = name_stat_res[i].Item4
            };
			list.Add(actuatorsClass2);
		}
		if (collectionViewAct.ItemsSource != null)
		{
			(collectionViewAct.ItemsSource as ObservableCollection<ActuatorsClass>)!.Clear();
		}
        collectionViewAct.ItemsSource = list;
		ucActCtrl.ValueChanged = OnValueChange;
	}
	internal void SetDataValue(int idx, string stat, string res)
	{
		list[idx].Result = stat;
		list[idx].Status = res;
		if (stat == "Completed")
		{
			list[idx].Status = "Success";
			list[idx].Result = "Completed";
		}
	}
	public static void DoEvents()
    {
	}
	internal void SetL2Menu(string[] l2, SelectionHandler callback)
	{
		this.callback = callback;
		callback.Invoke(l2[0]);
	}
	void CollectionViewAct_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		var selectedItem = e.CurrentSelection.FirstOrDefault() as ActuatorsClass;
		if (selectedItem == null)
		{
			btnStart.IsEnabled = false;
			btnStop.IsEnabled = false;
			return;
		}
		if (selectedItem != null)
		{
			foreach (var item in list!)
			{
				if (item.Result == "Started" || item.Result.Contains("Remaining") || item.Result.Contains("Running"))
				{
					btnStart.IsEnabled = false;
                    btnStop.IsEnabled = true;
					return;
                }
				btnStart.IsEnabled = true;
				btnStop.IsEnabled = false;
			}
		}
	}
	[Obsolete]
    void BtnStart_Click(object sender, EventArgs e)
	{
		var actuatorsClass = collectionViewAct.SelectedItem as ActuatorsClass;
		IList<ActuatorsClass>? list = collectionViewAct.ItemsSource as IList<ActuatorsClass>;
		int num = -1;
		if (actuatorsClass != null && list != null)
		{
			num = list.IndexOf(actuatorsClass);
		}
		actuatorsClass!.Index = num;
		if (actuatorsClass.Index < 0)
		{
			return;
		}
		btnStart.IsEnabled = false;
        btnStop.IsEnabled = true;
		ucActCtrl.SetEnable(true);

		new Thread(() =>
		{
			OnStart(actuatorsClass.Index);
			Device.BeginInvokeOnMainThread(() =>
			{
				btnStop.IsEnabled = false;
				btnStart.IsEnabled = true;
				ucActCtrl.SetEnable(false);
			});
		})
		{
			Name = "MAUIActuators"
		}.Start();
	}
	void BtnStop_Click(object sender, EventArgs e)
	{
		var actuatorsClass = collectionViewAct.SelectedItem as ActuatorsClass;
		OnStop?.Invoke(actuatorsClass!.Index);
	}
	void DgvDY_SelectedCellsChanged(object sender, SelectedItemChangedEventArgs e)
	{
		var actuatorsClass = collectionViewAct.SelectedItem as ActuatorsClass;
		if (actuatorsClass == null)
		{
			btnStart.IsEnabled = false;
			btnStop.IsEnabled = false;
			return;
        }
        else
		{
			btnStart.IsEnabled = true;
			btnStop.IsEnabled = false;
			ucActCtrl.SetUIParam(actuatorsClass.UIParam);
		}
	}
	ViewCell lastCell = null;

	void ViewCell_Tapped(object sender, EventArgs e)
	{
		// Reset the background color of the last tapped ViewCell's Content property
		if (lastCell != null)
			lastCell.View.BackgroundColor = Microsoft.Maui.Graphics.Color.FromHex("#000000");

		// Get the tapped ViewCell
		ViewCell tappedCell = (ViewCell)sender;

		// Change the background color of the current ViewCell's Content property
		if (tappedCell.View != null)
		{
			tappedCell.View.BackgroundColor = Microsoft.Maui.Graphics.Color.FromHex("#87CEEB");
			lastCell = tappedCell; // Store the current ViewCell as last tapped
		}
	}
	private Border _previousTappedBorder = null;

    private void OnBorderTapped(object sender, EventArgs e)
    {
        var currentBorder = sender as Border;

        if (currentBorder != null)
        {
            // Reset background of the previously tapped Border, if any
            if (_previousTappedBorder != null)
            {
                _previousTappedBorder.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF"); // Original color
            }

            // Apply background color to the currently tapped Border
            currentBorder.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#F47F21"); // New color

            // Store the currently tapped Border as the previous one for the next tap
            _previousTappedBorder = currentBorder;
        }
    }
}
