using MileRa.Activity;
using MileRa.DataModel;
using MileRa.UIFlow;

namespace MAUI;

/// <summary>
/// The diagnostics page: the main list, sub list and content panels that the container fills,
/// and the connection spinner. Opening it loads the database, opens the hardware and runs the
/// diagnostic flow.
/// </summary>
public class MainPage : ContentPage
{
    private readonly ContentView mainPanel = new(), subPanel = new(), contentPanel = new();
    public readonly MAUIContainer Container;

    public MainPage()
    {
        var grid = new Grid { ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star) } };
        grid.Add(mainPanel, 0);
        grid.Add(subPanel, 1);
        grid.Add(contentPanel, 2);
        Content = grid;

        DiagData.Init();
        var hw = HWSel.OpenHw(AppData.GetHWName());
        DiagData.Lic = APP.Lic;
        Container = new MAUIContainer(this, SetViewContent);
        new DiagFlow(Container).Run(DiagData.DR, hw);
    }

    private void SetViewContent(PanelType p, ViewType v, ContentView c)
    {
        var panel = p == PanelType.Main ? mainPanel : p == PanelType.Sub ? subPanel : contentPanel;
        if (v == ViewType.Default)
            c = (p == PanelType.Main ? Container.DefaultMainList : p == PanelType.Sub ? Container.DefaultSubList : Container.DefaultContent) as ContentView;
        panel.IsVisible = v != ViewType.Hide;
        panel.Content = panel.IsVisible ? c : null;
    }

    public void ShowSpinner(Action<bool> cb)
    {
        MauiPopup.PopupAction.DisplayPopup(new CustomControls.LoadingPopup(DiagData.DR, cb));
    }
}
