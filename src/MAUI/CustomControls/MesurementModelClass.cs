using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MAUI.CustomControls;

/// <summary>
/// One measured or result value; Value is updated in place, so it raises PropertyChanged.
/// </summary>
public class MesurementModelClass : INotifyPropertyChanged
{
    private string _value;

    public string Name { get; set; }
    public string Unit { get; set; }
    public string MNE { get; set; }

    public string Value
    {
        get => _value;
        set { if (_value != value) { _value = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
