using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PrileVex.App.Models;

namespace PrileVex.App.Services;

/// <summary>
/// Contrat abstrait côté UI pour les opérations de compte, de sauvegarde
/// et de restauration.
/// </summary>
public interface IRenveraEngine
{
    string GenerateRecoveryPhrase();

    Task<LoginResult> LoginAsync(string email, string password);

    Task<VaultCreationResult> CreateVaultAsync(string email,
                                               string password,
                                               string token,
                                               string recoveryPhrase);

    Task<SimpleResult> SendRecoveryCodeAsync(string email);

    Task<RecoveryResult> RecoverAsync(string email,
                                      string code,
                                      string recoveryPhrase,
                                      string newPassword);

    Task<BackupResult> BackupFolderAsync(Session session,
                                         string folderPath,
                                         IProgress<BackupProgress> progress = null,
                                         string prefixeRelatif = "");

    Task<RestoreResult> RestoreToFolderAsync(Session session,
                                             string destination,
                                             IProgress<BackupProgress> progress = null,
                                             string deviceIdSource = null,
                                             string ownerId = null,
                                             byte[] fekSource = null);

    // Liste les coffres que d'autres comptes partagent avec cet utilisateur.
    Task<List<CoffrePartage>> ListerCoffresPartagesAsync(Session session);

    // Module Favoris navigateurs.
    Task<FavorisResult> BackupFavorisAsync(Session session);
    Task<FavorisResult> RestoreFavorisAsync(Session session, string deviceIdSource = null);

    // Module Logiciels & raccourcis.
    Task<LogicielsResult> BackupLogicielsAsync(Session session);
    Task<LogicielsResult> RestoreLogicielsAsync(Session session, string deviceIdSource = null);

    // Module Mots de passe.
    Task<string> BackupMotsDePasseAsync(Session session);
    Task<ResultatMdp> RestoreMotsDePasseAsync(Session session, string deviceIdSource = null);

    // Module "Tout sauvegarder" : enchaine les modules ci-dessus.
    Task<ToutResult> BackupToutAsync(Session session,
                                     IProgress<BackupProgress> progressFichiers = null,
                                     IProgress<string> progressEtape = null);

    // Restaure l'ensemble des modules.
    Task<ToutResult> RestoreToutAsync(Session session,
                                     string folderPath,
                                     IProgress<BackupProgress> progressFichiers = null,
                                     IProgress<string> progressEtape = null,
                                     string deviceIdSource = null);

    // Multi-PC : enregistre (ou met a jour) ce PC dans le compte.
    Task<PcRegisterResult> RegisterPcAsync(Session session, string deviceId, string nom);

    // Multi-PC : liste les PCs enregistres pour ce compte.
    Task<PcListResult> ListPcsAsync(Session session);

    // Multi-PC : renomme un PC (identifie par son identifiant technique).
    Task<SimpleResult> RenamePcAsync(Session session, string deviceId, string nouveauNom);

    // Multi-PC : retire un PC de la liste.
    Task<SimpleResult> DeletePcAsync(Session session, string deviceId);
}

public enum LoginOutcome
{
    Ok,
    NeedsVault,
    Error
}
