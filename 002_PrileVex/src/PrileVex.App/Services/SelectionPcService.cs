using System.Windows;
using PrileVex.App.Models;
using PrileVex.App.Views;

namespace PrileVex.App.Services;

/// <summary>Demande le PC source d'une restauration (SelectionPcDialog, modal).</summary>
public static class SelectionPcService
{
    /// <returns>(identifiant technique, nom) du PC choisi, null si annule.</returns>
    public static (string source, string nom)? Demander(IRenveraEngine engine, Session session, string deviceIdCourant)
    {
        var dialog = new SelectionPcDialog(engine, session, deviceIdCourant) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true || dialog.DeviceIdSelectionne == null) return null;
        return (dialog.DeviceIdSelectionne, dialog.NomPcSelectionne ?? "");
    }
}
