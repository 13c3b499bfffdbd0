using System.IO;
using System.Text;
using DorvaVia.Client;
using DorvaVia.Client.Services;
using Xunit;

namespace DorvaVia.Tests.Start;

public class StartTests
{
    private static string TempFile() => Path.Combine(Path.GetTempPath(), "dorvavia-" + Guid.NewGuid().ToString("N"), "handover.bin");

    [Fact]
    public void RelaunchIsToldByItsMarkerOnly()
    {
        Assert.True(Elevation.IsRelaunch(["--ELEVATED-RELAUNCH"]));
        Assert.False(Elevation.IsRelaunch([]));
        Assert.False(Elevation.IsRelaunch(["--after-service-update", "--service-agent"]));
    }

    [Fact]
    public void HandoverIsEncryptedAndTakenOnce()
    {
        var path = TempFile();
        var now = DateTime.UtcNow;
        CredentialHandover.Remember("sara", "s3cret-pass");

        Assert.True(CredentialHandover.WriteTo(path, now));
        Assert.DoesNotContain("s3cret-pass", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.Equal(new CredentialHandover.Credentials("sara", "s3cret-pass"), CredentialHandover.TakeFrom(path, now.AddMinutes(1)));
        Assert.False(File.Exists(path));
        Assert.Null(CredentialHandover.TakeFrom(path, now.AddMinutes(1)));
    }

    [Fact]
    public void ExpiredOrDamagedHandoverIsRefusedAndRemoved()
    {
        var path = TempFile();
        var now = DateTime.UtcNow;
        CredentialHandover.Remember("sara", "pw");

        Assert.True(CredentialHandover.WriteTo(path, now));
        Assert.Null(CredentialHandover.TakeFrom(path, now + CredentialHandover.Lifetime + TimeSpan.FromSeconds(1)));
        Assert.False(File.Exists(path));

        File.WriteAllBytes(path, [1, 2, 3, 4]);
        Assert.Null(CredentialHandover.TakeFrom(path, now));
        Assert.False(File.Exists(path));
    }
}

public class ServiceStateTests
{
    [Fact]
    public void TheServiceStateIsReadFromScsNumberNotItsWords()
    {
        Assert.Equal(DorvaVia.Client.Services.Service.ServiceState.NotInstalled,
            DorvaVia.Client.Services.Service.ServiceManager.StateOf(1060, "[SC] OpenService FAILED 1060"));
        Assert.Equal(DorvaVia.Client.Services.Service.ServiceState.Running,
            DorvaVia.Client.Services.Service.ServiceManager.StateOf(0, "        STATE              : 4  RUNNING"));
        Assert.Equal(DorvaVia.Client.Services.Service.ServiceState.Stopped,
            DorvaVia.Client.Services.Service.ServiceManager.StateOf(0, "        STATE              : 1  ANGEHALTEN"));
        Assert.Equal(DorvaVia.Client.Services.Service.ServiceState.Changing,
            DorvaVia.Client.Services.Service.ServiceManager.StateOf(0, "        STATE              : 2  START_PENDING"));
    }
}
