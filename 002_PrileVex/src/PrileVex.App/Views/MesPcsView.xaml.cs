/*
 * Shows the devices registered under the signed-in session. When the view loads it fetches the
 * list through App.Engine.ListPcsAsync and fills the plan label and the active and limit counters.
 * It then binds the devices, with the current machine marked and listed first. The back link
 * returns to HomeView with the same session, and another link opens the account's device page in
 * the browser.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using PrileVex.App.Models;
using PrileVex.App.Resources;
using PrileVex.App.Services;

namespace PrileVex.App.Views;

/// <summary>
/// Liste des appareils inscrits dans le quota du coffre.
/// </summary>
public partial class MesPcsView : UserControl
{
    private readonly Session _session;

    public MesPcsView(Session session)
    {
        InitializeComponent();
        _session = session;
        // Loading waits for Loaded so the named controls exist and the view is on screen before
        // the await starts.
        Loaded += MesPcsView_Loaded;
    }

    private async void MesPcsView_Loaded(object sender, RoutedEventArgs e)
    {
        StatutText.Text = Strings.MesPcsChargement;

        PcListResult result = await App.Engine.ListPcsAsync(_session);
        if (!result.Ok)
        {
            StatutText.Text = Strings.MesPcsErreurChargement
                              + (result.ErrorMessage == null ? "" : " " + result.ErrorMessage);
            // On failure the counters and list stay empty and only the status line explains why.
            return;
        }

        // This is the same ID LoginView registered, so comparing it with each entry's DeviceId
        // finds this PC.
        string deviceLocal = PcIdService.GetOuCreerDeviceId();
        // Only the exact value "famille" selects the family texts; any other plan, including null,
        // shows the solo ones.
        SousTitre.Text = result.Plan == "famille"
            ? Strings.MesPcsSousTitreFamille
            : Strings.MesPcsSousTitreSolo;
        ActifsText.Text = result.Actifs.ToString();
        LimiteText.Text = result.Limite.ToString();
        PcLabel.Text = Strings.MesPcsLabelPc;
        PlanText.Text = result.Plan == "famille" ? Strings.MesPcsPlanFamille : Strings.MesPcsPlanSolo;

        string jamais = Strings.MesPcsJamais;

        // Sorting descending on the bool puts true first, then sorts by name. For example, A, this
        // PC C and B display as C, A, B.
        var affichages = result.Pcs
            .Select(p => new PcAffichage(p, p.DeviceId == deviceLocal, jamais))
            .OrderByDescending(a => a.EstCePc)
            .ThenBy(a => a.Nom)
            .ToList();

        PcsListControl.ItemsSource = affichages;

        // État vide : sans ça, un coffre sans PC inscrit affichait une page blanche.
        if (affichages.Count == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            EmptyText.Text = Strings.MesPcsAucun;
        }

        // The status line is cleared only on this success path.
        StatutText.Text = "";
    }

    private void Retour_Click(object sender, MouseButtonEventArgs e)
    {
        MainWindow fenetre = (MainWindow)Window.GetWindow(this);
        fenetre.Navigate(new HomeView(_session));
    }

    private void GererWeb_Click(object sender, RoutedEventArgs e)
    {
        string lang = System.Globalization.CultureInfo.CurrentUICulture
            .TwoLetterISOLanguageName == "en" ? "en" : "fr";
        string url = $"https://www.vault-portal.example/{lang}/compte/pcs";
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }
}
