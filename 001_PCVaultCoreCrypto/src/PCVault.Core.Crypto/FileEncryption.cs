using System.Security.Cryptography;

namespace PCVault.Core.Crypto;

/// <summary>
/// AES-256-GCM. Output layout: nonce (12) | ciphertext | tag (16).
/// </summary>
public static class FileEncryption
{
    public const int KeyLength = 32;
    public const int NonceLength = 12;
    public const int TagLength = 16;

    public static byte[] Encrypt(ReadOnlySpan<byte> data, ReadOnlySpan<byte> key)
    {
        if (key.Length != KeyLength)
            throw new ArgumentException($"Key must be {KeyLength} bytes", nameof(key));

        byte[] result = new byte[NonceLength + data.Length + TagLength];
        Span<byte> nonce = result.AsSpan(0, NonceLength);
        SecureRandom.FillBytes(nonce);

        using var aes = new AesGcm(key, TagLength);
        aes.Encrypt(nonce, data, result.AsSpan(NonceLength, data.Length), result.AsSpan(NonceLength + data.Length));
        return result;
    }

    public static byte[] Decrypt(ReadOnlySpan<byte> blob, ReadOnlySpan<byte> key)
    {
        if (key.Length != KeyLength)
            throw new ArgumentException($"Key must be {KeyLength} bytes", nameof(key));
        if (blob.Length < NonceLength + TagLength)
            throw new CryptoException("Encrypted blob too short");

        int length = blob.Length - NonceLength - TagLength;
        byte[] plain = new byte[length];
        using var aes = new AesGcm(key, TagLength);
        try
        {
            aes.Decrypt(blob[..NonceLength], blob.Slice(NonceLength, length), blob[(NonceLength + length)..], plain);
        }
        catch (CryptographicException ex)
        {
            throw new CryptoException("Decryption failed - wrong key or corrupted blob", ex);
        }
        return plain;
    }
}
