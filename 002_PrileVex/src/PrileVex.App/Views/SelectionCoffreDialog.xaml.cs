/*
 * Modal window that lists the shared vaults the session can open and returns the one clicked. The
 * list loads when the window shows, and each vault becomes a clickable card built in code. A click
 * stores the vault in CoffreSelectionne and closes with DialogResult true; cancel closes with
 * false. Setting DialogResult works only when the window was opened with ShowDialog.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrileVex.App.Models;
using PrileVex.App.Resources;
using PrileVex.App.Services;

namespace PrileVex.App.Views;

/// <summary>
/// Dialogue pour choisir quel coffre partage ouvrir quand on a un
/// compte beneficiaire avec plusieurs donneurs. Une carte par
/// coffre, clic charge et ferme.
/// </summary>
public partial class SelectionCoffreDialog : Window
{
    private readonly IRenveraEngine _engine;
    private readonly Session _session;

    /// <summary>
    /// Stays null until a card is clicked, so after a cancel the caller gets null.
    /// </summary>
    public CoffrePartage? CoffreSelectionne { get; private set; }

    public SelectionCoffreDialog(IRenveraEngine engine, Session session)
    {
        InitializeComponent();
        _engine = engine;
        _session = session;
        // Errors cannot escape this async lambda, since ChargerCoffresAsync catches every
        // exception itself.
        Loaded += async (_, _) => await ChargerCoffresAsync();
    }

    private async Task ChargerCoffresAsync()
    {
        try
        {
            var coffres = await _engine.ListerCoffresPartagesAsync(_session);

            // The loader is hidden on both the result path and the error path.
            LoaderText.Visibility = Visibility.Collapsed;

            // A null list and an empty list both show the same empty message.
            if (coffres == null || coffres.Count == 0)
            {
                EmptyText.Visibility = Visibility.Visible;
                return;
            }

            ListeScroll.Visibility = Visibility.Visible;

            foreach (var coffre in coffres)
            {
                ListePanel.Children.Add(CreerCarteCoffre(coffre));
            }
        }
        catch (Exception ex)
        {
            LoaderText.Visibility = Visibility.Collapsed;
            ErreurText.Text = TextesPartage.DialogErreur + Environment.NewLine + ex.Message;
            ErreurText.Visibility = Visibility.Visible;
        }
    }

    private Border CreerCarteCoffre(CoffrePartage coffre)
    {
        // The card keeps the vault in Tag, but the click handler below uses the captured coffre
        // directly.
        var border = new Border
        {
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.Hand,
            Background = Brushes.White,
            Tag = coffre
        };

        // Hover subtil en gris clair plutôt qu'un changement violent.
        var hoverBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC"));
        border.MouseEnter += (_, _) => border.Background = hoverBrush;
        border.MouseLeave += (_, _) => border.Background = Brushes.White;
        // Selection fires on button release, so a press alone does nothing.
        border.MouseLeftButtonUp += (_, _) => Selectionner(coffre);

        var contenu = new StackPanel();

        // Email du donneur en gros pour identifier rapidement.
        string titre = string.IsNullOrWhiteSpace(coffre.ProprietaireEmail)
            ? TextesPartage.DialogProprietaireInconnu
            : coffre.ProprietaireEmail;

        contenu.Children.Add(new TextBlock
        {
            Text = titre,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"))
        });

        contenu.Children.Add(new TextBlock
        {
            Text = TextesPartage.DialogPartagePar + (coffre.ProprietaireEmail ?? coffre.ProprietaireId),
            FontSize = 12,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B")),
            Margin = new Thickness(0, 6, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        border.Child = contenu;
        return border;
    }

    private void Selectionner(CoffrePartage coffre)
    {
        // The vault is stored before DialogResult, so the caller can read it as soon as ShowDialog
        // returns.
        CoffreSelectionne = coffre;
        DialogResult = true;
        Close();
    }

    private void BtnAnnuler_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
