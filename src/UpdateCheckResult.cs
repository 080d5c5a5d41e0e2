/*
 * Holds an update check's outcome: its status, the current version, and optional latest-version,
 * link and error details.
 */
namespace ZalbeTec;

public enum UpdateStatus { UpToDate, UpdateAvailable, CheckFailed }

public sealed record UpdateCheckResult(
    UpdateStatus Status,
    Version CurrentVersion,
    Version? LatestVersion,
    string? DownloadUrl,
    string? ReleaseNotesUrl,
    string? ErrorMessage);
