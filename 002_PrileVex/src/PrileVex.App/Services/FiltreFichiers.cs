namespace PrileVex.App.Services;

/// <summary>
/// Filtre unifié des fichiers parasites du système, pour ne jamais inclure
/// des fichiers techniques Windows ou temporaires, ni parcourir des dossiers volatils.
/// </summary>
public static class FiltreFichiers
{
    /// <summary>Noms de fichiers toujours ignorés (comparaison insensible à la casse).</summary>
    private static readonly string[] NomsExacts =
    {
        "thumbs.db", "ehthumbs.db", "desktop.ini",
        ".ds_store", "pagefile.sys", "hiberfil.sys", "swapfile.sys",
        "dumpstack.log", "ntuser.dat", "usrclass.dat",
    };

    /// <summary>Extensions de fichiers toujours ignorées.</summary>
    private static readonly string[] Extensions =
    {
        ".tmp", ".temp", ".crdownload", ".part", ".partial",
        ".swp",
    };

    /// <summary>Noms de dossiers à ne jamais parcourir (volatils, environnements de build…).</summary>
    private static readonly string[] DossiersIgnores =
    {
        "node_modules", "$recycle.bin", "system volume information",
        ".git", ".svn", ".vs", "__pycache__",
    };

    /// <summary>Vrai si le fichier est un parasite à exclure du scan.</summary>
    public static bool EstParasite(FileInfo? fichier)
    {
        if (fichier == null) return true;
        return EstParasite(fichier.Name);
    }

    /// <summary>Variante par chemin ou nom de fichier.</summary>
    public static bool EstParasite(string? cheminOuNom)
    {
        if (string.IsNullOrWhiteSpace(cheminOuNom)) return true;
        var nom = Path.GetFileName(cheminOuNom).ToLowerInvariant();

        // Préfixes classiques de fichiers temporaires.
        if (nom.StartsWith("~$") || nom.StartsWith(".$")) return true;

        foreach (var n in NomsExacts)
            if (nom == n) return true;

        var ext = Path.GetExtension(nom);
        foreach (var e in Extensions)
            if (ext == e) return true;

        return false;
    }

    /// <summary>Vrai si le dossier est un dossier intermédiaire volatile à ignorer.</summary>
    public static bool EstDossierIgnore(DirectoryInfo? dossier)
    {
        if (dossier == null) return true;
        return EstDossierIgnore(dossier.Name);
    }

    public static bool EstDossierIgnore(string? cheminOuNom)
    {
        if (string.IsNullOrWhiteSpace(cheminOuNom)) return true;
        var nom = Path.GetFileName(cheminOuNom.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    .ToLowerInvariant();
        foreach (var d in DossiersIgnores)
            if (nom == d) return true;
        return false;
    }

    /// <summary>
    /// Parcours récursif d'un dossier en filtrant les parasites à chaque niveau.
    /// Chaque dossier ignoré n'est PAS descendu.
    /// </summary>
    public static List<string> CollecterFichiers(string racine)
    {
        var résultat = new List<string>();
        var pile = new Stack<string>();
        pile.Push(racine);

        while (pile.Count > 0)
        {
            var courant = pile.Pop();
            try
            {
                foreach (var sousDossier in Directory.GetDirectories(courant))
                {
                    if (EstDossierIgnore(sousDossier)) continue;
                    var info = new DirectoryInfo(sousDossier);
                    // Points de reparse / junctions qu'on ne suit pas.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    pile.Push(sousDossier);
                }
            }
            catch { /* sous-dossiers illisibles */ }

            try
            {
                foreach (var f in Directory.GetFiles(courant))
                {
                    if (EstParasite(f)) continue;
                    résultat.Add(f);
                }
            }
            catch { /* dossier illisible */ }
        }

        return résultat;
    }
}
