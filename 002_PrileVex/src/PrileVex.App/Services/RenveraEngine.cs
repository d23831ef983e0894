using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PCVault.Core.Crypto;
using PrileVex.App.Models;
using PrileVex.App.Resources;

namespace PrileVex.App.Services;

/// <summary>
/// Moteur reel : parle au serveur PC-Vault (PRILEVEX_SERVEUR) et chiffre tout
/// cote client avec le FEK du compte.
/// </summary>
public class RenveraEngine : IRenveraEngine
{
    private const string ServeurParDefaut = "https://api.vault-portal.example";

    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient _http;

    /// <summary>Demande d'arret, verifiee entre deux fichiers.</summary>
    public bool AnnulationDemandee { get; set; }

    public RenveraEngine()
    {
        string serveur = Environment.GetEnvironmentVariable("PRILEVEX_SERVEUR");
        if (string.IsNullOrWhiteSpace(serveur)) serveur = ServeurParDefaut;
        _http = new HttpClient { BaseAddress = new Uri(serveur.TrimEnd('/') + "/"), Timeout = TimeSpan.FromMinutes(10) };
    }

    // ============================================================
    // Compte
    // ============================================================

    public string GenerateRecoveryPhrase() => Bip39.GeneratePhrase();

    public async Task<LoginResult> LoginAsync(string email, string password)
    {
        try
        {
            var (statut, corps) = await AppelerAsync(HttpMethod.Post, "auth/v1/token?grant_type=password", null, new { email, password });
            if (statut == HttpStatusCode.BadRequest)
                return new LoginResult(LoginOutcome.Error, null, null, Strings.SrvLoginIdentifiantsIncorrects);
            if (statut != HttpStatusCode.OK)
                return new LoginResult(LoginOutcome.Error, null, null, Strings.SrvLoginReponseInvalide);
            string token = corps.GetProperty("access_token").GetString();
            string refresh = corps.GetProperty("refresh_token").GetString();

            var (statutCoffre, coffreJson) = await AppelerAsync(HttpMethod.Post, "rest/v1/rpc/coffre_lire", token, new { });
            if (statutCoffre == HttpStatusCode.NotFound)
                return new LoginResult(LoginOutcome.NeedsVault, null, token, null);
            if (statutCoffre != HttpStatusCode.OK)
                return new LoginResult(LoginOutcome.Error, null, null, Strings.SrvLoginCoffreInaccessible);

            var coffre = coffreJson.Deserialize<Coffre>(Json);
            byte[] fek;
            try
            {
                fek = KeyWrapping.Unwrap(coffre.FekMdp, MasterKeyDerivation.DeriveKey(password, coffre.Sel));
            }
            catch (CryptoException)
            {
                return new LoginResult(LoginOutcome.Error, null, null, Strings.SrvLoginMdpCoffreIncorrect);
            }
            return new LoginResult(LoginOutcome.Ok, new Session(email, token, fek) { RefreshToken = refresh }, token, null);
        }
        catch (HttpRequestException ex)
        {
            return new LoginResult(LoginOutcome.Error, null, null, string.Format(Strings.SrvJoindreServeur, ex.Message));
        }
    }

    public async Task<VaultCreationResult> CreateVaultAsync(string email, string password, string token, string recoveryPhrase)
    {
        try
        {
            byte[] fek = SecureRandom.GenerateBytes(32);
            byte[] sel = MasterKeyDerivation.GenerateSalt();
            var (clePublique, clePrivee) = AsymmetricKeys.GenerateKeyPair();
            var coffre = new Coffre(
                sel,
                KeyWrapping.Wrap(fek, MasterKeyDerivation.DeriveKey(password, sel)),
                KeyWrapping.Wrap(fek, MasterKeyDerivation.DeriveRecoveryKey(recoveryPhrase)),
                clePublique,
                AsymmetricKeys.ProtectPrivateKey(clePrivee, fek));
            CryptographicOperations.ZeroMemory(clePrivee);

            var (statut, _) = await AppelerAsync(HttpMethod.Post, "rest/v1/rpc/coffre_creer", token, coffre);
            if (statut != HttpStatusCode.OK)
                return new VaultCreationResult(false, Strings.SrvVaultCreationEchec, null);

            // Nouvelle connexion : la session doit porter un refresh token.
            var (statutToken, corps) = await AppelerAsync(HttpMethod.Post, "auth/v1/token?grant_type=password", null, new { email, password });
            if (statutToken != HttpStatusCode.OK)
                return new VaultCreationResult(false, Strings.SrvLoginReponseInvalide, null);
            return new VaultCreationResult(true, null, SessionDepuis(email, corps, fek));
        }
        catch (HttpRequestException ex)
        {
            return new VaultCreationResult(false, string.Format(Strings.SrvJoindreServeur, ex.Message), null);
        }
    }

    public async Task<SimpleResult> SendRecoveryCodeAsync(string email)
    {
        try
        {
            var (statut, _) = await AppelerAsync(HttpMethod.Post, "auth/v1/recover", null, new { email });
            return statut == HttpStatusCode.OK
                ? new SimpleResult(true, null)
                : new SimpleResult(false, Strings.SrvRecoveryEnvoiCodeEchec);
        }
        catch (HttpRequestException ex)
        {
            return new SimpleResult(false, string.Format(Strings.SrvRecoveryJoindreSupabase, ex.Message));
        }
    }

    public async Task<RecoveryResult> RecoverAsync(string email, string code, string recoveryPhrase, string newPassword)
    {
        if (!Bip39.IsValid(recoveryPhrase))
            return new RecoveryResult(false, Strings.SrvRecoveryPhraseIncorrecte, null);
        try
        {
            var (statut, corps) = await AppelerAsync(HttpMethod.Post, "auth/v1/verify", null, new { type = "recovery", email, token = code });
            if (statut == HttpStatusCode.BadRequest)
                return new RecoveryResult(false, Strings.SrvRecoveryCodeIncorrect, null);
            if (statut != HttpStatusCode.OK)
                return new RecoveryResult(false, Strings.SrvRecoveryVerifInvalide, null);
            string token = corps.GetProperty("access_token").GetString();

            var (statutCoffre, coffreJson) = await AppelerAsync(HttpMethod.Post, "rest/v1/rpc/coffre_lire", token, new { });
            if (statutCoffre == HttpStatusCode.NotFound)
                return new RecoveryResult(false, Strings.SrvRecoveryPasDeCoffre, null);
            if (statutCoffre != HttpStatusCode.OK)
                return new RecoveryResult(false, Strings.SrvRecoveryCoffreInaccessible, null);
            var coffre = coffreJson.Deserialize<Coffre>(Json);

            string phrase = string.Join(" ", recoveryPhrase.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            byte[] fek;
            try
            {
                fek = KeyWrapping.Unwrap(coffre.FekRecuperation, MasterKeyDerivation.DeriveRecoveryKey(phrase));
            }
            catch (CryptoException)
            {
                return new RecoveryResult(false, Strings.SrvRecoveryPhraseIncorrecte, null);
            }

            byte[] sel = MasterKeyDerivation.GenerateSalt();
            byte[] fekMdp = KeyWrapping.Wrap(fek, MasterKeyDerivation.DeriveKey(newPassword, sel));
            var (statutMaj, _) = await AppelerAsync(HttpMethod.Post, "rest/v1/rpc/coffre_maj", token, new { sel, fek_mdp = fekMdp });
            if (statutMaj != HttpStatusCode.OK)
                return new RecoveryResult(false, Strings.SrvRecoveryMajCoffreEchec, null);

            var (statutMdp, _) = await AppelerAsync(HttpMethod.Put, "auth/v1/user", token, new { password = newPassword });
            if (statutMdp != HttpStatusCode.OK)
                return new RecoveryResult(false, Strings.SrvRecoveryMdpChangeEchec, null);

            return new RecoveryResult(true, null, SessionDepuis(email, corps, fek));
        }
        catch (HttpRequestException ex)
        {
            return new RecoveryResult(false, string.Format(Strings.SrvRecoveryJoindreServeur, ex.Message), null);
        }
    }

    /// <summary>Nouvelle session a partir d'un refresh token (sauvegarde automatique) ; null si refuse.</summary>
    public async Task<Session?> RafraichirSessionAsync(string email, string refreshToken, byte[] fek)
    {
        try
        {
            var (statut, corps) = await AppelerAsync(HttpMethod.Post, "auth/v1/token?grant_type=refresh_token", null, new { refresh_token = refreshToken });
            return statut == HttpStatusCode.OK ? SessionDepuis(email, corps, fek) : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    // ============================================================
    // Multi-PC
    // ============================================================

    public async Task<PcRegisterResult> RegisterPcAsync(Session session, string deviceId, string nom)
    {
        try
        {
            var (statut, corps) = await AppelerAsync(HttpMethod.Post, "rest/v1/rpc/pc_enregistrer", session.AccessToken, new { device_id = deviceId, nom });
            if (statut != HttpStatusCode.OK)
                return new PcRegisterResult(false, null, MessageErreur(corps, statut), null, null, 0, 0, null);
            return new PcRegisterResult(
                corps.GetProperty("ok").GetBoolean(),
                Texte(corps, "code"),
                null,
                Texte(corps, "pc_id"),
                Texte(corps, "etat"),
                corps.GetProperty("limite").GetInt32(),
                corps.GetProperty("actifs").GetInt32(),
                Texte(corps, "plan"));
        }
        catch (HttpRequestException ex)
        {
            return new PcRegisterResult(false, null, string.Format(Strings.SrvJoindreServeur, ex.Message), null, null, 0, 0, null);
        }
    }

    public Task<PcListResult> ListPcsAsync(Session session) => ListerPcsAsync(session, null);

    private async Task<PcListResult> ListerPcsAsync(Session session, string proprietaireId)
    {
        try
        {
            var (statut, corps) = await AppelerAsync(HttpMethod.Post, "rest/v1/rpc/pc_lister", session.AccessToken, new { proprietaire_id = proprietaireId });
            if (statut != HttpStatusCode.OK)
                return new PcListResult(false, MessageErreur(corps, statut), new List<PcInfo>(), 0, 0, null);
            return new PcListResult(
                true,
                null,
                corps.GetProperty("pcs").Deserialize<List<PcInfo>>(Json),
                corps.GetProperty("limite").GetInt32(),
                corps.GetProperty("actifs").GetInt32(),
                Texte(corps, "plan"));
        }
        catch (HttpRequestException ex)
        {
            return new PcListResult(false, string.Format(Strings.SrvJoindreServeur, ex.Message), new List<PcInfo>(), 0, 0, null);
        }
    }

    public Task<SimpleResult> RenamePcAsync(Session session, string deviceId, string nouveauNom)
        => AppelSimpleAsync(session, "pc_renommer", new { device_id = deviceId, nom = nouveauNom });

    public Task<SimpleResult> DeletePcAsync(Session session, string deviceId)
        => AppelSimpleAsync(session, "pc_retirer", new { device_id = deviceId });

    private async Task<SimpleResult> AppelSimpleAsync(Session session, string rpc, object corpsRequete)
    {
        try
        {
            var (statut, corps) = await AppelerAsync(HttpMethod.Post, "rest/v1/rpc/" + rpc, session.AccessToken, corpsRequete);
            return statut == HttpStatusCode.OK ? new SimpleResult(true, null) : new SimpleResult(false, MessageErreur(corps, statut));
        }
        catch (HttpRequestException ex)
        {
            return new SimpleResult(false, string.Format(Strings.SrvJoindreServeur, ex.Message));
        }
    }

    // ============================================================
    // Fichiers
    // ============================================================

    public async Task<BackupResult> BackupFolderAsync(Session session, string folderPath, IProgress<BackupProgress> progress = null, string prefixeRelatif = "")
    {
        var fichiers = FiltreFichiers.CollecterFichiers(folderPath);
        if (fichiers.Count == 0)
            return new BackupResult(false, 0, Strings.SrvBackupDossierVide);

        string deviceId = PcIdService.GetOuCreerDeviceId();
        var manifeste = ManifestService.Charger(deviceId);

        // Seuls les fichiers nouveaux ou modifies (taille:date) sont envoyes.
        var aEnvoyer = new List<(string Chemin, string Relatif, long Taille, string Empreinte)>();
        foreach (var chemin in fichiers)
        {
            var info = new FileInfo(chemin);
            string relatif = prefixeRelatif + Path.GetRelativePath(folderPath, chemin).Replace('\\', '/');
            string empreinte = $"{info.Length}:{info.LastWriteTimeUtc.Ticks}";
            if (manifeste.TryGetValue(relatif, out var connue) && connue == empreinte) continue;
            aEnvoyer.Add((chemin, relatif, info.Length, empreinte));
        }
        if (aEnvoyer.Count == 0)
            return new BackupResult(true, 0, null);

        long octetsTotal = aEnvoyer.Sum(f => f.Taille);
        long octetsFaits = 0;
        var envoyes = new Dictionary<string, long>();
        bool annulee = false;
        try
        {
            foreach (var f in aEnvoyer)
            {
                if (AnnulationDemandee)
                {
                    annulee = true;
                    break;
                }
                progress?.Report(new BackupProgress(aEnvoyer.Count, envoyes.Count, f.Relatif, octetsTotal, octetsFaits));
                byte[] contenu;
                try
                {
                    contenu = await File.ReadAllBytesAsync(f.Chemin);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    continue; // fichier verrouille : il sera repris a la prochaine sauvegarde
                }
                await EnvoyerAsync(session, $"{deviceId}/fichiers/{Empreinte(f.Relatif)}", contenu);
                envoyes[f.Relatif] = f.Taille;
                manifeste[f.Relatif] = f.Empreinte;
                octetsFaits += f.Taille;
            }
            progress?.Report(new BackupProgress(aEnvoyer.Count, envoyes.Count, "", octetsTotal, octetsFaits));

            if (envoyes.Count > 0)
            {
                var index = await LireIndexAsync(session, deviceId, null, session.Fek) ?? new Dictionary<string, long>();
                foreach (var e in envoyes) index[e.Key] = e.Value;
                await EnvoyerAsync(session, $"{deviceId}/index", JsonSerializer.SerializeToUtf8Bytes(index));
                ManifestService.Sauvegarder(deviceId, manifeste);
                await AppelerAsync(HttpMethod.Post, "rest/v1/rpc/pc_sauvegarde", session.AccessToken, new { device_id = deviceId });
            }
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is EchecStockage || ex is CryptoException)
        {
            return new BackupResult(false, envoyes.Count, string.Format(Strings.SrvBackupConnexionPerdue, ex.Message));
        }
        return annulee
            ? new BackupResult(false, envoyes.Count, Strings.SrvBackupAnnulee)
            : new BackupResult(true, envoyes.Count, null);
    }

    public async Task<RestoreResult> RestoreToFolderAsync(Session session, string destination, IProgress<BackupProgress> progress = null, string deviceIdSource = null, string ownerId = null, byte[] fekSource = null)
    {
        int restaures = 0, echecs = 0;
        try
        {
            string device = deviceIdSource;
            if (string.IsNullOrEmpty(device))
                device = ownerId == null ? PcIdService.GetOuCreerDeviceId() : await DernierPcAsync(session, ownerId);
            byte[] fek = fekSource ?? session.Fek;
            var index = device == null ? null : await LireIndexAsync(session, device, ownerId, fek);
            if (index == null || index.Count == 0)
                return new RestoreResult(false, 0, 0, Strings.SrvRestoreAucun);

            long octetsTotal = index.Values.Sum();
            long octetsFaits = 0;
            foreach (var (relatif, taille) in index)
            {
                if (AnnulationDemandee)
                    return new RestoreResult(false, restaures, echecs, Strings.SrvRestoreAnnulee);
                progress?.Report(new BackupProgress(index.Count, restaures + echecs, relatif, octetsTotal, octetsFaits));
                try
                {
                    byte[] chiffre = await TelechargerAsync(session, $"{device}/fichiers/{Empreinte(relatif)}", ownerId);
                    if (chiffre == null)
                    {
                        echecs++;
                        continue;
                    }
                    string cible = Path.Combine(destination, Path.Combine(relatif.Split('/')));
                    Directory.CreateDirectory(Path.GetDirectoryName(cible));
                    await File.WriteAllBytesAsync(cible, FileEncryption.Decrypt(chiffre, fek));
                    restaures++;
                }
                catch (Exception ex) when (ex is CryptoException || ex is EchecStockage || ex is IOException || ex is UnauthorizedAccessException)
                {
                    echecs++;
                }
                octetsFaits += taille;
            }
            progress?.Report(new BackupProgress(index.Count, restaures + echecs, "", octetsTotal, octetsFaits));
            return new RestoreResult(true, restaures, echecs, null);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is EchecStockage)
        {
            return new RestoreResult(false, restaures, echecs, string.Format(Strings.SrvRestoreConnexionPerdue, ex.Message));
        }
        catch (CryptoException)
        {
            return new RestoreResult(false, 0, 0, Strings.SrvRestoreAucun);
        }
    }

    /// <summary>PC du proprietaire sauvegarde le plus recemment.</summary>
    private async Task<string> DernierPcAsync(Session session, string proprietaireId)
    {
        var liste = await ListerPcsAsync(session, proprietaireId);
        return liste.Pcs
            .OrderByDescending(p => p.DerniereSauvegarde ?? DateTime.MinValue)
            .FirstOrDefault()?.DeviceId;
    }

    private async Task<Dictionary<string, long>> LireIndexAsync(Session session, string deviceId, string proprietaireId, byte[] fek)
    {
        byte[] chiffre = await TelechargerAsync(session, $"{deviceId}/index", proprietaireId);
        return chiffre == null ? null : JsonSerializer.Deserialize<Dictionary<string, long>>(FileEncryption.Decrypt(chiffre, fek));
    }

    public async Task<List<CoffrePartage>> ListerCoffresPartagesAsync(Session session)
    {
        var (statut, corps) = await AppelerAsync(HttpMethod.Post, "rest/v1/rpc/partages_lister", session.AccessToken, new { });
        if (statut != HttpStatusCode.OK)
            throw new HttpRequestException(MessageErreur(corps, statut));
        var partages = corps.Deserialize<List<Partage>>(Json);
        var resultat = new List<CoffrePartage>();
        if (partages.Count == 0) return resultat;

        var (statutCoffre, coffreJson) = await AppelerAsync(HttpMethod.Post, "rest/v1/rpc/coffre_lire", session.AccessToken, new { });
        if (statutCoffre != HttpStatusCode.OK)
            throw new HttpRequestException(Strings.SrvLoginCoffreInaccessible);
        byte[] clePrivee = AsymmetricKeys.RecoverPrivateKey(coffreJson.Deserialize<Coffre>(Json).ClePrivee, session.Fek);
        try
        {
            foreach (var p in partages)
                resultat.Add(new CoffrePartage(p.ProprietaireId, p.ProprietaireEmail, AsymmetricKeys.UnwrapFekWithPrivateKey(p.FekChiffre, clePrivee)));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(clePrivee);
        }
        return resultat;
    }

    // ============================================================
    // Favoris
    // ============================================================

    public async Task<FavorisResult> BackupFavorisAsync(Session session)
    {
        string json = new FavorisService().ExporterJson();
        int nb = CompterFavoris(json);
        if (nb == 0)
            return new FavorisResult(false, 0, null, Strings.SrvFavorisAucun);
        try
        {
            await EnvoyerAsync(session, $"{PcIdService.GetOuCreerDeviceId()}/favoris", Encoding.UTF8.GetBytes(json));
            return new FavorisResult(true, nb, null, null);
        }
        catch (EchecStockage ex)
        {
            return new FavorisResult(false, 0, null, ex.Choisir(Strings.SrvFavorisEchecPreparationEnvoi, Strings.SrvFavorisUrlEnvoiVide, Strings.SrvFavorisEchecEnvoi));
        }
        catch (HttpRequestException)
        {
            return new FavorisResult(false, 0, null, Strings.SrvFavorisConnexionPerduSauv);
        }
    }

    public async Task<FavorisResult> RestoreFavorisAsync(Session session, string deviceIdSource = null)
    {
        try
        {
            byte[] chiffre = await TelechargerAsync(session, $"{deviceIdSource ?? PcIdService.GetOuCreerDeviceId()}/favoris", null);
            if (chiffre == null)
                return new FavorisResult(false, 0, null, Strings.SrvFavorisAucunDansCoffre);
            string json = Encoding.UTF8.GetString(FileEncryption.Decrypt(chiffre, session.Fek));
            string chemin = Path.Combine(Bureau(), "PrileVex-Favoris.html");
            new FavorisService().GenererFichierHtml(json, chemin);
            return new FavorisResult(true, CompterFavoris(json), chemin, null);
        }
        catch (EchecStockage ex)
        {
            return new FavorisResult(false, 0, null, ex.Choisir(Strings.SrvFavorisEchecPreparationDl, Strings.SrvFavorisUrlDlVide, Strings.SrvFavorisImpossibleLireCoffre));
        }
        catch (CryptoException)
        {
            return new FavorisResult(false, 0, null, Strings.SrvFavorisImpossibleLireCoffre);
        }
        catch (HttpRequestException)
        {
            return new FavorisResult(false, 0, null, Strings.SrvFavorisConnexionPerduRest);
        }
    }

    private static int CompterFavoris(string json)
    {
        var export = JsonSerializer.Deserialize<ExportFavoris>(json);
        return export?.Navigateurs.Sum(n => FavorisService.CompterLiens(n.Favoris)) ?? 0;
    }

    // ============================================================
    // Logiciels
    // ============================================================

    public async Task<LogicielsResult> BackupLogicielsAsync(Session session)
    {
        var logiciels = new LogicielsService().Lister();
        if (logiciels.Count == 0)
            return new LogicielsResult(false, 0, null, Strings.SrvLogicielsAucun);
        try
        {
            await EnvoyerAsync(session, $"{PcIdService.GetOuCreerDeviceId()}/logiciels", JsonSerializer.SerializeToUtf8Bytes(logiciels));
            return new LogicielsResult(true, logiciels.Count, null, null);
        }
        catch (EchecStockage ex)
        {
            return new LogicielsResult(false, 0, null, ex.Choisir(Strings.SrvLogicielsEchecPreparationEnvoi, Strings.SrvLogicielsUrlEnvoiVide, Strings.SrvLogicielsEchecEnvoi));
        }
        catch (HttpRequestException ex)
        {
            return new LogicielsResult(false, 0, null, string.Format(Strings.SrvJoindreServeur, ex.Message));
        }
    }

    public async Task<LogicielsResult> RestoreLogicielsAsync(Session session, string deviceIdSource = null)
    {
        try
        {
            byte[] chiffre = await TelechargerAsync(session, $"{deviceIdSource ?? PcIdService.GetOuCreerDeviceId()}/logiciels", null);
            if (chiffre == null)
                return new LogicielsResult(false, 0, null, Strings.SrvLogicielsAucunDansCoffre);
            var logiciels = JsonSerializer.Deserialize<List<Logiciel>>(FileEncryption.Decrypt(chiffre, session.Fek));
            string chemin = Path.Combine(Bureau(), "PrileVex-Logiciels.html");
            new LogicielsService().GenererHtml(logiciels, chemin);
            return new LogicielsResult(true, logiciels.Count, chemin, null);
        }
        catch (EchecStockage ex)
        {
            return new LogicielsResult(false, 0, null, ex.Choisir(Strings.SrvLogicielsEchecPreparationDl, Strings.SrvLogicielsUrlDlVide, Strings.SrvLogicielsEchecPreparationDl));
        }
        catch (CryptoException)
        {
            return new LogicielsResult(false, 0, null, Strings.SrvLogicielsAucunDansCoffre);
        }
        catch (HttpRequestException ex)
        {
            return new LogicielsResult(false, 0, null, string.Format(Strings.SrvJoindreServeur, ex.Message));
        }
    }

    // ============================================================
    // Mots de passe
    // ============================================================

    public async Task<string> BackupMotsDePasseAsync(Session session)
    {
        var identifiants = new ImportService().LireTous();
        if (identifiants.Count == 0)
            return Strings.SrvMdpAucun;
        try
        {
            await EnvoyerAsync(session, $"{PcIdService.GetOuCreerDeviceId()}/motsdepasse", JsonSerializer.SerializeToUtf8Bytes(identifiants));
            return string.Format(Strings.SrvMdpSauvOk, identifiants.Count);
        }
        catch (EchecStockage ex)
        {
            return ex.Choisir(Strings.SrvMdpErreurServeur, Strings.SrvMdpUrlSauvManquante, Strings.SrvMdpErreurTransfert);
        }
        catch (HttpRequestException)
        {
            return Strings.SrvMdpConnexionPerduSauv;
        }
    }

    public async Task<ResultatMdp> RestoreMotsDePasseAsync(Session session, string deviceIdSource = null)
    {
        string erreur;
        try
        {
            byte[] chiffre = await TelechargerAsync(session, $"{deviceIdSource ?? PcIdService.GetOuCreerDeviceId()}/motsdepasse", null);
            if (chiffre != null)
            {
                var identifiants = JsonSerializer.Deserialize<List<Identifiant>>(FileEncryption.Decrypt(chiffre, session.Fek));
                return new ImportService().Restaurer(identifiants);
            }
            erreur = Strings.SrvMdpAucunDansCoffre;
        }
        catch (EchecStockage ex)
        {
            erreur = ex.Choisir(Strings.SrvMdpEchecPreparationDl, Strings.SrvMdpUrlDlVide, Strings.SrvMdpErreurTransfert);
        }
        catch (CryptoException)
        {
            erreur = Strings.SrvMdpErreurTransfert;
        }
        catch (HttpRequestException)
        {
            erreur = Strings.SrvMdpConnexionPerduRest;
        }
        return new ResultatMdp(0, 0, new List<string>(), null, new List<string> { erreur });
    }

    // ============================================================
    // Tout sauvegarder / tout restaurer
    // ============================================================

    public async Task<ToutResult> BackupToutAsync(Session session, IProgress<BackupProgress> progressFichiers = null, IProgress<string> progressEtape = null)
    {
        var dossiers = (ParametresService.Charger() ?? new ParametresAuto()).DossiersEffectifs();
        if (dossiers.Count == 0)
            return new ToutResult(false, null, Strings.SrvToutAucunDossier);

        var resume = new StringBuilder();
        var erreurs = new List<string>();
        int nbFichiers = 0;
        foreach (var dossier in dossiers)
        {
            if (!Directory.Exists(dossier))
            {
                erreurs.Add(string.Format(Strings.SrvToutAvDossierIntrouvable, dossier));
                continue;
            }
            string nom = Path.GetFileName(dossier.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            progressEtape?.Report(string.Format(Strings.SrvToutEtapeSauvDossier, nom));
            var r = await BackupFolderAsync(session, dossier, progressFichiers, nom + "/");
            if (r.Success)
                nbFichiers += r.FileCount;
            else
                erreurs.Add(string.Format(Strings.SrvToutAvDossierEchec, nom, r.ErrorMessage));
        }
        resume.AppendLine(erreurs.Count == 0
            ? string.Format(Strings.SrvToutResumeFichiersOk, nbFichiers)
            : string.Format(Strings.SrvToutResumeFichiersKo, string.Join(" ; ", erreurs)));

        progressEtape?.Report(Strings.SrvToutEtapeSauvFavoris);
        var favoris = await BackupFavorisAsync(session);
        resume.AppendLine(favoris.Success
            ? string.Format(Strings.SrvToutResumeFavorisOk, favoris.NbFavoris)
            : string.Format(Strings.SrvToutResumeFavorisKo, favoris.ErrorMessage));

        progressEtape?.Report(Strings.SrvToutEtapeSauvLogiciels);
        var logiciels = await BackupLogicielsAsync(session);
        resume.AppendLine(logiciels.Success
            ? string.Format(Strings.SrvToutResumeLogicielsOk, logiciels.NbLogiciels)
            : string.Format(Strings.SrvToutResumeLogicielsKo, logiciels.ErrorMessage));

        progressEtape?.Report(Strings.SrvToutEtapeSauvMdp);
        string mdp = await BackupMotsDePasseAsync(session);
        // Meme lecture que HomeView : un echec commence par "Erreur"/"Error", un vide par "Aucun"/"No ".
        bool mdpOk = !new[] { "Erreur", "Error", "Aucun", "No " }.Any(d => mdp.StartsWith(d, StringComparison.OrdinalIgnoreCase));
        resume.AppendLine(mdpOk
            ? string.Format(Strings.SrvToutResumeMdpOk, mdp)
            : string.Format(Strings.SrvToutResumeMdpKo, mdp));

        return new ToutResult(erreurs.Count == 0, resume.ToString().TrimEnd(), null);
    }

    public async Task<ToutResult> RestoreToutAsync(Session session, string folderPath, IProgress<BackupProgress> progressFichiers = null, IProgress<string> progressEtape = null, string deviceIdSource = null)
    {
        var resume = new StringBuilder();

        progressEtape?.Report(Strings.SrvToutEtapeRestFichiers);
        var fichiers = await RestoreToFolderAsync(session, folderPath, progressFichiers, deviceIdSource);
        if (fichiers.Success)
        {
            resume.Append(string.Format(Strings.SrvToutResumeRestFichiersOk, fichiers.FileCount));
            if (fichiers.FailedCount > 0)
                resume.Append(string.Format(Strings.SrvToutResumeRestFichiersIllisibles, fichiers.FailedCount));
            resume.AppendLine(string.Format(Strings.SrvToutResumeRestFichiersDossier, folderPath));
        }
        else
        {
            resume.AppendLine(string.Format(Strings.SrvToutResumeRestFichiersKo, fichiers.ErrorMessage));
        }

        progressEtape?.Report(Strings.SrvToutEtapeRestFavoris);
        var favoris = await RestoreFavorisAsync(session, deviceIdSource);
        resume.AppendLine(favoris.Success
            ? string.Format(Strings.SrvToutResumeRestFavorisOk, favoris.NbFavoris, favoris.CheminHtml)
            : string.Format(Strings.SrvToutResumeFavorisKo, favoris.ErrorMessage));

        progressEtape?.Report(Strings.SrvToutEtapeRestLogiciels);
        var logiciels = await RestoreLogicielsAsync(session, deviceIdSource);
        resume.AppendLine(logiciels.Success
            ? string.Format(Strings.SrvToutResumeRestLogicielsOk, logiciels.NbLogiciels, logiciels.CheminHtml)
            : string.Format(Strings.SrvToutResumeLogicielsKo, logiciels.ErrorMessage));

        progressEtape?.Report(Strings.SrvToutEtapeRestMdp);
        var mdp = await RestoreMotsDePasseAsync(session, deviceIdSource);
        var parties = new List<string>();
        if (mdp.EcritsDirectement > 0) parties.Add(string.Format(Strings.SrvToutResumeRestMdpEcritures, mdp.EcritsDirectement));
        if (mdp.Ignores > 0) parties.Add(string.Format(Strings.SrvToutResumeRestMdpDejaPresent, mdp.Ignores));
        if (mdp.NavigateursOuverts.Count > 0) parties.Add(string.Format(Strings.HomeRestoreMdpNavOuverts, string.Join(", ", mdp.NavigateursOuverts)));
        if (mdp.CheminCsvFallback != null) parties.Add(string.Format(Strings.SrvToutResumeRestMdpVoirCsv, mdp.CheminCsvFallback));
        resume.AppendLine(parties.Count > 0
            ? Strings.SrvToutResumeRestMdpPrefix + string.Join(", ", parties)
            : string.Format(Strings.SrvToutResumeRestMdpAucun, string.Join(" ", mdp.NavigateursCsv)));

        return new ToutResult(fichiers.Success, resume.ToString().TrimEnd(), null);
    }

    // ============================================================
    // Transport
    // ============================================================

    private async Task<(HttpStatusCode Statut, JsonElement Corps)> AppelerAsync(HttpMethod methode, string chemin, string token, object corps)
    {
        using var requete = new HttpRequestMessage(methode, chemin) { Content = JsonContent.Create(corps, corps.GetType(), options: Json) };
        if (token != null)
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var reponse = await _http.SendAsync(requete);
        string texte = await reponse.Content.ReadAsStringAsync();
        JsonElement element = default;
        if (!string.IsNullOrWhiteSpace(texte))
        {
            try { element = JsonDocument.Parse(texte).RootElement.Clone(); }
            catch (JsonException) { }
        }
        return (reponse.StatusCode, element);
    }

    /// <summary>Chiffre avec le FEK de la session et depose l'objet dans l'espace du compte.</summary>
    private async Task EnvoyerAsync(Session session, string chemin, byte[] clair)
    {
        var (statut, corps) = await AppelerAsync(HttpMethod.Post, "storage/v1/upload", session.AccessToken, new { chemin });
        if (statut != HttpStatusCode.OK)
            throw new EchecStockage(EtapeStockage.Preparation);
        string url = Texte(corps, "url");
        if (string.IsNullOrEmpty(url))
            throw new EchecStockage(EtapeStockage.UrlVide);
        using var contenu = new ByteArrayContent(FileEncryption.Encrypt(clair, session.Fek));
        using var reponse = await _http.PutAsync(url.TrimStart('/'), contenu);
        if (!reponse.IsSuccessStatusCode)
            throw new EchecStockage(EtapeStockage.Transfert);
    }

    /// <summary>Objet chiffre tel que stocke, null s'il n'existe pas.</summary>
    private async Task<byte[]> TelechargerAsync(Session session, string chemin, string proprietaireId)
    {
        var (statut, corps) = await AppelerAsync(HttpMethod.Post, "storage/v1/download", session.AccessToken, new { chemin, proprietaire_id = proprietaireId });
        if (statut == HttpStatusCode.NotFound)
            return null;
        if (statut != HttpStatusCode.OK)
            throw new EchecStockage(EtapeStockage.Preparation);
        string url = Texte(corps, "url");
        if (string.IsNullOrEmpty(url))
            throw new EchecStockage(EtapeStockage.UrlVide);
        using var reponse = await _http.GetAsync(url.TrimStart('/'));
        if (!reponse.IsSuccessStatusCode)
            throw new EchecStockage(EtapeStockage.Transfert);
        return await reponse.Content.ReadAsByteArrayAsync();
    }

    private static Session SessionDepuis(string email, JsonElement corps, byte[] fek)
        => new Session(email, corps.GetProperty("access_token").GetString(), fek) { RefreshToken = corps.GetProperty("refresh_token").GetString() };

    private static string Texte(JsonElement corps, string nom)
        => corps.ValueKind == JsonValueKind.Object && corps.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string MessageErreur(JsonElement corps, HttpStatusCode statut)
        => Texte(corps, "error") ?? $"HTTP {(int)statut}";

    private static string Empreinte(string cheminRelatif)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(cheminRelatif)));

    /// <summary>Bureau de l'utilisateur, cree s'il manque : rapports et CSV des restaurations.</summary>
    internal static string Bureau()
    {
        string bureau = Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify);
        Directory.CreateDirectory(bureau);
        return bureau;
    }

    private record Coffre(byte[] Sel, byte[] FekMdp, byte[] FekRecuperation, byte[] ClePublique, byte[] ClePrivee);

    private record Partage(string ProprietaireId, string ProprietaireEmail, byte[] FekChiffre);

    private enum EtapeStockage { Preparation, UrlVide, Transfert }

    /// <summary>Echec d'un transfert vers ou depuis le stockage du serveur.</summary>
    private sealed class EchecStockage : Exception
    {
        public EtapeStockage Etape { get; }

        public EchecStockage(EtapeStockage etape) : base(etape.ToString()) => Etape = etape;

        public string Choisir(string preparation, string urlVide, string transfert) => Etape switch
        {
            EtapeStockage.Preparation => preparation,
            EtapeStockage.UrlVide => urlVide,
            _ => transfert,
        };
    }
}
