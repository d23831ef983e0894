namespace PCVault.Core.Crypto;

/// <summary>
/// The 2048-word French BIP-39 wordlist, taken from NBitcoin (words in Unicode NFKD form).
/// </summary>
public static class Bip39FrenchWordList
{
    public static string[] Words { get; } =
        Enumerable.Range(0, 2048).Select(NBitcoin.Wordlist.French.GetWordAtIndex).ToArray();
}
