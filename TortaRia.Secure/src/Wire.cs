using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace TortaRia.Secure;

/// <summary>A request on a session pipe: BEGIN carries the student, token and server origin; PULSE, END and EMERGENCY carry none.</summary>
public record Command(string Name, string? Student, string? Token, string? Origin);

/// <summary>The answer to a command: the session state and what is restricted while it holds.</summary>
public record Reply(string State, bool CaptureBlocked, bool WindowsRestricted);

/// <summary>
/// One JSON message per frame, after a four-byte little-endian length, since a byte-mode pipe
/// keeps no message boundaries of its own.
/// </summary>
public static class Wire
{
    // A frame larger than any message is refused before it is allocated.
    private const int MaxFrame = 64 * 1024;

    public static async Task Write<T>(Stream stream, T message, CancellationToken token)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(message);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        // One write per frame, so the length and the body never go out apart.
        await stream.WriteAsync(frame, token);
        await stream.FlushAsync(token);
    }

    /// <summary>Gives null when the other side has closed before a frame began.</summary>
    public static async Task<T?> Read<T>(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        int read = await stream.ReadAtLeastAsync(header, 4, false, token);
        if (read == 0) return default;
        if (read < 4) throw new EndOfStreamException("Avbrutt melding");
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 0 or > MaxFrame) throw new InvalidDataException("Ugyldig meldingslengde");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        return JsonSerializer.Deserialize<T>(body);
    }
}
