using System.Security.Cryptography;

namespace ZalmeVex.Web;

/// <summary>
/// Guards the remote door through which phones reach the node.
///
/// The door is opened under a host name and closed again. A phone is paired by a one-time
/// claim code that stays redeemable for a short while. Wrong codes are counted per phone,
/// and too many of them within a window lock the phone out for a while.
/// </summary>
public sealed class PulseAccess
{
	public const string RemoteItem = "nsox_remote";

	/// <summary>How many wrong codes a phone may try before it is locked out.</summary>
	public const int MaxFailures = 5;

	private readonly Lock _gate = new();

	/// <summary>Issued codes: <c>&lt;claim&gt;</c> -&gt; (phone token, valid until).</summary>
	private readonly Dictionary<string, (string Phone, DateTime Until)> _claims
		= new(StringComparer.Ordinal);

	/// <summary>Failed attempts per phone id, oldest first.</summary>
	private readonly Dictionary<Guid, List<DateTime>> _failures = new();

	/// <summary>Locked-out phones and the moment their lock ends.</summary>
	private readonly Dictionary<Guid, DateTime> _locked = new();

	private volatile bool _open;
	private volatile string _hostname = string.Empty;

	public static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(15);
	public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(15);

	/// <summary>How long an issued code stays redeemable.</summary>
	public static readonly TimeSpan ClaimLife = TimeSpan.FromMinutes(5);

	public bool IsOpen
	{
		get { return _open; }
	}

	public string Hostname
	{
		get { return _hostname; }
	}

	/// <summary>
	/// True when the request carries the Cloudflare tunnel's <c>Cf-*</c> headers, or when
	/// its host name starts with <c>remote-</c>.
	/// </summary>
	public static bool IsRemote(HttpContext context)
	{
		ArgumentNullException.ThrowIfNull(context);

		var headers = context.Request.Headers;
		if (headers.ContainsKey("Cf-Connecting-IP") || headers.ContainsKey("Cf-Ray"))
			return true;

		// Without the tunnel in the path, a host name that starts with remote- marks the
		// request as remote.
		return context.Request.Host.Host
			.StartsWith("remote-", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>Switches the pulse door on under the given host name, or off when it is empty.</summary>
	public void Open(string hostname)
	{
		_hostname = hostname ?? string.Empty;
		// Open and closed follow the host name alone: a null or empty name closes the door without
		// clearing issued claims, which only Close does.
		_open = _hostname.Length > 0;
	}

	public void Close()
	{
		_open = false;
		// Claims are cleared on close so codes issued while the door was open cannot be redeemed
		// after it opens again.
		using (_gate.EnterScope())
			_claims.Clear();
	}

	/// <summary>Issues a one-time claim token for a phone token.</summary>
	/// <param name="phoneToken">The phone token the claim hands over.</param>
	/// <param name="now">The current time.</param>
	/// <returns>A 32-hex claim token.</returns>
	/// <exception cref="ArgumentException">On a null or empty phone token.</exception>
	public string IssueClaim(string phoneToken, DateTime now)
	{
		// An empty phone token would make a redeemed code indistinguishable from a failed one, so
		// it is refused before any code is issued.
		ArgumentException.ThrowIfNullOrEmpty(phoneToken);

		// 16 random bytes give the 32 upper-case hex characters the claim is looked up by,
		// ordinally and case-sensitively.
		var claim = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

		using (_gate.EnterScope())
		{
			// The lazy sweep: anything past its shelf life has nothing left to offer.
			foreach (var stale in _claims
					.Where(c => c.Value.Until < now)
					.Select(c => c.Key)
					.ToList())
				_claims.Remove(stale);

			// Issuing the same phone token twice leaves two live claims; each one still redeems
			// only once.
			_claims[claim] = (phoneToken, now + ClaimLife);
		}

		return claim;
	}

	/// <summary>Hands a claim token over for its phone token. A token is one-shot.</summary>
	/// <param name="code">The claim token.</param>
	/// <param name="now">The current time.</param>
	/// <returns>The phone token, or null when the code is unknown or too old.</returns>
	public string Redeem(string code, DateTime now)
	{
		if (string.IsNullOrEmpty(code))
			return null;

		using (_gate.EnterScope())
		{
			// Removed either way: an expired token is not redeemable, ever, and leaving it
			// behind only lets it be retried.
			if (!_claims.Remove(code, out var claim) || claim.Until < now)
				return null;

			return claim.Phone;
		}
	}

	/// <summary>The wait a locked phone still has, or null when it may redeem.</summary>
	public TimeSpan? LockedFor(Guid phoneId, DateTime now)
	{
		using (_gate.EnterScope())
			return _locked.TryGetValue(phoneId, out var until) && until > now
				? until - now
				: null;
	}

	/// <summary>
	/// Notes a wrong code for the phone.
	/// </summary>
	/// <returns>True when this one put the phone into lockout.</returns>
	public bool Failed(Guid phoneId, DateTime now)
	{
		using (_gate.EnterScope())
		{
			if (!_failures.TryGetValue(phoneId, out var attempts))
				_failures[phoneId] = attempts = new List<DateTime>();

			// Attempts older than the window are dropped before counting, so five wrong codes
			// spread over more than fifteen minutes never lock the phone.
			attempts.RemoveAll(t => t < now - FailureWindow);
			attempts.Add(now);

			// With MaxFailures at 5, the fifth wrong code inside the window is the one that locks
			// and returns true.
			if (attempts.Count < MaxFailures)
				return false;

			// The count starts from zero once the lock ends, so a phone coming out of lockout gets
			// a full five tries again.
			attempts.Clear();
			_locked[phoneId] = now + LockTime;

			return true;
		}
	}

	/// <summary>A good code clears the phone's slate.</summary>
	public void Succeeded(Guid phoneId)
	{
		using (_gate.EnterScope())
		{
			_failures.Remove(phoneId);
			// A good code lifts an active lock as well as the count; whether a locked phone may
			// reach this point is decided by the caller through LockedFor.
			_locked.Remove(phoneId);
		}
	}
}
