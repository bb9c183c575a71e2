/*
 * Tests that change the settings store run one at a time in the Settings collection. SettingScope
 * sets one key of SettingsManager.Default for the life of a test and writes the earlier value back
 * on Dispose. The tests check that the default store off Windows is settings.cfg in the test data
 * folder, the key=value file format and saving, that a file changed on disk is read again, and how
 * a missing file or a null file name behaves.
 */
using Xunit;

namespace EV_Diag.Tests;

/// <summary>
/// Tests that change the program's settings (SettingsManager.Default, one store per process) run
/// one after another.
/// </summary>
[CollectionDefinition("Settings")]
public class SettingsCollection { }

/// <summary>
/// Sets a setting of SettingsManager.Default until disposed, then puts the old value back.
/// </summary>
public sealed class SettingScope : IDisposable
{
    readonly string key, old;

    public SettingScope(string key, string value)
    {
        TestData.Init();
        this.key = key;
        // The old value is read with a null default, so Dispose writes back only a key that
        // already had a value; a key that was new keeps the test's value.
        old = SettingsManager.Default.GetSetting(key, null);
        // SaveSetting returns false for a value it refuses, such as one with a line break, so a
        // bad value fails here at once.
        Assert.True(SettingsManager.Default.SaveSetting(key, value));
    }

    public void Dispose()
    {
        if (old != null)
            SettingsManager.Default.SaveSetting(key, old);
    }
}

[Collection("Settings")]
public class SettingsTests
{
    [Fact]
    public void OffWindowsTheSettingsComeFromSettingsCfgInTheDataFolder()
    {
        string root = TestData.Init();
        var file = Assert.IsType<SettingsManager.FileSettings>(SettingsManager.Default);
        Assert.Equal(Path.GetFullPath(root + "settings.cfg"), Path.GetFullPath(file.FileName));

        // UpdateURL: changed only by the tests of this collection
        string url = File.ReadAllLines(root + "settings.cfg").Single(l => l.StartsWith("UpdateURL=")).Substring(10);
        Assert.StartsWith("http://127.0.0.1:", url);
        Assert.Equal(url, SettingsManager.Default.GetSetting("UpdateURL", "default"));
        Assert.Equal("default", SettingsManager.Default.GetSetting("NoSuchKey", "default"));
        // The type of the default picks the type returned: an int default gives an int back.
        Assert.Equal(7, SettingsManager.Default.GetSetting("NoSuchKey", 7));
    }

    [Fact]
    public void FileSettingsReadKeysSkipCommentsAndGiveTheDefaultForAMissingKey()
    {
        string f = Path.Combine(Path.GetTempPath(), "evdiag-settings-" + Guid.NewGuid() + ".cfg");
        try
        {
            // Lines starting with ';' are comments and a line without '=' is ignored; a value is
            // everything after the first '=', trimmed, so Name gives "value with = sign".
            File.WriteAllText(f, "; comment=1\nName = value with = sign\nCount=3\nFlag=True\n\nbroken line\n");
            var s = new SettingsManager.FileSettings(f);
            Assert.Equal("value with = sign", s.GetSetting("Name", "x"));
            Assert.Equal(3, s.GetSetting("Count", 0));
            Assert.True(s.GetSetting("Flag", false));
            Assert.Equal("x", s.GetSetting("; comment", "x"));
            Assert.Equal("x", s.GetSetting("broken line", "x"));
            Assert.Equal(5, s.GetSetting("Missing", 5));

            // saved values reach the file, other lines stay
            Assert.True(s.SaveSetting("Count", 4));
            Assert.True(s.SaveSetting("BringToFront", 1));
            Assert.False(s.SaveSetting("Bad", "two\nlines"));
            var again = new SettingsManager.FileSettings(f);
            Assert.Equal(4, again.GetSetting("Count", 0));
            Assert.Equal(1, again.GetSetting("BringToFront", 0));
            Assert.Contains("; comment=1", File.ReadAllLines(f));

            // a change another process makes is read
            File.WriteAllText(f, "Count=9\n");
            // The write time is set 5 s ahead, so it differs from when s last read the file, and s
            // reads the new text; BringToFront is no longer in it, so its default 0 comes back.
            File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddSeconds(5));
            Assert.Equal(9, s.GetSetting("Count", 0));
            Assert.Equal(0, s.GetSetting("BringToFront", 0));
        }
        finally
        {
            File.Delete(f);
        }
    }

    [Fact]
    public void WithoutAFileEverySettingIsItsDefault()
    {
        var s = new SettingsManager.FileSettings(Path.Combine(Path.GetTempPath(), "evdiag-none-" + Guid.NewGuid(), "settings.cfg"));
        Assert.Equal("d", s.GetSetting("LicenseURL", "d"));
        // A null file name gives a store held in memory that still accepts and returns saved
        // values.
        var mem = new SettingsManager.FileSettings(null);
        Assert.True(mem.SaveSetting("LastComm", "COM3"));
        Assert.Equal("COM3", mem.GetSetting("LastComm", ""));
    }
}
