using System.Windows;
using PrileVex.App.Models;
using PrileVex.App.Views;

namespace PrileVex.App.Services;

/// <summary>Demande le coffre partage a restaurer (SelectionCoffreDialog, modal).</summary>
public static class SelectionCoffreService
{
    /// <returns>Le coffre choisi, null si annule.</returns>
    public static CoffrePartage? Demander(IRenveraEngine engine, Session session)
    {
        var dialog = new SelectionCoffreDialog(engine, session) { Owner = Application.Current.MainWindow };
        return dialog.ShowDialog() == true ? dialog.CoffreSelectionne : null;
    }
}
