using Microsoft.Extensions.Logging;

namespace Bridge.Service.Capture;

/// <summary>
/// Watches one or more directories for new MSFS screenshots (*.png).
///
/// <para>
/// The watch list is the source of truth - the auto-detected Microsoft Flight Simulator
/// Pictures path is just the default that gets loaded when no list has been persisted
/// yet. Operators can add additional directories via the settings GUI and the watcher
/// reconfigures live without a service restart.
/// </para>
/// </summary>
public sealed class ScreenshotWatcher : IDisposable
{
    private readonly ILogger<ScreenshotWatcher> _logger;
    private readonly WatchPathStore _pathStore;
    private readonly string _autoDetectedPath;
    private readonly System.Threading.Timer _stabilityTimer;

    /// <summary>One entry per registered watch path. Disposed in Stop().</summary>
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ordered list of paths the operator wants watched.</summary>
    private readonly List<string> _paths = new();
    /// <summary>
    /// Keyed by full path with the default, case-sensitive comparer. An entry lives from its
    /// Created event until the first stability check that finds it quiet, and is touched only under
    /// _lock.
    /// </summary>
    private readonly Dictionary<string, PendingFile> _pendingFiles = new();
    private readonly object _lock = new();
    /// <summary>
    /// A file is reported once its size has stayed the same this long. With the 100 ms poll below,
    /// that falls 500 to about 600 ms after the last size change.
    /// </summary>
    private readonly TimeSpan _stabilityDelay = TimeSpan.FromMilliseconds(500);
    private readonly TimeSpan _checkInterval = TimeSpan.FromMilliseconds(100);
    private bool _started;

    public event EventHandler<ScreenshotDetectedEventArgs>? ScreenshotDetected;

    /// <summary>
    /// Fires after the watch list changes at runtime (i.e. after SetPaths()). Args
    /// are the new full list.
    /// </summary>
    public event Action<IReadOnlyList<string>>? OnPathsChanged;

    public ScreenshotWatcher(
        ILogger<ScreenshotWatcher> logger,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        WatchPathStore pathStore)
    {
        _logger = logger;
        _pathStore = pathStore;

        // Bridge:ScreenshotPath lets an operator override the default for a
        // single load (env-var style), but it overrides only the seed - persisted
        // paths still win on subsequent runs.
        _autoDetectedPath = configuration["Bridge:ScreenshotPath"] ?? ResolveUserPicturesPath();

        // Load returns an empty list both when nothing was saved and when the file could not be
        // read. Either case seeds the auto-detected path, which is not written back here.
        var persisted = _pathStore.Load();
        if (persisted.Count == 0)
        {
            _paths.Add(_autoDetectedPath);
            _logger.LogInformation("No persisted watch paths, defaulting to auto-detected: {Path}", _autoDetectedPath);
        }
        else
        {
            _paths.AddRange(persisted);
            _logger.LogInformation("Loaded {Count} watch path(s) from store", persisted.Count);
        }

        _stabilityTimer = new System.Threading.Timer(CheckStability, null,
            System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    /// <summary>The platform-resolved default. Used as the seed and as a fallback
    /// when the operator removes every entry from the list.</summary>
    public string AutoDetectedPath => _autoDetectedPath;

    public void Start()
    {
        lock (_lock)
        {
            if (_started) return;
            _started = true;

            // Paths whose directory cannot be created or watched are skipped but stay in _paths,
            // and SetPaths retries them.
            foreach (var path in _paths.ToList())
                StartWatcherFor(path);

            _stabilityTimer.Change(_checkInterval, _checkInterval);
        }
        _logger.LogInformation("Screenshot watcher started for {Count} path(s)", _paths.Count);
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!_started) return;
            _started = false;

            foreach (var w in _watchers.Values)
            {
                // Events are switched off before Dispose, so this watcher raises no further
                // Created or Changed callbacks.
                w.EnableRaisingEvents = false;
                w.Dispose();
            }
            _watchers.Clear();
            // Files still settling are dropped. A later Start reports them only if they raise a
            // new Created event.
            _pendingFiles.Clear();

            _stabilityTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }
        _logger.LogInformation("Screenshot watcher stopped");
    }

    public IReadOnlyList<string> GetPaths()
    {
        lock (_lock) return _paths.ToList();
    }

    /// <summary>
    /// Replaces the entire watch list. Persists the new list to disk and
    /// reconfigures active FileSystemWatchers - paths dropped get their watcher
    /// torn down; new paths get one. Empty input falls back to the auto-detected
    /// default so the watcher never goes idle. Returns false when the new list
    /// could not be persisted; it still applies until the service restarts.
    /// </summary>
    public bool SetPaths(IEnumerable<string> newPaths)
    {
        // Blank entries are dropped, whitespace is trimmed, and duplicates are removed ignoring
        // case, keeping the first spelling. Example: [" D:\Shots ", "d:\shots", ""] becomes
        // ["D:\Shots"].
        var normalised = newPaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalised.Count == 0)
        {
            normalised = new List<string> { _autoDetectedPath };
            _logger.LogInformation("Empty watch-paths list received — falling back to auto-detected default");
        }

        IReadOnlyList<string> final;
        bool saved;
        lock (_lock)
        {
            _paths.Clear();
            _paths.AddRange(normalised);
            // Save logs its own errors and returns false, so the in-memory list changes even when
            // the disk write fails.
            saved = _pathStore.Save(normalised);

            // While stopped, only the list and the store change. Watchers for the new list are
            // built on the next Start.
            if (_started)
            {
                // Tear down watchers for paths no longer present.
                var stale = _watchers.Keys.Where(k => !_paths.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList();
                foreach (var k in stale)
                {
                    if (_watchers.Remove(k, out var w))
                    {
                        w.EnableRaisingEvents = false;
                        w.Dispose();
                        _logger.LogInformation("Stopped watcher for {Path}", k);
                    }
                }

                // Spin up watchers for any new paths.
                foreach (var p in _paths)
                {
                    if (!_watchers.ContainsKey(p))
                        StartWatcherFor(p);
                }
            }
            final = _paths.ToList();
        }

        // Raised with a copy after the lock is released, so handlers never run while _lock is
        // held.
        OnPathsChanged?.Invoke(final);
        return saved;
    }

    private void StartWatcherFor(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                _logger.LogInformation("Created watch directory: {Path}", path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not create watch directory {Path} — skipping", path);
            return;
        }

        FileSystemWatcher watcher;
        try
        {
            watcher = new FileSystemWatcher
            {
                Path = path,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                Filter = "*.png",
                EnableRaisingEvents = false,
                IncludeSubdirectories = false
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to construct FileSystemWatcher for {Path} — skipping", path);
            return;
        }

        // Only Created starts tracking, and Changed only updates files already tracked. A file
        // that vanishes is dropped by the File.Exists check in CheckStability.
        watcher.Created += OnFileCreated;
        watcher.Changed += OnFileChanged;
        try
        {
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            watcher.Dispose();
            _logger.LogWarning(ex, "Failed to start FileSystemWatcher for {Path} — skipping", path);
            return;
        }
        _watchers[path] = watcher;
        _logger.LogInformation("Started watcher for {Path}", path);
    }

    private void OnFileCreated(object sender, FileSystemEventArgs e)
    {
        if (!IsScreenshotFile(e.FullPath)) return;

        _logger.LogDebug("New file detected: {FilePath}", e.FullPath);
        lock (_lock)
            _pendingFiles[e.FullPath] = new PendingFile
            {
                FilePath  = e.FullPath,
                FirstSeen = DateTime.UtcNow,
                LastChange = DateTime.UtcNow,
                LastSize  = GetFileSize(e.FullPath)
            };
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        if (!IsScreenshotFile(e.FullPath)) return;

        lock (_lock)
        {
            if (_pendingFiles.TryGetValue(e.FullPath, out var pending))
            {
                var cur = GetFileSize(e.FullPath);
                // Only a size change restarts the quiet period. A LastWrite event with an
                // unchanged size does not.
                if (cur != pending.LastSize)
                {
                    pending.LastChange = DateTime.UtcNow;
                    pending.LastSize   = cur;
                    _logger.LogDebug("File size changed: {FilePath}, size={Size}", e.FullPath, cur);
                }
            }
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread every 100 ms, and callbacks may overlap if handlers run long.
    /// Each entry is removed under the lock before it is raised, so one entry is raised at most
    /// once.
    /// </summary>
    private void CheckStability(object? state)
    {
        var toRaise = new List<PendingFile>();
        lock (_lock)
        {
            var now      = DateTime.UtcNow;
            var cutoff   = now - _stabilityDelay;

            foreach (var pending in _pendingFiles.Values.ToList())
            {
                if (pending.LastChange > cutoff) continue;

                if (File.Exists(pending.FilePath))
                {
                    var final = GetFileSize(pending.FilePath);
                    // GetFileSize returns 0 on error, so an unreadable file is treated like an
                    // empty one. Either is dropped without an event and never retried, because the
                    // entry is removed below regardless.
                    if (final > 0)
                    {
                        pending.LastSize = final;
                        toRaise.Add(pending);
                    }
                }
                _pendingFiles.Remove(pending.FilePath);
            }
        }

        foreach (var p in toRaise)
        {
            _logger.LogInformation("Screenshot stable: {FilePath}, size={Size}", p.FilePath, p.LastSize);
            try
            {
                ScreenshotDetected?.Invoke(this, new ScreenshotDetectedEventArgs
                {
                    FilePath   = p.FilePath,
                    FileSize   = p.LastSize,
                    DetectedAt = p.FirstSeen
                });
            }
            catch (Exception ex)
            {
                // A failing handler is caught here so it cannot stop the rest of the batch. An
                // exception escaping a timer callback would end the process.
                _logger.LogError(ex, "Error handling screenshot: {FilePath}", p.FilePath);
            }
        }
    }

    private static bool IsScreenshotFile(string path) =>
        path.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

    private static long GetFileSize(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            return fi.Exists ? fi.Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    public void Dispose()
    {
        Stop();
        _stabilityTimer.Dispose();
    }

    /// <summary>
    /// Resolves the MSFS Pictures path. As SYSTEM, MyPictures gives the wrong path
    /// (C:\Windows\system32\config\systemprofile\). Strategy: enumerate
    /// C:\Users\ for real user profiles (skip Public/Default/Default User/All Users)
    /// and pick the one whose Pictures\Microsoft Flight Simulator folder exists;
    /// fall back to most-recently-modified if multiple candidates have one.
    /// </summary>
    private string ResolveUserPicturesPath()
    {
        var myPictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        // Under the SYSTEM account MyPictures points into systemprofile, so only a real user path
        // is used directly.
        if (!string.IsNullOrEmpty(myPictures) && !myPictures.Contains("systemprofile", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(myPictures, "Microsoft Flight Simulator");
        }

        var usersRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).Replace("ProgramData", "Users")
        );
        if (!Directory.Exists(usersRoot))
            usersRoot = @"C:\Users";

        string? bestPath = null;
        var bestTime = DateTime.MinValue;

        try
        {
            foreach (var userDir in Directory.GetDirectories(usersRoot))
            {
                var userName = Path.GetFileName(userDir);
                if (userName.Equals("Public", StringComparison.OrdinalIgnoreCase) ||
                    userName.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                    userName.Equals("Default User", StringComparison.OrdinalIgnoreCase) ||
                    userName.Equals("All Users", StringComparison.OrdinalIgnoreCase))
                    continue;

                var candidatePicturesPath = Path.Combine(userDir, "Pictures", "Microsoft Flight Simulator");
                // Among profiles that have the folder, the most recently written one wins. The
                // first profile without the folder becomes a placeholder, and any existing folder
                // replaces it because bestTime is still MinValue.
                if (Directory.Exists(candidatePicturesPath))
                {
                    try
                    {
                        var lastWrite = Directory.GetLastWriteTime(candidatePicturesPath);
                        if (lastWrite > bestTime)
                        {
                            bestTime = lastWrite;
                            bestPath = candidatePicturesPath;
                        }
                    }
                    catch { /* ignore */ }
                }
                else if (bestPath == null)
                {
                    bestPath = Path.Combine(userDir, "Pictures", "Microsoft Flight Simulator");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Error enumerating user directories: {Message}", ex.Message);
        }

        if (bestPath != null)
        {
            _logger.LogInformation("Resolved MSFS screenshot path for user: {Path}", bestPath);
            return bestPath;
        }

        _logger.LogWarning("Could not resolve user Pictures path, using fallback");
        return Path.Combine(myPictures, "Microsoft Flight Simulator");
    }

    private class PendingFile
    {
        public required string FilePath { get; init; }
        public required DateTime FirstSeen { get; init; }
        public DateTime LastChange { get; set; }
        public long LastSize { get; set; }
    }
}
