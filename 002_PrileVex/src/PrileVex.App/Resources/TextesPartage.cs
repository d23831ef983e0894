namespace PrileVex.App.Resources;

/// <summary>
/// Textes localisés FR/EN de la fonctionnalité "Coffres partagés" côté app desktop :
/// la carte d'accès dans les paramètres + la boîte de dialogue
/// qui liste les propriétaires ayant partagé leur coffre avec ce compte.
/// </summary>
public static class TextesPartage
{
    /// <summary>
    /// Re-evaluated on every access, so a change of UI culture applies to the next text read. Any
    /// French culture (fr-FR, fr-CA…) gives French, and every other language falls back to English.
    /// </summary>
    private static bool Fr => System.Globalization.CultureInfo
        .CurrentUICulture.TwoLetterISOLanguageName == "fr";

    // ---------- carte d'accès (page paramètres) ----------
    public static string CarteTitre => Fr ? "Coffre partage" : "Shared vault";
    public static string CarteDescription => Fr
        ? "Restaurez les fichiers d'un membre de votre famille qui partage son coffre avec vous."
        : "Restore files from a family member who shares their vault with you.";
    public static string CarteBouton => Fr
        ? "Voir les coffres partages" : "View shared vaults";

    // ---------- boîte de dialogue ----------
    public static string DialogTitre =>
        Fr ? "Restaurer depuis un coffre partage" : "Restore from a shared vault";
    public static string DialogDescription => Fr
        ? "Choisissez le coffre familial a partir duquel restaurer des fichiers."
        : "Choose the family vault to restore files from.";
    public static string DialogChargement =>
        Fr ? "Chargement des coffres partages..." : "Loading shared vaults...";
    public static string DialogAucun => Fr
        ? "Aucun coffre n'est partage avec vous pour le moment."
        : "No vault is currently shared with you.";
    public static string DialogErreur => Fr
        ? "Impossible de charger les coffres partages."
        : "Unable to load shared vaults.";
    /// <summary>
    /// The trailing space lets the owner's name be appended directly.
    /// </summary>
    public static string DialogPartagePar => Fr ? "Partage par " : "Shared by ";
    public static string DialogProprietaireInconnu => Fr
        ? "(proprietaire inconnu)" : "(unknown owner)";

    // ---------- barre de progression en cours de restauration ----------
    public static string ProgressRestoreCoffrePartage => Fr
        ? "Restauration depuis le coffre partage en cours..."
        : "Restoring from shared vault...";
}
