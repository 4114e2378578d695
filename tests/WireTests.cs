/*
 * Checks Wire over a real WebSocket pair built directly on a loopback TCP connection, with no HTTP
 * handshake. xUnit runs InitializeAsync before each test and DisposeAsync after it, so every test
 * gets a fresh pair. The tests cover a round trip of a full Message, the refusal of oversized and
 * binary messages, and the fingerprint format.
 */
namespace Syrivan.Protocol.Tests;

using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

public sealed class WireTests:IAsyncLifetime
{
    readonly TcpListener listener=new(IPAddress.Loopback,0);
    readonly TcpClient client=new();
    WebSocket sender=null!,receiver=null!;

    public async Task InitializeAsync()
    {
        listener.Start();
        // The accept is started before the client connects and awaited afterwards, so that both
        // ends exist before the sockets are wrapped.
        var accepted=listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback,((IPEndPoint)listener.LocalEndpoint).Port);
        // The second argument marks the client and server ends. A zero keep-alive interval turns
        // off automatic pings, so none take part in the tests.
        sender=WebSocket.CreateFromStream(client.GetStream(),false,null,TimeSpan.Zero);
        receiver=WebSocket.CreateFromStream((await accepted).GetStream(),true,null,TimeSpan.Zero);
    }

    public Task DisposeAsync()
    {
        sender.Dispose();receiver.Dispose();client.Dispose();listener.Stop();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ReceiveGivesBackTheMessageSent()
    {
        var monitors=new[]{new RemoteMonitor("1","Tela 1",0,0,1920,1080,true),new RemoteMonitor("2","Tela 2",1920,0,1280,1024,false)};
        // Covers a nested array of records, doubles, and a long past 32 bits (1L<<40 =
        // 1099511627776).
        var sent=new Message("desktop",Id:"host",Session:"s",Width:3200,X:0.5,FileSize:1L<<40,Monitors:monitors);
        await Wire.Send(sender,sent,CancellationToken.None);
        var received=await Wire.Receive(receiver,CancellationToken.None);
        Assert.Equal(monitors,received.Monitors!);
        // Record equality compares arrays by reference, so the array contents are checked first.
        // The sent array is then put into the received message before the rest is compared.
        Assert.Equal(sent,received with{Monitors=monitors});
    }

    [Fact]
    public async Task RefusesATextMessageOverMaxBytes()
    {
        // The send is not awaited. Receive must throw InvalidDataException for a text message one
        // byte over Wire.MaxBytes.
        _=sender.SendAsync(new byte[Wire.MaxBytes+1],WebSocketMessageType.Text,true,CancellationToken.None);
        await Assert.ThrowsAsync<InvalidDataException>(()=>Wire.Receive(receiver,CancellationToken.None));
    }

    [Fact]
    public async Task RefusesABinaryMessage()
    {
        // Even valid JSON is refused when the message is sent as binary.
        await sender.SendAsync(new byte[]{(byte)'{',(byte)'}'},WebSocketMessageType.Binary,true,CancellationToken.None);
        await Assert.ThrowsAsync<InvalidDataException>(()=>Wire.Receive(receiver,CancellationToken.None));
    }

    [Fact]
    public void FingerprintIsTheUppercaseHexSha256OfTheDecodedKey()=>
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD",Wire.Fingerprint(Convert.ToBase64String("abc"u8)));
}
