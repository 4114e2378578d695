/*
 * Checks ReconnectPolicy's doubling backoff, with the jitter source passed in as a function, and
 * checks which exceptions CanRetry treats as worth another attempt.
 */
namespace Syrivan.Protocol.Tests;

using System.Net.WebSockets;

public class ReconnectPolicyTests
{
    [Fact]
    public void DelaysDoubleUpTo30SecondsAndResetStartsOver()
    {
        // With zero jitter the delays are 2, 4, 8 and 16 seconds; the next doubling, 32, is capped
        // to 30.
        var policy=new ReconnectPolicy(()=>0);
        Assert.Equal([2,4,8,16,30,30],Enumerable.Range(0,6).Select(_=>policy.NextDelay().TotalSeconds));
        policy.Reset();
        Assert.Equal(TimeSpan.FromSeconds(2),policy.NextDelay());
    }

    [Fact]
    public void JitterIsClampedTo0To1AndTheTotalTo30Seconds()
    {
        var jitter=5.0;
        var policy=new ReconnectPolicy(()=>jitter);
        // A jitter of 5 is clamped to 1 second, giving 2+1=3.
        Assert.Equal(TimeSpan.FromSeconds(3),policy.NextDelay());
        jitter=-5;
        // A jitter of -5 is clamped to 0, so the second delay is exactly 4.
        Assert.Equal(TimeSpan.FromSeconds(4),policy.NextDelay());
        jitter=0.5;
        Assert.Equal(TimeSpan.FromSeconds(8.5),policy.NextDelay());
        policy.NextDelay();
        // The fourth delay, 16.5, is skipped. The fifth would be 32+0.5, and the cap applies to
        // that total, giving 30.
        Assert.Equal(TimeSpan.FromSeconds(30),policy.NextDelay());
    }

    /// <summary>
    /// Rows: already_online and a WebSocketException are retried. invalid_signature, an
    /// InvalidOperationException and an IOException wrapping an InvalidDataException are not.
    /// </summary>
    public static TheoryData<Exception,bool> Errors=>new()
    {
        {new ConnectionRejectedException("already_online"),true},
        {new WebSocketException("queda"),true},
        {new ConnectionRejectedException("invalid_signature"),false},
        {new InvalidOperationException("erro"),false},
        {new IOException("envoltório",new InvalidDataException("dados")),false},
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public void RetriesOnlyTransientErrors(Exception error,bool retry)=>Assert.Equal(retry,ReconnectPolicy.CanRetry(error));
}
