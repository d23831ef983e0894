// Stand-in for the PC-Vault server: the routes of DESIGN.md's protocol over EtatServeur.
using System.Security.Cryptography;
using System.Text.Json;

namespace PcVault;

public static class ServeurPcVault
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static WebApplication Creer(string[] args, EtatServeur etat)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        // ---------- comptes ----------
        app.MapPost("/auth/v1/signup", (JsonElement corps) =>
        {
            lock (etat)
            {
                string email = Champ(corps, "email") ?? "", mdp = Champ(corps, "password") ?? "";
                if (email == "" || mdp == "" || etat.Comptes.ContainsKey(email)) return Erreur(400, "email invalide ou deja inscrit");
                var compte = new Compte { Email = email, MotDePasse = mdp };
                etat.Comptes[email] = compte;
                return Reponse(new { id = compte.Id });
            }
        });

        app.MapPost("/auth/v1/token", (HttpContext ctx, JsonElement corps) =>
        {
            lock (etat)
            {
                if (ctx.Request.Query["grant_type"] == "refresh_token")
                {
                    if (!etat.JetonsRafraichissement.Remove(Champ(corps, "refresh_token") ?? "", out var id)) return Erreur(400, "refresh token invalide");
                    return Emettre(etat, etat.CompteParId(id));
                }
                if (!etat.Comptes.TryGetValue(Champ(corps, "email") ?? "", out var compte) || compte.MotDePasse != Champ(corps, "password"))
                    return Erreur(400, "identifiants invalides");
                return Emettre(etat, compte);
            }
        });

        app.MapPost("/auth/v1/recover", (JsonElement corps) =>
        {
            lock (etat)
            {
                string email = Champ(corps, "email") ?? "";
                if (etat.Comptes.ContainsKey(email))
                {
                    string code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                    etat.CodesRecuperation[email] = code;
                    Console.WriteLine($"[PC-Vault] code de recuperation pour {email} : {code}");
                }
                return Reponse(new { });
            }
        });

        app.MapPost("/auth/v1/verify", (JsonElement corps) =>
        {
            lock (etat)
            {
                string email = Champ(corps, "email") ?? "";
                if (Champ(corps, "type") != "recovery" || !etat.CodesRecuperation.TryGetValue(email, out var code) || code != Champ(corps, "token"))
                    return Erreur(400, "code invalide");
                etat.CodesRecuperation.Remove(email);
                return Emettre(etat, etat.Comptes[email]);
            }
        });

        app.MapPut("/auth/v1/user", (HttpContext ctx, JsonElement corps) => Authentifie(ctx, etat, compte =>
        {
            if (string.IsNullOrEmpty(Champ(corps, "password"))) return Erreur(400, "mot de passe vide");
            compte.MotDePasse = Champ(corps, "password")!;
            return Reponse(new { });
        }));

        // ---------- coffre ----------
        app.MapPost("/rest/v1/rpc/coffre_lire", (HttpContext ctx) => Authentifie(ctx, etat, compte =>
            etat.Coffres.TryGetValue(compte.Id, out var coffre) ? Reponse(coffre) : Erreur(404, "aucun coffre")));

        app.MapPost("/rest/v1/rpc/coffre_creer", (HttpContext ctx, JsonElement corps) => Authentifie(ctx, etat, compte =>
        {
            if (etat.Coffres.ContainsKey(compte.Id)) return Erreur(409, "coffre deja cree");
            etat.Coffres[compte.Id] = corps.Deserialize<Coffre>(Json)!;
            return Reponse(new { });
        }));

        app.MapPost("/rest/v1/rpc/coffre_maj", (HttpContext ctx, JsonElement corps) => Authentifie(ctx, etat, compte =>
        {
            if (!etat.Coffres.TryGetValue(compte.Id, out var coffre)) return Erreur(404, "aucun coffre");
            etat.Coffres[compte.Id] = coffre with { Sel = Octets(corps, "sel"), FekMdp = Octets(corps, "fek_mdp") };
            return Reponse(new { });
        }));

        // ---------- PC ----------
        app.MapPost("/rest/v1/rpc/pc_enregistrer", (HttpContext ctx, JsonElement corps) => Authentifie(ctx, etat, compte =>
        {
            string deviceId = Champ(corps, "device_id") ?? "";
            var pcs = etat.Pcs.Where(p => p.CompteId == compte.Id).ToList();
            int limite = EtatServeur.Limite(compte.Plan);
            var pc = pcs.FirstOrDefault(p => p.DeviceId == deviceId);
            if (pc != null)
                return Reponse(new { ok = true, code = (string?)null, pc_id = pc.Id, etat = "existant", limite, actifs = pcs.Count, plan = compte.Plan });
            if (pcs.Count >= limite)
                return Reponse(new { ok = false, code = "LIMITE_ATTEINTE", pc_id = (string?)null, etat = (string?)null, limite, actifs = pcs.Count, plan = compte.Plan });
            pc = new Pc { CompteId = compte.Id, DeviceId = deviceId, Nom = Champ(corps, "nom") ?? deviceId };
            etat.Pcs.Add(pc);
            return Reponse(new { ok = true, code = (string?)null, pc_id = pc.Id, etat = "cree", limite, actifs = pcs.Count + 1, plan = compte.Plan });
        }));

        app.MapPost("/rest/v1/rpc/pc_lister", (HttpContext ctx, JsonElement corps) => Authentifie(ctx, etat, compte =>
        {
            string proprietaireId = Champ(corps, "proprietaire_id") ?? compte.Id;
            if (!etat.Partage(proprietaireId, compte.Id)) return Erreur(403, "coffre non partage");
            var pcs = etat.Pcs.Where(p => p.CompteId == proprietaireId)
                .Select(p => new { id = p.Id, device_id = p.DeviceId, nom = p.Nom, created_at = p.CreatedAt, derniere_sauvegarde = p.DerniereSauvegarde })
                .ToList();
            string plan = etat.CompteParId(proprietaireId).Plan;
            return Reponse(new { pcs, limite = EtatServeur.Limite(plan), actifs = pcs.Count, plan });
        }));

        app.MapPost("/rest/v1/rpc/pc_renommer", (HttpContext ctx, JsonElement corps) => SurPc(ctx, etat, corps, pc => pc.Nom = Champ(corps, "nom") ?? pc.Nom));
        app.MapPost("/rest/v1/rpc/pc_retirer", (HttpContext ctx, JsonElement corps) => SurPc(ctx, etat, corps, pc => etat.Pcs.Remove(pc)));
        app.MapPost("/rest/v1/rpc/pc_sauvegarde", (HttpContext ctx, JsonElement corps) => SurPc(ctx, etat, corps, pc => pc.DerniereSauvegarde = DateTime.UtcNow));

        app.MapPost("/rest/v1/rpc/partages_lister", (HttpContext ctx) => Authentifie(ctx, etat, compte =>
            Reponse(etat.Partages.Where(p => p.DestinataireId == compte.Id)
                .Select(p => new { proprietaire_id = p.ProprietaireId, proprietaire_email = etat.CompteParId(p.ProprietaireId).Email, fek_chiffre = p.FekChiffre })
                .ToList())));

        // ---------- stockage ----------
        app.MapPost("/storage/v1/upload", (HttpContext ctx, JsonElement corps) => Authentifie(ctx, etat, compte =>
            Reponse(new { url = NouvelleUrl(etat, $"{compte.Id}/{Champ(corps, "chemin")}", true) })));

        app.MapPost("/storage/v1/download", (HttpContext ctx, JsonElement corps) => Authentifie(ctx, etat, compte =>
        {
            string proprietaireId = Champ(corps, "proprietaire_id") ?? compte.Id;
            if (!etat.Partage(proprietaireId, compte.Id)) return Erreur(403, "coffre non partage");
            string cle = $"{proprietaireId}/{Champ(corps, "chemin")}";
            return etat.Objets.ContainsKey(cle) ? Reponse(new { url = NouvelleUrl(etat, cle, false) }) : Erreur(404, "objet introuvable");
        }));

        app.MapPut("/storage/v1/objet/{jeton}", async (string jeton, HttpRequest requete) =>
        {
            using var memoire = new MemoryStream();
            await requete.Body.CopyToAsync(memoire);
            lock (etat)
            {
                if (!etat.Urls.Remove(jeton, out var url) || !url.Envoi) return Erreur(404, "url invalide");
                etat.Objets[url.Cle] = memoire.ToArray();
                return Reponse(new { });
            }
        });

        app.MapGet("/storage/v1/objet/{jeton}", (string jeton) =>
        {
            lock (etat)
            {
                if (!etat.Urls.Remove(jeton, out var url) || url.Envoi || !etat.Objets.TryGetValue(url.Cle, out var octets))
                    return Erreur(404, "url invalide");
                return Results.Bytes(octets, "application/octet-stream");
            }
        });

        return app;
    }

    private static IResult Authentifie(HttpContext ctx, EtatServeur etat, Func<Compte, IResult> action)
    {
        string entete = ctx.Request.Headers.Authorization.ToString();
        lock (etat)
        {
            if (!entete.StartsWith("Bearer ") || !etat.Jetons.TryGetValue(entete["Bearer ".Length..], out var id))
                return Erreur(401, "non authentifie");
            return action(etat.CompteParId(id));
        }
    }

    private static IResult SurPc(HttpContext ctx, EtatServeur etat, JsonElement corps, Action<Pc> action) => Authentifie(ctx, etat, compte =>
    {
        var pc = etat.Pcs.FirstOrDefault(p => p.CompteId == compte.Id && p.DeviceId == Champ(corps, "device_id"));
        if (pc == null) return Erreur(404, "PC introuvable");
        action(pc);
        return Reponse(new { });
    });

    private static IResult Emettre(EtatServeur etat, Compte compte)
    {
        string acces = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        string rafraichissement = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        etat.Jetons[acces] = compte.Id;
        etat.JetonsRafraichissement[rafraichissement] = compte.Id;
        return Reponse(new { access_token = acces, refresh_token = rafraichissement, user = new { id = compte.Id, email = compte.Email } });
    }

    private static string NouvelleUrl(EtatServeur etat, string cle, bool envoi)
    {
        string jeton = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        etat.Urls[jeton] = (cle, envoi);
        return "/storage/v1/objet/" + jeton;
    }

    private static IResult Reponse(object valeur) => Results.Json(valeur, Json);

    private static IResult Erreur(int statut, string message) => Results.Json(new { error = message }, Json, statusCode: statut);

    private static string? Champ(JsonElement corps, string nom)
        => corps.ValueKind == JsonValueKind.Object && corps.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static byte[] Octets(JsonElement corps, string nom) => Convert.FromBase64String(Champ(corps, nom) ?? "");
}
