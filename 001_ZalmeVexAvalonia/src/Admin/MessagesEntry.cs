using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Today's messages for the staff, edited as the supervisor edits them from the floor's banner.</summary>
public static class MessagesEntry
{
    [AdminEntry("messages")]
    public static Task OpenAsync(AdminContext context)
        => DayMessages.EditAsync(null, context.Services, context.User);
}
