using PrileVex.App.Resources;

namespace PrileVex.App.Services;

/// <summary>
/// Sauvegarde lancee par la tache planifiee (PrileVex.exe --auto) : aucune fenetre,
/// le resultat va dans le journal auto.log.
/// </summary>
public static class SauvegardeAuto
{
    public static async Task ExecuterAsync()
    {
        var parametres = ParametresService.Charger();
        if (parametres == null || !parametres.Active)
        {
            Journaliser(Strings.SrvAutoInactif);
            return;
        }
        if (parametres.DossiersEffectifs().Count == 0)
        {
            Journaliser(Strings.SrvAutoAucunDossier);
            return;
        }

        // La cle est verifiee avant de consommer le refresh token.
        byte[] fek = null;
        try { fek = Convert.FromBase64String(parametres.FekBase64 ?? ""); } catch (FormatException) { }
        if (fek == null || fek.Length != 32)
        {
            Journaliser(Strings.SrvAutoEchecCle);
            return;
        }

        // App.Engine appartient a un type WPF : la sauvegarde a son propre moteur.
        var moteur = new RenveraEngine();
        var session = await moteur.RafraichirSessionAsync(parametres.Email, parametres.RefreshToken, fek);
        if (session == null)
        {
            Journaliser(Strings.SrvAutoEchecSession);
            return;
        }
        parametres.RefreshToken = session.RefreshToken;
        ParametresService.Enregistrer(parametres);

        var resultat = await moteur.BackupToutAsync(session);
        parametres.DerniereSauvegarde = DateTime.Now.ToString("o");
        ParametresService.Enregistrer(parametres);

        string resume = resultat.Resume ?? resultat.ErrorMessage ?? Strings.SrvAutoAucunResume;
        Journaliser(string.Format(resultat.Success ? Strings.SrvAutoJournalOk : Strings.SrvAutoJournalPartielle, resume));
    }

    /// <summary>Une ligne datee par execution dans auto.log.</summary>
    private static void Journaliser(string message)
    {
        try
        {
            string dossier = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrileVex");
            Directory.CreateDirectory(dossier);
            File.AppendAllText(Path.Combine(dossier, "auto.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message.ReplaceLineEndings(" | ")}{Environment.NewLine}");
        }
        catch { /* journal non critique */ }
    }
}
