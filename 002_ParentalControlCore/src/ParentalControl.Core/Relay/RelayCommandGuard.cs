/*
 * Screens each command from the relay server before it is acted on: every public Check overload
 * reduces its payload to an id, an issue time, an expiry and a content flag, and the private Check
 * tests them in a fixed order: content and lifetime, then issue time too far ahead, then expiry,
 * then replay, then capacity. Accepted ids are remembered until their expiry plus the clock-skew
 * tolerance, and each call first purges entries past that point.
 */
namespace ParentalControl.Core.Relay;

/// <summary>
/// Contrôle des commandes reçues du serveur relais : contenu valide, durée de vie bornée,
/// dérive d'horloge tolérée et protection anti-rejeu par identifiant de commande.
/// </summary>
public sealed class RelayCommandGuard
{
    private const int MaxRemembered = 1000;

    private readonly TimeProvider _time;
    private readonly Dictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);

    public RelayCommandGuard(TimeProvider time) => _time = time;

    /// <summary>
    /// A refusal (Accepted false) passes the content test whatever Minutes holds; an acceptance
    /// needs 1 to MaxGrantMinutes.
    /// </summary>
    public CommandVerdict Check(TimeDecisionPayload command) =>
        Check(
            command.CommandId,
            command.IssuedAtUtc,
            command.ExpiresAtUtc,
            !command.Accepted || command.Minutes is >= 1 and <= RelayProtocol.MaxGrantMinutes);

    /// <summary>
    /// Adjustments may be negative: -30 passes, while 0 and 241 fail.
    /// </summary>
    public CommandVerdict Check(TimeAdjustmentPayload command) =>
        Check(
            command.CommandId,
            command.IssuedAtUtc,
            command.ExpiresAtUtc,
            command.Minutes != 0 && Math.Abs(command.Minutes) <= RelayProtocol.MaxGrantMinutes);

    public CommandVerdict Check(LockPayload command) =>
        Check(command.CommandId, command.IssuedAtUtc, command.ExpiresAtUtc, contentIsValid: true);

    private CommandVerdict Check(string commandId, DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc, bool contentIsValid)
    {
        var now = _time.GetUtcNow();
        // Purging before the capacity test frees room that expired entries would otherwise hold.
        Forget(now);

        if (!contentIsValid
            || string.IsNullOrWhiteSpace(commandId)
            || commandId.Length > 100
            || expiresAtUtc <= issuedAtUtc
            || expiresAtUtc - issuedAtUtc > RelayProtocol.CommandLifetime)
        {
            return CommandVerdict.Invalid;
        }

        // With now at 12:00, an issue time of 12:04 still passes, but 12:06 returns FromFuture.
        if (issuedAtUtc > now + RelayProtocol.MaxClockSkew)
        {
            return CommandVerdict.FromFuture;
        }

        // An expiry of 12:00 is still accepted at 12:04, because the tolerance is added.
        if (expiresAtUtc + RelayProtocol.MaxClockSkew < now)
        {
            return CommandVerdict.Expired;
        }

        // Replay is tested after expiry, so an old id sent again gets Expired rather than
        // Replayed.
        if (_seen.ContainsKey(commandId))
        {
            return CommandVerdict.Replayed;
        }

        // Mémoire pleine : on refuse plutôt que d'oublier une commande encore valide.
        if (_seen.Count >= MaxRemembered)
        {
            return CommandVerdict.Invalid;
        }

        // The stored instant matches the Expired test above, so once Forget drops an id, that
        // command would be refused as expired anyway.
        _seen[commandId] = expiresAtUtc + RelayProtocol.MaxClockSkew;
        return CommandVerdict.Accepted;
    }

    /// <summary>Oublie les commandes dont la fenêtre de rejeu est passée.</summary>
    private void Forget(DateTimeOffset now)
    {
        foreach (var commandId in _seen.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList())
        {
            _seen.Remove(commandId);
        }
    }
}
