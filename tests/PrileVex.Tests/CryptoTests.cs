using System.Text;
using PCVault.Core.Crypto;

namespace PrileVex.Tests;

public class CryptoTests
{
    [Fact]
    public void Bip39_UnePhraseGenereeEstValideEtRedonneSonEntropie()
    {
        byte[] entropie = SecureRandom.GenerateBytes(Bip39.EntropyBytes);
        string phrase = Bip39.EntropyToPhrase(entropie);

        Assert.Equal(12, phrase.Split(' ').Length);
        Assert.True(Bip39.IsValid(Bip39.GeneratePhrase()));
        Assert.Equal(entropie, Bip39.PhraseToEntropy(phrase));
        // Saisie avec accents composes (NFC) : meme entropie.
        Assert.Equal(entropie, Bip39.PhraseToEntropy("  " + phrase.Normalize(NormalizationForm.FormC).Replace(" ", "  \n") + " "));
    }

    [Fact]
    public void Bip39_RefuseMotChangeMotInconnuEtMauvaisNombre()
    {
        string[] mots = Bip39.EntropyToPhrase(new byte[16]).Split(' ');
        string[] liste = Bip39FrenchWordList.Words;

        // Le dernier mot porte la somme de controle : un autre mot de la liste la casse (sauf 1 sur 16).
        int refus = 0;
        for (int i = 0; i < 16; i++)
        {
            mots[11] = liste[i * 100];
            if (!Bip39.IsValid(string.Join(" ", mots))) refus++;
        }
        Assert.True(refus >= 14);

        mots[0] = "bitcoin";
        Assert.Throws<CryptoException>(() => Bip39.PhraseToEntropy(string.Join(" ", mots)));
        Assert.Throws<CryptoException>(() => Bip39.PhraseToEntropy(string.Join(" ", mots.Skip(1))));
    }

    [Fact]
    public void FileEncryptionEtKeyWrapping_AllerRetourMauvaiseCleEtOctetModifie()
    {
        byte[] cle = SecureRandom.GenerateBytes(32), autre = SecureRandom.GenerateBytes(32);
        byte[] donnees = Encoding.UTF8.GetBytes("contenu du fichier");

        byte[] chiffre = FileEncryption.Encrypt(donnees, cle);
        Assert.Equal(12 + donnees.Length + 16, chiffre.Length);
        Assert.Equal(donnees, FileEncryption.Decrypt(chiffre, cle));
        Assert.Throws<CryptoException>(() => FileEncryption.Decrypt(chiffre, autre));
        chiffre[20] ^= 1;
        Assert.Throws<CryptoException>(() => FileEncryption.Decrypt(chiffre, cle));
        Assert.Throws<CryptoException>(() => FileEncryption.Decrypt(new byte[27], cle));

        byte[] fek = SecureRandom.GenerateBytes(32);
        byte[] enveloppe = KeyWrapping.Wrap(fek, cle);
        Assert.Equal(fek, KeyWrapping.Unwrap(enveloppe, cle));
        Assert.Throws<CryptoException>(() => KeyWrapping.Unwrap(enveloppe, autre));
        enveloppe[^1] ^= 1;
        Assert.Throws<CryptoException>(() => KeyWrapping.Unwrap(enveloppe, cle));
    }

    [Fact]
    public void AsymmetricKeys_FekPartageEtClePriveeProtegee()
    {
        var (publique, privee) = AsymmetricKeys.GenerateKeyPair();
        var (_, autrePrivee) = AsymmetricKeys.GenerateKeyPair();
        byte[] fek = SecureRandom.GenerateBytes(32);

        byte[] enveloppe = AsymmetricKeys.WrapFekForPublicKey(fek, publique);
        Assert.Equal(fek, AsymmetricKeys.UnwrapFekWithPrivateKey(enveloppe, privee));
        Assert.Throws<CryptoException>(() => AsymmetricKeys.UnwrapFekWithPrivateKey(enveloppe, autrePrivee));

        byte[] protegee = AsymmetricKeys.ProtectPrivateKey(privee, fek);
        Assert.Equal(privee, AsymmetricKeys.RecoverPrivateKey(protegee, fek));
        Assert.Throws<CryptoException>(() => AsymmetricKeys.RecoverPrivateKey(protegee, SecureRandom.GenerateBytes(32)));
    }

    [Fact]
    public void MasterKeyDerivation_MemeSelMemeCleAutreSelAutreCleNfkc()
    {
        byte[] sel = MasterKeyDerivation.GenerateSalt();
        byte[] cle = MasterKeyDerivation.DeriveKey("Caf\u00e9", sel);

        Assert.Equal(32, cle.Length);
        Assert.Equal(cle, MasterKeyDerivation.DeriveKey("Cafe\u0301", sel));
        Assert.NotEqual(cle, MasterKeyDerivation.DeriveKey("Caf\u00e9", MasterKeyDerivation.GenerateSalt()));
    }
}
