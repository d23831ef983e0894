namespace PrileVex.App.Models;

/// <summary>
/// Session active pour un utilisateur connecte. Le FEK est conserve ici
/// pour les operations de chiffrement/dechiffrement.
/// </summary>
public record Session(string Email, string AccessToken, byte[] Fek)
{
    /// <summary>
    /// Empty, not null, when unset. It can be assigned only during initialisation.
    /// </summary>
    public string RefreshToken { get; init; } = "";
}
