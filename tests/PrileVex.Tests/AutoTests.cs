using PrileVex.App.Resources;
using PrileVex.App.Services;

namespace PrileVex.Tests;

/// <summary>Sauvegarde automatique (--auto) et tache planifiee.</summary>
public class AutoTests
{
    private static string DossierDonnees(Banc banc) => Path.Combine(banc.Home, ".local", "share");

    private static string DerniereLigneJournal(Banc banc)
        => File.ReadAllLines(Path.Combine(DossierDonnees(banc), "PrileVex", "auto.log"))[^1];

    /// <summary>Tels que HomeView.PersisterAuto les laisse.</summary>
    private static ParametresAuto Parametres(PrileVex.App.Models.Session session, string dossier) => new()
    {
        Active = true,
        DossiersASauvegarder = new List<string> { dossier },
        Email = session.Email,
        RefreshToken = session.RefreshToken,
        FekBase64 = Convert.ToBase64String(session.Fek),
    };

    [Fact]
    public async Task ExecuterAsync_SauvegardeAvecLeRefreshTokenEtLeRenouvelle()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        string dossier = banc.Dossier("Documents");
        File.WriteAllText(Path.Combine(dossier, "note.txt"), "a garder");
        ParametresService.Enregistrer(Parametres(session, dossier));

        await SauvegardeAuto.ExecuterAsync();

        Assert.StartsWith(string.Format(Strings.SrvAutoJournalOk, ""), DerniereLigneJournal(banc)[20..]);
        var apres = ParametresService.Charger();
        Assert.NotEqual(session.RefreshToken, apres.RefreshToken);
        Assert.False(string.IsNullOrEmpty(apres.DerniereSauvegarde));
        var moteur = new RenveraEngine();
        Assert.Null(await moteur.RafraichirSessionAsync(session.Email, session.RefreshToken, session.Fek));
        Assert.NotNull(await moteur.RafraichirSessionAsync(session.Email, apres.RefreshToken, session.Fek));

        string cible = banc.Dossier("Restaure");
        Assert.Equal(1, (await moteur.RestoreToFolderAsync(session, cible)).FileCount);
        Assert.Equal("a garder", File.ReadAllText(Path.Combine(cible, "Documents", "note.txt")));
    }

    [Fact]
    public async Task ExecuterAsync_ChaqueEchecAUneLigneDeJournalEtNEnvoieRien()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        string dossier = banc.Dossier("Documents");
        File.WriteAllText(Path.Combine(dossier, "note.txt"), "a garder");
        var cas = new (Action<ParametresAuto> Modifier, string Ligne)[]
        {
            (p => p.Active = false, Strings.SrvAutoInactif),
            (p => p.DossiersASauvegarder.Clear(), Strings.SrvAutoAucunDossier),
            (p => p.FekBase64 = Convert.ToBase64String(new byte[16]), Strings.SrvAutoEchecCle),
            (p => p.FekBase64 = "pas du base64", Strings.SrvAutoEchecCle),
            (p => p.RefreshToken = "jeton-refuse", Strings.SrvAutoEchecSession),
        };
        foreach (var (modifier, ligne) in cas)
        {
            var p = Parametres(session, dossier);
            modifier(p);
            ParametresService.Enregistrer(p);
            await SauvegardeAuto.ExecuterAsync();
            Assert.EndsWith(ligne, DerniereLigneJournal(banc));
        }
        Assert.Empty(banc.Etat.Objets);
    }

    [Fact]
    public void Planificateur_CopieEnregistreRafraichitEtSupprime()
    {
        string racine = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(racine, "stubs", "schtasks"))) racine = Path.GetDirectoryName(racine);
        string home = Directory.CreateTempSubdirectory("prilevex-planif-").FullName;
        string homeOrigine = Environment.GetEnvironmentVariable("HOME"), pathOrigine = Environment.GetEnvironmentVariable("PATH");
        try
        {
            Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(racine, "stubs") + Path.PathSeparator + pathOrigine);
            string programme = Directory.CreateDirectory(Path.Combine(home, "Programme", "runtimes")).Parent.FullName;
            string exe = Path.Combine(programme, "PrileVex.exe");
            File.WriteAllText(exe, "v1");
            File.WriteAllText(Path.Combine(programme, "runtimes", "lib.dll"), "lib");
            string copie = Path.Combine(home, ".local", "share", "PrileVex", "planifie", "PrileVex.exe");
            string taches = Path.Combine(home, ".local", "share", "schtasks");

            Assert.True(PlanificateurService.Creer(exe));
            Assert.Equal("v1", File.ReadAllText(copie));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(copie), "runtimes", "lib.dll")));
            string tache = Assert.Single(Directory.GetFiles(taches));
            Assert.Equal($"\"{copie}\" --auto", File.ReadAllLines(tache)[1]);

            File.WriteAllText(exe, "v2");
            PlanificateurService.RafraichirCopieSiInstallee(exe);
            Assert.Equal("v2", File.ReadAllText(copie));

            PlanificateurService.Supprimer();
            Assert.Empty(Directory.GetFiles(taches));
            Assert.False(File.Exists(copie));
            PlanificateurService.RafraichirCopieSiInstallee(exe);
            Assert.False(File.Exists(copie));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", homeOrigine);
            Environment.SetEnvironmentVariable("PATH", pathOrigine);
            Directory.Delete(home, true);
        }
    }
}
