using System.Text;
using Microsoft.Win32;
using PrileVex.App.Resources;

namespace PrileVex.App.Services;

public record Logiciel(string Nom, string Editeur, string Version, string SiteEditeur, string Categorie);

/// <summary>
/// Logiciels installes (cles Uninstall du registre) et rapport HTML pour les reinstaller.
/// Aucune cle de licence n'est lue.
/// </summary>
public class LogicielsService
{
    private const string CleUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    // Ordre significatif : la premiere categorie dont un mot-cle commence un mot l'emporte.
    private static readonly (Func<string> Categorie, string[] MotsCles)[] Categories =
    {
        (() => Strings.SrvLogCatPilotes, new[] { "driver", "pilote", "nvidia", "realtek", "chipset", "synaptics", "amd software" }),
        (() => Strings.SrvLogCatNavigateur, new[] { "chrome", "firefox", "microsoft edge", "brave", "opera", "vivaldi", "browser", "navigateur" }),
        (() => Strings.SrvLogCatSecurite, new[] { "antivirus", "avast", "norton", "kaspersky", "bitdefender", "malwarebytes", "mcafee", "eset", "vpn", "keepass", "bitwarden", "security" }),
        (() => Strings.SrvLogCatJeux, new[] { "steam", "epic games", "ubisoft", "battle.net", "gog galaxy", "valve", "game", "jeu" }),
        (() => Strings.SrvLogCatMultimedia, new[] { "vlc", "spotify", "itunes", "audacity", "media", "player", "obs studio", "codec", "music", "video" }),
        (() => Strings.SrvLogCatBureautique, new[] { "office", "libreoffice", "word", "excel", "powerpoint", "acrobat", "pdf", "thunderbird", "outlook", "notepad" }),
        (() => Strings.SrvLogCatCreation, new[] { "photoshop", "gimp", "inkscape", "blender", "illustrator", "premiere", "davinci", "krita", "autocad", "adobe" }),
        (() => Strings.SrvLogCatDeveloppement, new[] { "visual studio", "python", "git", "node.js", "java", "sdk", ".net", "intellij", "pycharm", "docker", "jetbrains" }),
        (() => Strings.SrvLogCatUtilitaire, new[] { "7-zip", "winrar", "winzip", "ccleaner", "teamviewer", "anydesk", "zip", "utility", "dropbox", "onedrive", "backup" }),
    };

    /// <summary>Logiciels installes (HKLM 64 et 32 bits, HKCU), sans composants systeme ni mises a jour.</summary>
    public List<Logiciel> Lister()
    {
        var resultat = new Dictionary<string, Logiciel>(StringComparer.OrdinalIgnoreCase);
        var sources = new (RegistryHive Ruche, RegistryView Vue)[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default),
        };
        foreach (var (ruche, vue) in sources)
        {
            try
            {
                using var racine = RegistryKey.OpenBaseKey(ruche, vue);
                using var uninstall = racine.OpenSubKey(CleUninstall);
                if (uninstall == null) continue;
                foreach (var nomCle in uninstall.GetSubKeyNames())
                {
                    using var cle = uninstall.OpenSubKey(nomCle);
                    string nom = (cle?.GetValue("DisplayName") as string)?.Trim();
                    if (string.IsNullOrEmpty(nom) || resultat.ContainsKey(nom)) continue;
                    if (cle.GetValue("SystemComponent") is int systeme && systeme == 1) continue;
                    if (cle.GetValue("ParentKeyName") != null || cle.GetValue("ReleaseType") is string type
                        && (type.Contains("Update", StringComparison.OrdinalIgnoreCase) || type.Contains("Hotfix", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    string editeur = (cle.GetValue("Publisher") as string)?.Trim() ?? "";
                    resultat[nom] = new Logiciel(
                        nom,
                        editeur,
                        (cle.GetValue("DisplayVersion") as string)?.Trim() ?? "",
                        (cle.GetValue("URLInfoAbout") as string)?.Trim() ?? "",
                        Categoriser(nom, editeur));
                }
            }
            catch { /* registre absent (hors Windows) ou illisible */ }
        }
        return resultat.Values.OrderBy(l => l.Nom, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Categorie d'apres le nom, sinon d'apres l'editeur.</summary>
    public static string Categoriser(string nom, string editeur)
    {
        foreach (var texte in new[] { nom, editeur })
        {
            string bas = " " + (texte ?? "").ToLowerInvariant();
            foreach (var (categorie, motsCles) in Categories)
                if (motsCles.Any(m => bas.Contains(" " + m)))
                    return categorie();
        }
        return Strings.SrvLogCatAutre;
    }

    /// <summary>Ecrit le rapport HTML : une section par categorie, site de l'editeur et lien de recherche.</summary>
    public void GenererHtml(List<Logiciel> logiciels, string cheminFichierHtml)
    {
        var groupes = logiciels
            .GroupBy(l => string.IsNullOrWhiteSpace(l.Categorie) ? Strings.SrvLogCatAutre : l.Categorie)
            .OrderBy(g => g.Key, StringComparer.CurrentCulture)
            .ToList();

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{E(string.Format(Strings.SrvLogHtmlTitleFmt, Environment.MachineName))}</title></head><body>");
        sb.AppendLine($"<h1>{E(Strings.SrvLogHtmlH1)}</h1>");
        sb.AppendLine($"<p>{E(string.Format(Strings.SrvLogHtmlSubFmt, Environment.MachineName, DateTime.Now.ToString("g")))}</p>");
        sb.AppendLine($"<p>{logiciels.Count} {E(Strings.SrvLogHtmlStatLogiciels)} - {groupes.Count} {E(Strings.SrvLogHtmlStatCategories)}</p>");
        sb.AppendLine($"<p><strong>{E(Strings.SrvLogHtmlWarnLicences)}</strong></p>");
        foreach (var groupe in groupes)
        {
            sb.AppendLine($"<h2>{E(groupe.Key)}</h2>");
            if (groupe.Key == Strings.SrvLogCatPilotes)
                sb.AppendLine($"<p>{E(Strings.SrvLogHtmlNotePilotes)}</p>");
            sb.AppendLine("<ul>");
            foreach (var l in groupe.OrderBy(l => l.Nom, StringComparer.CurrentCultureIgnoreCase))
            {
                sb.Append($"<li><strong>{E(l.Nom)}</strong> {E(l.Version)} <em>{E(l.Editeur)}</em>");
                if (Uri.TryCreate(l.SiteEditeur, UriKind.Absolute, out var site) && (site.Scheme == "http" || site.Scheme == "https"))
                    sb.Append($" <a href=\"{E(site.AbsoluteUri)}\">{E(Strings.SrvLogHtmlBtnSiteEditeur)}</a>");
                string recherche = Uri.EscapeDataString(Strings.SrvLogHtmlInstallPrefix + l.Nom + Strings.SrvLogHtmlSearchSuffix);
                sb.AppendLine($" <a href=\"https://duckduckgo.com/?q={recherche}\">{E(Strings.SrvLogHtmlBtnRechercher)}</a></li>");
            }
            sb.AppendLine("</ul>");
        }
        sb.AppendLine($"<footer>{E(Strings.SrvLogHtmlFooter)}</footer>");
        sb.AppendLine("</body></html>");
        File.WriteAllText(cheminFichierHtml, sb.ToString(), new UTF8Encoding(false));
    }

    private static string E(string s)
        => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
