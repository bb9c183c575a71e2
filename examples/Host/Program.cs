// The start on a machine without a MAUI platform: gives MAUI a dispatcher, builds the app, creates
// its window and first page, tells the app the window was created (App.OnStart) and keeps the app
// running (its dispatcher queue) until stopped.
using System.Collections.Concurrent;
using MAUI;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace Host;

public static class Program
{
    public static void Main()
    {
        var dispatcher = Dispatcher.Install();
        var window = Dispatcher.StartApp();
        ((IWindow)window).Created();
        Page shown = null;
        while (true)
        {
            var page = window.Page is NavigationPage nav ? nav.CurrentPage : window.Page;
            if (page != shown) Console.WriteLine("Page shown: " + (shown = page)?.GetType().FullName);
            dispatcher.RunPending(TimeSpan.FromMilliseconds(200));
        }
    }
}

/// <summary>The platform's dispatcher: one thread runs what is dispatched to it.</summary>
public class Dispatcher : IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread = Thread.CurrentThread;

    public static Dispatcher Install()
    {
        var d = new Dispatcher();
        DispatcherProvider.SetCurrent(d);
        return d;
    }

    /// <summary>Builds the app and opens its window, as the platform does at start.</summary>
    public static Window StartApp()
    {
        var mauiApp = MauiProgram.CreateMauiApp();
        var app = (IApplication)mauiApp.Services.GetService(typeof(IApplication));
        var window = (Window)app.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
        return window;
    }

    public IDispatcher GetForCurrentThread() => this;
    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action)
    {
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>Runs what was dispatched, waiting up to the given time for the first item.</summary>
    public void RunPending(TimeSpan wait)
    {
        if (queue.TryTake(out var a, wait)) a();
        while (queue.TryTake(out a)) a();
    }

    class Timer(Dispatcher dispatcher) : IDispatcherTimer
    {
        System.Threading.Timer timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            timer ??= new System.Threading.Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, Interval);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
