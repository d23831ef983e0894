using System.Security.Cryptography;

namespace PCVault.Core.Crypto;

/// <summary>
/// BIP-39 mnemonic recovery phrases (12 words, 128-bit entropy).
/// </summary>
/// <remarks>
/// <para><b>Encoding</b></para>
/// <para>
/// Steps, per the BIP-39 specification (https://github.com/bitcoin/bips/blob/master/bip-0039.mediawiki):
/// </para>
/// <list type="number">
/// <item><description>Generate 128 bits of entropy from a CSPRNG.</description></item>
/// <item><description>Compute <c>SHA-256(entropy)</c> and take the top 4 bits as a checksum.</description></item>
/// <item><description>Append the checksum to the entropy, yielding 132 bits in total.</description></item>
/// <item><description>Split the 132-bit string into 12 × 11-bit values; each value is an index into the wordlist.</description></item>
/// </list>
/// <para>
/// Any wordlist of exactly 2048 entries works. PCVault defaults to French — see
/// <see cref="Bip39FrenchWordList"/>.
/// </para>
/// <para><b>Integrity</b></para>
/// <para>
/// The 4-bit checksum exists to catch transcription errors by the user. It is not a
/// guard against malicious phrases: any 12-word sequence that satisfies the checksum
/// decodes to <i>some</i> valid 128-bit entropy.
/// </para>
/// </remarks>
public static partial class Bip39
{
    
    /// <summary>Number of words in a generated phrase.</summary>
    public const int WordCount = 12;
    
    /// <summary>
    /// Number of entropy bits encoded by a phrase.
    /// </summary>
    public const int EntropyBits = 128;

    /// <summary>
    /// Number of entropy bytes backing the phrase.
    /// </summary>
    public const int EntropyBytes = 16;
    
    /// <summary>Number of checksum bits appended to the entropy.
    /// </summary>
    public const int ChecksumBits = 4;

    /// <summary>
    /// Number of bits stored across all words:
    /// <see cref="EntropyBits"/> + <see cref="ChecksumBits"/> = 132.
    /// </summary>
    public const int TotalBits = 132;

    /// <summary>
    /// Number of bits encoded by a single word:
    /// <see cref="TotalBits"/> / <see cref="WordCount"/> = 11.
    /// </summary>
    public const int BitsPerWord = 11;
    
    
    /// <summary>
    /// Generates a fresh BIP-39 recovery phrase from CSPRNG-sourced entropy.
    /// </summary>
    /// <param name="wordList">
    /// Wordlist to sample from.
    /// When <c>null</c>, defaults to the French BIP-39 wordlist
    /// (<see cref="Bip39FrenchWordList"/>).
    /// </param>
    /// <returns>
    /// A 12-word space-separated phrase.
    /// </returns>
    public static string GeneratePhrase(string[]? wordList = null)
    {
        // Entropy buffer is scrubbed in a finally block so the secret does not linger on
        // the heap after the phrase has been encoded.
        byte[] entropy = SecureRandom.GenerateBytes(EntropyBytes);
        try
        {
            return EntropyToPhrase(entropy, wordList);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(entropy);
        }
    }
    
    /// <summary>
    /// Encodes 16 bytes of entropy as a 12-word BIP-39 phrase.
    /// </summary>
    /// <param name="entropy">Exactly <see cref="EntropyBytes"/> bytes. Not zeroed by this method.</param>
    /// <param name="wordList">
    /// Wordlist to sample from; <c>null</c> selects the French BIP-39 wordlist.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="entropy"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="entropy"/> is not <see cref="EntropyBytes"/> bytes long.
    /// </exception>
    public static string EntropyToPhrase(byte[] entropy, string[]? wordList = null)
    {
        if (entropy == null)
            throw new ArgumentNullException(nameof(entropy));
        if (entropy.Length != EntropyBytes)
            throw new ArgumentException($"Entropy must be {EntropyBytes} bytes", nameof(entropy));

        if (wordList == null)
            wordList = Bip39FrenchWordList.Words;
        // This also applies to a caller-supplied list and runs before any index lookup.
        ValidateWordList(wordList);

        // Compute the 4-bit checksum: top nibble of SHA256(entropy), then mask off the
        // low 4 bits so that only the top 4 bits of the byte carry checksum data.
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(entropy, hash);
        // If hash[0] is 0xA7, the checksum is 0xA0, which contributes the bits 1, 0, 1, 0.
        byte checksum = (byte)(hash[0] & 0xF0);

        // Expand the 132-bit entropy+checksum string into a bit array (MSB first).
        bool[] bits = new bool[TotalBits];

        for (int i = 0; i < EntropyBits; i++)
            bits[i] = ((entropy[i / 8] >> (7 - i % 8)) & 1) == 1;

        for (int i = 0; i < ChecksumBits; i++)
            bits[EntropyBits + i] = ((checksum >> (7 - i)) & 1) == 1;

        // Chunk into 12 × 11-bit values and use each as a wordlist index.
        string[] words = new string[WordCount];
        // 12 × 11 = 132 bits, so the words consume exactly the entropy and checksum with nothing
        // left over.
        for (int w = 0; w < WordCount; w++)
        {
            int value = 0;
            for (int b = 0; b < BitsPerWord; b++)
                value = (value << 1) | (bits[w * BitsPerWord + b] ? 1 : 0);
            // Each value has 11 bits, so it ranges from 0 to 2047. The exact 2048-entry check in
            // ValidateWordList keeps every index in range.
            words[w] = wordList[value];
        }

        return string.Join(" ", words);
    }
    


    /// <summary>
    /// Returns <c>true</c> if <paramref name="phrase"/> decodes through
    /// <see cref="PhraseToEntropy"/> using <paramref name="wordList"/> as the lookup.
    /// A <see cref="CryptoException"/> from <see cref="PhraseToEntropy"/> is swallowed and
    /// reported as <c>false</c>.
    /// </summary>
    public static bool IsValid(string phrase, string[]? wordList = null)
    {
        try
        {
            byte[] e = PhraseToEntropy(phrase, wordList);
            // Only the yes/no answer is returned, so the decoded entropy is scrubbed straight
            // away.
            CryptographicOperations.ZeroMemory(e);
            return true;
        }
        catch (CryptoException)
        {
            // Only CryptoException maps to false. Any other exception from PhraseToEntropy still
            // reaches the caller.
            return false;
        }
    }

    /// <summary>
    /// Guards the wordlist contract: <see cref="EntropyToPhrase"/> relies on an exact
    /// 2048-word list so that each word encodes 11 bits.
    /// </summary>
    static void ValidateWordList(string[] wordList)
    {
        if (wordList == null)
            throw new ArgumentNullException(nameof(wordList));
        if (wordList.Length != 2048)
            throw new ArgumentException(
                $"Wordlist must contain exactly 2048 words, found {wordList.Length}",
                nameof(wordList));
    }
}
