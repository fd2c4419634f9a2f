namespace ZalmeVex.Core.Application;

/// <summary>
/// How many paired phone registers this build is allowed.
///
/// A null limit means unlimited.
///
/// - <see cref="MaxSecondTills"/> caps the Second tills. Null means no cap of its own.
///
/// - <see cref="AllowsScreens"/> says whether another Screen may be paired.
/// </summary>
public interface IPhoneAllowance
{
	int? MaxPhones { get; }

	/// <summary>
	/// Default interface members, so implementers like UnlimitedPhones that omit these get no
	/// Second-till cap and screens allowed.
	/// </summary>
	int? MaxSecondTills => null;
	bool AllowsScreens => true;
}

/// <summary>
/// No phone register cap.
/// </summary>
public sealed class UnlimitedPhones : IPhoneAllowance
{
	public int? MaxPhones => null;
}
