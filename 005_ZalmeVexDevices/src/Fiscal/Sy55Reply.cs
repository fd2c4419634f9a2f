using System.Globalization;
using System.Text;
using ZalmeVex.Core.Domain;
using ZalmeVex.Devices.Accent;

namespace ZalmeVex.Devices.Fiscal;

/// <summary>
/// A reply from the printer: a status letter, then tab separated fields.
/// It is parsed once and read by index.
///
/// An empty reply or status "F" is an error whose code and message are the
/// first two fields; "D" means payment is still owed; "R" means change is due.
/// </summary>
public readonly record struct Sy55Reply(char Status, IReadOnlyList<string> Fields)
{
    public bool Failed => Status is '\0' or 'F';

    public bool StillOwing => Status == 'D';

    public bool ChangeDue => Status == 'R';

    public string Message => Failed && Fields.Count > 1 ? Fields[1] : string.Empty;

    public int ErrorCode => Failed ? Int(0) : 0;

    /// <summary>
    /// Out of range indexes read as an empty string instead of throwing, so Int and Money fall back
    /// to zero.
    /// </summary>
    public string Field(int index) => index < 0 || index >= Fields.Count ? string.Empty : Fields[index];

    public int Int(int index) => int.TryParse(Field(index), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    public Money Money(int index) => ZalmeVex.Core.Domain.Money.TryParse(Field(index), out var value) ? value : ZalmeVex.Core.Domain.Money.Zero;

    /// <summary>
    /// Every field, the last one included, is followed by a tab, so ["A","B"] becomes "A\tB\t"; no
    /// fields gives no bytes.
    /// </summary>
    public static byte[] Encode(string[] fields) => fields.Length == 0 ? [] : AccentFrame.Encoding.GetBytes(string.Concat(fields.Select(f => $"{f}\t")));

    public static Sy55Reply Parse(string text)
    {
        if (text.Length == 0)
        {
            return new Sy55Reply('\0', []);
        }
        var fields = text.Split('\t');
        // An empty first field, as in a reply starting with a tab, gives status '\0' and so counts
        // as failed.
        var status = fields[0].Length > 0 ? fields[0][0] : '\0';
        // The status field is dropped, so field 0 here is the first field after the status: the
        // error code when failed.
        return new Sy55Reply(status, fields.Length > 1 ? fields[1..] : []);
    }
}
