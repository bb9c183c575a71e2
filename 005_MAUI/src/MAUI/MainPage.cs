namespace MAUI;

/// <summary>
/// The diagnostics page: the three panels the container fills, and the connection spinner.
/// </summary>
public class MainPage : ContentPage
{
    public void ShowSpinner(Action<bool> cb)
    {
        throw new NotImplementedException("MainPage: the flow issue");
    }
}
