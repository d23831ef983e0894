/*
 * Shows a newly generated recovery phrase, lets the user copy it, and creates the vault only after
 * the confirmation box is ticked. The constructor keeps the email, password and token from the
 * caller and generates the phrase once. That same phrase is displayed, copied and sent to the
 * engine. On success, this PC is registered against the new session before the host MainWindow
 * navigates to HomeView. On a reported failure or an exception, the error is shown and the
 * controls become usable again.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PrileVex.App.Models;
using PrileVex.App.Resources;
using PrileVex.App.Services;

namespace PrileVex.App.Views
{
    public partial class CreateVaultView : UserControl
    {
        private readonly string _email;
        private readonly string _password;
        private readonly string _token;
        /// <summary>
        /// Set once in the constructor, so the displayed, copied and submitted phrase always match.
        /// </summary>
        private readonly string _phrase;

        public CreateVaultView(string email, string password, string token)
        {
            InitializeComponent();
            _email    = email;
            _password = password;
            _token    = token;
            _phrase   = App.Engine.GenerateRecoveryPhrase();
            PhraseText.Text = FormatPhrase(_phrase);
        }

        /// <summary>Mots numérotés, deux par ligne, pour une lecture d'un coup d'œil.</summary>
        private static string FormatPhrase(string phrase)
        {
            var mots = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();
            for (int i = 0; i < mots.Length; i++)
            {
                // Example: i=0 and word "alpha" give " 1. alpha" padded to 18 characters; width 2
                // right-aligns numbers up to 99.
                sb.Append($"{i + 1,2}. {mots[i],-18}");
                // Breaks after every second word except the last, so 12 words give 6 lines with no
                // trailing newline.
                if ((i + 1) % 2 == 0 && i + 1 < mots.Length) sb.Append('\n');
            }
            return sb.ToString();
        }

        private async void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // Presse-papiers distant (partage d'écran en télésurveillance) :
            // l'écriture est refusée, alors on ne plante pas.
            try
            {
                Clipboard.SetText(_phrase);
                CopyButton.Content = Strings.CreateVaultCopiee;
                // Restores the copy label after two seconds; each click starts its own delay.
                await Task.Delay(2000);
                CopyButton.Content = Strings.CreateVaultCopier;
            }
            catch { }
        }

        private void ConfirmCheck_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so only an explicit true enables creation.
            CreateButton.IsEnabled = ConfirmCheck.IsChecked == true;
        }

        private async void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            // Both controls stay disabled during the engine call, which blocks a second
            // submission.
            CreateButton.IsEnabled = false;
            ConfirmCheck.IsEnabled = false;
            CreateButton.Content = Strings.CreateVaultEnCours;

            try
            {
                var result = await App.Engine.CreateVaultAsync(_email, _password, _token, _phrase);

                // A success without a session goes to the error branch.
                if (result.Success && result.Session != null)
                {
                    // A host that is not a MainWindow throws on this cast, which lands in the
                    // catch branch.
                    var window = (MainWindow)Window.GetWindow(this);
                    await EnregistrerPcCreation(result.Session);
                    window.Navigate(new HomeView(result.Session));
                }
                else
                {
                    // Uses the default text when the engine gives no error message.
                    ShowError(result.ErrorMessage ?? Strings.CreateVaultErreurDefaut);
                    CreateButton.IsEnabled = true;
                    ConfirmCheck.IsEnabled = true;
                    CreateButton.Content   = Strings.CreateVaultBouton;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from creation, registration or navigation restore the same editable
                // state as a reported failure.
                ShowError(Strings.CommunErreurPrefixe + ex.Message);
                CreateButton.IsEnabled = true;
                ConfirmCheck.IsEnabled = true;
                CreateButton.Content   = Strings.CreateVaultBouton;
            }
        }

        private void ShowError(string message)
        {
            ErrorText.Text       = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

        // ── Plan PC ───────────────────────────────────────────────────────
        // Enregistre ce PC juste après la création du compte ; si la limite
        // du plan est atteinte, l'utilisateur en est prévenu.
        private async Task EnregistrerPcCreation(Session session)
        {
            string id  = PcIdService.GetOuCreerDeviceId();
            string nom = PcIdService.NomSuggere();
            var r = await App.Engine.RegisterPcAsync(session, id, nom);
            // Only this code triggers a warning; other registration failures are ignored and
            // navigation still happens.
            if (!r.Ok && r.Code == "LIMITE_ATTEINTE")
            {
                // Format arguments in order: limit, plan, active count.
                MessageBox.Show(string.Format(Strings.PcLimiteAtteinte, r.Limite, r.Plan, r.Actifs),
                    Strings.PcLimiteTitre, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
