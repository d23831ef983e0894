using System;
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace PCVault.Core.Crypto
{
    /// <summary>
    /// Argon2id-based password-to-AEK derivation. Parameters are locked: 64 MiB, 3 iterations, 4 lanes, 32-byte output.
    /// </summary>
    public static class MasterKeyDerivation
    {
        /// <summary>
        /// 65536 KiB is 64 MiB per derivation. Changing any of these values changes every key
        /// derived from the same password and salt.
        /// </summary>
        public const int MemoryCostKb = 65536; // 64 MiB
        public const int Iterations = 3;
        public const int Parallelism = 4;
        public const int KeyLength = 32;
        public const int SaltLength = 32;

        /// <summary>
        /// Fixed context salt for recovery key derivation.
        /// </summary>
        private static readonly byte[] RecoveryContextSalt = Encoding.UTF8.GetBytes("PCVault.RecoveryKey.v1");

        public static byte[] GenerateSalt()
        {
            return SecureRandom.GenerateBytes(SaltLength);
        }

        /// <summary>
        /// Derives a 32-byte AEK from a password using Argon2id.
        /// Password is normalized via Unicode NFKC and encoded as UTF-8 before derivation.
        /// </summary>
        public static byte[] DeriveKey(string password, byte[] salt)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Password must not be empty", nameof(password));
            }
            if (salt == null)
            {
                throw new ArgumentNullException(nameof(salt));
            }
            // Salts from 16 up to any length are accepted, not only SaltLength.
            if (salt.Length < 16)
            {
                throw new ArgumentException("Salt must be at least 16 bytes", nameof(salt));
            }

            // NFKC makes equivalent inputs yield the same bytes, e.g. a precomposed "é" and "e"
            // plus a combining accent.
            byte[] passwordBytes = Encoding.UTF8.GetBytes(
                password.Normalize(NormalizationForm.FormKC));

            using var argon2 = new Argon2id(passwordBytes)
            {
                Salt = salt,
                DegreeOfParallelism = Parallelism,
                Iterations = Iterations,
                MemorySize = MemoryCostKb
            };

            return argon2.GetBytes(KeyLength);
        }

        /// <summary>
        /// Derives a 32-byte key from a recovery phrase using Argon2id with the
        /// fixed recovery context salt. The phrase is normalized via Unicode NFKD
        /// before derivation.
        /// </summary>
        public static byte[] DeriveRecoveryKey(string phrase)
        {
            // Whitespace-only phrases are rejected here, while DeriveKey rejects only null or
            // empty passwords.
            if (string.IsNullOrWhiteSpace(phrase))
            {
                throw new ArgumentException("Phrase must not be empty", nameof(phrase));
            }

            // NFKD here, unlike NFKC in DeriveKey. Switching forms changes the keys for non-ASCII
            // phrases.
            string normalized = phrase.Normalize(NormalizationForm.FormKD);
            byte[] bytes = Encoding.UTF8.GetBytes(normalized);

            // Every phrase uses the same salt, so a given phrase always yields the same key
            // without any stored salt.
            using var argon2 = new Argon2id(bytes)
            {
                Salt = RecoveryContextSalt,
                DegreeOfParallelism = Parallelism,
                Iterations = Iterations,
                MemorySize = MemoryCostKb
            };

            return argon2.GetBytes(KeyLength);
        }
    }
}
