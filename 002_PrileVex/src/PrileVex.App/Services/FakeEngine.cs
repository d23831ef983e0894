using PrileVex.App.Models;

namespace PrileVex.App.Services
{
    public class FakeEngine : IRenveraEngine
    {
        public string GenerateRecoveryPhrase()
        {
            return "abandon ability able about above absent absorb abstract absurd abuse access accident";
        }

        public Task<LoginResult> LoginAsync(string email, string password)
        {
            return Task.FromResult(new LoginResult(LoginOutcome.Ok, new Session(email, "fake-token", new byte[32]), null, null));
        }

        public Task<VaultCreationResult> CreateVaultAsync(string email, string password, string token, string recoveryPhrase)
        {
            return Task.FromResult(new VaultCreationResult(true, null, new Session(email, token, new byte[32])));
        }

        public Task<SimpleResult> SendRecoveryCodeAsync(string email)
        {
            return Task.FromResult(new SimpleResult(true, null));
        }

        public Task<RecoveryResult> RecoverAsync(string email, string code, string recoveryPhrase, string newPassword)
        {
            return Task.FromResult(new RecoveryResult(true, null, new Session(email, "fake-token", new byte[32])));
        }

        public Task<BackupResult> BackupFolderAsync(Session session, string folderPath, IProgress<BackupProgress>? progress = null, string prefixeRelatif = "")
        {
            return Task.FromResult(new BackupResult(true, 42, null));
        }

        public Task<RestoreResult> RestoreToFolderAsync(Session session, string destination, IProgress<BackupProgress>? progress = null, string? deviceIdSource = null, string? ownerId = null, byte[]? fekSource = null)
        {
            return Task.FromResult(new RestoreResult(true, 42, 0, null));
        }

        public Task<List<CoffrePartage>> ListerCoffresPartagesAsync(Session session)
        {
            return Task.FromResult(new List<CoffrePartage>());
        }

        public Task<FavorisResult> BackupFavorisAsync(Session session)
        {
            return Task.FromResult(new FavorisResult(true, 10, null, null));
        }

        public Task<FavorisResult> RestoreFavorisAsync(Session session, string? deviceIdSource = null)
        {
            return Task.FromResult(new FavorisResult(true, 10, null, null));
        }

        public Task<LogicielsResult> BackupLogicielsAsync(Session session)
        {
            return Task.FromResult(new LogicielsResult(true, 25, null, null));
        }

        public Task<LogicielsResult> RestoreLogicielsAsync(Session session, string? deviceIdSource = null)
        {
            return Task.FromResult(new LogicielsResult(true, 25, null, null));
        }

        public Task<string> BackupMotsDePasseAsync(Session session)
        {
            return Task.FromResult("(FakeEngine) 12 mots de passe sauvegardes.");
        }

        public Task<ResultatMdp> RestoreMotsDePasseAsync(Session session, string? deviceIdSource = null)
        {
            return Task.FromResult(new ResultatMdp(12, 0, new List<string>(), null, new List<string>()));
        }

        public Task<ToutResult> BackupToutAsync(Session session, IProgress<BackupProgress>? progressFichiers = null, IProgress<string>? progressEtape = null)
        {
            return Task.FromResult(new ToutResult(true,
                "OK Fichiers : 42 fichier(s).\nOK Favoris : 10.\nOK Logiciels : 25.\nOK Mots de passe : 12.", null));
        }

        public Task<ToutResult> RestoreToutAsync(Session session, string folderPath, IProgress<BackupProgress>? progressFichiers = null, IProgress<string>? progressEtape = null, string? deviceIdSource = null)
        {
            return Task.FromResult(new ToutResult(true,
                "OK Fichiers : 42 fichier(s) restaure(s).\nOK Favoris : 10.\nOK Logiciels : 25.\nOK Mots de passe : 12 ecriture(s).", null));
        }

        public Task<PcRegisterResult> RegisterPcAsync(Session session, string deviceId, string nom)
        {
            return Task.FromResult(new PcRegisterResult(true, null, null, "fake-pc-id", "cree", 1, 1, "solo"));
        }

        public Task<PcListResult> ListPcsAsync(Session session)
        {
            return Task.FromResult(new PcListResult(true, null,
                new List<PcInfo>
                {
                    new PcInfo("fake-pc-id", "fake-dev-id", "PC de test", DateTime.Now, DateTime.Now),
                }, 1, 1, "solo"));
        }

        public Task<SimpleResult> RenamePcAsync(Session session, string deviceId, string nouveauNom)
        {
            return Task.FromResult(new SimpleResult(true, null));
        }

        public Task<SimpleResult> DeletePcAsync(Session session, string deviceId)
        {
            return Task.FromResult(new SimpleResult(true, null));
        }
    }
}
