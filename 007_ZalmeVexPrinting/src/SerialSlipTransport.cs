using System.IO.Ports;

namespace ZalmeVex.Printing;

/// <summary>A slip printer on a serial port (8N1, no handshake). The port is held only while a
/// job is written, so another program can reach the printer between jobs.</summary>
public sealed class SerialSlipTransport(string portName, int baudRate = 9600) : ISlipTransport
{
    public string Description => $"{portName} @ {baudRate}";

    public Task WriteAsync(byte[] bytes, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            using var port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                WriteTimeout = 5000,
            };
            port.Open();
            port.Write(bytes, 0, bytes.Length);
        }, cancellationToken);

    /// <summary>The serial ports the operating system knows, sorted by name.</summary>
    public static IReadOnlyList<string> Ports()
    {
        try
        {
            return [.. SerialPort.GetPortNames().Distinct().Order(StringComparer.OrdinalIgnoreCase)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return [];
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
