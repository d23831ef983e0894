using System.Diagnostics;

namespace PrileVex.App.Services;

/// <summary>
/// Tache planifiee Windows (schtasks) qui lance chaque jour une copie du programme avec --auto.
/// La copie (planifie/ dans AppData) survit a une desinstallation ou a un deplacement de l'exe.
/// </summary>
public static class PlanificateurService
{
    private const string NomTache = "PrileVex Sauvegarde automatique";

    private static string DossierCopie() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PrileVex", "planifie");

    /// <summary>Copie le programme et enregistre la tache quotidienne ; true si schtasks a reussi.</summary>
    public static bool Creer(string exePath)
    {
        try
        {
            CopierProgramme(exePath);
            string copie = Path.Combine(DossierCopie(), Path.GetFileName(exePath));
            return Executer("/Create", "/TN", NomTache, "/TR", $"\"{copie}\" --auto", "/SC", "DAILY", "/ST", "12:00", "/F") == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Supprime la tache et la copie du programme.</summary>
    public static void Supprimer()
    {
        try { Executer("/Delete", "/TN", NomTache, "/F"); } catch { }
        try { Directory.Delete(DossierCopie(), true); } catch { }
    }

    /// <summary>Recopie le programme si la copie planifiee existe et que l'exe lance n'est pas cette copie.</summary>
    public static void RafraichirCopieSiInstallee(string exePath)
    {
        string dossier = DossierCopie();
        if (string.IsNullOrEmpty(exePath) || !Directory.Exists(dossier)) return;
        string source = Path.GetDirectoryName(Path.GetFullPath(exePath));
        if (string.Equals(Path.TrimEndingDirectorySeparator(source), Path.TrimEndingDirectorySeparator(Path.GetFullPath(dossier)), StringComparison.OrdinalIgnoreCase))
            return;
        CopierProgramme(exePath);
    }

    private static void CopierProgramme(string exePath)
    {
        string source = Path.GetDirectoryName(Path.GetFullPath(exePath));
        string cible = DossierCopie();
        foreach (var fichier in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string destination = Path.Combine(cible, Path.GetRelativePath(source, fichier));
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(fichier, destination, overwrite: true);
        }
    }

    private static int Executer(params string[] arguments)
    {
        var infos = new ProcessStartInfo("schtasks") { UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in arguments) infos.ArgumentList.Add(a);
        using var processus = Process.Start(infos);
        processus.WaitForExit();
        return processus.ExitCode;
    }
}
