/*
 * Gives callers one way to open, write, read and close the byte link to an Accent device, whether
 * it runs over serial or TCP.
 */
namespace ZalmeVex.Devices.Accent;

public interface IAccentTransport : IAsyncDisposable
{
    string Description { get; }
    bool IsOpen { get; }
    Task OpenAsync(CancellationToken cancellationToken = default);
    Task WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken = default);
    Task<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default);
    Task CloseAsync();
}
