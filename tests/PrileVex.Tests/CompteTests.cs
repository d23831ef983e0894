using PrileVex.App.Resources;
using PrileVex.App.Services;

namespace PrileVex.Tests;

/// <summary>Comptes, coffre, recuperation et PC : RenveraEngine contre le serveur de substitution.</summary>
public class CompteTests
{
    [Fact]
    public async Task Inscription_PuisCreationDuCoffre_PuisConnexionAvecLeMemeFek()
    {
        await using var banc = await Banc.DemarrerAsync();
        await banc.InscrireAsync("alice@test.fr", "motdepasse1");
        var moteur = new RenveraEngine();

        var premiere = await moteur.LoginAsync("alice@test.fr", "motdepasse1");
        Assert.Equal(LoginOutcome.NeedsVault, premiere.Outcome);
        Assert.False(string.IsNullOrEmpty(premiere.Token));

        var creation = await moteur.CreateVaultAsync("alice@test.fr", "motdepasse1", premiere.Token, moteur.GenerateRecoveryPhrase());
        Assert.True(creation.Success, creation.ErrorMessage);
        Assert.Equal(32, creation.Session.Fek.Length);
        Assert.False(string.IsNullOrEmpty(creation.Session.RefreshToken));

        var seconde = await moteur.LoginAsync("alice@test.fr", "motdepasse1");
        Assert.Equal(LoginOutcome.Ok, seconde.Outcome);
        Assert.Equal(creation.Session.Fek, seconde.Session.Fek);
        Assert.False(string.IsNullOrEmpty(seconde.Session.RefreshToken));
    }

    [Fact]
    public async Task Connexion_MauvaisMotDePasseEmailInconnuEtServeurMuet()
    {
        await using var banc = await Banc.DemarrerAsync();
        await banc.CompteAvecCoffreAsync();
        var moteur = new RenveraEngine();

        var mauvais = await moteur.LoginAsync("alice@test.fr", "pas-le-bon");
        Assert.Equal(LoginOutcome.Error, mauvais.Outcome);
        Assert.Equal(Strings.SrvLoginIdentifiantsIncorrects, mauvais.ErrorMessage);
        Assert.Equal(Strings.SrvLoginIdentifiantsIncorrects, (await moteur.LoginAsync("bob@test.fr", "motdepasse1")).ErrorMessage);

        // Mot de passe du compte change sans le coffre : le coffre ne s'ouvre pas.
        banc.Etat.Comptes["alice@test.fr"].MotDePasse = "autre-mdp";
        Assert.Equal(Strings.SrvLoginMdpCoffreIncorrect, (await moteur.LoginAsync("alice@test.fr", "autre-mdp")).ErrorMessage);

        Environment.SetEnvironmentVariable("PRILEVEX_SERVEUR", "http://127.0.0.1:9");
        var muet = await new RenveraEngine().LoginAsync("alice@test.fr", "motdepasse1");
        Assert.Equal(LoginOutcome.Error, muet.Outcome);
        Assert.StartsWith(Strings.SrvJoindreServeur.Split('{')[0], muet.ErrorMessage);
    }

    [Fact]
    public async Task Recuperation_CodeEtPhraseVerifies_NouveauMotDePasse()
    {
        await using var banc = await Banc.DemarrerAsync();
        await banc.InscrireAsync("alice@test.fr", "motdepasse1");
        var moteur = new RenveraEngine();
        string phrase = moteur.GenerateRecoveryPhrase();
        var connexion = await moteur.LoginAsync("alice@test.fr", "motdepasse1");
        var creation = await moteur.CreateVaultAsync("alice@test.fr", "motdepasse1", connexion.Token, phrase);

        Assert.True((await moteur.SendRecoveryCodeAsync("alice@test.fr")).Success);
        string code = banc.Etat.CodesRecuperation["alice@test.fr"];
        string faux = code == "000000" ? "000001" : "000000";
        Assert.Equal(Strings.SrvRecoveryCodeIncorrect, (await moteur.RecoverAsync("alice@test.fr", faux, phrase, "nouveau-mdp")).ErrorMessage);
        string autrePhrase = moteur.GenerateRecoveryPhrase();
        Assert.Equal(Strings.SrvRecoveryPhraseIncorrecte, (await moteur.RecoverAsync("alice@test.fr", code, autrePhrase, "nouveau-mdp")).ErrorMessage);
        Assert.Equal(Strings.SrvRecoveryPhraseIncorrecte, (await moteur.RecoverAsync("alice@test.fr", code, "un deux trois", "nouveau-mdp")).ErrorMessage);

        // Le code a ete consomme par la tentative avec la mauvaise phrase.
        await moteur.SendRecoveryCodeAsync("alice@test.fr");
        code = banc.Etat.CodesRecuperation["alice@test.fr"];
        var reussie = await moteur.RecoverAsync("alice@test.fr", code, " " + phrase.Replace(" ", "\n  "), "nouveau-mdp");
        Assert.True(reussie.Success, reussie.ErrorMessage);
        Assert.Equal(creation.Session.Fek, reussie.Session.Fek);

        Assert.Equal(creation.Session.Fek, (await moteur.LoginAsync("alice@test.fr", "nouveau-mdp")).Session.Fek);
        Assert.Equal(LoginOutcome.Error, (await moteur.LoginAsync("alice@test.fr", "motdepasse1")).Outcome);
    }

    [Fact]
    public async Task Pcs_EnregistrementLimiteDuPlanListeRenommageRetrait()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        var moteur = new RenveraEngine();

        Assert.Equal("cree", (await moteur.RegisterPcAsync(session, "pc-1", "Bureau")).Etat);
        Assert.Equal("existant", (await moteur.RegisterPcAsync(session, "pc-1", "Bureau")).Etat);

        var refus = await moteur.RegisterPcAsync(session, "pc-2", "Portable");
        Assert.False(refus.Ok);
        Assert.Equal(("LIMITE_ATTEINTE", 1, "solo", 1), (refus.Code, refus.Limite, refus.Plan, refus.Actifs));

        banc.Etat.Comptes["alice@test.fr"].Plan = "famille";
        var famille = await moteur.RegisterPcAsync(session, "pc-2", "Portable");
        Assert.True(famille.Ok);
        Assert.Equal((5, 2), (famille.Limite, famille.Actifs));

        Assert.True((await moteur.RenamePcAsync(session, "pc-2", "Portable de Bob")).Success);
        var liste = await moteur.ListPcsAsync(session);
        Assert.True(liste.Ok);
        Assert.Equal(new[] { "Bureau", "Portable de Bob" }, liste.Pcs.Select(p => p.Nom).Order());
        Assert.All(liste.Pcs, p => Assert.Null(p.DerniereSauvegarde));

        banc.Etat.Comptes["alice@test.fr"].Plan = "solo";
        Assert.True((await moteur.DeletePcAsync(session, "pc-1")).Success);
        Assert.True((await moteur.DeletePcAsync(session, "pc-2")).Success);
        Assert.False((await moteur.DeletePcAsync(session, "pc-2")).Success);
        Assert.Equal("cree", (await moteur.RegisterPcAsync(session, "pc-3", "Nouveau")).Etat);
    }
}
