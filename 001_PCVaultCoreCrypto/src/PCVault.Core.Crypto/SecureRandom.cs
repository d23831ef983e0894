/*
 * Produces random bytes from the platform's cryptographic generator, either as a new array of
 * positive length or by filling a caller-supplied span in place.
 */
using System;
using System.Security.Cryptography;

namespace PCVault.Core.Crypto
{
    public static class SecureRandom
    {
        public static byte[] GenerateBytes(int length)
        {
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be positive");
            }

            byte[] bytes = new byte[length];
            RandomNumberGenerator.Fill(bytes);
            return bytes;
        }

        public static void FillBytes(Span<byte> buffer)
        {
            RandomNumberGenerator.Fill(buffer);
        }
    }
}
