// Stand-in for the PC-Vault server: its whole state, in memory. Tests read and change it
// directly (a plan, a recovery code, a share), as the web portal or the owner's side would.
namespace PcVault;

public class Compte
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required string Email { get; init; }
    public required string MotDePasse { get; set; }
    public string Plan { get; set; } = "solo";
}

public record Coffre(byte[] Sel, byte[] FekMdp, byte[] FekRecuperation, byte[] ClePublique, byte[] ClePrivee);

public class Pc
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required string CompteId { get; init; }
    public required string DeviceId { get; init; }
    public required string Nom { get; set; }
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public DateTime? DerniereSauvegarde { get; set; }
}

public record Partage(string ProprietaireId, string DestinataireId, byte[] FekChiffre);

public class EtatServeur
{
    /// <summary>Comptes par e-mail.</summary>
    public Dictionary<string, Compte> Comptes { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Access token et refresh token vers l'id du compte.</summary>
    public Dictionary<string, string> Jetons { get; } = new();
    public Dictionary<string, string> JetonsRafraichissement { get; } = new();
    /// <summary>Code de recuperation en attente, par e-mail.</summary>
    public Dictionary<string, string> CodesRecuperation { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Coffres par id de compte.</summary>
    public Dictionary<string, Coffre> Coffres { get; } = new();
    public List<Pc> Pcs { get; } = new();
    public List<Partage> Partages { get; } = new();
    /// <summary>Objets stockes, par "id du compte/chemin".</summary>
    public Dictionary<string, byte[]> Objets { get; } = new();
    /// <summary>URL a usage unique : objet vise et sens (envoi ou lecture).</summary>
    public Dictionary<string, (string Cle, bool Envoi)> Urls { get; } = new();

    public static int Limite(string plan) => plan == "famille" ? 5 : 1;

    public Compte CompteParId(string id) => Comptes.Values.First(c => c.Id == id);

    public bool Partage(string proprietaireId, string destinataireId)
        => proprietaireId == destinataireId || Partages.Any(p => p.ProprietaireId == proprietaireId && p.DestinataireId == destinataireId);
}
