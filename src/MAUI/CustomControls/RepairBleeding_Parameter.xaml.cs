/*
 * Lists repair-bleeding parameters as rows, each with a name and with status and result strings
 * that start empty. Init builds the rows, SetDataValues later fills a row in by its position, and
 * selection and tap handlers track the chosen row and highlight the tapped border. The row list
 * and the selection are static, so every instance shares them and the latest Init replaces them.
 */
using System.Collections.ObjectModel;

namespace MAUI.CustomControls;
public partial class RepairBleeding_Parameter : ContentView
{
	/// <summary>
	/// Static, so SetDataValues on any instance writes into the rows built by the last Init call.
	/// </summary>
	public static ObservableCollection<RepairBleedingParameterModelClass> list;
	public static RepairBleedingParameterModelClass SelectedItem;
	private Border _previousTappedBorder = null;
	public RepairBleeding_Parameter()
	{
		InitializeComponent();
	}


	internal void Init(List<Tuple<string, string, string, string>> p)
	{
		// For Repair Bleeding parameters

		List<string> paramList = new List<string>();
		list = new ObservableCollection<RepairBleedingParameterModelClass>();
		// Each tuple adds four rows in order, Item1 through Item4. For example, two tuples give
		// eight rows, and index 5 is the second tuple's Item2.
		foreach (Tuple<string, string, string, string> t in p)
		{
			paramList.Add(t.Item1);
			paramList.Add(t.Item2);
			paramList.Add(t.Item3);
			paramList.Add(t.Item4);
		}
		foreach (string item in paramList)
		{
			RepairBleedingParameterModelClass step = new RepairBleedingParameterModelClass { Name = item, Status ="", Result=""};
			list.Add(step);
		}


		collectionViewRepairBleedingSplParam.ItemsSource = list;
	}

	internal void SetDataValues(int idx, string status, string result)
	{
		// When the first row completes, a popup with the next instructions is queued on the main
		// thread. The row is still updated below.
		if(idx == 0 && status == "Completed")
		{
			Screen[] RepairBleedingParameter = new[] {
			new Screen
			{
				Name = "screen1",
				Points = new List<string> { $"Close the bleeder.", $"Stop pumping the brake pedal.",
				$"Continue on to the next wheel in the sequence.",$"Repeat the same steps for the remaining wheels."}
			},
			};

			Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
			{
				EV_Diag.CustomControls.PrePopup prePopup = new EV_Diag.CustomControls.PrePopup();
				prePopup.show(RepairBleedingParameter);
				MauiPopup.PopupAction.DisplayPopup(prePopup);
			});
		}
		// An idx of -1 throws InvalidOperationException. Any other index outside the list makes
		// the indexer throw ArgumentOutOfRangeException.
		if (idx != -1)
		{
			// Update the value based on the index
			list[idx].Status = status;
			list[idx].Result = result;
		}
		else
		{
			throw new InvalidOperationException($"No item found with the name: {idx}");
		}
	}

	public void OnSelectionChanged(RepairBleedingParameterModelClass selectedItem)
	{
		SelectedItem = selectedItem;
	}
	private void CollectionViewRepairBleedingSplParam_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (e.CurrentSelection.Count > 0)
		{
			SelectedItem = e.CurrentSelection.FirstOrDefault() as RepairBleedingParameterModelClass;
			OnSelectionChanged(SelectedItem);
		}
	}
	private void OnBorderTapped(object sender, EventArgs e)
	{
		// Only one border stays orange: the one tapped before it is set back to white.
		if (sender is Border tappedBorder)
		{
			// If there's a previously tapped border, revert its background color
			if (_previousTappedBorder != null)
			{
				_previousTappedBorder.BackgroundColor = Color.FromArgb("#FFFFFF");
			}

			//  Change the background color of the currently tapped border
			tappedBorder.BackgroundColor = Color.FromArgb("#F47F21");
			//Update the reference to the currently tapped border
			_previousTappedBorder = tappedBorder;
		}
	}
}
