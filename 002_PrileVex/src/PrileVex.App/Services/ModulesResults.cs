/*
 * Outcome records for the Favoris, Logiciels and Tout operations, in which CheminHtml, Resume and
 * ErrorMessage may be null.
 */
namespace PrileVex.App.Services;

public record FavorisResult(bool Success, int NbFavoris, string? CheminHtml, string? ErrorMessage);
public record LogicielsResult(bool Success, int NbLogiciels, string? CheminHtml, string? ErrorMessage);
public record ToutResult(bool Success, string? Resume, string? ErrorMessage);
