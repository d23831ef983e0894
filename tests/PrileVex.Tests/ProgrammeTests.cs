using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using PrileVex.App.Resources;
using PrileVex.App.Services;

namespace PrileVex.Tests;

public class ProgrammeTests
{
    [Fact]
    public void Strings_ChaqueCleAUneValeurFrancaiseEtAnglaiseAvecLesMemesParametres()
    {
        var rm = new ResourceManager("PrileVex.App.Resources.Strings", typeof(Strings).Assembly);
        var fr = rm.GetResourceSet(CultureInfo.InvariantCulture, true, false);
        var en = rm.GetResourceSet(new CultureInfo("en"), true, false);
        var cles = typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static).Select(p => p.Name).ToList();

        Assert.Equal(304, cles.Count);
        foreach (var cle in cles)
        {
            string valeurFr = fr.GetString(cle), valeurEn = en.GetString(cle);
            Assert.False(valeurFr == null, cle);
            Assert.False(valeurEn == null, cle);
            static string Parametres(string s) => string.Join(",", Regex.Matches(s, @"\{\d+\}").Select(m => m.Value).Distinct().Order());
            Assert.True(Parametres(valeurFr) == Parametres(valeurEn), cle);
        }
        Assert.Contains("Sauvegarde de ", fr.GetString("SrvToutEtapeSauvDossier"));
        Assert.StartsWith("No ", en.GetString("SrvMdpAucun"));
    }

    [Fact]
    public void FiltreFichiers_IgnoreParasitesEtNEntrePasDansLesDossiersIgnores()
    {
        string racine = Directory.CreateTempSubdirectory("filtre-").FullName;
        Directory.CreateDirectory(Path.Combine(racine, "sous", "node_modules", "x"));
        Directory.CreateDirectory(Path.Combine(racine, ".git"));
        File.WriteAllText(Path.Combine(racine, "a.txt"), "a");
        File.WriteAllText(Path.Combine(racine, "sous", "b.doc"), "b");
        File.WriteAllText(Path.Combine(racine, "sous", "Thumbs.db"), "");
        File.WriteAllText(Path.Combine(racine, "sous", "~$b.doc"), "");
        File.WriteAllText(Path.Combine(racine, "c.TMP"), "");
        File.WriteAllText(Path.Combine(racine, "sous", "node_modules", "x", "d.js"), "");
        File.WriteAllText(Path.Combine(racine, ".git", "HEAD"), "");

        var fichiers = FiltreFichiers.CollecterFichiers(racine).Select(f => Path.GetRelativePath(racine, f)).Order().ToList();

        Assert.Equal(new[] { "a.txt", Path.Combine("sous", "b.doc") }, fichiers);
        Directory.Delete(racine, true);
    }
}
