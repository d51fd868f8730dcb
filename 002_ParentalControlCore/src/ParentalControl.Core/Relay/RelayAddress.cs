namespace ParentalControl.Core.Relay;

/// <summary>
/// Normalisation et validation des adresses du serveur relais (<c>https://relais.example.ddns.net</c>).
/// On ramène l'adresse saisie à une forme canonique ici pour ne pas dupliquer la logique.
/// </summary>
public static class RelayAddress
{
    /// <summary>
    /// Valide et normalise une adresse saisie. Exige un schéma <c>https</c> (<c>http</c> n'est
    /// toléré que vers la boucle locale, si autorisé), pas d'identifiants dans l'URL, ni
    /// paramètres ni fragment.
    /// </summary>
    /// <returns>L'adresse canonique (sans slash final), ou null si invalide.</returns>
    public static Uri? TryParseBase(string? text, bool allowInsecureLoopback, out string? error)
    {
        error = null;
        // Trimming lets pasted addresses with surrounding spaces parse. Relative or host-less
        // input is rejected.
        if (!Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            error = "Adresse invalide. Exemple attendu : https://relais.exemple.ddns.net";
            return null;
        }

        // Uri.IsLoopback covers localhost. The IPAddress check also matches literal loopback
        // addresses.
        var isLoopback = uri.IsLoopback || (System.Net.IPAddress.TryParse(uri.Host, out var ip) && System.Net.IPAddress.IsLoopback(ip));
        var isSecure = uri.Scheme == Uri.UriSchemeHttps
            || (allowInsecureLoopback && uri.Scheme == Uri.UriSchemeHttp && isLoopback);
        if (!isSecure)
        {
            error = "L'adresse doit commencer par https:// (connexion chiffrée obligatoire).";
            return null;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            error = "L'adresse ne doit contenir ni identifiant, ni paramètres : seulement https://nom-du-serveur";
            return null;
        }

        // Garde un éventuel chemin (au cas où le proxy sert le relais sous un sous-dossier), sans
        // le slash final.
        return new UriBuilder(uri.Scheme, uri.Host, uri.Port, uri.AbsolutePath.TrimEnd('/')).Uri;
    }

    /// <summary>
    /// Construit l'adresse du WebSocket du PC à partir de l'adresse de base (https → wss).
    /// </summary>
    public static Uri ToPcWebSocket(Uri baseAddress)
    {
        // Plain http only passes TryParseBase for loopback, and it maps to ws.
        var scheme = baseAddress.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        var builder = new UriBuilder(baseAddress)
        {
            Scheme = scheme,
            Path = baseAddress.AbsolutePath.TrimEnd('/') + RelayProtocol.PcWebSocketPath,
        };
        return builder.Uri;
    }
}
