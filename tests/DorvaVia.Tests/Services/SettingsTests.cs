using System.IO;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Core.Transport;
using Xunit;

namespace DorvaVia.Tests.Services;

public class SettingsTests
{
    private static string TempFile() => Path.Combine(Path.GetTempPath(), "dorvavia-" + Guid.NewGuid().ToString("N"), "settings.json");

    [Fact]
    public void SettingsSurviveTheFile()
    {
        var path = TempFile();
        var settings = new AppSettings { Theme = AppTheme.Dark, Quality = 35, ServerPort = 7443, UnattendedEnabled = true, UnattendedHash = "h" };
        settings.SetBrowserShare("Sara ", @"C:\Share");
        settings.SetSplashSound("sara", false);
        settings.RememberDevice("111222333", "Front desk");
        settings.RememberDevice("444555666", null);
        settings.RememberDevice("111222333", null);
        settings.OfflineTimers["sara"] = new OfflineTimerState { GuestId = "g1", StartedUtc = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
        settings.PinnedReports["sara"] = ["s:5"];

        Assert.True(settings.SaveTo(path));
        AppSettings.UseAgentFile(path);
        var back = AppSettings.Load();

        Assert.Equal((AppTheme.Dark, 35, 7443, true, "h"), (back.Theme, back.Quality, back.ServerPort, back.UnattendedEnabled, back.UnattendedHash));
        Assert.Equal(@"C:\Share", back.BrowserShare("SARA"));
        Assert.Null(back.BrowserShare("ali"));
        Assert.False(back.SplashSoundFor("Sara"));
        Assert.True(back.SplashSoundFor("ali"));
        Assert.Equal(["111222333", "444555666"], back.RecentDevices.Select(d => d.Id));
        Assert.Equal("Front desk", back.RecentDevices[0].Name);
        Assert.Equal("g1", back.OfflineTimers["sara"].GuestId);
        Assert.Equal(["s:5"], back.PinnedReports["sara"]);
    }

    [Fact]
    public void AgentTakesItsServerFromTheServiceAndNeverAHalfWrittenFile()
    {
        var path = TempFile();
        new AppSettings { Fps = 7, UnattendedEnabled = true, ApiBaseUrl = "https://user.test" }.SaveTo(path);
        AppSettings.UseAgentFile(path);

        var agent = AppSettings.Load(new ServiceConfig
        {
            ApiBaseUrl = "https://127.0.0.1:5001", ServerHost = "127.0.0.1", ServerPort = 9000, Transport = TransportKind.WebSocket,
        });
        Assert.Equal((7, true), (agent.Fps, agent.UnattendedEnabled));
        Assert.Equal(("https://127.0.0.1:5001", "127.0.0.1", 9000, TransportKind.WebSocket),
            (agent.ApiBaseUrl, agent.ServerHost, agent.ServerPort, agent.Transport));

        File.WriteAllText(path, "{\"Fps\": 7, \"UnattendedEnabled\": tr");
        Assert.Null(AppSettings.LoadStrict());
        Assert.Equal(20, AppSettings.Load().Fps);
        File.Delete(path);
        Assert.Null(AppSettings.LoadStrict());
    }

    [Fact]
    public void OnlyATransportsOwnPortFollowsItToAnother()
    {
        var settings = new AppSettings { Transport = TransportKind.Tcp, ServerPort = 7000 };
        settings.SelectTransport(TransportKind.Udp);
        Assert.Equal((TransportKind.Udp, (int?)null), (settings.Transport, settings.SavedPort));

        settings.ServerPort = 8443;
        settings.SelectTransport(TransportKind.WebSocket);
        Assert.Equal(8443, settings.ServerPort);
    }
}
