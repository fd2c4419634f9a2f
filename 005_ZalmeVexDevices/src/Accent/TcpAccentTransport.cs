/*
 * Carries Accent traffic over a TCP connection with Nagle's algorithm turned off, so short frames
 * are sent at once. OpenAsync connects and keeps the client and its stream, which the write and
 * read methods use, and CloseAsync drops both.
 */
using System.Net.Sockets;

namespace ZalmeVex.Devices.Accent;

public sealed class TcpAccentTransport : IAccentTransport
{
    private readonly string _host;
    private readonly int _port;
    private TcpClient? _client;
    private NetworkStream? _stream;
    public TcpAccentTransport(string host, int port) { _host = host; _port = port; }
    public string Description => $"{_host}:{_port}";
    /// <summary>
    /// Connected reflects the state at the last socket operation, so a peer that has dropped can
    /// still show as open.
    /// </summary>
    public bool IsOpen => _client?.Connected ?? false;
    public async Task OpenAsync(CancellationToken cancellationToken = default)
    { if (IsOpen) return; TcpClient client=new(){NoDelay=true}; await client.ConnectAsync(_host,_port,cancellationToken).ConfigureAwait(false); _client=client;_stream=client.GetStream(); }
    public async Task WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken = default)
    { NetworkStream stream=_stream ?? throw new InvalidOperationException("The connection is not open."); await stream.WriteAsync(bytes,cancellationToken).ConfigureAwait(false);await stream.FlushAsync(cancellationToken).ConfigureAwait(false); }
    /// <summary>
    /// Unlike the serial transport, where 0 means a read timeout, 0 here is what NetworkStream
    /// returns once the peer has closed.
    /// </summary>
    public async Task<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    { return await (_stream ?? throw new InvalidOperationException("The connection is not open.")).ReadAsync(buffer,cancellationToken).ConfigureAwait(false); }
    public Task CloseAsync()
    { _stream?.Dispose();_stream=null;_client?.Dispose();_client=null;return Task.CompletedTask; }
    public async ValueTask DisposeAsync() => await CloseAsync().ConfigureAwait(false);
}
