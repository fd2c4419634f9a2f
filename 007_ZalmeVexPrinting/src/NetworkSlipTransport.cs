using System.Net.Sockets;

namespace ZalmeVex.Printing;

/// <summary>A slip printer on the network (raw TCP, usually port 9100): one connection per job.</summary>
public sealed class NetworkSlipTransport(string host, int port = 9100) : ISlipTransport
{
    /// <summary>How long a connect may take before the job fails.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    public string Description => $"{host}:{port}";

    public async Task WriteAsync(byte[] bytes, CancellationToken cancellationToken = default)
    {
        using var client = new TcpClient { NoDelay = true };
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            connect.CancelAfter(ConnectTimeout);
            await client.ConnectAsync(host, port, connect.Token).ConfigureAwait(false);
        }

        await using var stream = client.GetStream();
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
