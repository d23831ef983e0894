using System.Security.Cryptography;
using System.Text;

namespace PCVault.Core.Crypto;

public static partial class Bip39
{
    /// <summary>
    /// Decodes a 12-word phrase back to its 16 bytes of entropy, the reverse of
    /// <see cref="EntropyToPhrase"/>. Words are compared in Unicode NFKD form.
    /// </summary>
    /// <exception cref="CryptoException">
    /// Wrong word count, a word outside the list, or a checksum mismatch.
    /// </exception>
    public static byte[] PhraseToEntropy(string phrase, string[]? wordList = null)
    {
        if (wordList == null)
            wordList = Bip39FrenchWordList.Words;
        ValidateWordList(wordList);

        string[] words = (phrase ?? "").Normalize(NormalizationForm.FormKD)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != WordCount)
            throw new CryptoException($"Phrase must contain {WordCount} words, found {words.Length}");

        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < wordList.Length; i++)
            index[wordList[i].Normalize(NormalizationForm.FormKD)] = i;

        bool[] bits = new bool[TotalBits];
        for (int w = 0; w < WordCount; w++)
        {
            if (!index.TryGetValue(words[w], out int value))
                throw new CryptoException($"Word {w + 1} is not in the wordlist");
            for (int b = 0; b < BitsPerWord; b++)
                bits[w * BitsPerWord + b] = ((value >> (BitsPerWord - 1 - b)) & 1) == 1;
        }

        byte[] entropy = new byte[EntropyBytes];
        for (int i = 0; i < EntropyBits; i++)
            if (bits[i])
                entropy[i / 8] |= (byte)(1 << (7 - i % 8));

        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(entropy, hash);
        for (int i = 0; i < ChecksumBits; i++)
        {
            if (bits[EntropyBits + i] != (((hash[0] >> (7 - i)) & 1) == 1))
            {
                CryptographicOperations.ZeroMemory(entropy);
                throw new CryptoException("Phrase checksum mismatch");
            }
        }
        return entropy;
    }
}
