using System.ComponentModel;

namespace PrileVex.App.Models;

/// <summary>
/// Un dossier Windows utilisateur pouvant être coché pour la sauvegarde.
/// Inclut les dossiers standards (Documents, Images, etc.) et les sous-
/// dossiers personnalisés ajoutés manuellement par l'utilisateur.
/// </summary>
public class DossierSauvegarde : INotifyPropertyChanged
{
    private string _chemin = "";
    private string _nomAffiche = "";
    private bool _coche;
    /// <summary>
    /// -1 marks "not computed", but the display strings check _calculTermine instead, so a finished
    /// scan left at -1 shows "vide".
    /// </summary>
    private long _tailleOctets = -1;
    private int _nbFichiers = -1;
    private bool _estStandard = true;
    private bool _calculTermine;

    public string Chemin
    {
        get => _chemin;
        set { _chemin = value; OnChange(); }
    }
    public string NomAffiche
    {
        get => _nomAffiche;
        set { _nomAffiche = value; OnChange(); }
    }
    public bool Coche
    {
        get => _coche;
        set { _coche = value; OnChange(); }
    }
    /// <summary>Taille cumulée des fichiers à sauvegarder, en octets. -1 = pas encore calculé.</summary>
    public long TailleOctets
    {
        get => _tailleOctets;
        // TailleAffichee is derived from this field, so its bindings must be told to refresh as
        // well.
        set { _tailleOctets = value; OnChange(); OnChange(nameof(TailleAffichee)); }
    }
    /// <summary>Nombre de fichiers à sauvegarder. -1 = pas encore calculé.</summary>
    public int NbFichiers
    {
        get => _nbFichiers;
        set
        {
            _nbFichiers = value;
            OnChange();
            OnChange(nameof(NbFichiersAffiche));
        }
    }
    /// <summary>True pour les dossiers standards (Documents, Images…), false pour les ajouts manuels.</summary>
    public bool EstStandard
    {
        get => _estStandard;
        set { _estStandard = value; OnChange(); OnChange(nameof(EstPersonnalise)); }
    }
    /// <summary>True quand le scan de la taille/du nombre de fichiers est terminé (même si vide).</summary>
    public bool CalculTermine
    {
        get => _calculTermine;
        // Both display strings depend on this flag, so each one is raised again.
        set { _calculTermine = value; OnChange(); OnChange(nameof(TailleAffichee)); OnChange(nameof(NbFichiersAffiche)); }
    }

    /// <summary>Inverse de EstStandard, utilisé pour la visibilité du badge "Non standard".</summary>
    public bool EstPersonnalise => !_estStandard;

    /// <summary>Taille lisible : Mo/Go, calcul en cours, ou vide.</summary>
    public string TailleAffichee
    {
        get
        {
            // Checked first, so the -1 sentinel never reads as "vide" while the scan is still
            // running.
            if (!_calculTermine) return "calcul en cours...";
            if (_tailleOctets <= 0) return "vide";
            if (_tailleOctets < 1024) return $"{_tailleOctets} o";
            double mo = _tailleOctets / (1024.0 * 1024.0);
            // Integer division truncates: 1,500 bytes gives "1 Ko".
            if (mo < 1) return $"{_tailleOctets / 1024} Ko";
            // Formatted with the invariant culture and then given a comma, so 5,242,880 bytes
            // always reads "5,0 Mo" whatever the UI culture.
            if (mo < 1024) return $"{mo.ToString("F1", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')} Mo";
            double go = mo / 1024.0;
            return $"{go.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',')} Go";
        }
    }
    /// <summary>Nombre de fichiers lisible, chaîne vide tant que ce n'est pas calculé.</summary>
    public string NbFichiersAffiche
    {
        get
        {
            if (!_calculTermine) return "";
            if (_nbFichiers <= 0) return "vide";
            return $"{_nbFichiers} fichier(s)";
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name. Derived properties are raised by
    /// explicit name.
    /// </summary>
    private void OnChange([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
