using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PrileVex.App.Services;

/// <summary>
/// Mise a jour PrileVex, auto-suffisante :
///  - lit un petit JSON statique : version, url du Setup.exe, notes ;
///  - si nouvelle version : telecharge le Setup.exe, le lance silencieusement puis ferme l'app ;
///    l'installeur remplace les fichiers (l'app etant fermee, pas de fichier verrouille).
/// Mode obligatoire : previent puis installe sans laisser le choix.
/// </summary>
public static class MiseAJourService
{
    private const string UrlVersionJson = "https://updates.example/version.json";

    private static readonly HttpClient HttpJson = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static bool EstFrancais =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("fr", StringComparison.OrdinalIgnoreCase);

    private static string T(string fr, string en) => EstFrancais ? fr : en;

    /// <returns>true si une mise a jour a ete installee (l'app va se fermer).</returns>
    public static async Task<bool> VerifierEtInstallerAsync()
    {
        MiseAJourInfo? info;
        try
        {
            info = await RecupererInfoAsync();
        }
        catch
        {
            return false; // hors-ligne ou hebergement introuvable : on continue normalement
        }

        if (info == null || string.IsNullOrWhiteSpace(info.Url)) return false;
        if (info.Version <= VersionActuelle()) return false;

        var titre = T("Mise a jour disponible", "Update available");
        if (info.Obligatoire)
        {
            MessageBox.Show(
                T(
                    $"Une mise a jour obligatoire de PrileVex est requise (v{info.Version}).\n\n{info.Notes}\n\nElle va etre installee maintenant. L'application va se fermer puis se rouvrir a jour.",
                    $"A required update of PrileVex must be installed (v{info.Version}).\n\n{info.Notes}\n\nIt will be installed now. The app will close and reopen up to date."),
                titre, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            var reponse = MessageBox.Show(
                T(
                    $"Une nouvelle version de PrileVex est disponible (v{info.Version}).\n\n{info.Notes}\n\nVoulez-vous l'installer maintenant ? L'application va se fermer puis se rouvrir a jour.",
                    $"A new version of PrileVex is available (v{info.Version}).\n\n{info.Notes}\n\nDo you want to install it now? The app will close and reopen up to date."),
                titre, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (reponse != MessageBoxResult.Yes) return false;
        }

        try
        {
            var setup = await TelechargerSetupAsync(info.Url);
            LancerSetupSilencieuxEtQuitter(setup);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                T(
                    "Echec de la mise a jour : " + ex.Message + "\n\nVous pouvez continuer a utiliser l'application.",
                    "Update failed: " + ex.Message + "\n\nYou can keep using the application."),
                titre, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private static Version VersionActuelle()
    {
        var versionAssembly = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        return new Version(versionAssembly.Major, versionAssembly.Minor, Math.Max(versionAssembly.Build, 0));
    }

    private static async Task<MiseAJourInfo?> RecupererInfoAsync()
    {
        var json = await HttpJson.GetStringAsync(UrlVersionJson + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (!Version.TryParse(root.GetProperty("version").GetString() ?? "0.0.0", out var versionBrute))
        {
            return null;
        }
        var version = new Version(versionBrute.Major, versionBrute.Minor, Math.Max(versionBrute.Build, 0));

        return new MiseAJourInfo
        {
            Version = version,
            Url = root.TryGetProperty("url", out var url) ? url.GetString() ?? "" : "",
            Obligatoire = root.TryGetProperty("obligatoire", out var ob) && ob.GetBoolean(),
            Notes = root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : ""
        };
    }

    private static async Task<string> TelechargerSetupAsync(string url)
    {
        var dossier = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrileVex", "updates");
        Directory.CreateDirectory(dossier);
        var cheminSetup = Path.Combine(dossier, "PrileVex-Setup.exe");

        // fenetre de progression legere
        var texte = new TextBlock
        {
            Text = T("Telechargement de la mise a jour...", "Downloading the update..."),
            Margin = new Thickness(16, 16, 16, 8)
        };
        var barre = new ProgressBar { Minimum = 0, Maximum = 100, Height = 22, Margin = new Thickness(16, 0, 16, 16), IsIndeterminate = true };
        var panneau = new StackPanel();
        panneau.Children.Add(texte);
        panneau.Children.Add(barre);
        var fenetre = new Window
        {
            Title = "PrileVex",
            Width = 440,
            Height = 130,
            Content = panneau,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.SingleBorderWindow,
            Topmost = true,
            ShowInTaskbar = true
        };
        fenetre.Show();

        try
        {
            using var httpDl = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            using var reponse = await httpDl.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            reponse.EnsureSuccessStatusCode();
            var total = reponse.Content.Headers.ContentLength ?? -1L;
            if (total > 0) barre.IsIndeterminate = false;
            await using var source = await reponse.Content.ReadAsStreamAsync();
            await using var cible = new FileStream(cheminSetup, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long lu = 0;
            int n;
            while ((n = await source.ReadAsync(buffer)) > 0)
            {
                await cible.WriteAsync(buffer.AsMemory(0, n));
                lu += n;
                if (total > 0)
                {
                    var pct = (double)lu / total * 100;
                    fenetre.Dispatcher.Invoke(() => barre.Value = pct);
                }
            }
        }
        finally
        {
            fenetre.Close();
        }

        return cheminSetup;
    }

    private static void LancerSetupSilencieuxEtQuitter(string cheminSetup)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = cheminSetup,
            Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
            UseShellExecute = true
        });
        Application.Current.Shutdown();
    }
}

public sealed class MiseAJourInfo
{
    public Version Version { get; init; } = new(0, 0, 0);
    public string Url { get; init; } = "";
    public string Notes { get; init; } = "";
    public bool Obligatoire { get; init; }
}
