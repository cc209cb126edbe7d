/*
 * Checks how AddinSettings persists in the per-user config file: the session stored protected, the
 * apply mode and email kept, defaults for a bad file, a server override from the environment, and
 * a session in the clear dropped on load. All the tests share one file, so each writes or saves it
 * before reading.
 */
using Xunit;
using static JALLAVAN.Revit.Tests.Support;

namespace JALLAVAN.Revit.Tests;

public class SettingsTests
{
    /// <summary>
    /// The path is built once, and the config folder is created here so the tests can write the
    /// file directly.
    /// </summary>
    static readonly string File = Path.Combine(Directory.CreateDirectory(Path.Combine(Home, "config", "JALLAVAN")).FullName,
        "revit-settings.json");

    [Fact]
    public void The_session_is_kept_protected_on_disk_and_the_apply_mode_is_kept()
    {
        var settings = new AddinSettings { ApplyMode = "paint", Email = "a@b.test" };
        settings.Session = "secret-session-token";
        settings.Save();

        Assert.DoesNotContain("secret-session-token", System.IO.File.ReadAllText(File));
        var loaded = AddinSettings.Load();
        // ApplyMode "paint" reads back as PaintOnly true.
        Assert.Equal(("secret-session-token", true, "a@b.test"), (loaded.Session, loaded.PaintOnly, loaded.Email));
    }

    [Fact]
    public void A_malformed_file_gives_defaults_and_the_environment_names_the_server()
    {
        System.IO.File.WriteAllText(File, "{ not json");
        Assert.Equal(AddinSettings.DefaultServer, AddinSettings.Load().Server);

        Environment.SetEnvironmentVariable("JALLAVAN_SERVER", "http://127.0.0.1:5080/");
        // The environment value wins over the saved server and loses its trailing slash.
        try { Assert.Equal("http://127.0.0.1:5080", new AddinSettings { Server = "https://other.test" }.EffectiveServer); }
        finally { Environment.SetEnvironmentVariable("JALLAVAN_SERVER", null); }
    }

    [Fact]
    public void A_session_written_in_the_clear_is_dropped_and_the_file_rewritten()
    {
        System.IO.File.WriteAllText(File, """{"Server":"https://kept.test","Session":"plain-token"}""");

        var loaded = AddinSettings.Load();

        Assert.Equal(("https://kept.test", null), (loaded.Server, loaded.Session));
        Assert.DoesNotContain("plain-token", System.IO.File.ReadAllText(File));
        // One DPAPI will not open, such as one protected under another account, reads as signed out.
        Assert.Null(new AddinSettings { ProtectedSession = Convert.ToBase64String(new byte[40]) }.Session);
    }

}
