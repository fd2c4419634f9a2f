/*
 * Carries services, user and dialogs to admin pages; IsClient holds when registered TillOptions
 * has a Client.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Screens;

public sealed record AdminContext(IServiceProvider Services, UserInfo User, ITillDialogs Dialogs)
{
    public bool IsClient => Services.GetService<TillOptions>() is { Client: not null };
}
