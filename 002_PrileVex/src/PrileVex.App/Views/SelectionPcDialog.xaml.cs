using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrileVex.App.Models;
using PrileVex.App.Resources;
using PrileVex.App.Services;

namespace PrileVex.App.Views
{
    /// <summary>
    /// Fenetre modale de selection de PC source pour une restauration croisee.
    /// Expose <see cref="DeviceIdSelectionne"/> et <see cref="NomPcSelectionne"/> apres fermeture.
    /// </summary>
    public partial class SelectionPcDialog : Window
    {
        private readonly IRenveraEngine _engine;
        private readonly Session _session;
        private readonly string _deviceIdCourant;

        public string? DeviceIdSelectionne { get; private set; }
        public string? NomPcSelectionne { get; private set; }

        public SelectionPcDialog(IRenveraEngine engine, Session session, string deviceIdCourant)
        {
            InitializeComponent();
            _engine = engine;
            _session = session;
            _deviceIdCourant = deviceIdCourant;

            Loaded += async (_, _) => await ChargerPcsAsync();
        }

        private async Task ChargerPcsAsync()
        {
            try
            {
                var result = await _engine.ListPcsAsync(_session);
                LoaderText.Visibility = Visibility.Collapsed;

                if (!result.Ok)
                {
                    ErreurText.Text = Strings.MesPcsErreurChargement +
                        (string.IsNullOrEmpty(result.ErrorMessage) ? string.Empty : Environment.NewLine + result.ErrorMessage);
                    ErreurText.Visibility = Visibility.Visible;
                    return;
                }

                var pcs = result.Pcs;
                if (pcs is null || pcs.Count == 0)
                {
                    EmptyText.Visibility = Visibility.Visible;
                    return;
                }

                ListeScroll.Visibility = Visibility.Visible;

                foreach (var pc in pcs.OrderByDescending(p => p.DeviceId == _deviceIdCourant)
                                      .ThenByDescending(p => p.DerniereSauvegarde ?? DateTime.MinValue)
                                      .ToList())
                {
                    ListePanel.Children.Add(CreerCartePc(pc));
                }
            }
            catch (Exception ex)
            {
                LoaderText.Visibility = Visibility.Collapsed;
                ErreurText.Text = Strings.MesPcsErreurChargement + Environment.NewLine + ex.Message;
                ErreurText.Visibility = Visibility.Visible;
            }
        }

        private Border CreerCartePc(PcInfo pc)
        {
            var border = new Border
            {
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0")!),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.White,
                Tag = pc,
            };

            var hoverBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC")!);
            border.MouseEnter += (_, _) => border.Background = hoverBrush;
            border.MouseLeave += (_, _) => border.Background = Brushes.White;
            border.MouseLeftButtonUp += (_, _) => Selectionner(pc);

            var stack = new StackPanel();

            var nomLigne = new StackPanel { Orientation = Orientation.Horizontal };
            nomLigne.Children.Add(new TextBlock
            {
                Text = pc.Nom,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A")!),
                VerticalAlignment = VerticalAlignment.Center,
            });

            if (pc.DeviceId == _deviceIdCourant)
            {
                var badge = new Border
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#14B8A6")!),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = Strings.MesPcsCePc,
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White,
                    },
                };
                nomLigne.Children.Add(badge);
            }

            stack.Children.Add(nomLigne);

            var date = pc.DerniereSauvegarde is DateTime d
                ? Strings.MesPcsDerniereSauv + " : " + d.ToLocalTime().ToString("g", CultureInfo.CurrentUICulture)
                : Strings.MesPcsDerniereSauv + " : " + Strings.MesPcsJamais;
            stack.Children.Add(new TextBlock
            {
                Text = date,
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B")!),
                Margin = new Thickness(0, 6, 0, 0),
            });

            border.Child = stack;
            return border;
        }

        private void Selectionner(PcInfo pc)
        {
            DeviceIdSelectionne = pc.DeviceId;
            NomPcSelectionne = pc.Nom;
            DialogResult = true;
            Close();
        }

        private void BtnAnnuler_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
