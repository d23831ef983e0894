using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrileVex.App.Models;
 
namespace PrileVex.App.Services;

/// <summary>
/// Favoris / Bookmarks.
/// <para>
/// Lit les favoris de : Chromium (Chrome, Edge, Brave, Opera, Vivaldi) — fichier
/// <c>Bookmarks</c> JSON, plusieurs profils par navigateur — et Firefox (tous les profils,
/// base <c>places.sqlite</c> lue en copie). Produit l'<see cref="ExportFavoris"/>.
/// </para>
/// <para>
/// Toutes les lectures sont en lecture seule et best-effort : un navigateur absent ou un
/// fichier illisible est simplement ignoré.
/// </para>
/// </summary>
public class FavorisService
{
    /// <summary>Lit tous les favoris disponibles sur la machine (tous navigateurs).</summary>
    public ExportFavoris LireTous()
    {
        var export = new ExportFavoris { Date = DateTime.UtcNow.ToString("o") };
        foreach (var nav in LireNavigateursChromium())
            if (CompterLiens(nav.Favoris) > 0) export.Navigateurs.Add(nav);
        try { foreach (var nav in LireFirefox())
                if (CompterLiens(nav.Favoris) > 0) export.Navigateurs.Add(nav); }
        catch { /* Firefox absent */ }
        return export;
    }

    /// <summary>Sérialise l'export en JSON (UTF-8, indenté).</summary>
    public string ExporterJson()
    {
        var options = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        return JsonSerializer.Serialize(LireTous(), options);
    }

    // ============================================================
    // Chromium — JSON Bookmarks
    // ============================================================

    /// <summary>Nombre total de liens (feuilles) dans une arborescence.</summary>
    public static int CompterLiens(List<NoeudFavori> noeuds)
    {
        int n = 0;
        foreach (var e in noeuds)
            n += e.Type == "lien" ? 1 : CompterLiens(e.Enfants);
        return n;
    }

    private IEnumerable<NavigateurFavoris> LireNavigateursChromium()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var sources = new (string Nom, string Racine)[]
        {
            ("Google Chrome", Path.Combine(localAppData, "Google", "Chrome", "User Data")),
            ("Microsoft Edge", Path.Combine(localAppData, "Microsoft", "Edge", "User Data")),
            ("Brave", Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data")),
            ("Opera", Path.Combine(appData, "Opera Software", "Opera Stable")),
            ("Vivaldi", Path.Combine(localAppData, "Vivaldi", "User Data")),
        };

        foreach (var src in sources)
        {
            if (!Directory.Exists(src.Racine)) continue;
            var noeudsNav = new List<NoeudFavori>();
            // Fichier à la racine + un fichier par sous-dossier de profil.
            var dossiersCandidats = new List<string>();
            var defaut = Path.Combine(src.Racine, "Bookmarks");
            if (File.Exists(defaut)) dossiersCandidats.Add(defaut);
            try
            {
                foreach (var dir in Directory.GetDirectories(src.Racine))
                {
                    var p = Path.Combine(dir, "Bookmarks");
                    if (File.Exists(p)) dossiersCandidats.Add(p);
                }
            }
            catch { /* ignore */ }

            foreach (var chemin in dossiersCandidats.Distinct())
            {
                try
                {
                    foreach (var noeud in LireFichierBookmarksChromium(chemin))
                        noeudsNav.Add(noeud);
                }
                catch { /* fichier illisible → on passe au suivant */ }
            }

            if (noeudsNav.Count > 0)
                yield return new NavigateurFavoris { Navigateur = src.Nom, Favoris = noeudsNav };
        }
    }

    /// <summary>Lit un fichier <c>Bookmarks</c> Chromium → arborescence générique.</summary>
    private List<NoeudFavori> LireFichierBookmarksChromium(string chemin)
    {
        var racines = new List<NoeudFavori>();
        using var doc = JsonDocument.Parse(File.ReadAllText(chemin, Encoding.UTF8));
        if (!doc.RootElement.TryGetProperty("roots", out var roots)) return racines;

        foreach (var racine in roots.EnumerateObject())
        {
            // racine: bookmark_bar, other, synced…
            var noeud = ConvertirNoeudChromium(racine.Value);
            if (noeud == null || noeud.Enfants.Count == 0) continue;
            noeud.Nom = TraduireRacineChromium(racine.Name);
            racines.Add(noeud);
        }
        return racines;
    }

    private NoeudFavori? ConvertirNoeudChromium(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        var type = el.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
        var nom = el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        if (type == "url")
        {
            var url = el.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(url)) return null;
            return new NoeudFavori { Type = "lien", Nom = nom, Url = url };
        }
        if (type == "folder")
        {
            var dossier = new NoeudFavori { Type = "dossier", Nom = nom };
            if (el.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
                foreach (var enfant in children.EnumerateArray())
                {
                    var n2 = ConvertirNoeudChromium(enfant);
                    if (n2 != null) dossier.Enfants.Add(n2);
                }
            return dossier;
        }
        return null;
    }

    private static string TraduireRacineChromium(string nomTechnique) => nomTechnique switch
    {
        "bookmark_bar" => Resources.Strings.SrvFavBarreFavoris,
        "other"        => Resources.Strings.SrvFavAutresFavoris,
        "synced"       => Resources.Strings.SrvFavFavorisMobiles,
        _              => nomTechnique,
    };

    // ============================================================
    // Firefox — places.sqlite
    // ============================================================

    private IEnumerable<NavigateurFavoris> LireFirefox()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var rootProfiles = Path.Combine(appData, "Mozilla", "Firefox", "Profiles");
        if (!Directory.Exists(rootProfiles)) yield break;
        foreach (var dir in Directory.GetDirectories(rootProfiles))
        {
            var source = Path.Combine(dir, "places.sqlite");
            if (!File.Exists(source)) continue;
            List<NoeudFavori> noeuds;
            try { noeuds = LirePlacesSqlite(source); }
            catch { continue; }
            if (noeuds.Count > 0)
                yield return new NavigateurFavoris { Navigateur = "Mozilla Firefox", Favoris = noeuds };
        }
    }

    private List<NoeudFavori> LirePlacesSqlite(string cheminOriginal)
    {
        // Copie temporaire pour éviter tout verrou (places.sqlite peut être verrouillé par le navigateur).
        var tempCopy = Path.Combine(Path.GetTempPath(), $"prilevex_places_{Guid.NewGuid():N}.sqlite");
        File.Copy(cheminOriginal, tempCopy, overwrite: true);
        try
        {
            // moz_bookmarks.type : 1=url, 2=folder, 3=separator.
            var noeudsIndex = new Dictionary<long, NoeudFavori>();
            var parents = new Dictionary<long, long>();
            var ordre = new List<long>();
            using (var conn = new SqliteConnection($"Data Source={tempCopy};Mode=ReadOnly;Pooling=False"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT b.id, b.type, b.parent, b.title, p.url FROM moz_bookmarks b LEFT JOIN moz_places p ON b.fk = p.id ORDER BY b.parent, b.position";
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    long id = rd.GetInt64(0);
                    long type = rd.IsDBNull(1) ? 0 : rd.GetInt64(1);
                    long parent = rd.IsDBNull(2) ? 0 : rd.GetInt64(2);
                    string nom = rd.IsDBNull(3) ? "" : rd.GetString(3);
                    string? url = rd.IsDBNull(4) ? null : rd.GetString(4);
                    if (type == 3) continue;                 // séparateur
                    if (type == 1 && string.IsNullOrWhiteSpace(url)) continue;
                    noeudsIndex[id] = new NoeudFavori
                    {
                        Nom = nom,
                        Type = type == 2 ? "dossier" : "lien",
                        Url = type == 1 ? url : null,
                    };
                    parents[id] = parent;
                    ordre.Add(id);
                }
            }

            // Construit l'arborescence : on rattache chaque noeud à son parent s'il existe dans l'index,
            // sinon (parent racine implicite) il est ajouté à la racine virtuelle.
            var racines = new List<NoeudFavori>();
            foreach (var id in ordre)
            {
                var parent = parents[id];
                if (parent != id && noeudsIndex.TryGetValue(parent, out var parentNoeud))
                    parentNoeud.Enfants.Add(noeudsIndex[id]);
                else
                    racines.Add(noeudsIndex[id]);
            }
            // Les dossiers racines sans titre → on aplatit un niveau.
            var résultat = new List<NoeudFavori>();
            foreach (var r in racines)
            {
                if (r.Type == "dossier" && string.IsNullOrWhiteSpace(r.Nom))
                    résultat.AddRange(r.Enfants);
                else
                    résultat.Add(r);
            }
            return résultat.Where(n => n.Type != "dossier" || n.Enfants.Count > 0).ToList();
        }
        finally
        {
            try { File.Delete(tempCopy); } catch { /* ignore */ }
        }
    }

    // ============================================================
    // Export HTML (format Netscape Bookmarks)
    // ============================================================

    /// <summary>Génère un fichier HTML au format Netscape Bookmarks depuis un JSON Favoris.</summary>
    public void GenererFichierHtml(string jsonFavoris, string cheminFichierHtml)
    {
        ExportFavoris export;
        try
        {
            export = JsonSerializer.Deserialize<ExportFavoris>(jsonFavoris) ?? new ExportFavoris();
        }
        catch { export = new ExportFavoris(); }

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE NETSCAPE-Bookmark-file-1>");
        sb.AppendLine("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">");
        sb.AppendLine("<TITLE>" + Resources.Strings.SrvFavHtmlTitle + "</TITLE>");
        sb.AppendLine("<H1>" + Resources.Strings.SrvFavHtmlH1 + "</H1>");
        sb.AppendLine("<DL><p>");
        foreach (var nav in export.Navigateurs)
        {
            sb.AppendLine($"    <DT><H3>{Echapper(nav.Navigateur)}</H3>");
            sb.AppendLine("    <DL><p>");
            foreach (var noeud in nav.Favoris)
                EcrireNoeudHtml(sb, noeud, 2);
            sb.AppendLine("    </DL><p>");
        }
        sb.AppendLine("</DL><p>");
        File.WriteAllText(cheminFichierHtml, sb.ToString(), new UTF8Encoding(false));
    }

    private void EcrireNoeudHtml(StringBuilder sb, NoeudFavori n, int niveau)
    {
        var indent = new string(' ', niveau * 4);
        if (n.Type == "dossier")
        {
            sb.AppendLine($"{indent}<DT><H3>{Echapper(n.Nom)}</H3>");
            sb.AppendLine($"{indent}<DL><p>");
            foreach (var c in n.Enfants)
                EcrireNoeudHtml(sb, c, niveau + 1);
            sb.AppendLine($"{indent}</DL><p>");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(n.Url)) return;
            sb.AppendLine($"{indent}<DT><A HREF=\"{Echapper(n.Url)}\">{Echapper(n.Nom)}</A>");
        }
    }

    private static string Echapper(string s)
        => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
