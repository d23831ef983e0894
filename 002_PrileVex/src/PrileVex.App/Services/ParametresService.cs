using System.Text.Json;

namespace PrileVex.App.Services;

/// <summary>Parametres de la sauvegarde automatique et dossiers choisis.</summary>
public class ParametresAuto
{
    public List<string> DossiersASauvegarder { get; set; } = new();
    public string DossierSauvegarde { get; set; } = "";
    public bool Active { get; set; }
    public string Langue { get; set; } = "";
    public string Email { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string FekBase64 { get; set; } = "";
    public string DerniereSauvegarde { get; set; } = "";

    /// <summary>Dossiers a sauvegarder, sinon l'ancien dossier unique ; vide s'il n'y en a aucun.</summary>
    public List<string> DossiersEffectifs()
    {
        if ((DossiersASauvegarder?.Count ?? 0) == 0 && !string.IsNullOrWhiteSpace(DossierSauvegarde))
            return new List<string> { DossierSauvegarde };
        return DossiersASauvegarder ?? new List<string>();
    }
}

/// <summary>Persistance locale des parametres (parametres.json dans AppData).</summary>
public static class ParametresService
{
    private static string CheminFichier()
    {
        string dossier = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrileVex");
        Directory.CreateDirectory(dossier);
        return Path.Combine(dossier, "parametres.json");
    }

    /// <summary>Parametres enregistres, null si aucun fichier ou fichier illisible.</summary>
    public static ParametresAuto? Charger()
    {
        try
        {
            string chemin = CheminFichier();
            if (!File.Exists(chemin)) return null;
            return JsonSerializer.Deserialize<ParametresAuto>(File.ReadAllText(chemin));
        }
        catch { return null; }
    }

    public static void Enregistrer(ParametresAuto p)
    {
        File.WriteAllText(CheminFichier(), JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true }));
    }
}
