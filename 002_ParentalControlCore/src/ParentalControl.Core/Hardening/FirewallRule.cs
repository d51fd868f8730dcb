namespace ParentalControl.Core.Hardening;

/// <summary>
/// Règle de pare-feu exprimée dans un vocabulaire indépendant de Win32, ce qui garde le moteur
/// testable.
/// </summary>
/// <param name="Name">Identifiant stable de la règle.</param>
/// <param name="Scope">Sens du trafic.</param>
/// <param name="Protocols">Protocoles IP désignés (1 ICMP, 6 TCP, 17 UDP).</param>
/// <param name="RemotePorts">Ports distants désignés.</param>
/// <param name="RemoteAddresses">Adresses IP distantes désignées (texte lisible).</param>
/// <param name="ExceptLoopback">Vrai pour que les programmes locaux ne soient pas affectés.</param>
public sealed record FirewallRule(
    string Name,
    FirewallScope Scope,
    IReadOnlyList<byte> Protocols,
    IReadOnlyList<ushort> RemotePorts,
    IReadOnlyList<string> RemoteAddresses,
    bool ExceptLoopback);

/// <summary>
/// Ensemble de règles de pare-feu pour un enfant, plus l'empreinte à partir de laquelle le reste
/// de l'application décide si les règles doivent être réécrites.
/// </summary>
/// <param name="Fingerprint">Empreinte des règles, comparable à celle déjà écrite.</param>
public sealed record FirewallRuleSet(
    string? ChildSid,
    IReadOnlyList<FirewallRule> Rules,
    string Fingerprint)
{
    /// <summary>
    /// The empty set has no child SID and no rules. Its fixed fingerprint compares like any other.
    /// A computed fingerprint equal to "vide" would be taken for the empty set.
    /// </summary>
    public static FirewallRuleSet Empty { get; } = new(null, [], "vide");
}
