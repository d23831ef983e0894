using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PrileVex.App.Models;
using PrileVex.App.Resources;
using PrileVex.App.Services;

namespace PrileVex.App.Views
{
    public partial class SelectionnerDossiersView : UserControl
    {
        private readonly Session _session;
        private readonly ObservableCollection<DossierSauvegarde> _dossiers = new();

        public SelectionnerDossiersView(Session session)
        {
            InitializeComponent();
            _session = session;
            DossiersListe.ItemsSource = _dossiers;
            ChargerDossiers();
        }

        private void ChargerDossiers()
        {
            var parametres = ParametresService.Charger() ?? new ParametresAuto();
            var decouverts = DossiersService.DecouvrirDossiers(parametres.DossiersASauvegarder);

            _dossiers.Clear();
            foreach (var dossier in decouverts)
            {
                _dossiers.Add(dossier);
                // Calcul asynchrone : l'affichage de la liste n'attend pas les stats
                _ = DossiersService.CalculerStatsAsync(dossier);
            }
        }

        private void AjouterDossierButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = Strings.DossiersChoisirDialog,
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var chemin = dialog.FolderName;
            if (_dossiers.Any(d => string.Equals(d.Chemin, chemin, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(Strings.DossiersDejaDansListe, Strings.CommunDialogTitre, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var nouveau = new DossierSauvegarde
            {
                Chemin = chemin,
                NomAffiche = Path.GetFileName(chemin.TrimEnd(Path.DirectorySeparatorChar)),
                Coche = true,
                EstStandard = false,
            };
            _dossiers.Add(nouveau);
            _ = DossiersService.CalculerStatsAsync(nouveau);
        }

        private void EnregistrerButton_Click(object sender, RoutedEventArgs e)
        {
            var parametres = ParametresService.Charger() ?? new ParametresAuto();
            parametres.DossiersASauvegarder = _dossiers.Where(d => d.Coche).Select(d => d.Chemin).ToList();
            ParametresService.Enregistrer(parametres);
            ((MainWindow)Window.GetWindow(this)).Navigate(new HomeView(_session));
        }

        private void AnnulerButton_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Window.GetWindow(this)).Navigate(new HomeView(_session));
        }
    }
}
