/*
 * Resets a forgotten password in two steps. Step 1 sends a recovery code to the typed email. If
 * that succeeds it keeps the email and swaps Step1Panel for Step2Panel. Step 2 checks the code,
 * the recovery phrase and the new password locally, then calls RecoverAsync. A returned session
 * goes straight to HomeView.
 */
using System.Windows;
using System.Windows.Controls;

using PCVault.Core.Crypto;
using PrileVex.App.Models;
using PrileVex.App.Resources;
using PrileVex.App.Services;

namespace PrileVex.App.Views;

public partial class RecoveryView : UserControl
{
    /// <summary>
    /// Holds the email that last received a code. Step 2 uses this value rather than re-reading
    /// EmailBox, which is hidden by then.
    /// </summary>
    private string _email = "";

    public RecoveryView()
    {
        InitializeComponent();
    }

    private async void SendCodeButton_Click(object sender, RoutedEventArgs e)
    {
        string email = EmailBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            ShowError(Strings.RecoveryErreurEmail);
            return;
        }

        HideError();
        SendCodeButton.IsEnabled = false;
        SendCodeButton.Content = Strings.RecoveryEnvoiEnCours;

        try
        {
            SimpleResult result = await App.Engine.SendRecoveryCodeAsync(email);
            if (result.Success)
            {
                _email = email;
                SentToText.Text = string.Format(Strings.RecoveryEnvoiEffectue, email);
                Step1Panel.Visibility = Visibility.Collapsed;
                Step2Panel.Visibility = Visibility.Visible;
            }
            else
            {
                ShowError(result.ErrorMessage ?? Strings.RecoveryEnvoiEchec);
            }
        }
        catch (Exception ex)
        {
            ShowError(Strings.CommunErreurPrefixe + ex.Message);
        }
        finally
        {
            SendCodeButton.IsEnabled = true;
            SendCodeButton.Content = Strings.RecoveryEnvoyerCode;
        }
    }

    private async void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        string code = CodeBox.Text.Trim();
        string phrase = PhraseBox.Text.Trim();
        string newPassword = NewPasswordBox.Password;
        string confirmPassword = ConfirmPasswordBox.Password;

        // Neither password is trimmed, unlike the code and the phrase.
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(phrase) || string.IsNullOrWhiteSpace(newPassword))
        {
            ShowError(Strings.RecoveryErreurChamps);
            return;
        }

        // The minimum length is 6 characters, so a five-character password such as "abc12" is
        // rejected.
        if (newPassword.Length < 6)
        {
            ShowError(Strings.RecoveryErreurMdpCourt);
            return;
        }

        // This ordinal comparison is case-sensitive, so "Secret1" and "secret1" do not match.
        if (newPassword != confirmPassword)
        {
            ShowError(Strings.RecoveryErreurMdpDiff);
            return;
        }

        // Any run of spaces, tabs or line breaks counts as one separator, so "a  b\nc" gives 3
        // words. Only the count is checked here; the trimmed phrase, with its inner spacing
        // unchanged, is what goes to RecoverAsync.
        string[] words = phrase.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != Bip39.WordCount)
        {
            ShowError(string.Format(Strings.RecoveryErreurPhrase, words.Length));
            return;
        }

        HideError();
        ResetButton.IsEnabled = false;
        ResetButton.Content = Strings.RecoveryReinitialisationEnCours;

        try
        {
            RecoveryResult result = await App.Engine.RecoverAsync(_email, code, phrase, newPassword);
            // Success also needs a session to navigate with. With no finally block, each failure
            // branch restores the button itself, while on success the view is replaced.
            if (result.Success && result.Session != null)
            {
                MainWindow window = (MainWindow)Window.GetWindow(this);
                window.Navigate(new HomeView(result.Session));
            }
            else
            {
                ShowError(result.ErrorMessage ?? Strings.RecoveryErreurDefaut);
                ResetButton.IsEnabled = true;
                ResetButton.Content = Strings.RecoveryReinitialiserBouton;
            }
        }
        catch (Exception ex)
        {
            ShowError(Strings.CommunErreurPrefixe + ex.Message);
            ResetButton.IsEnabled = true;
            ResetButton.Content = Strings.RecoveryReinitialiserBouton;
        }
    }

    private void BackToLogin_Click(object sender, RoutedEventArgs e)
    {
        MainWindow window = (MainWindow)Window.GetWindow(this);
        window.Navigate(new LoginView());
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
