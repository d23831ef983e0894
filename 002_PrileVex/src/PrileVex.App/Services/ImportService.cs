using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrileVex.App.Models;
using PCVault.Core.Crypto;

namespace PrileVex.App.Services;

public record Identifiant(string Url, string Utilisateur, string MotDePasse, string Navigateur);

public record ResultatMdp(
    int EcritsDirectement,
    int Ignores,
    List<string> NavigateursOuverts,
    string CheminCsvFallback,
    List<string> NavigateursCsv);

/// <summary>
/// Mots de passe enregistres dans les navigateurs Chromium (Chrome, Edge, Brave, Opera, Vivaldi) :
/// cle de "Local State" protegee par DPAPI, base "Login Data", valeurs "v10"/"v11" en AES-GCM.
/// </summary>
public class ImportService
{
    private static readonly (string Nom, string Processus, Func<string> Racine)[] Navigateurs =
    {
        ("Google Chrome", "chrome", () => Path.Combine(LocalAppData(), "Google", "Chrome", "User Data")),
        ("Microsoft Edge", "msedge", () => Path.Combine(LocalAppData(), "Microsoft", "Edge", "User Data")),
        ("Brave", "brave", () => Path.Combine(LocalAppData(), "BraveSoftware", "Brave-Browser", "User Data")),
        ("Opera", "opera", () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Opera Software", "Opera Stable")),
        ("Vivaldi", "vivaldi", () => Path.Combine(LocalAppData(), "Vivaldi", "User Data")),
    };

    private static string LocalAppData() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>Lit tous les identifiants enregistres ; un navigateur illisible est ignore.</summary>
    public List<Identifiant> LireTous()
    {
        var resultat = new List<Identifiant>();
        foreach (var nav in Navigateurs)
        {
            string racine = nav.Racine();
            if (!Directory.Exists(racine)) continue;
            try
            {
                byte[] cle = LireCle(racine);
                foreach (var loginData in FichiersLoginData(racine))
                    resultat.AddRange(LireLoginData(loginData, cle, nav.Nom));
            }
            catch { /* cle DPAPI illisible (hors Windows, autre utilisateur) */ }
        }
        return resultat;
    }

    /// <summary>
    /// Ecrit chaque identifiant dans son navigateur s'il est installe et ferme ;
    /// les autres vont dans un CSV sur le Bureau.
    /// </summary>
    public ResultatMdp Restaurer(List<Identifiant> identifiants)
    {
        int ecrits = 0, ignores = 0;
        var ouverts = new List<string>();
        var pourCsv = new List<Identifiant>();
        foreach (var groupe in identifiants.GroupBy(i => i.Navigateur))
        {
            var nav = Navigateurs.FirstOrDefault(n => n.Nom == groupe.Key);
            string racine = nav.Nom == null ? null : nav.Racine();
            if (racine == null || !Directory.Exists(racine))
            {
                pourCsv.AddRange(groupe);
                continue;
            }
            if (System.Diagnostics.Process.GetProcessesByName(nav.Processus).Length > 0)
            {
                ouverts.Add(nav.Nom);
                continue;
            }
            try
            {
                string loginData = FichiersLoginData(racine).FirstOrDefault() ?? throw new FileNotFoundException("Login Data");
                var (e, i) = Ecrire(loginData, LireCle(racine), groupe.ToList());
                ecrits += e;
                ignores += i;
            }
            catch
            {
                pourCsv.AddRange(groupe);
            }
        }
        string csv = pourCsv.Count > 0 ? EcrireCsv(pourCsv) : null;
        return new ResultatMdp(ecrits, ignores, ouverts, csv, pourCsv.Select(i => i.Navigateur).Distinct().ToList());
    }

    /// <summary>Dechiffre une valeur password_value : "v10"/"v11" (AES-GCM avec la cle du navigateur) ou DPAPI.</summary>
    public static string DechiffrerValeur(byte[] valeur, byte[] cle)
    {
        if (valeur.Length >= 3 + 12 + 16 && valeur[0] == 'v' && valeur[1] == '1' && (valeur[2] == '0' || valeur[2] == '1'))
        {
            var clair = new byte[valeur.Length - 3 - 12 - 16];
            using var aes = new AesGcm(cle, 16);
            aes.Decrypt(valeur.AsSpan(3, 12), valeur.AsSpan(15, clair.Length), valeur.AsSpan(valeur.Length - 16), clair);
            return System.Text.Encoding.UTF8.GetString(clair);
        }
        return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(valeur, null, DataProtectionScope.CurrentUser));
    }

    private static byte[] ChiffrerValeur(string motDePasse, byte[] cle)
    {
        byte[] clair = System.Text.Encoding.UTF8.GetBytes(motDePasse);
        var valeur = new byte[3 + 12 + clair.Length + 16];
        "v10"u8.CopyTo(valeur);
        RandomNumberGenerator.Fill(valeur.AsSpan(3, 12));
        using var aes = new AesGcm(cle, 16);
        aes.Encrypt(valeur.AsSpan(3, 12), clair, valeur.AsSpan(15, clair.Length), valeur.AsSpan(15 + clair.Length));
        return valeur;
    }

    /// <summary>Cle AES du navigateur : os_crypt.encrypted_key de "Local State", prefixe "DPAPI".</summary>
    private static byte[] LireCle(string racine)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(racine, "Local State")));
        byte[] protegee = Convert.FromBase64String(doc.RootElement.GetProperty("os_crypt").GetProperty("encrypted_key").GetString());
        return ProtectedData.Unprotect(protegee[5..], null, DataProtectionScope.CurrentUser);
    }

    private static IEnumerable<string> FichiersLoginData(string racine)
    {
        var candidats = new List<string> { Path.Combine(racine, "Login Data") };
        candidats.AddRange(Directory.GetDirectories(racine).Select(d => Path.Combine(d, "Login Data")));
        return candidats.Where(File.Exists);
    }

    private static List<Identifiant> LireLoginData(string chemin, byte[] cle, string navigateur)
    {
        var resultat = new List<Identifiant>();
        // Copie : la base est verrouillee tant que le navigateur tourne.
        string copie = Path.Combine(Path.GetTempPath(), $"prilevex_login_{Guid.NewGuid():N}.sqlite");
        File.Copy(chemin, copie, overwrite: true);
        try
        {
            using var conn = new SqliteConnection($"Data Source={copie};Mode=ReadOnly;Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT origin_url, username_value, password_value FROM logins WHERE blacklisted_by_user = 0";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                try
                {
                    string mdp = DechiffrerValeur((byte[])rd.GetValue(2), cle);
                    if (mdp.Length > 0)
                        resultat.Add(new Identifiant(rd.GetString(0), rd.IsDBNull(1) ? "" : rd.GetString(1), mdp, navigateur));
                }
                catch { /* valeur illisible */ }
            }
        }
        finally
        {
            try { File.Delete(copie); } catch { }
        }
        return resultat;
    }

    private static (int Ecrits, int Ignores) Ecrire(string chemin, byte[] cle, List<Identifiant> identifiants)
    {
        int ecrits = 0, ignores = 0;
        using var conn = new SqliteConnection($"Data Source={chemin};Pooling=False");
        conn.Open();
        using var transaction = conn.BeginTransaction();
        foreach (var id in identifiants)
        {
            using var existe = conn.CreateCommand();
            existe.CommandText = "SELECT COUNT(*) FROM logins WHERE origin_url = $o AND username_value = $u";
            existe.Parameters.AddWithValue("$o", id.Url);
            existe.Parameters.AddWithValue("$u", id.Utilisateur);
            if (Convert.ToInt64(existe.ExecuteScalar()) > 0)
            {
                ignores++;
                continue;
            }
            using var insert = conn.CreateCommand();
            insert.CommandText = "INSERT INTO logins (origin_url, action_url, username_element, username_value, password_element, password_value, signon_realm, date_created, blacklisted_by_user, scheme) "
                               + "VALUES ($o, $o, '', $u, '', $p, $r, $d, 0, 0)";
            insert.Parameters.AddWithValue("$o", id.Url);
            insert.Parameters.AddWithValue("$u", id.Utilisateur);
            insert.Parameters.AddWithValue("$p", ChiffrerValeur(id.MotDePasse, cle));
            insert.Parameters.AddWithValue("$r", Uri.TryCreate(id.Url, UriKind.Absolute, out var uri) ? $"{uri.Scheme}://{uri.Authority}/" : id.Url);
            // Horodatage Chromium : microsecondes depuis le 01/01/1601.
            insert.Parameters.AddWithValue("$d", (DateTime.UtcNow - new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10);
            insert.ExecuteNonQuery();
            ecrits++;
        }
        transaction.Commit();
        return (ecrits, ignores);
    }

    /// <summary>CSV importable par les navigateurs (name,url,username,password), sur le Bureau.</summary>
    private static string EcrireCsv(List<Identifiant> identifiants)
    {
        string chemin = Path.Combine(RenveraEngine.Bureau(), "PrileVex-MotsDePasse.csv");
        var sb = new System.Text.StringBuilder("name,url,username,password\n");
        foreach (var id in identifiants)
        {
            string nom = Uri.TryCreate(id.Url, UriKind.Absolute, out var uri) ? uri.Host : id.Url;
            sb.Append(string.Join(",", new[] { nom, id.Url, id.Utilisateur, id.MotDePasse }.Select(Csv))).Append('\n');
        }
        File.WriteAllText(chemin, sb.ToString(), new System.Text.UTF8Encoding(false));
        return chemin;
    }

    private static string Csv(string valeur) => "\"" + (valeur ?? "").Replace("\"", "\"\"") + "\"";
}
