/*
 * Wraps a SerialPort as an Accent transport set to 8 data bits, no parity, one stop bit and no
 * handshake. OpenAsync must run before WriteAsync or ReadAsync, which both throw if there is no
 * port. CloseAsync drops the port, so a later OpenAsync builds a new one.
 */
using System.IO.Ports;

namespace ZalmeVex.Devices.Accent;

public sealed class SerialAccentTransport : IAccentTransport
{
    private readonly string _portName;
    private readonly int _baudRate;
    private SerialPort? _port;

    public SerialAccentTransport(string portName, int baudRate = 9600)
    {
        _portName = portName;
        _baudRate = baudRate;
    }

    public string Description => $"{_portName} @ {_baudRate} 8N1";
    public bool IsOpen => _port?.IsOpen ?? false;

    public Task OpenAsync(CancellationToken cancellationToken = default)
    {
        if (IsOpen)
            return Task.CompletedTask;

        // The 250 ms ReadTimeout limits how long each ReadAsync call waits, and ReadAsync turns
        // that timeout into a return of 0.
        var port = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = 250,
            WriteTimeout = 1000,
            Handshake = Handshake.None,
            DtrEnable = false,
            RtsEnable = false
        };
        port.Open();
        // Clearing both buffers right after opening stops bytes already on the line from being
        // read as a reply.
        port.DiscardInBuffer();
        port.DiscardOutBuffer();
        _port = port;
        return Task.CompletedTask;
    }

    public Task WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken = default)
    {
        var port = _port ?? throw new InvalidOperationException("The port is not open.");
        var data = bytes.ToArray();
        return Task.Run(() => port.Write(data, 0, data.Length), cancellationToken);
    }

    public async Task<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var port = _port ?? throw new InvalidOperationException("The port is not open.");
        cancellationToken.ThrowIfCancellationRequested();
        // SerialPort.Read needs an array, so the data lands in a temporary chunk and is then
        // copied into the caller's buffer.
        var chunk = new byte[buffer.Length];
        try
        {
            // The token is checked only before this point; a read that has started is not
            // cancelled and ends when data arrives or the timeout passes.
            var read = await Task.Run(() => port.Read(chunk, 0, chunk.Length), CancellationToken.None)
                .ConfigureAwait(false);
            chunk.AsMemory(0, read).CopyTo(buffer);
            return read;
        }
        catch (TimeoutException)
        {
            return 0;
        }
    }

    public Task CloseAsync()
    {
        // Exchange gives the port to only one caller, so a second CloseAsync or DisposeAsync finds
        // null and does nothing.
        var port = Interlocked.Exchange(ref _port, null);
        if (port is not null)
        {
            if (port.IsOpen)
                port.Close();
            port.Dispose();
        }

        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await CloseAsync().ConfigureAwait(false);
}
