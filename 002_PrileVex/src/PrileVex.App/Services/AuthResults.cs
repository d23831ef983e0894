using PrileVex.App.Models;
 
namespace PrileVex.App.Services;
 
/// <summary>Resultat de connexion. <see cref="Session"/> non nul ssi <see cref="Outcome"/> = Success.</summary>
public record LoginResult(LoginOutcome Outcome, Session? Session, string? Token, string? ErrorMessage);
 
/// <summary>Resultat de creation de compte (utilisateur + initialisation du vault).</summary>
public record VaultCreationResult(bool Success, string? ErrorMessage, Session? Session);
 
/// <summary>Resultat simple (succes + message).</summary>
public record SimpleResult(bool Success, string? ErrorMessage);
 
/// <summary>Resultat de recuperation par question.</summary>
public record RecoveryResult(bool Success, string? ErrorMessage, Session? Session);
