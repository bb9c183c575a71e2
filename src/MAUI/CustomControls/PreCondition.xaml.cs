/*
 * Shows two bound lists, precondition checks and identification values, and refreshes them from
 * incoming data. Init and InitIdent build the rows and their key maps; the Update overloads write
 * values into rows found by key and signal dgvDVChanged, which wakes a background thread that
 * rebinds the precondition view on the main thread.
 */
using System.Collections.ObjectModel;

namespace MAUI.CustomControls;

public partial class PreCondition : ContentView
{
    System.Threading.Thread bgw;
    private ObservableCollection<PreConditionModelClass> list;
    private ObservableCollection<PreConditionModelClass> listIdent;
    /// <summary>
    /// Auto-reset, so several Set calls before the thread wakes produce a single rebind.
    /// </summary>
    private System.Threading.AutoResetEvent dgvDVChanged = new System.Threading.AutoResetEvent(false);
    Dictionary<string, PreConditionModelClass> map = new Dictionary<string, PreConditionModelClass>();
    Dictionary<string, PreConditionModelClass> mapIdent = new Dictionary<string, PreConditionModelClass>();

    public PreCondition()
	{
		InitializeComponent();
        // The loop runs until the process ends; the 100 ms sleep after each rebind limits
        // refreshes to about ten per second and merges bursts of updates.
        this.bgw = new System.Threading.Thread(() =>
        {
            try
            {
                while (true)
                {
                    dgvDVChanged.WaitOne();
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // Clearing then reassigning makes the view rebuild its items from the
                        // current row values.
                        collectionViewSplDyn.ItemsSource = null;
                        collectionViewSplDyn.ItemsSource = list;
                    } );
                    System.Threading.Thread.Sleep(100);
                };
            } catch (Exception ex) { DBG.LogEx(this, ex); }
        })
        { Name = "PreCondDynVal", IsBackground = true };
        this.bgw.Start();
    }

    /// <summary>
    /// Tuples are (key, name, unit, min, max); Result starts empty and is filled by Update. A
    /// duplicate key makes Add throw, leaving the view unbound to the new list.
    /// </summary>
    internal void Init(List<Tuple<string, string, string, string, string>> p)
    {
        try
        {
            map.Clear();
            list?.Clear();
            // A new collection replaces the old one; the background thread reads the list field on
            // each rebind, so it picks up the new rows.
            list = new ObservableCollection<PreConditionModelClass>();
            if (p != null)
            {
                foreach (var t in p)
                {
                    var k = new PreConditionModelClass()
                    {
                        Name = t.Item2,
                        Value = "",
                        Unit = t.Item3,
                        Min = t.Item4,
                        Max = t.Item5,
                        Result = ""
                    };
                    map.Add(t.Item1, k);
                    list.Add(k);
                }
            }
            collectionViewSplDyn.ItemsSource = list;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.Print(ex.Message);
        }
    }

    /// <summary>
    /// Same pattern as Init for the identification list, with (key, name) tuples and only Name and
    /// Value set.
    /// </summary>
    internal void InitIdent(List<Tuple<string, string>> p)
    {
        try
        {
            mapIdent.Clear();
            listIdent?.Clear();
            listIdent = new ObservableCollection<PreConditionModelClass>();
            if (p != null)
            {
                foreach (var t in p)
                {
                    var k = new PreConditionModelClass()
                    {
                        Name = t.Item2,
                        Value = "",
                    };
                    mapIdent.Add(t.Item1, k);
                    listIdent.Add(k);
                }
            }
            collectionViewIdent.ItemsSource = listIdent;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.Print(ex.Message);
        }
    }

    /// <summary>
    /// Stores v and the flag e.Item3 as strings on the row for mne, then also on every other row
    /// with the same display name.
    /// </summary>
    internal void Update(string mne, float v, MileRa.DataModel.Edituple<float, float, bool> e)
    {
        try
        {
            var k = map[mne];
            k.Value = v.ToString();
            k.Result = e.Item3.ToString();
            dgvDVChanged.Set();
            System.Threading.Thread.Yield();

            foreach (var e1 in list)
            {
                if (e1.Name == k.Name)
                {
                    e1.Value = v.ToString();
                    e1.Result = e.Item3.ToString();
                }
            }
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
            var k = mapIdent[mne];
            k.Value = v.ToString();
            // Wakes the rebind thread, which refreshes only the precondition view, not
            // collectionViewIdent.
            dgvDVChanged.Set();
            System.Threading.Thread.Yield();
            foreach (var e1 in listIdent)
            {
                if (e1.Name == k.Name)
                {
                    e1.Value = v.ToString();
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.Print(ex.Message);
        }
    }
}
