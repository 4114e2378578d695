namespace Syrivan.Protocol.Tests;

using Microsoft.Extensions.Time.Testing;

public class LocalConsentTests
{
    readonly FakeTimeProvider clock=new();
    LocalConsent NewConsent()=>new("sessao","FINGERPRINT",clock);

    [Fact]
    public void AcceptWithin30SecondsApproves()
    {
        var consent=NewConsent();
        clock.Advance(TimeSpan.FromSeconds(29));
        Assert.True(consent.Accept());
        Assert.Equal("ACCEPTED",consent.State);
        Assert.True(consent.Approved);
    }

    [Fact]
    public void AcceptFailsAt30SecondsOrAfterReject()
    {
        var late=NewConsent();
        clock.Advance(TimeSpan.FromSeconds(30));
        Assert.False(late.Accept());
        var rejected=NewConsent();
        rejected.Reject();
        Assert.Equal("DECLINED",rejected.State);
        Assert.False(rejected.Accept());
        Assert.False(rejected.Approved);
    }

    [Fact]
    public void EndEndsTheConsent()
    {
        var consent=NewConsent();
        consent.End();
        Assert.Equal("ENDED",consent.State);
    }

    [Fact]
    public void TimeoutWithThePasswordPathDisabledExpiresAt30Seconds()
    {
        var consent=NewConsent();
        clock.Advance(TimeSpan.FromSeconds(29));
        Assert.Null(consent.Timeout(false,new byte[32]));
        Assert.Equal("PENDING",consent.State);
        clock.Advance(TimeSpan.FromSeconds(1));
        Assert.Null(consent.Timeout(false,new byte[32]));
        Assert.Equal("EXPIRED",consent.State);
    }
}
