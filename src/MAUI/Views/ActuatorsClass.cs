using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MAUI.Views;

/// <summary>
/// One actuator row; Status and Result are updated in place, so they raise PropertyChanged.
/// UIParam is the actuator's control description for UCActControl; Index is set on Start.
/// </summary>
public class ActuatorsClass : INotifyPropertyChanged
{
    private string _status;
    private string _result;

    public string Name { get; set; }
    public string UIParam { get; set; }
    public int Index { get; set; }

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

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
