using System.Text.Json;

namespace ZalmeVex.Stratus;

/// <summary>
/// Turns what the telemetry heartbeat's answer carries into a notice the screen
/// can show. With nothing listening to <see cref="Rang"/>, a ring is simply not
/// shown, rather than failing or queueing up.
///
/// The answer is read loosely: only a JSON object carrying a non-empty
/// "action" string is acted on, so anything a heartbeat might carry without
/// this field is not mistaken for a ring.
/// </summary>
public sealed class RemoteSupportBell
{
    /// <summary>Raised, once per ring, on whatever thread the caller runs the heartbeat on.</summary>
    public event Action<RemoteSupportRing>? Rang;

    /// <summary>
    /// Deliberately never throws on malformed JSON: such an answer is simply not
    /// a ring, with nothing reported and nothing raised.
    /// </summary>
    public void Ring(string json)
    {
        // Deserialize can also return null, for a JSON "null", which is caught below.
        RemoteSupportRing? parsed;
        try { parsed = JsonSerializer.Deserialize<RemoteSupportRing>(json); }
        catch (JsonException) { return; }

        // A ring needs a non-empty action; an object without one is ignored.
        if (parsed is null || string.IsNullOrEmpty(parsed.Action)) return;

        Rang?.Invoke(parsed);
    }
}
