/*
 * Runs a WebSocket client session and decides whether to reconnect. Connect performs a
 * challenge-response handshake signed with an ECDSA identity. Run then reads messages until a
 * failure or cancellation and starts Heartbeat, which pings the server and watches for pongs. Both
 * loops share the lifetime token, the socket, the last-pong timestamp and Failure; sends from
 * either side pass through one semaphore. ReconnectPolicy supplies capped backoff delays and
 * classifies which errors are worth retrying.
 */
namespace Syrivan.Protocol;

using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// Carries the server's error code, which CanRetry inspects to decide whether to reconnect.
/// </summary>
public sealed class ConnectionRejectedException(string code):InvalidOperationException(code)
{
    public string Code{get;}=code;
}

public sealed record ConnectionTiming(
    TimeSpan Connect,
    TimeSpan Send,
    TimeSpan Receive,
    TimeSpan Heartbeat)
{
    public static ConnectionTiming Default{get;}=new(
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(5));
}

public sealed class RemoteConnection:IDisposable
{
    readonly ClientWebSocket socket=new();
    readonly SemaphoreSlim sender=new(1,1);
    readonly CancellationTokenSource lifetime=new();
    readonly ConnectionTiming timing;
    int disposed;
    int started;
    long lastPong;

    public RemoteConnection(ConnectionTiming? timing=null)
    {
        this.timing=timing??ConnectionTiming.Default;
        // Receive must be longer than Heartbeat so that at least one ping can be answered before
        // the pong age check or the read timeout fires.
        if(this.timing.Connect<=TimeSpan.Zero||this.timing.Send<=TimeSpan.Zero||this.timing.Heartbeat<=TimeSpan.Zero||this.timing.Receive<=this.timing.Heartbeat)
            throw new ArgumentOutOfRangeException(nameof(timing));
    }

    public async Task<Message> Connect(Uri server,string role,ECDsa identity)
    {
        if(server.Scheme!="wss"&&!(server.Scheme=="ws"&&server.IsLoopback))
            throw new InvalidOperationException("Use wss:// com certificado válido. ws:// só é permitido em loopback para teste.");
        // A single timeout covers the socket connect and the whole handshake, not each step
        // separately.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(timing.Connect);
        await socket.ConnectAsync(server,timeout.Token).ConfigureAwait(false);
        var challenge=await Wire.Receive(socket,timeout.Token).ConfigureAwait(false);
        if(challenge.Type!="challenge"||challenge.Nonce is null)throw new InvalidDataException("Servidor inválido.");
        var publicKey=Convert.ToBase64String(identity.ExportSubjectPublicKeyInfo());
        // Signs the server nonce together with role and public key, so the signature is valid
        // only for this challenge and identity.
        var signature=identity.SignData(Wire.Proof(challenge.Nonce,role,publicKey),HashAlgorithmName.SHA256);
        await Wire.Send(socket,new("hello",Role:role,Key:publicKey,Signature:Convert.ToBase64String(signature)),timeout.Token).ConfigureAwait(false);
        var registered=await Wire.Receive(socket,timeout.Token).ConfigureAwait(false);
        // If the server sends no error code, a generic registration code is used so the exception
        // always has a Code.
        if(registered.Type!="registered")throw new ConnectionRejectedException(registered.Error??"registration_rejected");
        return registered;
    }

    public async Task Send(Message message,CancellationToken cancellationToken=default)
    {
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token,cancellationToken);
        timeout.CancelAfter(timing.Send);
        // The semaphore lets only one send run at a time, whether it comes from Heartbeat or from
        // callers.
        await sender.WaitAsync(timeout.Token).ConfigureAwait(false);
        try
        {
            // The timeout may have expired while waiting for the semaphore, so it is checked again
            // before writing.
            timeout.Token.ThrowIfCancellationRequested();
            await Wire.Send(socket,message,timeout.Token).ConfigureAwait(false);
        }
        finally{sender.Release();}
    }

    public async Task Run()
    {
        // Run may be started once; a second call throws before touching any state.
        if(Interlocked.Exchange(ref started,1)!=0)
            throw new InvalidOperationException("Leitura já iniciada.");
        // Seeding the timestamp keeps the first heartbeat check from treating the connection as
        // already silent.
        Interlocked.Exchange(ref lastPong,Stopwatch.GetTimestamp());
        var heartbeat=Heartbeat();
        try
        {
            while(!lifetime.IsCancellationRequested)
            {
                // Each read gets its own timeout, so any message, not only a pong, must arrive
                // within Receive.
                using var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(timing.Receive);
                var message=await Wire.Receive(socket,timeout.Token).ConfigureAwait(false);
                if(message.Type=="pong")Interlocked.Exchange(ref lastPong,Stopwatch.GetTimestamp());
                Received?.Invoke(message);
            }
        }
        catch(Exception error) when(error is WebSocketException or OperationCanceledException or InvalidDataException or JsonException or ObjectDisposedException)
        {
            // Only the first failure is kept, because Heartbeat may already have recorded its own.
            // Exception types outside this filter propagate after the finally block.
            Failure??=error;
        }
        finally
        {
            // Cancelling and aborting stop Heartbeat's delay and any pending send. Awaiting it
            // afterwards makes Disconnected fire only after both loops have ended.
            lifetime.Cancel();
            try{socket.Abort();}catch(ObjectDisposedException){}
            await heartbeat.ConfigureAwait(false);
            Disconnected?.Invoke();
        }
    }

    async Task Heartbeat()
    {
        try
        {
            while(!lifetime.IsCancellationRequested)
            {
                // If no pong has been seen for Receive or longer, the heartbeat fails and tears
                // down the connection.
                if(Stopwatch.GetElapsedTime(Interlocked.Read(ref lastPong))>=timing.Receive)
                    throw new TimeoutException("Servidor não confirmou o heartbeat.");
                await Send(new("ping"),CancellationToken.None).ConfigureAwait(false);
                await Task.Delay(timing.Heartbeat,lifetime.Token).ConfigureAwait(false);
            }
        }
        catch(Exception error) when(error is not OutOfMemoryException)
        {
            Failure??=error;
            lifetime.Cancel();
            try{socket.Abort();}catch(ObjectDisposedException){}
        }
    }

    public event Action<Message>? Received;
    public event Action? Disconnected;
    public Exception? Failure{get;private set;}
    public void Dispose()
    {
        // The exchange makes Dispose idempotent and safe to call from several threads.
        if(Interlocked.Exchange(ref disposed,1)!=0)return;
        lifetime.Cancel();socket.Abort();socket.Dispose();
    }
}

public sealed class ReconnectPolicy(Func<double>? jitter=null)
{
    Func<double>? nextJitter=jitter;
    public int Attempts{get;private set;}
    public TimeSpan NextDelay()
    {
        // Attempts 0 to 3 give 2, 4, 8 and 16 seconds, and attempt 4 or later gives 30. Jitter is
        // clamped to 0..1 and the sum is capped at 30, so attempt 3 with jitter 0.5 waits 16.5
        // seconds and attempt 4 waits exactly 30.
        var seconds=new[]{2,4,8,16,30}[Math.Min(Attempts,4)];
        Attempts=Math.Min(Attempts+1,1_000_000);
        return TimeSpan.FromSeconds(Math.Min(30,seconds+Math.Clamp(nextJitter?.Invoke()??Random.Shared.NextDouble(),0,1)));
    }
    public void Reset()=>Attempts=0;
    public static bool CanRetry(Exception error)
    {
        // Of the server rejections, only "already_online" is retried.
        if(error is ConnectionRejectedException rejected)return rejected.Code=="already_online";
        // The whole inner-exception chain is searched, so a wrapped authentication or parse
        // failure also blocks a retry.
        for(Exception? current=error;current is not null;current=current.InnerException)
            if(current is AuthenticationException or InvalidDataException or JsonException or FormatException or CryptographicException)
                return false;
        // Other InvalidOperationException errors, such as a disallowed scheme, are not retried;
        // everything else is.
        return error is not InvalidOperationException;
    }
}
