/*
 * The MAUI application: its window opens on the Splash page. At the app's start (OnStart, which
 * the platform calls once the first window is created) it runs APP.CheckUpdates with itself as
 * the object that asks the user to update (GetUpdateConfirmation) and brings the window forward
 * (BTF); the check runs once per process.
 */
namespace MAUI;

public class App : Application
{
    static int started;

    protected override Window CreateWindow(IActivationState activationState)
    {
        return new Window(new NavigationPage(new Page.Splash()));
    }

    protected override void OnStart()
    {
        base.OnStart();
        if (Interlocked.Exchange(ref started, 1) == 0)
            APP.CheckUpdates(this);
    }

    /// <summary>
    /// Asks the user on the window's page whether to install the new version, and waits for the
    /// answer (called from the update check's thread). False when there is no page to ask on.
    /// </summary>
    public bool GetUpdateConfirmation()
    {
        var page = Windows.FirstOrDefault()?.Page;
        if (page == null)
            return false;
        return Dispatcher.DispatchAsync(() => page.DisplayAlertAsync("Update available",
            "A new version of the software is available. Install it now?", "Yes", "No")).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Brings the app's windows to the front (another start of the program asked for it).
    /// </summary>
    public void BTF()
    {
        Dispatcher.Dispatch(() =>
        {
            foreach (var w in Windows.ToList())
                ActivateWindow(w);
        });
    }
}
