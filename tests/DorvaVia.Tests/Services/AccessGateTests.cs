using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using Xunit;

namespace DorvaVia.Tests.Services;

public class AccessGateTests
{
    // As the settings page saves it.
    private static readonly string Saved = AccessGate.Hash(IdText.Normalize("۱۲۳۴5678"));

    [Fact]
    public void TheSavedPasswordLetsInHoweverItsDigitsAreTyped()
    {
        var gate = new AccessGate();

        Assert.Equal(AccessDecision.Allowed, gate.Check("12345678", true, Saved));
        Assert.Equal(AccessDecision.Allowed, gate.Check("١٢٣٤٥٦٧٨", true, Saved));
        Assert.Equal(AccessDecision.Refused, gate.Check("12345679", true, Saved));
        Assert.Equal(AccessDecision.NoPassword, gate.Check(null, true, Saved));
        Assert.Equal(AccessDecision.Disabled, gate.Check("12345678", false, Saved));
        Assert.Equal(AccessDecision.Disabled, gate.Check("12345678", true, ""));
        Assert.Equal(AccessDecision.Refused, gate.Check("12345678", true, "pbkdf2-sha256$1$$"));
    }

    [Fact]
    public void FiveWrongPasswordsInARowShutTheGate()
    {
        var gate = new AccessGate();
        for (var i = 0; i < 4; i++) gate.Check("0000", true, Saved);
        Assert.Equal(AccessDecision.Allowed, gate.Check("12345678", true, Saved));   // the count starts again

        for (var i = 0; i < 4; i++) Assert.Equal(AccessDecision.Refused, gate.Check("0000", true, Saved));
        Assert.False(gate.IsLocked);
        Assert.Equal(AccessDecision.Refused, gate.Check("0000", true, Saved));
        Assert.True(gate.IsLocked);
        Assert.Equal(AccessDecision.Locked, gate.Check("12345678", true, Saved));
    }
}
