using System.Text;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Printing;

/// <summary>
/// A thermal printer spoken to in ESC/POS over a transport (serial or network): each line in the
/// profile's code page, headings large and centred, QR codes drawn by the printer, then the cut
/// and, for a bill, the drawer kick.
/// </summary>
public sealed class EscPosSlipPrinter : ISlipPrinter
{
    private const byte Esc = 0x1B, Gs = 0x1D, Lf = 0x0A;

    private readonly ISlipTransport _transport;
    private readonly SlipPrinterProfile _profile;
    private readonly ILogger? _log;

    static EscPosSlipPrinter() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public EscPosSlipPrinter(ISlipTransport transport, SlipPrinterProfile? profile = null, ILogger? log = null)
    {
        _transport = transport;
        _profile = profile ?? SlipPrinterProfile.For(transport.Description);
        _log = log;
    }

    public string Name => $"{_profile.Name} ({_transport.Description})";

    public int Columns => _profile.Columns;

    public async Task<SlipPrintResult> PrintAsync(SlipDocument document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        try
        {
            await _transport.WriteAsync(Render(document, _profile), cancellationToken).ConfigureAwait(false);
            return SlipPrintResult.Ok;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log?.LogWarning(ex, "Slip printer {Printer} refused the slip", Name);
            return SlipPrintResult.Failed(ex);
        }
    }

    /// <summary>The whole slip as the bytes the printer is sent.</summary>
    public static byte[] Render(SlipDocument document, SlipPrinterProfile profile)
    {
        var text = Encoding.GetEncoding(profile.EscPosCodePage == 17 ? 866 : 1251);
        var bytes = new List<byte> { Esc, (byte)'@', Esc, (byte)'t', profile.EscPosCodePage, Esc, (byte)'E', (byte)(profile.Bold ? 1 : 0) };

        foreach (var line in document.Lines)
        {
            switch (line.Style)
            {
                case SlipStyle.Heading:
                    // Centred, bold and double height; the width stays, so the columns hold.
                    bytes.AddRange([Esc, (byte)'a', 1, Esc, (byte)'!', 0x18]);
                    bytes.AddRange(text.GetBytes(line.Render(profile.Columns).Trim()));
                    bytes.AddRange([Lf, Esc, (byte)'!', (byte)(profile.Bold ? 0x08 : 0), Esc, (byte)'a', 0]);
                    break;
                case SlipStyle.Bold:
                    bytes.AddRange([Esc, (byte)'E', 1]);
                    bytes.AddRange(text.GetBytes(line.Render(profile.Columns)));
                    bytes.AddRange([Lf, Esc, (byte)'E', (byte)(profile.Bold ? 1 : 0)]);
                    break;
                case SlipStyle.QrCode:
                    Qr(bytes, line, text);
                    break;
                default:
                    bytes.AddRange(text.GetBytes(line.Render(profile.Columns)));
                    bytes.Add(Lf);
                    break;
            }
        }

        // Feed past the cutter before cutting.
        bytes.AddRange([Esc, (byte)'d', 4]);
        if (document.Cut)
            bytes.AddRange([Gs, (byte)'V', 66, 0]);
        if (document.OpenDrawer)
            bytes.AddRange([Esc, (byte)'p', 0, 25, 250]);
        return [.. bytes];
    }

    /// <summary>A QR code (GS ( k, model 2, error level M), centred, its caption under it.</summary>
    private static void Qr(List<byte> bytes, SlipLine line, Encoding text)
    {
        var payload = Encoding.UTF8.GetBytes(line.Text);
        var length = payload.Length + 3;
        bytes.AddRange([Esc, (byte)'a', 1]);
        bytes.AddRange([Gs, (byte)'(', (byte)'k', 4, 0, 49, 65, 50, 0]);
        bytes.AddRange([Gs, (byte)'(', (byte)'k', 3, 0, 49, 67, 6]);
        bytes.AddRange([Gs, (byte)'(', (byte)'k', 3, 0, 49, 69, 49]);
        bytes.AddRange([Gs, (byte)'(', (byte)'k', (byte)(length & 0xFF), (byte)(length >> 8), 49, 80, 48]);
        bytes.AddRange(payload);
        bytes.AddRange([Gs, (byte)'(', (byte)'k', 3, 0, 49, 81, 48, Lf]);
        if (!string.IsNullOrEmpty(line.RightText))
        {
            bytes.AddRange(text.GetBytes(line.RightText));
            bytes.Add(Lf);
        }

        bytes.AddRange([Esc, (byte)'a', 0]);
    }

    public ValueTask DisposeAsync() => _transport.DisposeAsync();
}
