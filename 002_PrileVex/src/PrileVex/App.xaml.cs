using System;
using System.Linq;
using System.Threading;
using System.Windows;
using PrileVex.App.Services;

namespace PrileVex.App
{
    public partial class App : Application
    {
        public static IRenveraEngine Engine { get; } = new RenveraEngine();
        private Mutex? _mutex;

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Applique la langue choisie (ou celle de l'OS) avant de
            // créer la moindre fenêtre.
            LocalisationService.AppliquerCulture();

            // Raccourci Windows planifié : on sauvegarde sans afficher la
            // moindre fenêtre, puis on quitte.
            if (e.Args.Contains("--auto"))
            {
                // No window will open, so only the Shutdown call in the finally block ends the
                // process.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                StartupUri = null;
                LancerSauvegardeSilencieuse();
                return;
            }

            // Remet à jour la copie planifiée si elle existe déjà (une
            // mise à jour auto a pu installer un .exe plus récent que celui
            // sur lequel la planification avait été créée).
            try { PlanificateurService.RafraichirCopieSiInstallee(Environment.ProcessPath ?? ""); } catch { }

            _mutex = new Mutex(true, "PrileVexAppMutex");
            // An update check with no window open must not end the app. If an update is installed,
            // we return before base.OnStartup, so no main window appears.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var misAJour = await MiseAJourService.VerifierEtInstallerAsync();
            if (misAJour) return;
            // This is restored before base.OnStartup opens the startup window.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            base.OnStartup(e);
        }

        /// <summary>Lance la sauvegarde automatique puis quitte l'application.</summary>
        private async void LancerSauvegardeSilencieuse()
        {
            try { await SauvegardeAuto.ExecuterAsync(); }
            catch { /* la sauvegarde ignore déjà ses erreurs — on ne réveille jamais l'utilisateur */ }
            finally { Shutdown(); }
        }
    }
}
