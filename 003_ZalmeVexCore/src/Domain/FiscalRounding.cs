/*
 * Rounds amounts to whole money units, halves away from zero, and computes change against that
 * rounded sum.
 */
namespace ZalmeVex.Core.Domain;

public static class FiscalRounding
{
    public static Money ToWholeDenars(Money value)
    {
        var majorUnits = value.Minor / 100;
        var remainderMinor = value.Minor % 100;
        // Division truncates toward zero, so 12.49 gives 12.00 and -12.50 gives -13.00.
        if (remainderMinor >= 50)
        {
            majorUnits++;
        }
        else if (remainderMinor <= -50)
        {
            majorUnits--;
        }

        return new Money(majorUnits * 100);
    }

    public static Money Change(Money toPay, Money tendered)
    {
        return tendered - ToWholeDenars(toPay);
    }
}
