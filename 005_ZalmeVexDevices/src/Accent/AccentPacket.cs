namespace ZalmeVex.Devices.Accent;

/// <summary>
/// One reply from the printer: the data as text and, when the reply carried one, its six status
/// bytes.
/// </summary>
public sealed class AccentPacket
{
    public AccentPacket(byte sequence, byte command, byte[] data, byte[]? status)
    {
        Sequence = sequence;
        Command = command;
        Data = data;
        Status = status;
        DeviceStatus = status is null ? null : AccentStatus.FromBytes(status);
    }

    public byte Sequence { get; }

    public byte Command { get; }

    public byte[] Data { get; }

    /// <summary>The data, read in the printer's code page.</summary>
    public string Text => AccentFrame.Encoding.GetString(Data);

    /// <summary>The raw status bytes; null when the reply had no status block.</summary>
    public byte[]? Status { get; }

    /// <summary>The status bytes read as Accent flags; null without a status block.</summary>
    public AccentStatus? DeviceStatus { get; }
}
