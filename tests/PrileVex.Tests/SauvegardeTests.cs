using PCVault.Core.Crypto;
using PcVault;
using PrileVex.App.Resources;
using PrileVex.App.Services;

namespace PrileVex.Tests;

/// <summary>Sauvegarde et restauration de dossiers : ce PC, un autre PC, un coffre partage.</summary>
public class SauvegardeTests
{
    private sealed class Releve : IProgress<BackupProgress>
    {
        public List<BackupProgress> Etapes { get; } = new();
        public void Report(BackupProgress p) => Etapes.Add(p);
    }

    private static string Arbre(Banc banc)
    {
        string racine = banc.Dossier("Documents");
        Directory.CreateDirectory(Path.Combine(racine, "Factures", "2026"));
        Directory.CreateDirectory(Path.Combine(racine, "projet", "node_modules"));
        File.WriteAllText(Path.Combine(racine, "lettre.txt"), "Bonjour");
        File.WriteAllBytes(Path.Combine(racine, "Factures", "2026", "janvier.pdf"), Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
        File.WriteAllText(Path.Combine(racine, "Factures", "Thumbs.db"), "parasite");
        File.WriteAllText(Path.Combine(racine, "projet", "node_modules", "lib.js"), "ignore");
        return racine;
    }

    private static string[] Contenu(string dossier) => Directory.GetFiles(dossier, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(dossier, f) + "=" + Convert.ToBase64String(File.ReadAllBytes(f))).Order().ToArray();

    [Fact]
    public async Task Dossier_SauvegardePuisRestaurationDansUnDossierVide()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        var moteur = new RenveraEngine();
        await moteur.RegisterPcAsync(session, PcIdService.GetOuCreerDeviceId(), "PC");
        string source = Arbre(banc);
        var envoi = new Releve();

        var sauvegarde = await moteur.BackupFolderAsync(session, source, envoi);
        Assert.True(sauvegarde.Success, sauvegarde.ErrorMessage);
        Assert.Equal(2, sauvegarde.FileCount);
        Assert.Equal(5007, envoi.Etapes[^1].BytesDone);
        Assert.Equal(5007, envoi.Etapes[^1].BytesTotal);
        Assert.NotNull((await moteur.ListPcsAsync(session)).Pcs.Single().DerniereSauvegarde);

        string cible = banc.Dossier("Restaure");
        var restauration = await moteur.RestoreToFolderAsync(session, cible, new Releve());
        Assert.True(restauration.Success, restauration.ErrorMessage);
        Assert.Equal((2, 0), (restauration.FileCount, restauration.FailedCount));
        Assert.Equal(new[] { "Factures/2026/janvier.pdf", "lettre.txt" },
            Contenu(cible).Select(l => l.Split('=')[0].Replace('\\', '/')));
        Assert.Equal(Contenu(cible), Contenu(source).Where(l => !l.Contains("Thumbs") && !l.Contains("node_modules")));
    }

    [Fact]
    public async Task Dossier_SeulsLesFichiersModifiesSontRenvoyes()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        var moteur = new RenveraEngine();
        string source = Arbre(banc);

        Assert.Equal(2, (await moteur.BackupFolderAsync(session, source)).FileCount);
        var rien = await moteur.BackupFolderAsync(session, source);
        Assert.True(rien.Success);
        Assert.Equal(0, rien.FileCount);

        File.WriteAllText(Path.Combine(source, "lettre.txt"), "Bonjour, version 2");
        Assert.Equal(1, (await moteur.BackupFolderAsync(session, source)).FileCount);
        string cible = banc.Dossier("Restaure");
        Assert.Equal(2, (await moteur.RestoreToFolderAsync(session, cible)).FileCount);
        Assert.Equal("Bonjour, version 2", File.ReadAllText(Path.Combine(cible, "lettre.txt")));
    }

    [Fact]
    public async Task Dossier_VideAucuneSauvegardeEtFichierIllisible()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        var moteur = new RenveraEngine();
        string cible = banc.Dossier("Restaure");

        Assert.Equal(Strings.SrvBackupDossierVide, (await moteur.BackupFolderAsync(session, banc.Dossier("Vide"))).ErrorMessage);
        Assert.Equal(Strings.SrvRestoreAucun, (await moteur.RestoreToFolderAsync(session, cible)).ErrorMessage);

        await moteur.BackupFolderAsync(session, Arbre(banc));
        string compteId = banc.Etat.Comptes["alice@test.fr"].Id;
        string cle = banc.Etat.Objets.Keys.First(k => k.StartsWith(compteId) && k.Contains("/fichiers/"));
        banc.Etat.Objets[cle][^1] ^= 1;

        var restauration = await moteur.RestoreToFolderAsync(session, cible);
        Assert.True(restauration.Success);
        Assert.Equal((1, 1), (restauration.FileCount, restauration.FailedCount));
    }

    [Fact]
    public async Task Dossier_RestaurationDepuisUnAutrePc()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        var moteur = new RenveraEngine();
        string premierPc = PcIdService.GetOuCreerDeviceId();
        await moteur.BackupFolderAsync(session, Arbre(banc));

        // Autre appareil : nouvel identifiant technique.
        File.Delete(Path.Combine(banc.Home, ".local", "share", "PrileVex", "device-id.txt"));
        Assert.NotEqual(premierPc, PcIdService.GetOuCreerDeviceId());
        string cible = banc.Dossier("Restaure");
        Assert.Equal(Strings.SrvRestoreAucun, (await moteur.RestoreToFolderAsync(session, cible)).ErrorMessage);
        Assert.Equal(2, (await moteur.RestoreToFolderAsync(session, cible, deviceIdSource: premierPc)).FileCount);
    }

    private sealed class Annuleur(RenveraEngine moteur) : IProgress<BackupProgress>
    {
        public void Report(BackupProgress p) => moteur.AnnulationDemandee = true;
    }

    [Fact]
    public async Task Dossier_AnnulationPendantLaSauvegardeEtLaRestauration()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        var moteur = new RenveraEngine();

        // Annulation demandee pendant l'envoi du premier fichier : on s'arrete avant le second.
        var resultat = await moteur.BackupFolderAsync(session, Arbre(banc), new Annuleur(moteur));
        Assert.False(resultat.Success);
        Assert.Equal(Strings.SrvBackupAnnulee, resultat.ErrorMessage);
        Assert.Equal(1, resultat.FileCount);

        Assert.Equal(Strings.SrvRestoreAnnulee, (await moteur.RestoreToFolderAsync(session, banc.Dossier("R"))).ErrorMessage);
        moteur.AnnulationDemandee = false;
        Assert.Equal(1, (await moteur.RestoreToFolderAsync(session, banc.Dossier("R"))).FileCount);
    }

    [Fact]
    public async Task CoffrePartage_LeBeneficiaireListeEtRestaureLesFichiersDuProprietaire()
    {
        await using var banc = await Banc.DemarrerAsync();
        var proprietaire = await banc.CompteAvecCoffreAsync("alice@test.fr");
        var moteur = new RenveraEngine();
        await moteur.RegisterPcAsync(proprietaire, PcIdService.GetOuCreerDeviceId(), "PC d'Alice");
        await moteur.BackupFolderAsync(proprietaire, Arbre(banc));

        var beneficiaire = await banc.CompteAvecCoffreAsync("bob@test.fr");
        var intrus = await banc.CompteAvecCoffreAsync("eve@test.fr");
        var alice = banc.Etat.Comptes["alice@test.fr"];
        var bob = banc.Etat.Comptes["bob@test.fr"];
        // Cote proprietaire (hors programme) : le FEK d'Alice chiffre pour la cle publique de Bob.
        banc.Etat.Partages.Add(new Partage(alice.Id, bob.Id, AsymmetricKeys.WrapFekForPublicKey(proprietaire.Fek, banc.Etat.Coffres[bob.Id].ClePublique)));

        var coffre = Assert.Single(await moteur.ListerCoffresPartagesAsync(beneficiaire));
        Assert.Equal(("alice@test.fr", alice.Id), (coffre.ProprietaireEmail, coffre.ProprietaireId));
        Assert.Equal(proprietaire.Fek, coffre.Fek);

        string cible = banc.Dossier("Partage");
        var restauration = await moteur.RestoreToFolderAsync(beneficiaire, cible, null, null, coffre.ProprietaireId, coffre.Fek);
        Assert.True(restauration.Success, restauration.ErrorMessage);
        Assert.Equal(2, restauration.FileCount);
        Assert.Equal("Bonjour", File.ReadAllText(Path.Combine(cible, "lettre.txt")));

        Assert.Empty(await moteur.ListerCoffresPartagesAsync(intrus));
        var refus = await moteur.RestoreToFolderAsync(intrus, banc.Dossier("Intrus"), null, PcIdService.GetOuCreerDeviceId(), alice.Id, intrus.Fek);
        Assert.False(refus.Success);
        Assert.Empty(Directory.GetFiles(Path.Combine(banc.Home, "Intrus")));
    }
}
