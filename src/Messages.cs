using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Syrivan.Protocol;

/// <summary>
/// JSON envelope shared by the viewer and host.
/// A single record is enough and keeps binary framing out of the WebSocket protocol.
/// </summary>
public record Message(
    string Type,
    string? Id = null,
    string? Role = null,
    string? Key = null,
    string? Signature = null,
    string? Nonce = null,
    string? Target = null,
    string? Session = null,
    string? State = null,
    string? Error = null,
    string? Fingerprint = null,
    string? Data = null,
    int? Width = null,
    int? Height = null,
    double? X = null,
    double? Y = null,
    string? Action = null,
    string? Button = null,
    int? KeyCode = null,
    int? Delta = null,
    int? Iterations = null,
    string? Monitor = null,
    string? DesktopVersion = null,
    IReadOnlyList<RemoteMonitor>? Monitors = null,
    string? TransferId = null,
    string? FileName = null,
    long? FileSize = null,
    string? FileHash = null,
    int? Sequence = null,
    string? Name = null,
    string? Company = null);

public record RemoteMonitor(string Id, string Name, int X, int Y, int Width, int Height, bool Primary);

public static class Wire
{
    public const int MaxBytes = 1024 * 1024;
    /// <summary>
    /// Kept below MaxBytes so a frame's Base64 data plus its JSON fields still fit in one received
    /// message.
    /// </summary>
    public const int MaxFrameBase64 = 900_000;

    /// <summary>Bytes both sides sign: a constant prefix, nonce, role and public key separated
    /// by newlines so no message can be replayed as another.</summary>
    public static byte[] Proof(string nonce, string role, string key)
        => System.Text.Encoding.UTF8.GetBytes($"SyrivanRemoteV1\n{nonce}\n{role}\n{key}");

    /// <returns>SHA-256, uppercase hex, over the raw (Base64-decoded) public key.</returns>
    public static string Fingerprint(string key)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(key)));

    public static Task Send(System.Net.WebSockets.WebSocket socket, Message message, CancellationToken ct)
    {
        // Serialized to one array and sent as a single complete Text message, matching what
        // Receive accepts.
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(message);
        return socket.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Text,
            endOfMessage: true, ct);
    }

    public static async Task<Message> Receive(System.Net.WebSockets.WebSocket socket, CancellationToken ct)
    {
        // Rented once, up front; returned once, in the same scope.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(MaxBytes);
        try
        {
            var size = 0;
            System.Net.WebSockets.WebSocketReceiveResult result;
            do
            {
                // A full buffer before EndOfMessage means the message is over MaxBytes; checking
                // here keeps a zero-length receive segment from ever being requested.
                if (size == MaxBytes) throw new System.IO.InvalidDataException("Mensagem muito grande.");
                // Each read gets only the space left under MaxBytes, so a message can never run
                // past the buffer; a message that fills it exactly and then continues is rejected
                // on the next pass.
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, size, MaxBytes - size), ct).ConfigureAwait(false);
                // A Close frame arrives with a non-Text type too, so a closed connection surfaces
                // as this exception, not as an empty message.
                if (result.MessageType != System.Net.WebSockets.WebSocketMessageType.Text)
                    throw new System.IO.InvalidDataException("Conexão encerrada ou mensagem inválida.");
                size += result.Count;
            } while (!result.EndOfMessage);
            // Only the filled prefix is parsed; a rented array can be longer than MaxBytes and
            // holds stale bytes past size.
            return JsonSerializer.Deserialize<Message>(buffer.AsSpan(0, size))
                   ?? throw new System.IO.InvalidDataException("JSON vazio.");
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer); }
    }
}
