namespace MAUI.CustomControls;

/// <summary>
/// One precondition or identification row; PreCondition refreshes its list by resetting
/// ItemsSource, so no change notification is needed.
/// </summary>
public class PreConditionModelClass
{
    public string Name { get; set; }
    public string Value { get; set; }
    public string Unit { get; set; }
    public string Min { get; set; }
    public string Max { get; set; }
    public string Result { get; set; }
}
