namespace MAUI;

public class App : Application
{
    protected override Window CreateWindow(IActivationState activationState)
    {
        return new Window(new NavigationPage(new Page.Splash()));
    }
}
