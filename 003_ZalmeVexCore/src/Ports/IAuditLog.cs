namespace ZalmeVex.Core.Ports;

public interface IAuditLog
{
    /// <summary>
    /// Only action is required. WorkClock sends the shift owner as userId and the supervisor as
    /// approverUserId.
    /// </summary>
    Task WriteAsync(string action, string? entity = null, string? entityId = null, long? userId = null,
        long? approverUserId = null, object? data = null, CancellationToken cancellationToken = default);
}
