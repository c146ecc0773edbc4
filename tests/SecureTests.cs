using System.IO;
using System.IO.Pipes;
using TortaRia.Secure;

namespace TortaRia.Tests;

public class WireTests
{
    [Fact]
    public async Task What_is_written_is_read_back_and_a_closed_stream_gives_null()
    {
        using var stream = new MemoryStream();
        await Wire.Write(stream, new Command("BEGIN", "elev", "hemmelig", "https://skole.example"), default);
        await Wire.Write(stream, new Reply("ACTIVE", true, false), default);
        // Rewind so the reads start at the first frame written.
        stream.Position = 0;
        Assert.Equal(new Command("BEGIN", "elev", "hemmelig", "https://skole.example"), await Wire.Read<Command>(stream, default));
        Assert.Equal(new Reply("ACTIVE", true, false), await Wire.Read<Reply>(stream, default));
        // Once every frame is consumed, a clean end of stream reads as null rather than throwing.
        Assert.Null(await Wire.Read<Reply>(stream, default));
    }

    [Fact]
    public async Task A_frame_cut_short_is_an_error_not_a_close()
    {
        using var stream = new MemoryStream();
        await Wire.Write(stream, new Reply("ACTIVE", false, true), default);
        // Dropping the last two bytes leaves a partial frame, which must throw instead of passing
        // for a closed stream.
        using var cut = new MemoryStream(stream.ToArray()[..^2]);
        await Assert.ThrowsAsync<EndOfStreamException>(() => Wire.Read<Reply>(cut, default));
    }
}

public class VerifiedSessionLinkTests
{
    [Fact]
    public async Task An_expected_server_id_of_0_is_refused_before_anything_is_sent()
    {
        // One server instance on the same pipe name the link connects to.
        using var server = new NamedPipeServerStream("TortaRia.Session.Managed.v3", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var connected = server.WaitForConnectionAsync();
        using var link = new VerifiedSessionLink(() => 0);
        var reply = await link.StartAsync("https://skole.example", "elev", "hemmelig");
        // The link does connect, so the refusal comes after connecting but before any command is
        // written.
        await connected;
        Assert.Equal(new Reply("UNAVAILABLE", false, false), reply);
        // The token never reached the server: it sees the pipe closed.
        Assert.Null(await Wire.Read<Command>(server, default));
    }
}
