using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MAUI.CustomControls;

/// <summary>
/// One EOL parameter row; the times are edited by the +/- buttons, Result and IsSelected are set by
/// code, so all four raise PropertyChanged for the bound row.
/// </summary>
public class EolParameterModelClass : INotifyPropertyChanged
{
    private string _actuationTime;
    private string _delayTime;
    private string _result;
    private bool _isSelected;

    public string Name { get; set; }

    public string ActuationTime
    {
        get => _actuationTime;
        set { if (_actuationTime != value) { _actuationTime = value; OnPropertyChanged(); } }
    }

    public string DelayTime
    {
        get => _delayTime;
        set { if (_delayTime != value) { _delayTime = value; OnPropertyChanged(); } }
    }

    public string Result
    {
        get => _result;
        set { if (_result != value) { _result = value; OnPropertyChanged(); } }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
