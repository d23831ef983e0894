/*
 * Defines the records that carry PC registration and listing results, and two static helpers that
 * persist per-user settings in a PrileVex folder under LocalApplicationData. LocalisationService
 * stores the chosen language as a text file and applies it to thread cultures. ManifestService
 * keeps one JSON string dictionary per device. Both helpers rebuild the folder path and create it
 * on every call, and they swallow I/O errors so that callers get defaults instead of exceptions.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PrileVex.App.Services;

/// <summary>Un PC enregistre cote PC-Vault.</summary>
public record PcInfo(
    string Id,
    string DeviceId,
    string Nom,
    DateTime? CreatedAt,
    DateTime? DerniereSauvegarde);

public record PcRegisterResult(
    bool Ok,
    string Code,
    string ErrorMessage,
    string PcId,
    string Etat,
    int Limite,
    int Actifs,
    string Plan);

public record PcListResult(
    bool Ok,
    string ErrorMessage,
    List<PcInfo> Pcs,
    int Limite,
    int Actifs,
    string Plan);

/// <summary>Persistance locale de la langue choisie (fichier dans AppData).</summary>
public static class LocalisationService
{
    private const string LangueFr = "fr";
    private const string LangueEn = "en";

    /// <summary>
    /// Creating the directory here means every read or write can assume the folder exists.
    /// CreateDirectory does nothing when the folder is already there.
    /// </summary>
    private static string CheminFichier()
    {
        string dossier = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrileVex");
        Directory.CreateDirectory(dossier);
        return Path.Combine(dossier, "langue.txt");
    }

    /// <summary>Langue preferee : "fr" ou "en" (FR par defaut).</summary>
    public static string LireLanguePreferee()
    {
        try
        {
            string chemin = CheminFichier();
            if (File.Exists(chemin))
            {
                string lu = File.ReadAllText(chemin).Trim().ToLowerInvariant();
                // The file is accepted only if it holds exactly "fr" or "en" after trimming and
                // lowercasing. For example, " EN\n" gives "en", while "de" falls through to the
                // system culture.
                if (lu == LangueFr || lu == LangueEn) return lu;
            }
        }
        catch { }

        // Fallback : culture systeme (EN si l'interface Windows est en anglais, sinon FR).
        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == LangueEn
            ? LangueEn : LangueFr;
    }

    public static void EnregistrerLanguePreferee(string langue)
    {
        // Any value other than "en", including null, is stored as "fr". For example, "EN" gives
        // "en" and "es" gives "fr".
        string normalisee = langue?.ToLowerInvariant() == LangueEn ? LangueEn : LangueFr;
        try
        {
            File.WriteAllText(CheminFichier(), normalisee);
        }
        catch { }
    }

    /// <summary>Applique "fr" / "en" aux threads courants (UI + background).</summary>
    public static void AppliquerCulture()
    {
        var ci = new System.Globalization.CultureInfo(LireLanguePreferee());
        System.Threading.Thread.CurrentThread.CurrentCulture = ci;
        System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        // Setting the default cultures makes threads started later use the same language, not only
        // the calling thread.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
    }
}

/// <summary>Manifeste de sauvegarde local par appareil (dictionnaire persiste en JSON).</summary>
public static class ManifestService
{
    private static string Dossier()
    {
        string dossier = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrileVex");
        Directory.CreateDirectory(dossier);
        return dossier;
    }

    private static string Chemin(string deviceId)
    {
        string id = deviceId ?? "";
        // Characters that are invalid in file names become '_', so "a/b" gives
        // "manifest-a_b.json". A null or empty id maps to "default". Different ids can map to the
        // same file.
        foreach (char c in Path.GetInvalidFileNameChars()) id = id.Replace(c, '_');
        if (string.IsNullOrEmpty(id)) id = "default";
        return Path.Combine(Dossier(), $"manifest-{id}.json");
    }

    public static Dictionary<string, string> Charger(string deviceId)
    {
        try
        {
            string chemin = Chemin(deviceId);
            if (!File.Exists(chemin)) return new Dictionary<string, string>();
            // The literal JSON null deserializes to null, which is mapped to an empty dictionary.
            // Malformed JSON throws and also yields an empty dictionary.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(chemin));
            return dict ?? new Dictionary<string, string>();
        }
        catch { return new Dictionary<string, string>(); }
    }

    public static void Sauvegarder(string deviceId, Dictionary<string, string> manifeste)
    {
        try
        {
            string json = JsonSerializer.Serialize(manifeste);
            string chemin = Chemin(deviceId);
            // The JSON is written fully to a .tmp file before the old manifest is deleted and
            // replaced. A failure while writing leaves the previous manifest in place.
            string tmp = chemin + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(chemin)) File.Delete(chemin);
            File.Move(tmp, chemin);
        }
        catch { /* manifest non critique */ }
    }
}
