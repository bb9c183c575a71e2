using Dalverel.AutoUpdate;
using MAUI.Page;
using Microsoft.Maui.Controls;
using Servers;
using Xunit;

namespace EV_Diag.Tests;

static class Poll
{
    /// <summary>True once cond holds, false when it still does not after ms.</summary>
    public static bool Until(Func<bool> cond, int ms)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!cond())
        {
            if (DateTime.UtcNow > end)
                return false;
            Thread.Sleep(25);
        }
        return true;
    }
}

/// <summary>
/// Start on the Splash page against the licence stand-in (stubs/Servers). The page's alerts are
/// never answered here, so the tests look at what is under them: the request, the navigation
/// stack and the cache (Demolog.json). With the other tests that build pages (MAUI's XAML
/// loading is not safe in parallel); only these tests use the setting LicenseURL.
/// </summary>
[Collection("Session")]
public class LicenceTests
{
    static string Cache()
    {
        string f = TestData.Init() + "ECUList/AppExtension/Demolog.json";
        if (File.Exists(f))
            File.Delete(f);
        return f;
    }

    /// <summary>Opens the app's window and presses Start on its Splash page.</summary>
    static NavigationPage PressStart()
    {
        Host.Dispatcher.Install();
        var nav = Assert.IsType<NavigationPage>(Host.Dispatcher.StartApp().Page);
        var splash = Assert.IsType<Splash>(nav.CurrentPage);
        var start = ((Layout)splash.Content).Children.OfType<Button>().Single(b => b.Text == "Start");
        // Start's handler is async void and waits on an alert no one answers: run it outside
        // xunit's context, which would otherwise wait for it to end
        var ctx = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            start.SendClicked();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(ctx);
        }
        return nav;
    }

    static void StaysOnSplash(NavigationPage nav)
    {
        Assert.False(Poll.Until(() => nav.Navigation.NavigationStack.Count != 1 || nav.CurrentPage is not Splash, 2000),
            "the Dashboard was opened");
    }

    [Fact]
    public void TheLicenceStandInRefusesAndTheDashboardDoesNotOpen()
    {
        string cache = Cache();
        using var server = new LicenceServer(0);
        server.Start();
        using (new SettingScope("LicenseURL", server.Url + "license/license.php"))
        {
            var nav = PressStart();
            Assert.True(Poll.Until(() => server.Requests.Count > 0, 10000), "no request reached the licence server");
            Assert.StartsWith("POST /license/license.php {\"uuid\":", server.Requests.First());
            StaysOnSplash(nav);
            Assert.False(File.Exists(cache));
        }
    }

    [Fact]
    public void AnUnreachableServerWithNoCacheIsRefusedToo()
    {
        string cache = Cache();
        using (new SettingScope("LicenseURL", "http://127.0.0.1:" + HttpStandIn.FreePort() + "/license/license.php"))
        {
            var nav = PressStart();
            StaysOnSplash(nav);
            Assert.False(File.Exists(cache));
        }
    }

    [Fact]
    public void TheAppAnswersTheUpdateChecksQuestions()
    {
        // APP.CheckUpdates calls these on a dynamic: the question waits for the user's answer
        // (never given here), and BTF only asks the window forward
        Host.Dispatcher.Install();
        dynamic app = Host.Dispatcher.StartApp().Parent;
        Assert.IsType<MAUI.App>(app);
        app.BTF();
        bool answered = false;
        new Thread(() => { bool _ = app.GetUpdateConfirmation(); answered = true; }) { IsBackground = true }.Start();
        Thread.Sleep(500);
        Assert.False(answered);
    }
}

/// <summary>
/// The updater (Dalverel.AutoUpdate.AndrUpdater) against the update stand-in (stubs/Servers),
/// the server found through the setting UpdateURL.
/// </summary>
[Collection("Settings")]
public class UpdateTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "evdiag-upd-" + Guid.NewGuid());
    string Srv => Path.Combine(dir, "server");
    string Loc => Path.Combine(dir, "local");

    public UpdateTests()
    {
        TestData.Init();
        Directory.CreateDirectory(Srv);
        Directory.CreateDirectory(Loc);
    }

    public void Dispose() => Directory.Delete(dir, true);

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>The server's version 2.0.0.1 in v2/: a.txt, sub/b.bin, keep.txt, and old.txt to delete.</summary>
    void ServerRelease()
    {
        Write(Path.Combine(Srv, "ver.json"), "{\"Ver\":\"2.0.0.1\",\"Dir\":\"v2\"}");
        var files = new Dictionary<string, string> { ["a.txt"] = "new a", ["sub/b.bin"] = "new b", ["keep.txt"] = "kept" };
        foreach (var f in files)
            Write(Path.Combine(Srv, "v2", f.Key), f.Value);
        var list = files.Keys.Select(n => "{\"Name\":\"" + n + "\",\"Hash\":\"" + Hash.GetHash(Path.Combine(Srv, "v2", n)) + "\"}")
            .Append("{\"Name\":\"old.txt\",\"Hash\":\"-\"}");
        Write(Path.Combine(Srv, "v2", "index.json"), "{\"Files\":[" + string.Join(",", list) + "]}");
    }

    AndrUpdater Updater(UpdateServer server)
    {
        var cfg = new BlCfg { LocalPath = Loc };
        Assert.Equal(server.Url + "al/app/do", cfg.BaseURL);
        return new AndrUpdater(cfg);
    }

    [Fact]
    public void ANewerServerVersionIsNewVersionAndTheSameIsSameVersion()
    {
        ServerRelease();
        using var server = new UpdateServer(0, Srv);
        server.Start();
        using (new SettingScope("UpdateURL", server.Url + "al/app/do"))
        using (new SettingScope("LastUpdate", ""))
        using (new SettingScope("locLic", ""))
        {
            Write(Path.Combine(Loc, "ver.json"), "{\"Ver\":\"1.0.0.1\",\"Dir\":\"v1\"}");
            var upd = Updater(server);
            Assert.Equal("1.0.0.1", upd.LocalVersion);
            Assert.Equal(Result.NewVersion, upd.CheckUpdate(null));
            Assert.Equal("2.0.0.1", upd.ServerVersion);

            Write(Path.Combine(Loc, "ver.json"), "{\"Ver\":\"2.0.0.1\",\"Dir\":\"v2\"}");
            Assert.Equal(Result.SameVersion, Updater(server).CheckUpdate(null));

            // the licence the updater holds: the stand-in refuses it
            Assert.Contains("lic ", server.Commands);
            Assert.True(upd.LocalLic.Expired);
        }
    }

    [Fact]
    public void NoServerIsNotReachable()
    {
        Write(Path.Combine(Loc, "ver.json"), "{\"Ver\":\"1.0.0.1\",\"Dir\":\"v1\"}");
        using (new SettingScope("UpdateURL", "http://127.0.0.1:" + HttpStandIn.FreePort() + "/al/app/do"))
        {
            var upd = new AndrUpdater(new BlCfg { LocalPath = Loc });
            Assert.Equal(Result.NotReachable, upd.CheckUpdate(null));
            Assert.NotNull(upd.LocalLic);
        }
    }

    [Fact]
    public void UpdateFetchesTheListedFilesChecksHashesDeletesAndWritesVerJson()
    {
        ServerRelease();
        Write(Path.Combine(Loc, "ver.json"), "{\"Ver\":\"1.0.0.1\",\"Dir\":\"v1\"}");
        Write(Path.Combine(Loc, "a.txt"), "old a");
        Write(Path.Combine(Loc, "keep.txt"), "kept");
        Write(Path.Combine(Loc, "old.txt"), "to delete");
        using var server = new UpdateServer(0, Srv);
        server.Start();
        using (new SettingScope("UpdateURL", server.Url + "al/app/do"))
        {
            var upd = Updater(server);
            var steps = new List<int>();
            upd.Update((msg, p) => { steps.Add(p); return false; });

            Assert.Equal(101, steps.Last());
            Assert.Equal("new a", File.ReadAllText(Path.Combine(Loc, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(Loc, "sub", "b.bin")));
            Assert.False(File.Exists(Path.Combine(Loc, "old.txt")));
            // keep.txt already had the listed hash, so it was not fetched
            Assert.Contains("gf v2/a.txt", server.Commands);
            Assert.Contains("gf v2/sub/b.bin", server.Commands);
            Assert.DoesNotContain("gf v2/keep.txt", server.Commands);
            foreach (var n in new[] { "a.txt", "sub/b.bin", "keep.txt" })
                Assert.Equal(Hash.GetHash(Path.Combine(Srv, "v2", n)), Hash.GetHash(Path.Combine(Loc, n)));

            Assert.Equal("2.0.0.1", new VerJson(Path.Combine(Loc, "ver.json"), null).Ver);
            Assert.Equal(Result.SameVersion, Updater(server).CheckUpdate(null));
        }
    }

    [Fact]
    public void AFileThatCannotBeFetchedLeavesTheVersionAsItWas()
    {
        ServerRelease();
        File.Delete(Path.Combine(Srv, "v2", "sub", "b.bin"));
        Write(Path.Combine(Loc, "ver.json"), "{\"Ver\":\"1.0.0.1\",\"Dir\":\"v1\"}");
        using var server = new UpdateServer(0, Srv);
        server.Start();
        using (new SettingScope("UpdateURL", server.Url + "al/app/do"))
        {
            Updater(server).Update(null);
            Assert.Equal("1.0.0.1", new VerJson(Path.Combine(Loc, "ver.json"), null).Ver);
        }
    }

    [Fact]
    public void TheConfiguredServerWinsOverTheAddressInTheCode()
    {
        using var server = new UpdateServer(0, Srv);
        server.Start();
        using (new SettingScope("UpdateURL", server.Url + "al/app/do"))
            Assert.Equal(server.Url + "al/app/do", new AndrUpdater().Cfg.BaseURL);

        // bl.cfg beside the program, [days,url,user,pass], wins over the setting
        string blcfg = Path.Combine(Path.GetDirectoryName(typeof(BlCfg).Assembly.Location), "bl.cfg");
        File.WriteAllText(blcfg, "[15," + server.Url + "bl/do,,]");
        try
        {
            Assert.Equal(server.Url + "bl/do/", new AndrUpdater().Cfg.BaseURL);
        }
        finally
        {
            File.Delete(blcfg);
        }
    }
}
