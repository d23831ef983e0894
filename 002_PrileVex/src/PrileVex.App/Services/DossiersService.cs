using System.IO;
using System.Windows;
using PrileVex.App.Models;
using PrileVex.App.Resources;

namespace PrileVex.App.Services
{
    public static class DossiersService
    {
        // Dossiers standards connus et leur etat coche par defaut.
        private static readonly (Environment.SpecialFolder Dossier, Func<string> Label, bool CocheParDefaut)[] DossiersStandards =
        {
            (Environment.SpecialFolder.MyDocuments, () => Strings.DossierStdDocuments, true),
            (Environment.SpecialFolder.Desktop,     () => Strings.DossierStdBureau,    true),
            (Environment.SpecialFolder.MyPictures,  () => Strings.DossierStdImages,    true),
            (Environment.SpecialFolder.MyVideos,    () => Strings.DossierStdVideos,    false),
            (Environment.SpecialFolder.MyMusic,     () => Strings.DossierStdMusique,   false),
        };

        /// <summary>
        /// Etat initial du panneau : dossiers standards existants + Telechargements + dossiers ajoutes manuellement.
        /// <paramref name="dejaCoches"/> : chemins sauvegardes dans ParametresAuto.DossiersASauvegarder ;
        /// s'il est vide, les dossiers standards marques comme tels sont cochés par defaut (premiere visite).
        /// </summary>
        public static List<DossierSauvegarde> DecouvrirDossiers(List<string> dejaCoches)
        {
            var resultat = new List<DossierSauvegarde>();
            var cochesSet = new HashSet<string>(dejaCoches, StringComparer.OrdinalIgnoreCase);
            var premiereVisite = dejaCoches.Count == 0;

            foreach (var (dossierSpecial, label, cocheParDefaut) in DossiersStandards)
            {
                var chemin = Environment.GetFolderPath(dossierSpecial);
                if (string.IsNullOrEmpty(chemin) || !Directory.Exists(chemin))
                {
                    continue;
                }
                var coche = cochesSet.Contains(chemin) || (premiereVisite && cocheParDefaut);
                resultat.Add(new DossierSauvegarde
                {
                    Chemin = chemin,
                    NomAffiche = label(),
                    Coche = coche,
                    EstStandard = true,
                });
            }

            var telechargements = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (Directory.Exists(telechargements))
            {
                resultat.Add(new DossierSauvegarde
                {
                    Chemin = telechargements,
                    NomAffiche = Strings.DossierStdTelechargements,
                    Coche = cochesSet.Contains(telechargements),
                    EstStandard = true,
                });
            }

            var idsConnus = new HashSet<string>(resultat.Select(d => d.Chemin), StringComparer.OrdinalIgnoreCase);
            foreach (var deja in dejaCoches)
            {
                if (idsConnus.Contains(deja))
                {
                    continue;
                }
                if (!Directory.Exists(deja))
                {
                    continue;
                }
                resultat.Add(new DossierSauvegarde
                {
                    Chemin = deja,
                    NomAffiche = Path.GetFileName(deja.TrimEnd(Path.DirectorySeparatorChar)),
                    Coche = true,
                    EstStandard = false,
                });
            }

            return resultat;
        }

        /// <summary>
        /// Calcule la taille totale et le nombre de fichiers d'un dossier en arriere-plan (timeout 60s).
        /// Met a jour le DossierSauvegarde via le Dispatcher WPF.
        /// </summary>
        public static Task CalculerStatsAsync(DossierSauvegarde dossier)
        {
            return Task.Run(() =>
            {
                try
                {
                    long taille = 0;
                    var nb = 0;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    foreach (var fichier in EnumererFichiersTolerant(dossier.Chemin))
                    {
                        try
                        {
                            var info = new FileInfo(fichier);
                            taille += info.Length;
                            nb++;
                            if (nb >= 200_000 || sw.ElapsedMilliseconds >= 60_000)
                            {
                                break;
                            }
                        }
                        catch
                        {
                            // fichier inaccessible (verrou, permission) : ignore.
                        }
                    }
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        dossier.TailleOctets = taille;
                        dossier.NbFichiers = nb;
                        dossier.CalculTermine = true;
                    });
                }
                catch
                {
                    System.Windows.Application.Current?.Dispatcher.Invoke(() => dossier.CalculTermine = true);
                }
            });
        }

        /// <summary>
        /// Parcours iteratif tolerant aux erreurs : ne plante pas sur un dossier inaccessible.
        /// </summary>
        private static IEnumerable<string> EnumererFichiersTolerant(string racine)
        {
            var pile = new Stack<string>();
            pile.Push(racine);
            while (pile.Count > 0)
            {
                var dir = pile.Pop();
                string[] fichiers;
                try
                {
                    fichiers = Directory.GetFiles(dir);
                }
                catch
                {
                    continue;
                }
                foreach (var f in fichiers)
                {
                    yield return f;
                }
                string[] sousDossiers;
                try
                {
                    sousDossiers = Directory.GetDirectories(dir);
                }
                catch
                {
                    continue;
                }
                foreach (var s in sousDossiers)
                {
                    pile.Push(s);
                }
            }
        }
    }
}
