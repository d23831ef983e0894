namespace PCVault.Core.Crypto;

/// <summary>
/// Failure of a cryptographic operation: wrong key, corrupted or truncated blob, invalid phrase.
/// </summary>
public class CryptoException : Exception
{
    public CryptoException(string message) : base(message) { }

    public CryptoException(string message, Exception inner) : base(message, inner) { }
}
