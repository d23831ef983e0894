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
