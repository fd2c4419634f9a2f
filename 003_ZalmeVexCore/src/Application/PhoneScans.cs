using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// Телефоните като скенер. Прочетеният код стига до формата на касата, която
/// в момента е закачена. Помни се последният код на всеки телефон, за да се
/// отсеят повторенията.
/// </summary>
public sealed class PhoneScans
{
    /// <summary>
    /// Показва се на телефона, когато в момента няма закачена форма —
    /// касиерът сканира кода повторно.
    /// </summary>
    public const string BusyText = "Касата е зафатена — скенирај повторно.";

    /// <summary>
    /// Същият код от същия телефон в този прозорец се игнорира — иначе
    /// държането на бутона влиза като много еднакви артикули.
    /// <para>
    /// Времето е на касата (IClock), не на телефона. Същият код по-късно влиза
    /// на нов ред — това е повторно сканиране, не държане.
    /// </para>
    /// </summary>
    public static readonly TimeSpan Repeat = TimeSpan.FromSeconds(1.5);

    private readonly Lock _gate = new();
    private readonly IClock _clock;
    /// <summary>
    /// Last accepted code and the till's clock time per phone; an entry is overwritten on each
    /// accepted scan and never removed.
    /// </summary>
    private readonly Dictionary<Guid, (string Code, DateTime At)> _last = [];
    /// <summary>
    /// Only one till form is attached at a time; a later Attach replaces an earlier one.
    /// </summary>
    private Counter? _counter;

    /// <summary>
    /// Add добавя прочетения код към продажбата, Total връща текущата сума.
    /// </summary>
    private sealed record Counter(
        Func<string, CancellationToken, Task<PhoneScanResult>> Add,
        Func<decimal?> Total);

    public PhoneScans(IClock clock) => _clock = clock;

    /// <summary>
    /// Закача формата на касата. Добавянето и сумата се подават като делегати;
    /// Dispose на върнатия обект откача формата.
    /// </summary>
    public IDisposable Attach(
        Func<string, CancellationToken, Task<PhoneScanResult>> add,
        Func<decimal?> total)
    {
        ArgumentNullException.ThrowIfNull(add);
        ArgumentNullException.ThrowIfNull(total);

        var counter = new Counter(add, total);
        lock (_gate)
        {
            // The new form replaces whatever was attached, so scans go to the most recently
            // attached form.
            _counter = counter;
        }

        // The handle remembers this exact counter so that disposing an older handle cannot detach
        // a newer form.
        return new Detach(this, counter);
    }

    public decimal? Total()
    {
        Counter? counter;
        lock (_gate)
        {
            counter = _counter;
        }

        // Total is called outside the lock so a slow form callback does not block scans from other
        // phones.
        return counter?.Total();
    }

    /// <summary>Празен код не стига до формата.</summary>
    public async Task<PhoneScanResult> SubmitAsync(
        Guid phoneId, string scanned, CancellationToken cancellationToken = default)
    {
        var code = Gs1.ProductCode(scanned);
        if (code.Length is 0)
            return new PhoneScanResult(PhoneScanState.Unknown, "Празен код.", null);

        // Последният код се пази за всеки телефон: един код от втори телефон не е повторение
        Counter? counter;
        DateTime now;
        lock (_gate)
        {
            // The clock is read under the lock so two scans from one phone are compared in the
            // order they are recorded.
            now = _clock.Now;
            if (_last.TryGetValue(phoneId, out var last)
                && last.Code == code
                && now - last.At < Repeat)
            {
                // A held button: same code within 1.5 s, e.g. a first scan at 10:00:00.0 and a
                // second at 10:00:01.2, gives Repeated and nothing is added.
                return new PhoneScanResult(PhoneScanState.Repeated, string.Empty, null);
            }

            // The time is recorded even when no form is attached, so a held button during Busy is
            // also filtered out.
            _last[phoneId] = (code, now);
            counter = _counter;
        }

        // Няма закачена форма — телефонът да сканира пак
        if (counter is null)
            return new PhoneScanResult(PhoneScanState.Busy, BusyText, null);

        // Add runs outside the lock; two different phones can add to the sale concurrently.
        return await counter.Add(code, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Откача формата само ако още е закачена тя, а не по-късно закачена друга.
    /// </summary>
    private sealed class Detach : IDisposable
    {
        public Detach(PhoneScans scans, Counter counter)
        {
            _scans = scans;
            _counter = counter;
        }

        private readonly PhoneScans _scans;
        private readonly Counter _counter;

        public void Dispose()
        {
            lock (_scans._gate)
            {
                // A detach after another form was attached leaves the newer form in place.
                if (ReferenceEquals(_scans._counter, _counter))
                    _scans._counter = null;
            }
        }
    }
}
