namespace PrileVex.App.Services
{
    /// <summary>Un noeud dans l'arborescence des favoris.</summary>
    public class NoeudFavori
    {
        public string Type { get; set; } = "lien"; // "lien" | "dossier" | "separateur"
        public string Nom { get; set; } = "";
        public string? Url { get; set; }           // null si dossier ou separateur
        public List<NoeudFavori> Enfants { get; set; } = new();
    }

    /// <summary>Favoris d'un navigateur installe sur le PC.</summary>
    public class NavigateurFavoris
    {
        /// <summary>Identifiant technique du navigateur.</summary>
        public string Navigateur { get; set; } = "";
        /// <summary>Racine de l'arborescence des favoris (dossiers et liens).</summary>
        public List<NoeudFavori> Favoris { get; set; } = new();
    }

    /// <summary>Structure de l'export des favoris.</summary>
    public class ExportFavoris
    {
        public int Version { get; set; } = 1;
        public string ExportePar { get; set; } = "PrileVex";
        public string Date { get; set; } = "";
        public List<NavigateurFavoris> Navigateurs { get; set; } = new();
    }
}
