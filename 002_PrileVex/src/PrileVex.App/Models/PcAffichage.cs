using System.Windows;
using PrileVex.App.Services;

namespace PrileVex.App.Models;

/// <summary>
/// Ligne affichée dans la liste des PCs du compte.
/// </summary>
public class PcAffichage
{
    public string Id { get; }
    public string DeviceId { get; }
    public string Nom { get; }
    public bool EstCePc { get; }
    public string DerniereSauvegardeText { get; }

    /// <summary>Badge "ce PC" visible uniquement pour la machine courante.</summary>
    public Visibility BadgeVisibility => EstCePc ? Visibility.Visible : Visibility.Collapsed;

    public PcAffichage(PcInfo info, bool estCePc, string jamaisLabel)
    {
        Id = info.Id;
        DeviceId = info.DeviceId;
        Nom = info.Nom;
        EstCePc = estCePc;
        if (info.DerniereSauvegarde.HasValue)
        {
            // The stored time is converted to local time. "g" then gives the UI culture's short
            // date and short time.
            var date = info.DerniereSauvegarde.Value.ToLocalTime();
            DerniereSauvegardeText = date.ToString("g", System.Globalization.CultureInfo.CurrentUICulture);
            return;
        }
        // When no backup is recorded, the caller-provided label is shown instead.
        DerniereSauvegardeText = jamaisLabel;
    }
}
