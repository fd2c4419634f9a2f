/*
 * Per-line slip styles; the Windows printer draws Heading in the larger font and QrCode as a
 * captioned picture.
 */
namespace ZalmeVex.Printing;

public enum SlipStyle
{
    Normal,
    Heading,
    Centre,
    Right,
    Rule,
    QrCode,
}
