/*
 * Checks whether a newer build is published by comparing a JSON manifest's version with the
 * running assembly's version. CheckAsync first tries a cached manifest under LocalApplicationData
 * that is reused for six hours. Otherwise it downloads the manifest with a ten-second timeout,
 * caches it and builds the result. Versions are trimmed to Major.Minor.Build before comparing, and
 * any exception becomes a CheckFailed result rather than propagating.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ZalbeTec;

/// <summary>
/// Fetches and parses the Toolkit's public manifest, compares
/// against the running app's <see cref="Assembly"/> version, and returns a
/// structured result the caller can act on. No install/download action lives
/// here - the UI layer decides what to do with a positive result.
/// </summary>
public sealed class UpdateChecker
{
    public const string DefaultManifestUrl =
        "https://downloads.example/toolkit/latest.json";
    public const string DefaultChangelogUrl =
        "https://help.example/toolkit-release-notes/";

    private const int HttpTimeoutSeconds = 10;
    /// <summary>
    /// Freshness is judged by the cache file's last write time, not by any date inside the
    /// manifest.
    /// </summary>
    private static readonly TimeSpan CacheValidity = TimeSpan.FromHours(6);

    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeTec");
    private static readonly string CacheFile = Path.Combine(CacheDir, "update-cache.json");

    private static readonly string LogDir = Path.Combine(Path.GetTempPath(), "ZalbeTec");
    private static readonly string LogFile = Path.Combine(LogDir, "update-check.log");

    /// <summary>
    /// Reading is case-insensitive, so camelCase keys such as latestVersion bind to these
    /// PascalCase properties, and the PascalCase cache file reads back the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _manifestUrl;

    public UpdateChecker(string? manifestUrl = null)
    {
        _manifestUrl = manifestUrl ?? DefaultManifestUrl;
    }

    public async Task<UpdateCheckResult> CheckAsync()
    {
        var current = GetCurrentVersion();
        try
        {
            var cached = TryLoadCache();
            if (cached != null)
            {
                Log($"cache-hit latestVersion={cached.LatestVersion}");
                return BuildResult(current, cached);
            }

            Log($"fetching {_manifestUrl}");
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds) };
            // Sends the trimmed current version, e.g. ZalbeTec/2.3.1; TryAddWithoutValidation
            // skips header format checks.
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"ZalbeTec/{current}");
            var json = await http.GetStringAsync(_manifestUrl).ConfigureAwait(false);
            var parsed = JsonSerializer.Deserialize<ManifestJson>(json, JsonOptions);
            // A body of JSON null or one without latestVersion throws into the catch below, so
            // nothing is cached and the result is CheckFailed.
            if (parsed?.LatestVersion == null)
            {
                throw new InvalidDataException("Manifest missing latestVersion field");
            }

            // The cache is written before BuildResult parses the version, so an unparsable
            // latestVersion is also cached and keeps producing CheckFailed from the cache until it
            // expires.
            WriteCache(parsed);
            Log($"fetch-ok latestVersion={parsed.LatestVersion}");
            return BuildResult(current, parsed);
        }
        catch (Exception ex)
        {
            // An HttpClient timeout surfaces as a cancellation exception and gets a fixed message
            // instead of the exception text.
            var message = ex is TaskCanceledException or OperationCanceledException
                ? $"Timeout after {HttpTimeoutSeconds}s"
                : ex.Message;
            Log($"check-failed {message}");
            return new UpdateCheckResult(UpdateStatus.CheckFailed, current, null, null, null, message);
        }
    }

    private static Version GetCurrentVersion()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        // Build is -1 for a two-part version, so 2.3 becomes 2.3.0; Revision is dropped.
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
    }

    private static UpdateCheckResult BuildResult(Version current, ManifestJson manifest)
    {
        if (!Version.TryParse(manifest.LatestVersion, out var latest))
        {
            return new UpdateCheckResult(
                UpdateStatus.CheckFailed,
                current,
                null,
                null,
                null,
                $"Could not parse latestVersion '{manifest.LatestVersion}'");
        }

        latest = new Version(latest.Major, latest.Minor, Math.Max(0, latest.Build));
        var status = latest > current ? UpdateStatus.UpdateAvailable : UpdateStatus.UpToDate;
        return new UpdateCheckResult(
            status,
            current,
            latest,
            manifest.DownloadUrl,
            manifest.ReleaseNotesUrl,
            null);
    }

    private ManifestJson? TryLoadCache()
    {
        try
        {
            if (!File.Exists(CacheFile))
            {
                return null;
            }
            // A write time in the future gives a negative age, which still counts as fresh.
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(CacheFile);
            if (age >= CacheValidity)
            {
                return null;
            }
            // A cache without latestVersion, or any read or parse exception caught below, is
            // treated as a miss and forces a network fetch.
            return JsonSerializer.Deserialize<ManifestJson>(File.ReadAllText(CacheFile), JsonOptions) is { LatestVersion: not null } m
                ? m
                : null;
        }
        catch
        {
            return null;
        }
    }

    private void WriteCache(ManifestJson manifest)
    {
        try
        {
            Directory.CreateDirectory(CacheDir);
            File.WriteAllText(CacheFile, JsonSerializer.Serialize(manifest, JsonOptions));
        }
        catch
        {
            // Cache is best-effort; a failed write must not break the check.
        }
    }

    private void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(LogDir);
            File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} url={_manifestUrl} {message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics log is best-effort; never let it throw back to the caller.
        }
    }

    /// <summary>
    /// ReleaseDate, MinimumSupportedVersion and Sha256 are not read by the checks, but they are
    /// kept when the manifest is written to the cache.
    /// </summary>
    private sealed class ManifestJson
    {
        public string? LatestVersion { get; set; }
        public string? ReleaseDate { get; set; }
        public string? DownloadUrl { get; set; }
        public string? ReleaseNotesUrl { get; set; }
        public string? MinimumSupportedVersion { get; set; }
        public string? Sha256 { get; set; }
    }
}
