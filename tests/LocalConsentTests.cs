/*
 * Drives LocalConsent and PasswordFallback with a FakeTimeProvider, so the 30 and 90 second limits
 * are reached with Advance rather than by waiting. A consent accepts within 30 seconds of its
 * creation. Reject, End and a late Timeout move it to DECLINED, ENDED and EXPIRED. With the
 * password path enabled, Timeout returns an offer and moves it to WAITING_PASSWORD, where Verify
 * checks an answer built by PasswordFallback.Answer against a verifier from
 * PasswordFallback.Derive.
 */
namespace Syrivan.Protocol.Tests;

using Microsoft.Extensions.Time.Testing;

public class LocalConsentTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test starts with its own clock.
    /// </summary>
    readonly FakeTimeProvider clock=new();
    LocalConsent NewConsent()=>new("sessao","FINGERPRINT",clock);

    [Fact]
    public void AcceptWithin30SecondsApproves()
    {
        var consent=NewConsent();
        // At 29 seconds the consent is still inside the window.
        clock.Advance(TimeSpan.FromSeconds(29));
        Assert.True(consent.Accept());
        Assert.Equal("ACCEPTED",consent.State);
        Assert.True(consent.Approved);
    }

    [Fact]
    public void AcceptFailsAt30SecondsOrAfterRejectOrEnd()
    {
        var late=NewConsent();
        // Exactly 30 seconds is already too late, so the window excludes its upper bound.
        clock.Advance(TimeSpan.FromSeconds(30));
        Assert.False(late.Accept());
        var rejected=NewConsent();
        rejected.Reject();
        Assert.Equal("DECLINED",rejected.State);
        Assert.False(rejected.Accept());
        Assert.False(rejected.Approved);
        var ended=NewConsent();
        ended.End();
        Assert.Equal("ENDED",ended.State);
        Assert.False(ended.Accept());
    }

    [Fact]
    public void TimeoutWithThePasswordPathDisabledExpiresAt30Seconds()
    {
        var consent=NewConsent();
        clock.Advance(TimeSpan.FromSeconds(29));
        // Before 30 seconds Timeout does nothing: it returns no offer and the state stays PENDING.
        Assert.Null(consent.Timeout(false,new byte[32]));
        Assert.Equal("PENDING",consent.State);
        clock.Advance(TimeSpan.FromSeconds(1));
        // At 30 seconds with the password path disabled there is still no offer, but the consent
        // expires.
        Assert.Null(consent.Timeout(false,new byte[32]));
        Assert.Equal("EXPIRED",consent.State);
    }
}

/// <summary>
/// The constructor sets every test up in the same starting state: 30 seconds have passed and
/// Timeout(true,salt) has already handed out its offer.
/// </summary>
public class PasswordFallbackTests
{
    const string password="senha-individual-longa";
    static readonly byte[] salt=Enumerable.Range(1,32).Select(i=>(byte)i).ToArray();
    /// <summary>
    /// The verifier is derived once from the same password and salt and stands for the stored value
    /// that Verify compares answers against.
    /// </summary>
    static readonly byte[] verifier=PasswordFallback.Derive(password,salt);
    readonly FakeTimeProvider clock=new();
    readonly LocalConsent consent;
    readonly Message offer;

    public PasswordFallbackTests()
    {
        consent=new("sessao","FINGERPRINT",clock);
        clock.Advance(TimeSpan.FromSeconds(30));
        offer=consent.Timeout(true,salt)!;
    }

    [Fact]
    public void TheRightPasswordAnswersTheOfferAndApproves()
    {
        Assert.NotNull(offer);
        // A second Timeout returns no new offer and leaves the state unchanged.
        Assert.Null(consent.Timeout(true,salt));
        Assert.Equal("WAITING_PASSWORD",consent.State);
        Assert.True(consent.Verify(PasswordFallback.Answer(password,offer),verifier));
        Assert.Equal("ACCEPTED",consent.State);
        Assert.True(consent.Approved);
    }

    [Fact]
    public void AWrongPasswordOrANonBase64SignatureUsesAnAttemptAndTheFourthEndsTheConsent()
    {
        // The first three calls fail: a wrong password, a string that is not base64, and null.
        // Each uses up an attempt.
        Assert.False(consent.Verify(PasswordFallback.Answer("outra-senha-individual",offer),verifier));
        Assert.False(consent.Verify("não é base64",verifier));
        Assert.False(consent.Verify(null,verifier));
        // Even the correct answer fails on the fourth attempt, and the consent ends.
        Assert.False(consent.Verify(PasswordFallback.Answer(password,offer),verifier));
        Assert.Equal("ENDED",consent.State);
    }

    [Fact]
    public void TheRightSignatureAfter90SecondsEndsTheConsent()
    {
        // These 90 seconds come on top of the 30 already passed in the constructor.
        clock.Advance(TimeSpan.FromSeconds(90));
        Assert.False(consent.Verify(PasswordFallback.Answer(password,offer),verifier));
        Assert.Equal("ENDED",consent.State);
    }

    [Fact]
    public void AnswerRefusesAWeakerOfferAndAShortPassword()
    {
        // Lowering Iterations to 1000 makes Answer refuse the offer, and "curta" is refused as too
        // short before any offer check matters.
        Assert.Throws<InvalidDataException>(()=>PasswordFallback.Answer(password,offer with{Iterations=1000}));
        Assert.Throws<ArgumentException>(()=>PasswordFallback.Answer("curta",offer));
    }
}
