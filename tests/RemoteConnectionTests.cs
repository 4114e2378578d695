/*
 * Runs RemoteConnection against the in-process RelayServer on a free loopback port, with a new
 * relay and identity for each test. Connect does the challenge and hello exchange and returns the
 * registered message; Run then keeps receiving, raising Received for every message including pongs
 * and Disconnected when it ends. The fast timing makes heartbeats and timeouts short enough to
 * observe within about a second.
 */
namespace Syrivan.Protocol.Tests;

using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Syrivan.Relay;

public sealed class RemoteConnectionTests:IDisposable
{
    /// <summary>
    /// The arguments are the connect, send, receive and heartbeat times, in the order used at the
    /// end of this file. A 50 ms heartbeat sits well below the 300 ms receive limit.
    /// </summary>
    static readonly ConnectionTiming fast=new(TimeSpan.FromSeconds(5),TimeSpan.FromSeconds(1),TimeSpan.FromMilliseconds(300),TimeSpan.FromMilliseconds(50));
    readonly RelayServer relay;
    readonly Uri server;
    readonly ECDsa identity=ECDsa.Create();

    public RemoteConnectionTests()
    {
        // Binding to port 0 lets the system pick a free port, which is read back and released so
        // the relay can listen on it.
        var free=new TcpListener(IPAddress.Loopback,0);
        free.Start();
        var port=((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        relay=new($"http://127.0.0.1:{port}/");
        relay.Start();
        server=new($"ws://127.0.0.1:{port}/");
    }

    public void Dispose(){relay.Dispose();identity.Dispose();}

    [Fact]
    public async Task ConnectRegistersUnderTheKeysFingerprint()
    {
        using var connection=new RemoteConnection();
        var registered=await connection.Connect(server,"host",identity);
        Assert.Equal("registered",registered.Type);
        // The id is the fingerprint of the base64 SubjectPublicKeyInfo, the same value the relay
        // computes from the key in the hello.
        Assert.Equal(Wire.Fingerprint(Convert.ToBase64String(identity.ExportSubjectPublicKeyInfo())),registered.Id);
    }

    [Fact]
    public async Task RunStaysUpOnPongsAndReceivesWhatAnotherConnectionTargetsAtIt()
    {
        using var host=new RemoteConnection(fast);
        using var viewer=new RemoteConnection(fast);
        using var viewerIdentity=ECDsa.Create();
        var hostId=(await host.Connect(server,"host",identity)).Id;
        await viewer.Connect(server,"viewer",viewerIdentity);
        var pongs=0;
        var arrived=new TaskCompletionSource<Message>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before Run starts, so no message goes unseen. The counter uses
        // Interlocked because the handler may run on a thread other than the one making the
        // assertions.
        host.Received+=message=>{if(message.Type=="pong")Interlocked.Increment(ref pongs);else arrived.TrySetResult(message);};
        var running=host.Run();
        // The only traffic is pongs, and after 1.2 seconds, four times the receive limit, Run must
        // still be going. A 50 ms heartbeat should have brought at least 10 pongs by then.
        await Task.Delay(TimeSpan.FromSeconds(1.2));
        Assert.False(running.IsCompleted,host.Failure?.ToString());
        Assert.True(pongs>=10);
        await viewer.Send(new("text",Target:hostId,Data:"olá"));
        Assert.Equal("olá",(await arrived.Task.WaitAsync(TimeSpan.FromSeconds(5))).Data);
    }

    [Fact]
    public async Task RunStartsOnceAndDisposeEndsItRaisingDisconnectedOnce()
    {
        // This connection is not in a using block because the test calls Dispose twice itself.
        var connection=new RemoteConnection(fast);
        await connection.Connect(server,"host",identity);
        var disconnected=0;
        connection.Disconnected+=()=>Interlocked.Increment(ref disconnected);
        var running=connection.Run();
        // A second Run while the first is active throws at once.
        await Assert.ThrowsAsync<InvalidOperationException>(()=>connection.Run());
        connection.Dispose();
        await running.WaitAsync(TimeSpan.FromSeconds(5));
        // The second Dispose must not raise Disconnected again, so the count stays 1.
        connection.Dispose();
        Assert.Equal(1,disconnected);
    }

    [Fact]
    public async Task ASecondConnectWithTheSameIdentityIsRejectedAsAlreadyOnline()
    {
        using var first=new RemoteConnection();
        using var second=new RemoteConnection();
        await first.Connect(server,"host",identity);
        // The relay refuses a second registration under the same fingerprint, and Connect throws
        // with the relay's error code.
        var rejected=await Assert.ThrowsAsync<ConnectionRejectedException>(()=>second.Connect(server,"host",identity));
        Assert.Equal("already_online",rejected.Code);
    }

    [Fact]
    public async Task PlainWsIsRefusedOutsideLoopback()
    {
        using var connection=new RemoteConnection();
        await Assert.ThrowsAsync<InvalidOperationException>(()=>connection.Connect(new Uri("ws://relay.example/"),"host",identity));
    }

    /// <summary>
    /// The rows are a receive time equal to the heartbeat, a receive time below the heartbeat, and
    /// a zero connect, send or heartbeat time. Each one throws.
    /// </summary>
    [Theory]
    [InlineData(5000,1000,1000,1000)]
    [InlineData(5000,1000,500,1000)]
    [InlineData(0,1000,2000,1000)]
    [InlineData(5000,0,2000,1000)]
    [InlineData(5000,1000,2000,0)]
    public void TimingMustBePositiveWithReceiveAboveHeartbeat(int connect,int send,int receive,int heartbeat)=>
        Assert.Throws<ArgumentOutOfRangeException>(()=>new RemoteConnection(new(TimeSpan.FromMilliseconds(connect),TimeSpan.FromMilliseconds(send),TimeSpan.FromMilliseconds(receive),TimeSpan.FromMilliseconds(heartbeat))));
}
