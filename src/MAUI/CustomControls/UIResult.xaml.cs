/*
 * Shows measurement rows (name, value, unit) and updates their values by a key called the
 * mnemonic. Init clears and rebuilds the rows and a dictionary from each key to its row. Update
 * finds the row through that dictionary and sets its value. Both methods catch their exceptions
 * and log them instead of rethrowing.
 */
using System.Collections.ObjectModel;
using System.Threading;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using MileRa.UIFlow;
using System;

namespace MAUI.CustomControls;
public partial class UIResult : ContentView
{
	ObservableCollection<MesurementModelClass> list;
	AutoResetEvent dgvDVChanged = new AutoResetEvent(false);
	Dictionary<string, MesurementModelClass> mapDyn = new Dictionary<string, MesurementModelClass>();
	private Border _previousTappedBorder = null;


	public UIResult()
	{
		InitializeComponent();
		list = new ObservableCollection<MesurementModelClass>();
	}

	internal void Init(List<Tuple<string, string, string>> p)
	{
		try
		{
			list.Clear();
			mapDyn.Clear();
			if (p != null)
			{
				foreach (var t in p)


				{
					// Item1 serves as both the name and the key. Item2 is not read, and the value
					// starts empty.
					MesurementModelClass mesurement = new MesurementModelClass { Name = t.Item1, Value = "", Unit = t.Item3, MNE = t.Item1 };
					list.Add(mesurement);
					// A repeated Item1 makes Add throw. The catch then logs it, the rows added so
					// far stay, and ItemsSource is not assigned on that call.
					mapDyn.Add(t.Item1, mesurement);
				}
			}

			collectionViewEvacFillResult.ItemsSource = list;
		}
		catch (Exception e) { Console.WriteLine(e.Message); }
	}



	internal void Update(string mne, string v)
	{
			try

			{
				// An unknown mne throws KeyNotFoundException, which only reaches the debug output.
				// A null v throws in the same way.
				MesurementModelClass mesurement = mapDyn[mne];
				mesurement.Value = v.ToString();
				dgvDVChanged.Set();
				System.Threading.Thread.Yield();
			}

			// Might throw on shut-down
			catch (Exception ex)
			{
				System.Diagnostics.Debug.Print(ex.Message);
			}
		
	}

	private void OnBorderTapped(object sender, EventArgs e)
	{
        if (sender is Border tappedBorder)
        {
            // If there's a previously tapped border, revert its background color
            if (_previousTappedBorder != null)
            {
                _previousTappedBorder.BackgroundColor = Color.FromArgb("#FFFFFF");
            }

            //  Change the background color of the currently tapped border
            tappedBorder.BackgroundColor = Color.FromArgb("#999999");

            //Update the reference to the currently tapped border
            _previousTappedBorder = tappedBorder;
        }
    }
}
