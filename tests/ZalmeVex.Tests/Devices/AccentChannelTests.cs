/*
 * Tests the Accent printer protocol in memory. AccentFrame builds request packets and parses
 * replies, and AccentChannel sends a command through an IAccentTransport, resending on NAK or
 * silence and waiting through SYN bytes. FakePrinter records each written request and queues the
 * parts its Answer function returns, which the channel then reads back as the printer's reply.
 * Reply builds reply packets in the same framing, so the parser can be given well-formed or broken
 * input.
 */
using System.Threading.Channels;
using ZalmeVex.Devices.Accent;

namespace ZalmeVex.Tests.Devices;

public class AccentChannelTests
{
    /// <summary>
    /// A printer in memory: each request it reads goes to <see cref="Answer"/>, whose bytes are
    /// what the channel reads back (nothing = silence).
    /// </summary>
    private sealed class FakePrinter : IAccentTransport
    {
        private readonly Channel<byte[]> _out = Channel.CreateUnbounded<byte[]>();
        public List<byte[]> Requests { get; } = [];
        /// <summary>
        /// Receives the request bytes and the number of requests written so far, this one included,
        /// and returns the parts to queue; by default it queues nothing.
        /// </summary>
        public Func<byte[], int, byte[][]> Answer { get; set; } = (_, _) => [];
        public Exception? OpenFails { get; set; }
        public string Description => "memory";
        public bool IsOpen { get; private set; }

        public Task OpenAsync(CancellationToken cancellationToken = default)
        {
            if (OpenFails is not null) throw OpenFails;
            IsOpen = true;
            return Task.CompletedTask;
        }

        public Task WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken = default)
        {
            Requests.Add(bytes.ToArray());
            foreach (var part in Answer(bytes.ToArray(), Requests.Count))
                Send(part);
            return Task.CompletedTask;
        }

        /// <summary>Bytes the printer sends on its own.</summary>
        public void Send(byte[] part) => _out.Writer.TryWrite(part);

        public async Task<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Each read hands back one queued part whole, waiting until one arrives or the token
            // cancels.
            var part = await _out.Reader.ReadAsync(cancellationToken);
            part.CopyTo(buffer);
            return part.Length;
        }

        public Task CloseAsync() { IsOpen = false; return Task.CompletedTask; }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>A reply packet as the printer frames it, status block included.</summary>
    private static byte[] Reply(byte[] request, string text, params byte[] status)
    {
        // Layout: 0x01 first, then the body: length byte, the request's sequence and command
        // bytes, the text, 0x04, six status bytes (all 0x80 unless six are given) and 0x05. After
        // the body come the 16-bit body sum as four nibbles, high first, each added to 0x30, and
        // finally 0x03. The length byte is 0x20 plus the body count: 3 + text + 1 + 6 + 1.
        var data = AccentFrame.Encoding.GetBytes(text);
        var body = new List<byte> { (byte)(0x20 + 11 + data.Length), request[2], request[3] };
        body.AddRange(data);
        body.Add(0x04);
        body.AddRange(status.Length == 6 ? status : [0x80, 0x80, 0x80, 0x80, 0x80, 0x80]);
        body.Add(0x05);
        var sum = body.Sum(b => b) & 0xFFFF;
        return [0x01, .. body, .. Enumerable.Range(0, 4).Select(i => (byte)(((sum >> (12 - 4 * i)) & 0xF) + 0x30)), 0x03];
    }

    [Fact]
    public void Frame_carries_length_sequence_and_nibble_checksum_and_reads_back_cyrillic_and_status()
    {
        var request = AccentFrame.Request(0x20, 0x4A, []);
        // LEN 0x24, sum 0x24+0x20+0x4A+0x05 = 0x93 sent as "0093".
        Assert.Equal(new byte[] { 0x01, 0x24, 0x20, 0x4A, 0x05, 0x30, 0x30, 0x39, 0x33, 0x03 }, request);

        var reply = Reply(request, "Маса 5,12.50", 0x80, 0x82, 0x88, 0x80, 0x80, 0x80);
        // A leading SYN is consumed along with the packet, so the count used is one more than the
        // reply's length.
        var used = AccentFrame.TryRead([0x16, .. reply], out var packet);
        Assert.Equal(reply.Length + 1, used);
        Assert.Equal("Маса 5,12.50", packet!.Text);
        Assert.True(packet.DeviceStatus!.CommandNotAllowedNow);
        Assert.True(packet.DeviceStatus.ReceiptOpen);
        Assert.False(packet.DeviceStatus.NoPaper);

        // Half a packet waits for the rest; a broken check sum is used up and read as no packet.
        Assert.Equal(0, AccentFrame.TryRead(reply.AsSpan(0, 8), out _));
        // Flips the lowest bit of the last checksum digit.
        reply[^2] ^= 1;
        Assert.Equal(reply.Length, AccentFrame.TryRead(reply, out var broken));
        Assert.Null(broken);
    }

    [Fact]
    public async Task Nak_and_silence_resend_the_same_sequence_until_the_reply_comes()
    {
        // The first send gets a NAK, the second silence, and from the third on a SYN and then the
        // reply, so the command goes out three times.
        var printer = new FakePrinter
        {
            Answer = (request, n) => n switch
            {
                1 => [[0x15]],
                2 => [],
                _ => [[0x16], Reply(request, "P")],
            },
        };
        await using var channel = new AccentChannel(printer) { Timeout = TimeSpan.FromMilliseconds(200) };

        var packet = await channel.SendAsync(74, []);

        Assert.Equal("P", packet.Text);
        Assert.Equal(3, printer.Requests.Count);
        // Every resend is byte for byte the first request, sequence number included.
        Assert.All(printer.Requests, r => Assert.Equal(printer.Requests[0], r));

        // The next command takes the next sequence number.
        printer.Answer = (request, _) => [Reply(request, "")];
        await channel.SendAsync(74, []);
        // Byte 2 of a request is its sequence number.
        Assert.Equal(printer.Requests[0][2] + 1, printer.Requests[^1][2]);
    }

    [Fact]
    public async Task Silence_without_repeat_times_out_once_and_syn_keeps_the_wait_alive()
    {
        var silent = new FakePrinter();
        // With RepeatAfterSilence off, one silent timeout ends the send with an AccentException
        // after a single request.
        await using (var channel = new AccentChannel(silent) { Timeout = TimeSpan.FromMilliseconds(150), RepeatAfterSilence = false })
        {
            await Assert.ThrowsAsync<AccentException>(() => channel.SendAsync(74, []));
            Assert.Single(silent.Requests);
        }

        // A printer that keeps sending SYN past the timeout is still working: its reply is taken.
        var busy = new FakePrinter();
        // Queues nothing at once and sends from a background task, so the SYN bytes arrive while
        // the channel is already waiting.
        busy.Answer = (request, n) =>
        {
            _ = Task.Run(async () =>
            {
                for (var i = 0; i < 8; i++)
                {
                    await Task.Delay(60);
                    busy.Send([0x16]);
                }
                busy.Send(Reply(request, "done"));
            });
            return [];
        };
        // SYN comes every 60 ms for 480 ms, well inside a 400 ms timeout each time, even on a busy machine.
        await using var slow = new AccentChannel(busy) { Timeout = TimeSpan.FromMilliseconds(400), Attempts = 1 };
        // Attempts = 1 allows no resend. The reply arrives after about 480 ms and is taken within
        // that one attempt only because each SYN restarts the 400 ms wait.
        Assert.Equal("done", (await slow.SendAsync(69, [(byte)'2'])).Text);
    }

    [Fact]
    public async Task Transport_faults_come_out_as_AccentException()
    {
        // Opening the transport throws, and the channel must pass the socket error out as the
        // inner exception of an AccentException.
        var printer = new FakePrinter { OpenFails = new System.Net.Sockets.SocketException(111) };
        await using var channel = new AccentChannel(printer);
        var error = await Assert.ThrowsAsync<AccentException>(() => channel.SendAsync(74, []));
        Assert.IsType<System.Net.Sockets.SocketException>(error.InnerException);
    }
}
