/*
 * Lists named parameters in a collection view and lets the user adjust each row's actuation and
 * delay times with plus and minus buttons. Init fills a static collection from
 * name/actuation/delay tuples and binds it as the view's items. SetDataValues and recievedIndex
 * later address rows by position in that same collection, so Init must run first. The selection
 * handler marks one row's IsSelected flag, which the registered converter turns into a gray or
 * white background. The collection and the selected row are static, so every instance of the
 * control shares them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Controls;

namespace MAUI.CustomControls;
public partial class EolParameter : ContentView
{
    /// <summary>
    /// Static, so all instances share it. It stays null until the first Init call, and the
    /// index-based methods below assume it is populated.
    /// </summary>
    public static ObservableCollection<EolParameterModelClass> list;
    /// <summary>
    /// Last row reported by the selection handler. It is static like list, so the value carries
    /// across instances.
    /// </summary>
    public static EolParameterModelClass SelectedItem;

    public EolParameter()
	{
		InitializeComponent();
		// Registered under this key so resource lookups by that name find the converter used for
		// row highlighting.
		this.Resources.Add("BoolToColorConverter", new BoolToColorConverter());
	}
    public void OnSelectionChanged(EolParameterModelClass selectedItem)
    {
        SelectedItem = selectedItem;
    }
    Dictionary<string, EolParameterModelClass> map = new Dictionary<string, EolParameterModelClass>();
    /// <summary>
    /// Each tuple becomes one row: Item1 is the name with underscores turned into spaces
    /// ("Motor_Test" shows as "Motor Test"), Item2 is the actuation time and Item3 is the delay
    /// time. Result starts as a single space. A null p leaves an empty but bound list. An exception
    /// is only printed to the debug output, so a failure before the last step leaves the view
    /// without the new rows.
    /// </summary>
    internal void Init(System.Collections.Generic.List<Tuple<string, string, string>> p)
    {
        try
        {
            // Clearing the old collection before replacing it also empties any view still bound to
            // it.
            EolParameter.list?.Clear();
            EolParameter.list = new()
            {
            };
            if (p != null)
            {
                foreach (var d in p)
                {
                    var t = new EolParameterModelClass()
                    {
                        Name = d.Item1.Replace('_', ' '),
                        ActuationTime = d.Item2,
                        DelayTime = d.Item3,
                        Result = " "
                    };
                    EolParameter.list.Add(t);
                }                
            }
            // Bound only after every row is added, so the view receives the filled collection in
            // one assignment.
            this.collectionViewSplParam.ItemsSource = list;
        }
        catch (Exception ex)
        {
            Debug.Print(ex.Message);
        }
    }
    /// <summary>
    /// Adds one to the actuation time when its current value is between 10 and 327000 inclusive:
    /// "45" becomes "46", while "9" is left unchanged. The row comes from the button's binding
    /// context, so the same handler serves every row.
    /// </summary>
    void OnIncrementTimeClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.BindingContext is EolParameterModelClass model)
        {
            int time = int.TryParse(model.ActuationTime, out int t) ? t : 327000; // not a number: in range, so the else-branch resets it

            const int minTime = 10;
            const int maxTime = 327000;

            if (time >= minTime && time <= maxTime)
            {
                if (int.TryParse(model.ActuationTime, out int timeValue))
                {
                    timeValue++;
                    model.ActuationTime = timeValue.ToString();
                }
                else
                {
                    model.ActuationTime = "1"; // Reset to default if input is invalid
                }
            }
        }
    }

    /// <summary>
    /// Writes status into the Result of the row at position idx. An idx of -1 raises the exception
    /// below, and any other index outside the list fails on the list indexer.
    /// </summary>
    internal void SetDataValues(int idx, string status, string result)
    {
        int index = idx;
        if (index != -1)
        {
            list[index].Result = status;
        }
        else
        {
            throw new InvalidOperationException($"No item found with the name: {idx}");
        }
    }

    /// <summary>
    /// Works like the increment handler, but the lower bound is exclusive: "11" drops to "10", and
    /// "10" stays as it is, so decrementing stops at 10.
    /// </summary>
    void OnDecrementTimeClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.BindingContext is EolParameterModelClass model)
        {
            int time = int.TryParse(model.ActuationTime, out int t) ? t : 327000; // not a number: in range, so the else-branch resets it
            
            const int minTime = 10;
            const int maxTime = 327000;

            if (time > minTime && time <= maxTime)
            {
                if (int.TryParse(model.ActuationTime, out int timeValue))
                {
                    timeValue--;
                    model.ActuationTime = timeValue.ToString();
                }
                else
                {
                    model.ActuationTime = "1"; // Reset to default if input is invalid
                }
            }
        }
    }
    /// <summary>
    /// Same rule as OnIncrementTimeClicked, applied to DelayTime.
    /// </summary>
    void OnDelayIncrementTimeClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.BindingContext is EolParameterModelClass model)
        {
            int time = int.TryParse(model.DelayTime, out int t) ? t : 327000; // not a number: in range, so the else-branch resets it

            const int minTime = 10;
            const int maxTime = 327000;

            if (time >= minTime && time <= maxTime)
            {
                if (int.TryParse(model.DelayTime, out int timeValue))
                {
                    timeValue++;
                    model.DelayTime = timeValue.ToString();
                }
                else
                {
                    model.DelayTime = "1"; // Reset to default if input is invalid
                }
            }
        }
    }
    /// <summary>
    /// Same rule as OnDecrementTimeClicked, applied to DelayTime: a delay of 10 cannot be lowered
    /// further with this button.
    /// </summary>
    void OnDelayDecrementTimeClicked(object sender, EventArgs e)
    {
        if (sender is Button btn && btn.BindingContext is EolParameterModelClass model)
        {
            int time = int.TryParse(model.DelayTime, out int t) ? t : 327000; // not a number: in range, so the else-branch resets it

            const int minTime = 10;
            const int maxTime = 327000;

            if (time > minTime && time <= maxTime)
            {
                if (int.TryParse(model.DelayTime, out int timeValue))
                {
                    timeValue--;
                    model.DelayTime = timeValue.ToString();
                }
                else
                {
                    model.DelayTime = "1"; // Reset to default if input is invalid
                }
            }
        }
    }


    /// <summary>
    /// Selects the row at a zero-based position through the collection view itself, so it uses the
    /// same selection path as a tap. Out-of-range indexes only print a message. Calling this before
    /// Init throws, because list is still null.
    /// </summary>
    public void recievedIndex(int index)
    {
        if (index >= 0 && index < list.Count)
        {
            var item = list[index];
            collectionViewSplParam.SelectedItem = item;
        }
        else
        {
            Console.WriteLine("Invalid index.");
        }
    }
    /// <summary>
    /// Clears IsSelected on every row first so that at most one row stays highlighted, then marks
    /// the first selected row and records it in SelectedItem. An empty selection leaves all rows
    /// unmarked and keeps the previous SelectedItem.
    /// </summary>
    private void collectionViewSplParam_SelectionChanged(System.Object sender, Microsoft.Maui.Controls.SelectionChangedEventArgs e)
    {
        foreach (var item in list)
        {
            item.IsSelected = false;
        }

        var selectedItem = e.CurrentSelection.FirstOrDefault() as EolParameterModelClass;
        if (selectedItem != null)
        {
            selectedItem.IsSelected = true;
            Console.WriteLine("Selected Item: " + selectedItem.Name);

        }
        if (e.CurrentSelection.Count > 0)
        {
            SelectedItem = e.CurrentSelection.FirstOrDefault() as EolParameterModelClass;
            OnSelectionChanged(SelectedItem);
        }
    }

    /// <summary>
    /// One-way converter for the IsSelected flag: true gives a gray background, while false or any
    /// non-bool value gives white.
    /// </summary>
    public class BoolToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isSelected = value is bool && (bool)value;
            return isSelected ? Color.FromArgb("#FF999999") : Color.FromHex("#FFFFFF");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only binding from the model to the view is supported.
            throw new NotSupportedException();
        }
    }

}
