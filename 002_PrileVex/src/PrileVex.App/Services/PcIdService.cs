using PrileVex.App.Resources;

namespace PrileVex.App.Services;

/// <summary>Identifiant technique de ce PC (GUID conserve dans device-id.txt).</summary>
public static class PcIdService
{
    public static string GetOuCreerDeviceId()
    {
        string dossier = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrileVex");
        Directory.CreateDirectory(dossier);
        string chemin = Path.Combine(dossier, "device-id.txt");
        if (File.Exists(chemin))
        {
            string lu = File.ReadAllText(chemin).Trim();
            if (Guid.TryParse(lu, out _)) return lu;
        }
        string id = Guid.NewGuid().ToString();
        File.WriteAllText(chemin, id);
        return id;
    }

    /// <summary>Nom propose pour ce PC : le nom de la machine.</summary>
    public static string NomSuggere()
    {
        string nom = Environment.MachineName;
        return string.IsNullOrWhiteSpace(nom) ? Strings.PcNomDefaut : nom;
    }
}
