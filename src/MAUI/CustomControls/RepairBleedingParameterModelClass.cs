/*
 * Keeps one repair-bleeding step for a bound row and notifies only when Status or Result gets a
 * different string.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MAUI.CustomControls;

/// <summary>
/// One repair-bleeding step; Status and Result are updated in place, so they raise
/// PropertyChanged.
/// </summary>
public class RepairBleedingParameterModelClass : INotifyPropertyChanged
{
    private string _status;
    private string _result;

    /// <summary>
    /// Name raises no PropertyChanged, so changing it after the row is bound does not refresh the
    /// view.
    /// </summary>
    public string Name { get; set; }

    public string Status
    {
        get => _status;
        set { if (_status != value) { _status = value; OnPropertyChanged(); } }
    }

    public string Result
    {
        get => _result;
        set { if (_result != value) { _result = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling setter's name, "Status" or "Result".
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
