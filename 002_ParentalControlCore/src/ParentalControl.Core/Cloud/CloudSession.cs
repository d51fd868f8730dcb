namespace ParentalControl.Core.Cloud;

/// <summary>
/// Compte Drarotec en ligne du PC — porteur EXCLUSIF du mode en ligne sur ce poste.
/// Les identifiants viennent du couplage, jamais saisis : on se connecte puis on
/// renouvelle le jeton avant l'expiration, en se reconnectant si le refresh échoue.
/// </summary>
public sealed class CloudSession(ICloudApi api, CloudLink link, TimeProvider time)
{
    /// <summary>Marge avant expiration à partir de laquelle on renouvelle.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One permit serialises sign-in and refresh. Without it, concurrent callers could each sign in
    /// or reuse the same refresh token.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private CloudTokens? _tokens;

    public CloudLink Link => link;

    /// <summary>Jeton d'accès valide, connexion ou renouvellement à la demande.</summary>
    public async Task<string> AccessTokenAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_tokens is null)
            {
                _tokens = await api.SignInAsync(link.Email, link.Password, cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (_tokens.ExpiresAtUtc - time.GetUtcNow() < RefreshMargin)
            {
                // Refresh starts once fewer than 5 minutes remain. A token expiring at 12:04 is
                // refreshed by a call at 12:00 but not by one at 11:58.
                try
                {
                    _tokens = await api.RefreshAsync(_tokens.RefreshToken, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (CloudException ex) when (ex.IsUnauthorized)
                {
                    // Only an unauthorised refresh falls back to a full sign-in. Other failures
                    // propagate and leave the previous tokens in place.
                    _tokens = await api.SignInAsync(link.Email, link.Password, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            return _tokens.AccessToken;
        }
        finally
        {
            _lock.Release();
        }
    }
}
