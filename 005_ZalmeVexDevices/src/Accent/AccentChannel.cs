using Microsoft.Extensions.Logging;

namespace ZalmeVex.Devices.Accent;

/// <summary>
/// One command and its reply over an <see cref="IAccentTransport"/>, framed by
/// <see cref="AccentFrame"/>.
/// <para>
/// The transport is opened on the first send. Sends run one at a time. The channel keeps the
/// <see cref="Timeout"/> itself (a serial read returns 0 when idle, a network read blocks); a SYN
/// from the printer starts the wait again. A NAK, and silence when <see cref="RepeatAfterSilence"/>
/// is set, sends the same packet again with the same sequence number, so the printer answers it
/// without running the command twice. Transport faults come out as <see cref="AccentException"/>.
/// </para>
/// </summary>
public sealed class AccentChannel : IAsyncDisposable
{
    private readonly IAccentTransport _transport;
    private readonly ILogger<AccentChannel>? _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private byte _sequence = AccentFrame.LastSequence;

    public AccentChannel(IAccentTransport transport, ILogger<AccentChannel>? log = null)
    {
        _transport = transport;
        _log = log;
    }

    /// <summary>Whether a request met by silence is sent again.</summary>
    public bool RepeatAfterSilence { get; set; } = true;

    /// <summary>How long to wait for the reply (or the next SYN).</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>How many times one request is sent at most.</summary>
    public int Attempts { get; set; } = 3;

    public string Description => _transport.Description;

    public async Task<AccentPacket> SendAsync(byte command, byte[] data, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _sequence = AccentFrame.Next(_sequence);
            var request = AccentFrame.Request(_sequence, command, data);
            if (!_transport.IsOpen)
                await _transport.OpenAsync(cancellationToken).ConfigureAwait(false);

            for (var attempt = 1; ; attempt++)
            {
                await _transport.WriteAsync(request, cancellationToken).ConfigureAwait(false);
                var (packet, nak) = await ReadReplyAsync(cancellationToken).ConfigureAwait(false);
                if (packet is not null)
                    return packet;

                var resend = nak || RepeatAfterSilence;
                if (!resend || attempt >= Attempts)
                    throw new AccentException(nak
                        ? $"Апаратот ({Description}) ја одби командата {command} како нечитлива."
                        : $"Апаратот ({Description}) не одговори на командата {command}.");
                _log?.LogDebug("Command {Command} sent again ({Why})", command, nak ? "NAK" : "silence");
            }
        }
        catch (Exception ex) when (ex is not AccentException and not OperationCanceledException)
        {
            // A broken link is closed, so the next send opens it afresh.
            await CloseQuietlyAsync().ConfigureAwait(false);
            throw new AccentException($"Врската со апаратот ({Description}) е прекината: {ex.Message}", ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The reply to the current sequence, or (null, true) on NAK, (null, false) on silence.</summary>
    private async Task<(AccentPacket? Packet, bool Nak)> ReadReplyAsync(CancellationToken cancellationToken)
    {
        var buffer = new List<byte>();
        var chunk = new byte[256];
        var deadline = DateTime.UtcNow + Timeout;
        while (true)
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
                return (null, false);

            int read;
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                wait.CancelAfter(left);
                try
                {
                    read = await _transport.ReadAsync(chunk, wait.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    return (null, false);
                }
            }

            if (read == 0)
            {
                // Nothing yet (a serial port's idle read); a short pause keeps a closed socket from spinning.
                await Task.Delay(10, cancellationToken).ConfigureAwait(false);
                continue;
            }

            for (var i = 0; i < read; i++)
            {
                var b = chunk[i];
                if (buffer.Count == 0 && b == AccentFrame.Syn)
                    deadline = DateTime.UtcNow + Timeout;
                else if (buffer.Count == 0 && b == AccentFrame.Nak)
                    return (null, true);
                else if (buffer.Count > 0 || b == AccentFrame.Preamble)
                    buffer.Add(b);
            }

            while (buffer.Count > 0)
            {
                var used = AccentFrame.TryRead(buffer.ToArray(), out var packet);
                if (used == 0)
                    break;
                buffer.RemoveRange(0, used);
                if (packet is null)
                    return (null, true);
                if (packet.Sequence == _sequence)
                    return (packet, false);
                _log?.LogDebug("Stale reply {Sequence} dropped", packet.Sequence);
            }
        }
    }

    private async Task CloseQuietlyAsync()
    {
        try
        {
            await _transport.CloseAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.LogDebug(ex, "Closing {Transport}", Description);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _transport.DisposeAsync().ConfigureAwait(false);
        _gate.Dispose();
    }
}
