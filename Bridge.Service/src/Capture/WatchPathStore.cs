using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Bridge.Service.Capture;

/// <summary>
/// Persists the screenshot watch list to
/// <c>%ProgramData%\MidaRel\Bridge\watch-paths.json</c> so the GUI's editable
/// list survives service restarts. Read on demand, written atomically (temp + move)
/// on every update.
/// </summary>
public sealed class WatchPathStore
{
    private readonly ILogger<WatchPathStore> _logger;
    private readonly string _filePath;
    /// <summary>
    /// Serialises Load and Save within this instance only. Other processes are not locked out.
    /// </summary>
    private readonly object _ioLock = new();

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    public WatchPathStore(ILogger<WatchPathStore> logger)
    {
        _logger = logger;

        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MidaRel", "Bridge");
        // Runs in the constructor, so a failure to create the directory throws from construction.
        Directory.CreateDirectory(dataDir);
        _filePath = Path.Combine(dataDir, "watch-paths.json");
    }

    /// <summary>Returns the persisted list, or an empty list if none has been written.</summary>
    public IReadOnlyList<string> Load()
    {
        lock (_ioLock)
        {
            if (!File.Exists(_filePath))
                return Array.Empty<string>();

            try
            {
                using var fs = File.OpenRead(_filePath);
                var doc = JsonSerializer.Deserialize<StoreDoc>(fs);
                // A JSON null document or an empty list counts as nothing saved. Malformed JSON
                // lands in the catch and gives the same result.
                if (doc?.Paths is null || doc.Paths.Count == 0)
                    return Array.Empty<string>();

                // Defensive: dedupe + trim empty/whitespace entries
                return doc.Paths
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Select(p => p.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read watch-paths.json, starting with defaults");
                return Array.Empty<string>();
            }
        }
    }

    /// <summary>Writes the list; returns false if it could not be persisted.</summary>
    public bool Save(IReadOnlyList<string> paths)
    {
        lock (_ioLock)
        {
            try
            {
                var doc = new StoreDoc
                {
                    Paths = paths
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .Select(p => p.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList()
                };
                // The list is written to a side file and then moved over the target, so a failure
                // mid-write leaves the previous list intact.
                var tmp = _filePath + ".tmp";
                using (var fs = File.Create(tmp))
                    JsonSerializer.Serialize(fs, doc, SerializerOptions);
                File.Move(tmp, _filePath, overwrite: true);
                _logger.LogInformation("Saved {Count} watch path(s) to {Path}", doc.Paths.Count, _filePath);
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown; the false result tells callers the save failed.
                _logger.LogError(ex, "Failed to write watch-paths.json");
                return false;
            }
        }
    }

    private sealed class StoreDoc
    {
        public List<string> Paths { get; set; } = new();
    }
}
