/*
 * Table of live measurement values: Init fills a bound collection with one row per tuple, keyed by
 * its first item, and Update writes a new value string into the row with the given key.
 */
using System.Collections.ObjectModel;

namespace MAUI.CustomControls;

public partial class Measurement : ContentView
{
	private ObservableCollection<MesurementModelClass> list;
    private Dictionary<string, MesurementModelClass> mapDyn = new Dictionary<string, MesurementModelClass>();

    private System.Threading.AutoResetEvent dgvDVChanged = new System.Threading.AutoResetEvent(false);
    public Measurement()
	{
		InitializeComponent();
        list = new ObservableCollection<MesurementModelClass>();
    }

    /// <summary>
    /// Tuples are read as (name, unit in Item3); Item2 is not read. A repeated name makes
    /// Dictionary.Add throw, so rows before the duplicate stay but ItemsSource is not assigned.
    /// </summary>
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
                    var k = new MesurementModelClass()
                    {
                        Name = t.Item1,
                        Value = "",
                        Unit = t.Item3,
                        MNE = t.Item1
                    };
                    list.Add(k);
                    mapDyn.Add(t.Item1, k);
                }
            }
            collectionViewDyn.ItemsSource = list;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.Print(ex.Message);
        }
    }
    internal void Update(string mne, string v)
    {
        try
        {
            // An unknown mne throws KeyNotFoundException, which is only written to debug output.
            var e = mapDyn[mne];
            e.Value = v.ToString();
            dgvDVChanged.Set();
            System.Threading.Thread.Yield();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.Print(ex.Message);
        }
    }
}
