/*
 * Runs the login screen. It checks the two fields, calls App.Engine.LoginAsync, then acts on the
 * outcome. On success it registers this PC against the account's device quota before opening
 * HomeView. NeedsVault opens CreateVaultView with the token the engine returned, and any other
 * outcome shows an error. The login button is disabled and relabelled for the whole call and
 * restored in the finally block. All messages go through ShowError and HideError on a single
 * ErrorText.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using PrileVex.App.Resources;
using PrileVex.App.Services;
using PrileVex.App.Models;

namespace PrileVex.App.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute = true makes the OS open the address with its default handler, such as
        // the browser; without it Process.Start tries to run the URL as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking the event handled stops WPF from also trying to navigate to the link itself.
        e.Handled = true;
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        string email = EmailBox.Text.Trim();
        string password = PasswordBox.Password;

        // Only the email is trimmed. The password is kept exactly as typed, but one made only of
        // spaces is still rejected here.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            ShowError(Strings.LoginErreurChamps);
            return;
        }

        HideError();
        LoginButton.IsEnabled = false;
        LoginButton.Content = Strings.LoginEnCours;

        try
        {
            LoginResult result = await App.Engine.LoginAsync(email, password);
            // The cast expects the hosting window to be MainWindow; any failure here ends in the
            // catch below.
            MainWindow window = (MainWindow)Window.GetWindow(this);

            switch (result.Outcome)
            {
                case LoginOutcome.Ok:
                    {
                        bool pcOk = await EnregistrerPcAsync(result.Session);
                        // A return inside try still runs finally, so the button is re-enabled for
                        // another attempt.
                        if (!pcOk) return; // de garde : on reste sur Login, erreur affichee
                        window.Navigate(new HomeView(result.Session));
                        break;
                    }
                case LoginOutcome.NeedsVault:
                    // Le token validé par le moteur est celui qu'il faut passer,
                    // pas celui des préférences (non persisté à ce stade).
                    window.Navigate(new CreateVaultView(email, password, result.Token));
                    break;
                default:
                    ShowError(result.ErrorMessage ?? Strings.LoginErreurDefaut);
                    break;
            }
        }
        catch (Exception ex)
        {
            ShowError(Strings.LoginErreurConnexion + ex.Message);
        }
        finally
        {
            LoginButton.IsEnabled = true;
            LoginButton.Content = Strings.LoginBouton;
        }
    }

    /// <summary>
    /// Enregistre ce poste dans le quota famille avant d'entrer dans le coffre.
    /// </summary>
    private async Task<bool> EnregistrerPcAsync(PrileVex.App.Models.Session session)
    {
        string deviceId = PcIdService.GetOuCreerDeviceId();
        string nom = PcIdService.NomSuggere();

        PcRegisterResult result = await App.Engine.RegisterPcAsync(session, deviceId, nom);
        if (result.Ok) return true;

        // Only this code gets the quota dialog. Limite, Plan and Actifs fill placeholders {0}, {1}
        // and {2} of the resource string, and Yes is the default button.
        if (result.Code == "LIMITE_ATTEINTE")
        {
            string message = string.Format(
                Strings.PcLimiteAtteinte, result.Limite, result.Plan, result.Actifs);

            if (MessageBox.Show(message, Strings.PcLimiteTitre, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes)
                == MessageBoxResult.Yes)
            {
                // Any UI language other than English falls back to French, so de-DE gives "fr".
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
            // Whether or not the browser opened, registration failed, so this returns false and
            // the caller stays on the login screen.
            ShowError(Strings.PcLimiteShort);
            return false;
        }

        // Every other failure code ends here, showing the engine's message after the fixed prefix.
        ShowError(Strings.PcEnregistrementEchec + " " + result.ErrorMessage);
        return false;
    }

    private void ForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        MainWindow window = (MainWindow)Window.GetWindow(this);
        window.Navigate(new RecoveryView());
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorText.Visibility = Visibility.Collapsed;
    }
}
