/*
 * Starts the app through the host dispatcher and checks that its window shows a navigation page
 * whose current page is the splash page.
 */
using Microsoft.Maui.Controls;
using Xunit;

namespace EV_Diag.Tests;

/// <summary>
/// xUnit runs tests in the same collection one at a time, never in parallel with each other.
/// </summary>
[Collection("Session")]
public class StartTests
{
    [Fact]
    public void TheAppOpensOnTheSplashPage()
    {
        Host.Dispatcher.Install();
        var window = Host.Dispatcher.StartApp();
        var nav = Assert.IsType<NavigationPage>(window.Page);
        Assert.IsType<MAUI.Page.Splash>(nav.CurrentPage);
    }
}
