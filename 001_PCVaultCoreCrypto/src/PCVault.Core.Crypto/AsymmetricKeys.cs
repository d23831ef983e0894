/*
 * Creates RSA key pairs, encrypts a DER private key under a 32-byte key-encryption key via
 * FileEncryption, and wraps a 32-byte file key for a recipient's public key with RSA-OAEP-SHA256.
 * Wrapping puts a fixed prefix in front of the RSA ciphertext. Unwrapping checks and strips that
 * prefix, decrypts, and rejects any result that is not 32 bytes. RSA decryption failures become
 * CryptoException.
 */
using System.Security.Cryptography;

namespace PCVault.Core.Crypto;

public static class AsymmetricKeys
{

    public const int KeySizeBits = 3072;
    /// <summary>
    /// One length serves both the file key and the key-encryption key, so all three key checks
    /// below compare against it.
    /// </summary>
    const int FekLength = 32;

    static readonly RSAEncryptionPadding Padding = RSAEncryptionPadding.OaepSHA256;
    /// <summary>
    /// Fixed prefix written ahead of every wrapped file key; UnwrapFekWithPrivateKey rejects any
    /// blob that does not begin with these exact bytes.
    /// </summary>
    static readonly byte[] DomainSeparation = "PCVault.ShareWrap.v1"u8.ToArray();
    


    public static (byte[] PublicKeyDer, byte[] PrivateKeyDer) GenerateKeyPair()
    {
        using RSA rsa = RSA.Create(KeySizeBits);
        // The two exports use the formats the wrap methods import: SubjectPublicKeyInfo DER for
        // WrapFekForPublicKey and PKCS#8 DER for UnwrapFekWithPrivateKey.
        byte[] pub = rsa.ExportSubjectPublicKeyInfo();
        byte[] priv = rsa.ExportPkcs8PrivateKey();
        return (pub, priv);
    }

    public static byte[] ProtectPrivateKey(
        ReadOnlySpan<byte> privateKeyDer,
        ReadOnlySpan<byte> kek)
    {
        if (kek.Length != FekLength)
            throw new ArgumentException($"KEK must be {FekLength} bytes", nameof(kek));
        return FileEncryption.Encrypt(privateKeyDer, kek);
    }

    public static byte[] RecoverPrivateKey(
        ReadOnlySpan<byte> protectedBlob,
        ReadOnlySpan<byte> kek)
    {
        if (kek.Length != FekLength)
            throw new ArgumentException($"KEK must be {FekLength} bytes", nameof(kek));
        return FileEncryption.Decrypt(protectedBlob, kek);
    }

    public static byte[] WrapFekForPublicKey(
        ReadOnlySpan<byte> fek,
        ReadOnlySpan<byte> publicKeyDer
    )
    {
        if (fek.Length != FekLength)
            throw new ArgumentException($"FEK must be {FekLength} bytes", nameof(fek));

        using RSA rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(publicKeyDer, out _);

        // The ciphertext is as long as the key modulus, so a 3072-bit key from GenerateKeyPair
        // gives 384 bytes after the prefix.
        byte[] wrapped = rsa.Encrypt(fek.ToArray(), Padding);

        return Prepend(DomainSeparation, wrapped);
    }

    public static byte[] UnwrapFekWithPrivateKey(
        ReadOnlySpan<byte> wrapped,
        ReadOnlySpan<byte> privateKeyDer)
    {
        byte[] actual = StripDomainSeparation(wrapped);

        using RSA rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(privateKeyDer, out _);

        byte[] fek;
        try
        {
            fek = rsa.Decrypt(actual, Padding);
        }
        catch (CryptographicException ex)
        {
            throw new CryptoException(
                "Share unwrap failed - wrong key or corrupted blob",
                ex
            );
        }

        if (fek.Length != FekLength)
        {
            // Zeroing first keeps a decrypted value of unexpected size from lingering in memory
            // after the throw.
            CryptographicOperations.ZeroMemory(fek);
            throw new CryptoException($"Unwrapped FEK has wrong length: {fek.Length}");
        }

        return fek;
    }

    static byte[] Prepend(byte[] prefix, byte[] data)
    {
        byte[] r = new byte[prefix.Length + data.Length];
        Buffer.BlockCopy(prefix, 0, r, 0, prefix.Length);
        Buffer.BlockCopy(data, 0, r, prefix.Length, data.Length);
        return r;
    }
    static byte[] StripDomainSeparation(ReadOnlySpan<byte> data)
    {
        // Input shorter than the prefix is rejected before indexing. Otherwise each prefix byte is
        // compared in turn, and a copy of the bytes after the prefix is returned.
        if (data.Length < DomainSeparation.Length)
            throw new CryptoException("Wrapped share blob too short");
        for (int i = 0; i < DomainSeparation.Length; i++)
        {
            if (data[i] != DomainSeparation[i])
                throw new CryptoException("Invalid share wrap domain separation prefix");
        }
        return data[DomainSeparation.Length..].ToArray();
    }
    
}
