using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PCVault.Core.Crypto;
using PrileVex.App.Models;
using PrileVex.App.Resources;
using PrileVex.App.Services;

namespace PrileVex.Tests;

/// <summary>Favoris, logiciels, mots de passe, "Tout sauvegarder" et "Tout restaurer".</summary>
public class ModulesTests
{
    private sealed class Etapes : IProgress<string>
    {
        public List<string> Textes { get; } = new();
        public void Report(string s) => Textes.Add(s);
    }

    /// <summary>Depose un objet dans le coffre de ce PC, chiffre comme le moteur le stocke.</summary>
    private static void Deposer(Banc banc, Session session, string objet, object contenu)
    {
        string compteId = banc.Etat.Comptes[session.Email].Id;
        banc.Etat.Objets[$"{compteId}/{PcIdService.GetOuCreerDeviceId()}/{objet}"] =
            FileEncryption.Encrypt(JsonSerializer.SerializeToUtf8Bytes(contenu), session.Fek);
    }

    private static void FavorisChrome(Banc banc)
    {
        string profil = Path.Combine(banc.Home, ".local", "share", "Google", "Chrome", "User Data", "Default");
        Directory.CreateDirectory(profil);
        File.WriteAllText(Path.Combine(profil, "Bookmarks"), """
            {"roots": {
              "bookmark_bar": {"type": "folder", "name": "Barre", "children": [
                {"type": "folder", "name": "Banques", "children": [
                  {"type": "url", "name": "Ma banque", "url": "https://banque.example/"},
                  {"type": "url", "name": "Impots", "url": "https://impots.example/"}]}]},
              "other": {"type": "folder", "name": "Autres", "children": [
                {"type": "folder", "name": "Recettes", "children": [
                  {"type": "url", "name": "Tarte", "url": "https://cuisine.example/tarte"}]}]}}}
            """);
    }

    private static void FavorisFirefox(Banc banc)
    {
        string profil = Directory.CreateDirectory(Path.Combine(banc.Home, ".config", "Mozilla", "Firefox", "Profiles", "abc.default")).FullName;
        using var conn = new SqliteConnection($"Data Source={Path.Combine(profil, "places.sqlite")};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE moz_places (id INTEGER PRIMARY KEY, url TEXT);
            CREATE TABLE moz_bookmarks (id INTEGER PRIMARY KEY, type INTEGER, fk INTEGER, parent INTEGER, position INTEGER, title TEXT);
            INSERT INTO moz_places VALUES (10, 'https://meteo.example/');
            INSERT INTO moz_bookmarks VALUES (1, 2, NULL, 0, 0, ''), (3, 2, NULL, 1, 0, 'toolbar'), (20, 1, 10, 3, 0, 'Meteo');
            """;
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public async Task Favoris_SauvegardePuisFichierHtmlSurLeBureau()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        var moteur = new RenveraEngine();

        Assert.Equal(Strings.SrvFavorisAucun, (await moteur.BackupFavorisAsync(session)).ErrorMessage);
        Assert.Equal(Strings.SrvFavorisAucunDansCoffre, (await moteur.RestoreFavorisAsync(session)).ErrorMessage);

        FavorisChrome(banc);
        FavorisFirefox(banc);
        var sauvegarde = await moteur.BackupFavorisAsync(session);
        Assert.True(sauvegarde.Success, sauvegarde.ErrorMessage);
        Assert.Equal(4, sauvegarde.NbFavoris);
        // La copie de places.sqlite est relachee (sous Windows, sinon elle ne peut pas etre supprimee).
        Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => new FileInfo(fd).LinkTarget?.Contains("prilevex_places_") == true);

        var restauration = await moteur.RestoreFavorisAsync(session, PcIdService.GetOuCreerDeviceId());
        Assert.True(restauration.Success, restauration.ErrorMessage);
        Assert.Equal(4, restauration.NbFavoris);
        Assert.Equal(banc.Bureau, Path.GetDirectoryName(restauration.CheminHtml));
        string html = File.ReadAllText(restauration.CheminHtml);
        Assert.StartsWith("<!DOCTYPE NETSCAPE-Bookmark-file-1>", html);
        Assert.True(html.IndexOf("<H3>Banques</H3>") < html.IndexOf("HREF=\"https://banque.example/\">Ma banque</A>"));
        Assert.True(html.IndexOf("<H3>Recettes</H3>") < html.IndexOf("HREF=\"https://cuisine.example/tarte\">Tarte</A>"));
        Assert.Contains("HREF=\"https://impots.example/\">Impots</A>", html);
        Assert.Contains("HREF=\"https://meteo.example/\">Meteo</A>", html);
    }

    [Fact]
    public async Task Logiciels_RapportParCategorieAvecSiteEtRecherche()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        var moteur = new RenveraEngine();

        // Pas de registre hors Windows : rien a sauvegarder.
        Assert.Equal(Strings.SrvLogicielsAucun, (await moteur.BackupLogicielsAsync(session)).ErrorMessage);

        Deposer(banc, session, "logiciels", new List<Logiciel>
        {
            new("VLC media player", "VideoLAN", "3.0.21", "https://www.videolan.org/", Strings.SrvLogCatMultimedia),
            new("Outil maison", "ACME", "1.0", "", Strings.SrvLogCatAutre),
        });
        var restauration = await moteur.RestoreLogicielsAsync(session);
        Assert.True(restauration.Success, restauration.ErrorMessage);
        Assert.Equal(2, restauration.NbLogiciels);
        string html = File.ReadAllText(restauration.CheminHtml);
        int multimedia = html.IndexOf($"<h2>{Strings.SrvLogCatMultimedia}</h2>"), autre = html.IndexOf($"<h2>{Strings.SrvLogCatAutre}</h2>");
        Assert.InRange(html.IndexOf("VLC media player"), multimedia, autre > multimedia ? autre : int.MaxValue);
        Assert.Contains("<a href=\"https://www.videolan.org/\">", html);
        Assert.Contains(Uri.EscapeDataString(Strings.SrvLogHtmlInstallPrefix + "Outil maison"), html);
        Assert.Equal(1, html.Split(Strings.SrvLogHtmlBtnSiteEditeur).Length - 1);
    }

    [Fact]
    public void Logiciels_CategorieDApresLeNomSinonLEditeur()
    {
        Assert.Equal(Strings.SrvLogCatNavigateur, LogicielsService.Categoriser("Google Chrome", "Google LLC"));
        Assert.Equal(Strings.SrvLogCatPilotes, LogicielsService.Categoriser("NVIDIA Graphics Driver 560.94", "NVIDIA Corporation"));
        Assert.Equal(Strings.SrvLogCatJeux, LogicielsService.Categoriser("Counter-Strike 2", "Valve"));
        Assert.Equal(Strings.SrvLogCatAutre, LogicielsService.Categoriser("Digital Editions", "Inconnu"));
    }

    [Fact]
    public async Task MotsDePasse_SansNavigateurToutVaDansLeCsv()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        var moteur = new RenveraEngine();

        var vide = await moteur.RestoreMotsDePasseAsync(session);
        Assert.Equal((0, 0, 0, null), (vide.EcritsDirectement, vide.Ignores, vide.NavigateursOuverts.Count, vide.CheminCsvFallback));
        Assert.Equal(new[] { Strings.SrvMdpAucunDansCoffre }, vide.NavigateursCsv);
        Assert.Equal(Strings.SrvMdpAucun, await moteur.BackupMotsDePasseAsync(session));

        Deposer(banc, session, "motsdepasse", new List<Identifiant>
        {
            new("https://banque.example/login", "alice", "mot \"de\" passe,1", "Google Chrome"),
            new("https://mail.example/", "alice@test.fr", "secret2", "Microsoft Edge"),
        });
        var r = await moteur.RestoreMotsDePasseAsync(session);
        Assert.Equal((0, 0), (r.EcritsDirectement, r.Ignores));
        Assert.Equal(new[] { "Google Chrome", "Microsoft Edge" }, r.NavigateursCsv.Order());
        Assert.Equal(banc.Bureau, Path.GetDirectoryName(r.CheminCsvFallback));
        Assert.Equal(new[]
        {
            "name,url,username,password",
            "\"banque.example\",\"https://banque.example/login\",\"alice\",\"mot \"\"de\"\" passe,1\"",
            "\"mail.example\",\"https://mail.example/\",\"alice@test.fr\",\"secret2\"",
        }, File.ReadAllLines(r.CheminCsvFallback));
    }

    [Fact]
    public void MotsDePasse_ValeurV10ChiffreeParLeNavigateur()
    {
        byte[] cle = RandomNumberGenerator.GetBytes(32), nonce = RandomNumberGenerator.GetBytes(12);
        byte[] clair = Encoding.UTF8.GetBytes("p@ssw0rd é"), chiffre = new byte[clair.Length], tag = new byte[16];
        using (var aes = new AesGcm(cle, 16)) aes.Encrypt(nonce, clair, chiffre, tag);
        byte[] valeur = "v10"u8.ToArray().Concat(nonce).Concat(chiffre).Concat(tag).ToArray();

        Assert.Equal("p@ssw0rd é", ImportService.DechiffrerValeur(valeur, cle));
        Assert.ThrowsAny<CryptographicException>(() => ImportService.DechiffrerValeur(valeur, RandomNumberGenerator.GetBytes(32)));
    }

    [Fact]
    public async Task Tout_SauvegardeDesDossiersEtModulesPuisRestauration()
    {
        await using var banc = await Banc.DemarrerAsync();
        var session = await banc.CompteAvecCoffreAsync();
        var moteur = new RenveraEngine();
        Assert.Equal(Strings.SrvToutAucunDossier, (await moteur.BackupToutAsync(session)).ErrorMessage);

        string documents = banc.Dossier("Documents"), images = banc.Dossier("Images");
        File.WriteAllText(Path.Combine(documents, "cv.txt"), "CV");
        File.WriteAllText(Path.Combine(images, "photo.jpg"), "JPEG");
        ParametresService.Enregistrer(new ParametresAuto { DossiersASauvegarder = new List<string> { documents, images } });
        FavorisChrome(banc);

        var etapes = new Etapes();
        var sauvegarde = await moteur.BackupToutAsync(session, null, etapes);
        Assert.True(sauvegarde.Success, sauvegarde.Resume);
        Assert.Equal(new[]
        {
            string.Format(Strings.SrvToutEtapeSauvDossier, "Documents"), string.Format(Strings.SrvToutEtapeSauvDossier, "Images"),
            Strings.SrvToutEtapeSauvFavoris, Strings.SrvToutEtapeSauvLogiciels, Strings.SrvToutEtapeSauvMdp,
        }, etapes.Textes);
        Assert.Equal(new[]
        {
            string.Format(Strings.SrvToutResumeFichiersOk, 2),
            string.Format(Strings.SrvToutResumeFavorisOk, 3),
            string.Format(Strings.SrvToutResumeLogicielsKo, Strings.SrvLogicielsAucun),
            string.Format(Strings.SrvToutResumeMdpKo, Strings.SrvMdpAucun),
        }, sauvegarde.Resume.Split(Environment.NewLine));

        string cible = banc.Dossier("Restauration");
        etapes.Textes.Clear();
        var restauration = await moteur.RestoreToutAsync(session, cible, null, etapes, PcIdService.GetOuCreerDeviceId());
        Assert.True(restauration.Success, restauration.Resume);
        Assert.Equal("CV", File.ReadAllText(Path.Combine(cible, "Documents", "cv.txt")));
        Assert.Equal("JPEG", File.ReadAllText(Path.Combine(cible, "Images", "photo.jpg")));
        Assert.Contains("fichiers", etapes.Textes[0]);
        var lignes = restauration.Resume.Split(Environment.NewLine);
        Assert.Equal(4, lignes.Length);
        Assert.StartsWith(string.Format(Strings.SrvToutResumeRestFichiersOk, 2), lignes[0]);
        Assert.Equal(string.Format(Strings.SrvToutResumeRestFavorisOk, 3, Path.Combine(banc.Bureau, "PrileVex-Favoris.html")), lignes[1]);
        Assert.Equal(string.Format(Strings.SrvToutResumeLogicielsKo, Strings.SrvLogicielsAucunDansCoffre), lignes[2]);
        Assert.Equal(string.Format(Strings.SrvToutResumeRestMdpAucun, Strings.SrvMdpAucunDansCoffre), lignes[3]);
    }
}
