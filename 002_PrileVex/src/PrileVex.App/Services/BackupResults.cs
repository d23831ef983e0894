/*
 * Immutable records carrying backup progress, backup and restore outcomes, and a shared
 * CoffrePartage owner entry with its Fek bytes.
 */
namespace PrileVex.App.Services;

/// <summary>
/// BytesTotal and BytesDone default to zero when callers omit them.
/// </summary>
public record BackupProgress(int Total, int Done, string CurrentFile, long BytesTotal = 0, long BytesDone = 0);
public record BackupResult(bool Success, int FileCount, string ErrorMessage);
public record RestoreResult(bool Success, int FileCount, int FailedCount, string ErrorMessage);
public record CoffrePartage(string ProprietaireId, string ProprietaireEmail, byte[] Fek);
