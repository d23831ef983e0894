using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using PcVault;
using PrileVex.App.Models;
using PrileVex.App.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrileVex.Tests;

/// <summary>
/// Banc d'essai : le serveur de substitution sur 127.0.0.1 (port libre), un HOME neuf
/// et PRILEVEX_SERVEUR pointe sur le serveur.
/// </summary>
public sealed class Banc : IAsyncDisposable
{
    private static readonly string HomeOrigine = Environment.GetEnvironmentVariable("HOME");

    public EtatServeur Etat { get; } = new();
    public string Home { get; } = Directory.CreateTempSubdirectory("prilevex-").FullName;
    public string Url { get; private set; } = "";
    private WebApplication _serveur;

    public static async Task<Banc> DemarrerAsync()
    {
        var banc = new Banc();
        // Sous Windows LocalApplicationData existe toujours ; sous Linux il faut le creer.
        Directory.CreateDirectory(Path.Combine(banc.Home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", banc.Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        banc._serveur = ServeurPcVault.Creer(new[] { "--urls", "http://127.0.0.1:0" }, banc.Etat);
        await banc._serveur.StartAsync();
        banc.Url = banc._serveur.Urls.First();
        Environment.SetEnvironmentVariable("PRILEVEX_SERVEUR", banc.Url);
        return banc;
    }

    /// <summary>Inscription, comme le portail web.</summary>
    public async Task InscrireAsync(string email, string motDePasse)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(Url + "/auth/v1/signup", new { email, password = motDePasse })).EnsureSuccessStatusCode();
    }

    /// <summary>Compte inscrit avec son coffre, connecte comme apres CreateVaultView.</summary>
    public async Task<Session> CompteAvecCoffreAsync(string email = "alice@test.fr", string motDePasse = "motdepasse1")
    {
        await InscrireAsync(email, motDePasse);
        var moteur = new RenveraEngine();
        var connexion = await moteur.LoginAsync(email, motDePasse);
        var creation = await moteur.CreateVaultAsync(email, motDePasse, connexion.Token, moteur.GenerateRecoveryPhrase());
        return creation.Session;
    }

    public string Dossier(string nom) => Directory.CreateDirectory(Path.Combine(Home, nom)).FullName;

    public string Bureau => Path.Combine(Home, "Desktop");

    public async ValueTask DisposeAsync()
    {
        await _serveur.StopAsync();
        await _serveur.DisposeAsync();
        Environment.SetEnvironmentVariable("HOME", HomeOrigine);
        try { Directory.Delete(Home, true); } catch { }
    }
}
