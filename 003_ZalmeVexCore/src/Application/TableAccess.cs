using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>Who may see, serve and hand over a table's bills.</summary>
public static class TableAccess
{
    /// <summary>
    /// A waiter sees the amounts of his own bills; a supervisor sees all, and so does everyone
    /// when the shop lets waiters see the others' amounts.
    /// </summary>
    public static bool MaySeeAmount(UserInfo user, long ownerUserId, bool waitersSeeOthers) =>
        user.Id == ownerUserId || user.IsSupervisor || waitersSeeOthers;

    /// <summary>Only the bill's own waiter rings up on it; the others must take it over first.</summary>
    public static bool MayServe(long ownerUserId, long userId) => ownerUserId == userId;

    /// <summary>A take-over is approved by the table's own waiter or by a supervisor.</summary>
    public static bool MayApproveTakeOver(UserInfo approver, long ownerUserId) =>
        approver.Id == ownerUserId || approver.IsSupervisor;
}
