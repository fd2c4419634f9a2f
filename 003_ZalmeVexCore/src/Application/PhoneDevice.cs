
namespace ZalmeVex.Core.Application;

/// <summary>
/// One paired surface, as the server sees it. <see cref="Kind"/> says which it
/// is — the till phone, a screen, a till or a scanner.
/// </summary>
public sealed record PhoneDevice(
	Guid Id,
	string Name,
	long PairedByUserId,
	DateTime PairedAt,
	DateTime? LastSeenAt,
	DateTime? RevokedAt,
	// How this till runs its prices.
	PhoneMode Mode = PhoneMode.Own,
	// What kind of surface this is.
	DeviceKind Kind = DeviceKind.Phone,
	// The stations this device is allowed to run. Null until it's assigned.
	IReadOnlyList<long>? Stations = null)
{
	/// <summary>
	/// Each flag compares only Kind, so a device counts as a screen, till or scanner regardless of
	/// Mode or Stations. The default Kind makes a record built without one a phone, with all three
	/// flags false.
	/// </summary>
	public bool IsScreen => Kind == DeviceKind.Screen;
	public bool IsTill => Kind == DeviceKind.Till;
	public bool IsScanner => Kind == DeviceKind.Scanner;
	/// <summary>A revoked device may no longer reach the till.</summary>
	public bool IsRevoked => RevokedAt is not null;
}
