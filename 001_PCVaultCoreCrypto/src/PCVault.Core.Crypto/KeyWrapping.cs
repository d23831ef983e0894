/*
 * Wraps a 32-byte file key under a 32-byte key-encryption key by encrypting it with FileEncryption
 * and putting a fixed marker in front of the ciphertext; Unwrap reverses this. Unwrap checks and
 * removes the marker before decrypting, so a blob in another format fails early with
 * CryptoException instead of reaching decryption.
 */
using System;
using System.Security.Cryptography;

namespace PCVault.Core.Crypto
{
    public static class KeyWrapping
    {
        public const int KeyLength = 32;

        /// <summary>
        /// UTF-8 bytes of a fixed tag. Its length of 18 bytes sets the offset where the ciphertext
        /// starts in every wrapped blob.
        /// </summary>
        private static readonly byte[] DomainSeparation = "PCVault.KeyWrap.v1"u8.ToArray();

        public static byte[] Wrap(ReadOnlySpan<byte> fek, ReadOnlySpan<byte> kek)
        {
            if (fek.Length != KeyLength)
            {
                throw new ArgumentException($"FEK must be {KeyLength} bytes", nameof(fek));
            }
            if (kek.Length != KeyLength)
            {
                throw new ArgumentException($"KEK must be {KeyLength} bytes", nameof(kek));
            }

            byte[] wrapped = FileEncryption.Encrypt(fek, kek);
            return PrependDomainSeparation(wrapped);
        }

        public static byte[] Unwrap(ReadOnlySpan<byte> wrapped, ReadOnlySpan<byte> kek)
        {
            if (kek.Length != KeyLength)
            {
                throw new ArgumentException($"KEK must be {KeyLength} bytes", nameof(kek));
            }

            byte[] inner = StripDomainSeparation(wrapped);
            byte[] fek = FileEncryption.Decrypt(inner, kek);

            // Keeps the 32-byte result contract for callers. A wrong-sized result is zeroed before
            // the throw, so its bytes do not remain in the discarded array.
            if (fek.Length != KeyLength)
            {
                CryptographicOperations.ZeroMemory(fek);
                throw new CryptoException($"Unwrapped FEK has wrong length: {fek.Length}");
            }

            return fek;
        }

        private static byte[] PrependDomainSeparation(byte[] data)
        {
            byte[] result = new byte[DomainSeparation.Length + data.Length];
            Buffer.BlockCopy(DomainSeparation, 0, result, 0, DomainSeparation.Length);
            Buffer.BlockCopy(data, 0, result, DomainSeparation.Length, data.Length);
            return result;
        }

        private static byte[] StripDomainSeparation(ReadOnlySpan<byte> data)
        {
            // A blob exactly as long as the prefix passes this check and leaves an empty array for
            // Decrypt.
            if (data.Length < DomainSeparation.Length)
            {
                throw new CryptoException("Wrapped blob too short");
            }

            for (int i = 0; i < DomainSeparation.Length; i++)
            {
                if (data[i] != DomainSeparation[i])
                {
                    throw new CryptoException("Invalid wrap domain separation prefix");
                }
            }

            return data[DomainSeparation.Length..].ToArray();
        }
    }
}
