namespace ZalmeVex.Printing;

/// <summary>The wire under a slip printer — a Windows printer queue, a serial cable, or TCP/IP (Clause 4.1).</summary>
public interface ISlipTransport : IAsyncDisposable
{
    string Description { get; }

    /// <summary>
    /// Sends raw bytes; no slip layout happens at this level.
    /// </summary>
    Task WriteAsync(byte[] bytes, CancellationToken cancellationToken = default);
}
