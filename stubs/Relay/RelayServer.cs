// A stand-in for the relay server, which is not to be had here: written from what RemoteConnection
// sends and expects, so that the library's connection can be run and tested. It is not the real relay.
namespace Syrivan.Relay;

using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Syrivan.Protocol;

public sealed class RelayServer:IDisposable
{
    sealed record Peer(WebSocket Socket)
    {
        public SemaphoreSlim Sender{get;}=new(1,1);
    }

    readonly HttpListener listener=new();
    readonly CancellationTokenSource stopping=new();
    readonly ConcurrentDictionary<string,Peer> online=new();

    public RelayServer(string prefix)=>listener.Prefixes.Add(prefix);

    public void Start()
    {
        listener.Start();
        _=Serve();
    }

    async Task Serve()
    {
        while(!stopping.IsCancellationRequested)
        {
            HttpListenerContext context;
            try{context=await listener.GetContextAsync().ConfigureAwait(false);}
            catch(Exception error) when(error is HttpListenerException or ObjectDisposedException){return;}
            if(context.Request.IsWebSocketRequest)_=Handle(context);
            else{context.Response.StatusCode=400;context.Response.Close();}
        }
    }

    async Task Handle(HttpListenerContext context)
    {
        string? id=null;
        try
        {
            var peer=new Peer((await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket);
            using var socket=peer.Socket;
            var nonce=Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            await Wire.Send(socket,new("challenge",Nonce:nonce),stopping.Token).ConfigureAwait(false);
            var hello=await Wire.Receive(socket,stopping.Token).ConfigureAwait(false);
            if(!Verified(hello,nonce)){await Refuse(socket,"invalid_signature").ConfigureAwait(false);return;}
            var fingerprint=Wire.Fingerprint(hello.Key!);
            if(!online.TryAdd(fingerprint,peer)){await Refuse(socket,"already_online").ConfigureAwait(false);return;}
            id=fingerprint;
            await Send(peer,new("registered",Id:id,Role:hello.Role)).ConfigureAwait(false);
            while(true)
            {
                var message=await Wire.Receive(socket,stopping.Token).ConfigureAwait(false);
                if(message.Type=="ping")await Send(peer,new("pong")).ConfigureAwait(false);
                else if(message.Target is not null&&online.TryGetValue(message.Target,out var target))
                {
                    // A target that has just gone away does not end the sender's connection.
                    try{await Send(target,message).ConfigureAwait(false);}
                    catch(Exception error) when(error is WebSocketException or ObjectDisposedException){}
                }
            }
        }
        catch(Exception error) when(error is WebSocketException or HttpListenerException or InvalidDataException or JsonException or OperationCanceledException){}
        finally
        {
            if(id is not null)online.TryRemove(id,out _);
        }
    }

    static bool Verified(Message hello,string nonce)
    {
        if(hello.Type!="hello"||hello.Role is null||hello.Key is null||hello.Signature is null)return false;
        try
        {
            using var key=ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(hello.Key),out _);
            return key.VerifyData(Wire.Proof(nonce,hello.Role,hello.Key),Convert.FromBase64String(hello.Signature),HashAlgorithmName.SHA256);
        }
        catch(Exception error) when(error is FormatException or CryptographicException){return false;}
    }

    async Task Refuse(WebSocket socket,string error)
    {
        await Wire.Send(socket,new("error",Error:error),stopping.Token).ConfigureAwait(false);
        await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation,error,stopping.Token).ConfigureAwait(false);
    }

    // The socket allows one send at a time, and pongs and forwarded messages reach a peer from
    // different connections.
    async Task Send(Peer peer,Message message)
    {
        await peer.Sender.WaitAsync(stopping.Token).ConfigureAwait(false);
        try{await Wire.Send(peer.Socket,message,stopping.Token).ConfigureAwait(false);}
        finally{peer.Sender.Release();}
    }

    public void Dispose()
    {
        stopping.Cancel();
        listener.Close();
    }
}
