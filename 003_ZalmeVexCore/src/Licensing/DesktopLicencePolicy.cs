namespace ZalmeVex.Core.Licensing;

using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;

/// <summary>
/// The desktop product's own licence: a one-till product. Pure functions; the
/// gate wraps them with the grant's storage.
///
/// <para>
/// nsOxygen is the human-facing name of this product. Stored codes still carry
/// <c>desktop</c>.
/// </para>
///
/// <para>
/// Free, not refused: a till without a valid licence sells
/// <see cref="TrialPolicy"/>'s product limit, never a second till, never a phone.
/// </para>
///
/// <para>
/// A refused lease ends <see cref="LicencePolicy.RefusalGrace"/> after the
/// refusal, never later than signed; an expired lease warns until the end of
/// the business day it expired in, and then the till turns free.
/// </para>
/// </summary>
public static class DesktopLicencePolicy
{
    /// <summary>The only kind this till understands.</summary>
    public const string Kind = "desktop";

    /// <summary>The paper's one feature: selling on this till at all.</summary>
    public const string StandaloneFeature = "standalone";

    /// <summary>
    /// The state of a till against its lease: full, warned or free.
    /// <paramref name="hasGrant"/> only words the free state of a till whose
    /// lease is not confirmed yet; a till that never had a paper is not warned.
    /// </summary>
    public static LicenceState Evaluate(LicenceContent? lease, DateTime? refusedAt, DateTime now, BusinessDay businessDay, bool hasGrant)
    {
        // The limit is always the trial default, whatever the lease says, so free and warned
        // states sell the same number of lines.
        ArgumentNullException.ThrowIfNull(businessDay);
        int limit = TrialPolicy.Default.ProductLimit;

        // A lease of another kind, or one lacking the standalone feature, counts as no lease at
        // all.
        if (lease is null || !lease.IsDesktop || !lease.Has(StandaloneFeature))
            return Free(limit, now, hasGrant ? "Лиценцата сè уште не е потврдена. Притиснете „Провери лиценца“ - касата треба интернет." : string.Empty);

        // Everything below compares local wall time, so the signed instant is turned into local
        // time first.
        DateTime signedUntil = lease.ValidUntil.ToLocalTime().DateTime;

        // A refused lease ends a grace after the refusal, never later than signed.
        DateTime expiry = refusedAt is { } stoppedAt && stoppedAt + LicencePolicy.RefusalGrace < signedUntil
            ? stoppedAt + LicencePolicy.RefusalGrace
            : signedUntil;

        // The till turns free at the start of the business day after expiry. An expiry late on the
        // 5th gives the start of the 6th's business day, which may fall after midnight.
        BusinessDay day = businessDay;
        DateTime untilMidnight = day.RangeOf(day.DateOf(expiry).AddDays(1)).From;

        // The cutoff moment is given as the time the till went free.
        if (now >= untilMidnight)
            return Free(limit, untilMidnight, "Лиценцата е истечена. Обновете ја лиценцата.");

        // Any refusal warns even while the signed term still runs, so the company's decision shows
        // at once.
        if (now >= expiry || refusedAt is not null)
        {
            return new LicenceState(
                LicenceMode.Warning,
                $"Лиценцата е истечена. Од {untilMidnight:dd.MM.yyyy HH:mm} касата ќе работи како бесплатна верзија: " +
                $"се продаваат само {limit} артикли, без станици и телефони. Обновете ја лиценцата.",
                signedUntil,
                untilMidnight,
                limit);
        }

        // The ten-day renewal warning is counted from the signed end, not the refusal-capped one.
        if (now >= signedUntil.AddDays(-10))
        {
            return new LicenceState(
                LicenceMode.Warning,
                LicencePolicy.RenewalWarning(lease, signedUntil, limit, "Лиценцата"),
                signedUntil,
                untilMidnight,
                limit);
        }

        return new LicenceState(LicenceMode.Full, string.Empty, signedUntil, untilMidnight, limit);
    }

    /// <summary>
    /// An empty reason leaves no leading space before the free-mode sentence.
    /// </summary>
    private static LicenceState Free(int limit, DateTime since, string reason)
        => new(
            LicenceMode.Free,
            $"{(reason.Length > 0 ? reason + " " : string.Empty)}Бесплатна верзија: до {limit} артикли, една каса, без станици и телефони.",
            null,
            since,
            limit);
}
