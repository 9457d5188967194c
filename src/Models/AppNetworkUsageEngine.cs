/*
 * Estimates per-application network use on Windows from two sources. The first is live adapter
 * byte deltas passed to IngestTrafficSample, which are split across processes in proportion to how
 * many IPv4 TCP and UDP table rows each PID owns. The second is the Windows attributed usage
 * records, read per connection profile for past timeframes. Live samples build per-app session
 * totals and rates in concurrent maps, which the Session timeframe and the live columns of every
 * list read later. GetAppUsageDataAsync merges records by file or package name, puts adapter
 * traffic that no app accounts for into a System and Windows Update row, adds file version
 * metadata, and caches unfiltered results per timeframe for 180 s. GetAppUsageHistoryDetailAsync
 * splits one app's timeframe into intervals and queries each, and static helpers map device paths
 * to drive letters and derive names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Windows.Networking.Connectivity;
using Windows.ApplicationModel;

namespace SpeedMonitor.Models;

/// <summary>
/// Native engine for calculating per-application and background system network bandwidth consumption.
/// Combines Win32 TCP/UDP socket table ownership mapping with Windows Runtime AttributedNetworkUsage
/// querying to deliver real-time and historic consumption tracking.
/// </summary>
public class AppNetworkUsageEngine
{
    /// <summary>
    /// Per-app session byte totals, keyed case-insensitively by the name from ResolveProcessName.
    /// IngestTrafficSample adds to them, only ResetSession empties them, and Session-timeframe
    /// queries read them directly.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long DlBytes, long UlBytes)> _sessionUsage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Socket count per app from the latest sample that included it. This map is not cleared
    /// between samples, so an app missing from a later sample keeps its last count.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _appConnections = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Live download rate per app in bytes per second. It is rebuilt from scratch on each sample,
    /// so an app absent from the latest socket tables reads as 0 here.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> _currentDlRates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Upload counterpart of _currentDlRates, cleared and refilled at the same points.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> _currentUlRates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last non-empty executable path seen for each app. Empty paths from processes that cannot be
    /// inspected do not overwrite an earlier one.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _appExePaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// PID handled last for each app name. When several processes of one app appear in a sample,
    /// the one enumerated last wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _appLastPids = new(StringComparer.OrdinalIgnoreCase);
    
    // Caching layer for heavy WinRT database queries
    private readonly ConcurrentDictionary<UsageTimeframe, (DateTime Time, List<AppNetworkUsageModel> Apps, AppUsageSummaryModel Summary)> _timeframeCache = new();
    /// <summary>
    /// Keyed by a composite app and timeframe string and checked for a 180 s age on read.
    /// InvalidateCache and ResetSession clear only the timeframe cache, so a detail entry stays
    /// until its own age check fails.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime Time, AppUsageHistoryDetailModel Model)> _historyDetailCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Eight colors handed out by position modulo 8, so the ninth model reuses the first color.
    /// </summary>
    private static readonly string[] AccentPalette = { "#38BDF8", "#6366F1", "#A855F7", "#F59E0B", "#EC4899", "#06B6D4", "#8B5CF6", "#F97316" };
    /// <summary>
    /// Lower bound of the session history breakdown, set when the engine is built and again by
    /// ResetSession.
    /// </summary>
    private DateTimeOffset _sessionStartTime = DateTimeOffset.Now;

    public AppNetworkUsageEngine()
    {
        // Fills the static device-to-drive map up front so later path conversions can use it. The
        // map is shared by every instance.
        InitializeDriveMapping();
    }

    public DateTimeOffset SessionStartTime => _sessionStartTime;

    // ==================================================================================
    // WIN32 INTEROP DECLARATIONS
    // ==================================================================================

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, TCP_TABLE_CLASS tableClass, uint reserved = 0);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(IntPtr pUdpTable, ref int pdwSize, bool bOrder, int ulAf, UDP_TABLE_CLASS tableClass, uint reserved = 0);

    /// <summary>
    /// Asks which NT device path a drive letter maps to, writing the answer into the StringBuilder.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint QueryDosDevice(string lpDeviceName, System.Text.StringBuilder lpTargetPath, int ucchMax);

    /// <summary>
    /// IPv4 address family passed to both table calls, so IPv6 sockets take no part in the socket
    /// shares.
    /// </summary>
    private const int AF_INET = 2;

    // ==================================================================================
    // INSTANCE TELEMETRY INGESTION (Presentation Layer to Engine Feeding)
    // ==================================================================================

    /// <summary>
    /// Ingests raw byte deltas calculated by the Presentation View/ViewModel from NetworkInterface statistics.
    /// Distributes the transferred bytes across active process sockets proportionally.
    /// </summary>
    public void IngestTrafficSample(long downloadBytesDelta, long uploadBytesDelta, double elapsedSeconds, double dlRateBps, double ulRateBps)
    {
        // Socket counts per PID are read fresh on every sample. The byte deltas are split by these
        // counts, not by what each process actually sent.
        var liveConnections = GetActiveNetworkPids();
        if (liveConnections.Count == 0)
        {
            // If there are transferred bytes but no active TCP/UDP sockets,
            // attribute them to the System process (pid 4)
            if (downloadBytesDelta > 0 || uploadBytesDelta > 0)
            {
                // One pseudo-socket for PID 4 gives the System bucket a ratio of 1, so the whole
                // delta lands there. With zero deltas the map stays empty and the call only clears
                // the rate maps.
                liveConnections[4] = 1;
            }
        }

        int totalAppSockets = liveConnections.Values.Sum();
        // Guards the division below; with no sockets and no bytes the loop does not run anyway.
        if (totalAppSockets <= 0) totalAppSockets = 1;

        // Clearing here lets the loop tell, through ContainsKey, whether an app name was already
        // handled earlier in this same sample.
        _currentDlRates.Clear();
        _currentUlRates.Clear();

        foreach (var entry in liveConnections)
        {
            int pid = entry.Key;
            int socketCount = entry.Value;

            var appKey = ResolveProcessName(pid, out string exePath);

            // Calculate proportional byte consumption based on socket ownership
            double ratio = (double)socketCount / totalAppSockets;
            // Example: PID 100 with 3 sockets and PID 200 with 1 get ratios 0.75 and 0.25, so a
            // 4000-byte download delta splits into 3000 and 1000. The casts truncate, so 1001
            // bytes over three equal owners gives 333 each, and 2 bytes go to no one.
            long appDlDelta = (long)(downloadBytesDelta * ratio);
            long appUlDelta = (long)(uploadBytesDelta * ratio);
            // Rates are split by the same ratio but keep their fractions.
            double appDlRate = dlRateBps * ratio;
            double appUlRate = ulRateBps * ratio;

            // Update active live process map. Rates were cleared above, so a key that already
            // has one this sample is another process of the same app, and its share is added.
            bool sameAppSeen = _currentDlRates.ContainsKey(appKey);
            // Example: two chrome.exe processes with 5 and 2 sockets end the sample at 7. On the
            // next sample, whichever of them is handled first resets the count.
            _appConnections[appKey] = socketCount + (sameAppSeen ? _appConnections.GetValueOrDefault(appKey) : 0);
            if (!string.IsNullOrEmpty(exePath))
            {
                _appExePaths[appKey] = exePath;
            }
            _appLastPids[appKey] = pid;
            _currentDlRates.AddOrUpdate(appKey, appDlRate, (_, old) => old + appDlRate);
            _currentUlRates.AddOrUpdate(appKey, appUlRate, (_, old) => old + appUlRate);

            // Atomically accumulate usage
            _sessionUsage.AddOrUpdate(
                appKey,
                (appDlDelta, appUlDelta),
                (_, old) => (old.DlBytes + appDlDelta, old.UlBytes + appUlDelta)
            );
        }
    }

    /// <summary>
    /// Compatibility overload for ingesting pure byte deltas without duration or rate metrics.
    /// Uses the deltas as rates over a nominal 1.0s timestep.
    /// </summary>
    public void IngestTrafficSample(double dlBytesDelta, double ulBytesDelta)
    {
        // The casts drop any fractional byte, while the rate arguments keep the unrounded doubles;
        // 1.0 is passed as the elapsed seconds.
        IngestTrafficSample((long)dlBytesDelta, (long)ulBytesDelta, 1.0, dlBytesDelta, ulBytesDelta);
    }

    public void InvalidateCache()
    {
        // Drops only the per-timeframe results; entries in _historyDetailCache are left alone.
        _timeframeCache.Clear();
    }

    public bool HasCachedData(UsageTimeframe timeframe)
    {
        if (_timeframeCache.TryGetValue(timeframe, out var cached))
        {
            // Entries older than 180 s count as absent here, though they stay in the dictionary
            // until overwritten or cleared.
            if ((DateTime.UtcNow - cached.Time).TotalSeconds < 180.0)
            {
                return cached.Apps != null && cached.Apps.Count > 0;
            }
        }
        return false;
    }

    // ==================================================================================
    // USAGE COMPUTATION
    // ==================================================================================

    public async Task<(List<AppNetworkUsageModel> Apps, AppUsageSummaryModel Summary)> GetAppUsageDataAsync(UsageTimeframe timeframe, string searchQuery = "", bool forceRefresh = false)
    {
        // Return cached telemetry immediately if valid (180s TTL)
        if (!forceRefresh && _timeframeCache.TryGetValue(timeframe, out var cached))
        {
            // The cache holds only unfiltered results, so a search on a cached timeframe filters
            // that list. The summary is returned as stored, so its totals and app count still
            // describe all apps.
            var age = (DateTime.UtcNow - cached.Time);
            if (age.TotalSeconds < 180.0)
            {
                if (string.IsNullOrEmpty(searchQuery))
                    return (cached.Apps, cached.Summary);
                var filteredCached = cached.Apps.Where(a => 
                    a.AppName.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) || 
                    a.DisplayName.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)
                ).ToList();
                return (filteredCached, cached.Summary);
            }
        }

        // Keyed case-insensitively by friendly name. Attr ends up holding the attribution ID of
        // the last merged record, and ProfileName the profile of the first.
        var aggregated = new Dictionary<string, (long Dl, long Ul, string ExePath, string Attr, string ProfileName)>(StringComparer.OrdinalIgnoreCase);
        string activeNetProfile = "All Networks";

        var now = DateTimeOffset.Now;
        // The window ends at the current local time, and Today is a rolling 24 hours, not since
        // midnight. Unlisted timeframes get 90 days; Session takes its rows from memory instead.
        var startTime = timeframe switch
        {
            UsageTimeframe.Today => now.AddHours(-24),
            UsageTimeframe.Last7Days => now.AddDays(-7),
            UsageTimeframe.Last30Days => now.AddDays(-30),
            _ => now.AddDays(-90) // All Time mapped to UWP max retention
        };

        // Session rows come only from in-memory samples, so they are empty until
        // IngestTrafficSample has run. The process name doubles as the attribution value.
        if (timeframe == UsageTimeframe.Session)
        {
            foreach (var kvp in _sessionUsage)
            {
                string exePath = _appExePaths.GetValueOrDefault(kvp.Key, string.Empty);
                aggregated[kvp.Key] = (kvp.Value.DlBytes, kvp.Value.UlBytes, exePath, kvp.Key, "Current Session");
            }
            activeNetProfile = "Live Session";
        }
        else
        {
            // Attributed per-application usage from the Windows network usage database
            try
            {
                // Used here only for the profile label; the per-app query below runs over every
                // profile from GetTargetActiveConnectionProfiles.
                var internetProfile = NetworkInformation.GetInternetConnectionProfile();
                if (internetProfile != null)
                {
                    activeNetProfile = internetProfile.ProfileName ?? "Wi-Fi (Active)";
                }

                // Gather all active target network adapters (Wi-Fi, Ethernet, VPN)
                var activeProfiles = GetTargetActiveConnectionProfiles();
                if (activeProfiles != null && activeProfiles.Count > 0)
                {
                    // DoNotCare on both flags asks for usage whether or not the connection was
                    // roaming or shared.
                    var states = new NetworkUsageStates { Roaming = TriStates.DoNotCare, Shared = TriStates.DoNotCare };
                    // All profile queries share this token, so one 12 s timeout covers them
                    // together.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                    {
                        var tasks = activeProfiles.Select(async p =>
                        {
                            try
                            {
                                // A failed or timed-out profile yields null records instead of
                                // faulting, so WhenAll still returns the profiles that answered.
                                var usageRecords = await p.GetAttributedNetworkUsageAsync(startTime, now, states).AsTask(cts.Token);
                                return (Profile: p, Records: usageRecords);
                            }
                            catch (Exception) { return (Profile: p, Records: (IReadOnlyList<AttributedNetworkUsage>)null); }
                        });

                        // Results come back in the order of activeProfiles. The internet profile
                        // is listed first there, so it is merged first and names the profile of
                        // any app it reports.
                        var results = await Task.WhenAll(tasks);
                        foreach (var (p, usageRecords) in results)
                        {
                            if (usageRecords == null || usageRecords.Count == 0) continue;
                            
                            string profileDisplayName = p.ProfileName ?? "Network";

                            foreach (var record in usageRecords)
                            {
                                // Records with no traffic in either direction are skipped, so they
                                // cannot create rows.
                                if (record.BytesReceived == 0 && record.BytesSent == 0) continue;

                                string rawId = record.AttributionId ?? string.Empty;
                                string friendlyName;
                                string exePath;

                                // Usage with no attribution ID is pooled under the same name that
                                // the adapter gap below is added to.
                                if (string.IsNullOrWhiteSpace(rawId))
                                {
                                    friendlyName = "System and Windows Update";
                                    exePath = "System and Windows Update";
                                }
                                else
                                {
                                    // Turns a mapped device prefix into its drive letter. IDs
                                    // without a mapped prefix, such as package family names, pass
                                    // through unchanged.
                                    exePath = ConvertDevicePathToDosPath(rawId);
                                    // No separator means a packaged-app ID rather than a file
                                    // path. For example, Microsoft.Foo_abc becomes Foo.exe, while
                                    // a path such as C:\Tools\x.exe becomes x.exe in the else
                                    // branch.
                                    if (!exePath.Contains('\\') && !exePath.Contains('/'))
                                    {
                                        // The check is underscoreIndex > 0, not >= 0, so an ID that starts
                                        // with '_' keeps its full text.
                                        var underscoreIndex = exePath.IndexOf('_');
                                        var rawFamily = underscoreIndex > 0 ? exePath.Substring(0, underscoreIndex) : exePath;
                                        if (rawFamily.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase))
                                            rawFamily = rawFamily.Substring("Microsoft.".Length);
                                        friendlyName = rawFamily + ".exe";
                                    }
                                    else
                                    {
                                        // If GetFileName returns empty, for instance for a path
                                        // ending in a separator, the whole path becomes the key.
                                        var fileOnly = Path.GetFileName(exePath);
                                        friendlyName = !string.IsNullOrEmpty(fileOnly) ? fileOnly : exePath;
                                    }
                                }

                                long dl = (long)record.BytesReceived;
                                long ul = (long)record.BytesSent;

                                // Different paths with the same file name fold into one row, as do
                                // records for one app from several profiles.
                                if (!aggregated.TryGetValue(friendlyName, out var existing))
                                {
                                    aggregated[friendlyName] = (dl, ul, exePath, rawId, profileDisplayName);
                                }
                                else
                                {
                                    // A real path (one containing a backslash) from the newer
                                    // record replaces the stored one; otherwise the first path is
                                    // kept. The attribution ID always takes the newer record's
                                    // value.
                                    var resolvedExe = (!string.IsNullOrEmpty(exePath) && exePath.Contains('\\')) ? exePath : existing.ExePath;
                                    aggregated[friendlyName] = (existing.Dl + dl, existing.Ul + ul, resolvedExe, rawId, existing.ProfileName);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        // Totals across the aggregated application records
        long winRtNetDownloadTotal = aggregated.Values.Sum(v => v.Dl);
        // For Session these are the in-memory shares; for other timeframes the adapter totals
        // below may replace them.
        long winRtNetUploadTotal = aggregated.Values.Sum(v => v.Ul);
        long winRtNetTotal = aggregated.Values.Sum(v => v.Dl + v.Ul);

        if (timeframe != UsageTimeframe.Session)
        {
            try
            {
                var internetProfile = NetworkInformation.GetInternetConnectionProfile();
                if (internetProfile != null)
                {
                    var states = new NetworkUsageStates { Roaming = TriStates.DoNotCare, Shared = TriStates.DoNotCare };
                    // Separate 5 s timeout. A timeout throws into the empty catch and leaves the
                    // app-sum totals in place.
                    using var ctsNet = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    // Total granularity asks for the whole window at once, and the loop sums every
                    // entry returned.
                    var netSummary = await internetProfile.GetNetworkUsageAsync(startTime, now, DataUsageGranularity.Total, states).AsTask(ctsNet.Token);

                    if (netSummary != null && netSummary.Count > 0)
                    {
                        long adapterDl = 0, adapterUl = 0;
                        foreach (var nu in netSummary)
                        {
                            adapterDl += (long)nu.BytesReceived;
                            adapterUl += (long)nu.BytesSent;
                        }

                        // Adapter totals replace the app sums only when they are non-zero, so an
                        // empty adapter history keeps the app-based summary.
                        if (adapterDl + adapterUl > 0)
                        {
                            // Use the adapter-level totals of the internet profile
                            winRtNetDownloadTotal = adapterDl;
                            winRtNetUploadTotal = adapterUl;
                            winRtNetTotal = adapterDl + adapterUl;

                            // These sums include any System and Windows Update row built above, so
                            // its bytes are not counted twice in the gap.
                            long currentWinRtDl = aggregated.Values.Sum(v => v.Dl);
                            long currentWinRtUl = aggregated.Values.Sum(v => v.Ul);
                            // Example: an adapter download of 900 MB with 700 MB attributed to
                            // apps gives a 200 MB gap, added to the System and Windows Update row.
                            // If attributed bytes exceed the adapter figure, Math.Max sets the gap
                            // to 0 and nothing is subtracted.
                            long syntheticDlGap = Math.Max(0, adapterDl - currentWinRtDl);
                            long syntheticUlGap = Math.Max(0, adapterUl - currentWinRtUl);

                            if (syntheticDlGap > 0 || syntheticUlGap > 0)
                            {
                                var syntheticKey = "System and Windows Update";
                                // An existing row keeps its path, ID and profile. A new row gets
                                // the active profile name and an empty ID.
                                if (aggregated.TryGetValue(syntheticKey, out var existing))
                                {
                                    aggregated[syntheticKey] = (existing.Dl + syntheticDlGap, existing.Ul + syntheticUlGap, existing.ExePath, existing.Attr, existing.ProfileName);
                                }
                                else
                                {
                                    aggregated[syntheticKey] = (syntheticDlGap, syntheticUlGap, "System and Windows Update", string.Empty, activeNetProfile);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        // Percentages are computed against the total tracked bytes
        double totalBytes = winRtNetTotal > 0 ? winRtNetTotal : 1.0;

        // Executable binary metadata extraction (FileDescription, CompanyName, ProductVersion)
        var metaLookup = new ConcurrentDictionary<string, (string DisplayName, string CompanyName, string ProductVersion)>(StringComparer.OrdinalIgnoreCase);
        // Version info is read in parallel for each value whose path contains a backslash. Rows
        // sharing a path write the same key, which the concurrent map allows. Package IDs and the
        // system bucket have no backslash and get no metadata.
        Parallel.ForEach(aggregated.Values, val =>
        {
            if (!string.IsNullOrEmpty(val.ExePath) && val.ExePath.Contains('\\'))
            {
                var exePath = val.ExePath;
                var fileDesc = Path.GetFileNameWithoutExtension(exePath);
                var company = string.Empty;
                var version = string.Empty;
                try
                {
                    // A missing file or an unreadable version resource leaves the file-name
                    // default, such as chrome for C:\x\chrome.exe, with empty company and version.
                    if (File.Exists(exePath))
                    {
                        var info = FileVersionInfo.GetVersionInfo(exePath);
                        if (!string.IsNullOrWhiteSpace(info.FileDescription))
                        {
                            fileDesc = info.FileDescription.Trim();
                        }
                        company = info.CompanyName?.Trim() ?? string.Empty;
                        version = info.ProductVersion?.Trim() ?? string.Empty;
                    }
                }
                catch { }
                metaLookup[exePath] = (fileDesc, company, version);
            }
        });

        var models = new List<AppNetworkUsageModel>();
        int accentIdx = 0;

        foreach (var kvp in aggregated)
        {
            string key = kvp.Key;
            long total = kvp.Value.Dl + kvp.Value.Ul;
            // Rows with no bytes are dropped before percentages and colors are assigned.
            if (total <= 0) continue;

            string winRtId = kvp.Value.Attr;
            string exePath = kvp.Value.ExePath;
            // The default display name strips the extension from the key, so chrome.exe becomes
            // chrome. File metadata overrides it when a description exists.
            string displayName = Path.GetFileNameWithoutExtension(key);
            string companyName = string.Empty;
            string productVersion = string.Empty;

            if (!string.IsNullOrEmpty(exePath) && metaLookup.TryGetValue(exePath, out var meta))
            {
                if (!string.IsNullOrWhiteSpace(meta.DisplayName))
                    displayName = meta.DisplayName;
                companyName = meta.CompanyName;
                productVersion = meta.ProductVersion;
            }

            // On this uncached path the search matches the key or the display name. A filtered
            // result is not stored in the cache.
            if (!string.IsNullOrWhiteSpace(searchQuery)
                && !key.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)
                && !displayName.Contains(searchQuery, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Example: 250 MB for an app out of a 1000 MB total gives 25.0 after rounding to one
            // decimal. The divisor is the adapter total whenever it replaced the app sums.
            double percentage = (total * 100.0) / totalBytes;
            // The live maps are keyed by ResolveProcessName's name plus .exe. A historic row gets
            // live figures only when its friendly name is the same string, compared
            // case-insensitively; otherwise these read as zero.
            int pid = _appLastPids.GetValueOrDefault(key, 0);
            int activeConnections = _appConnections.GetValueOrDefault(key, 0);
            double dlRate = _currentDlRates.GetValueOrDefault(key, 0.0);
            double ulRate = _currentUlRates.GetValueOrDefault(key, 0.0);
            
            // Fills rows whose aggregated path is empty with the path recorded during sampling, if
            // there is one.
            if (string.IsNullOrEmpty(exePath) && _appExePaths.TryGetValue(key, out var storedPath))
            {
                exePath = storedPath;
            }

            models.Add(new AppNetworkUsageModel
            {
                AppName = key,
                FriendlyName = displayName,
                ExecutablePath = exePath,
                AttributionId = winRtId,
                DownloadBytes = kvp.Value.Dl,
                UploadBytes = kvp.Value.Ul,
                CurrentDlRate = dlRate,
                CurrentUlRate = ulRate,
                ActiveConnections = activeConnections,
                ProcessId = pid,
                PercentageOfTotal = Math.Round(percentage, 1),
                AccentColor = AccentPalette[accentIdx % AccentPalette.Length],
                CompanyName = companyName,
                FileDescription = displayName,
                ProductVersion = productVersion,
                NetworkProfileName = kvp.Value.ProfileName
            });
            // Colors follow the enumeration order of aggregated and skip filtered-out rows, so an
            // app's color can differ between calls.
            accentIdx++;
        }

        // Sorted largest first by the model's TotalBytes. topApp is null for an empty list, which
        // the summary shows as --.
        var sorted = models.OrderByDescending(a => a.TotalBytes).ToList();
        var topApp = sorted.FirstOrDefault();

        string timeframeLabel = timeframe switch
        {
            UsageTimeframe.Today => "From the last 24 hours",
            UsageTimeframe.Last7Days => "From the last 7 days",
            UsageTimeframe.Last30Days => "From the last 30 days",
            UsageTimeframe.Session => "Current Live Session",
            _ => "All-Time Records (90-day retention)"
        };

        var summaryOut = new AppUsageSummaryModel
        {
            TotalBytes = winRtNetTotal,
            TotalDownloadBytes = winRtNetDownloadTotal,
            TotalUploadBytes = winRtNetUploadTotal,
            ActiveProfileName = activeNetProfile,
            TopAppName = topApp?.DisplayName ?? "--",
            TopAppUsage = topApp?.FormattedTotal ?? "--",
            TotalAppsCount = sorted.Count,
            TimeframeLabel = timeframeLabel
        };

        // Store computed state in memory cache (180s TTL)
        if (string.IsNullOrEmpty(searchQuery) && sorted.Count > 0)
        {
            // Only unfiltered, non-empty results are cached, so an empty result is recomputed on
            // every call.
            _timeframeCache[timeframe] = (DateTime.UtcNow, sorted, summaryOut);
        }

        return (sorted, summaryOut);
    }

    /// <summary>
    /// These three wrappers share GetAppUsageDataAsync and its cache. Once one call has cached a
    /// timeframe, the others answer from it for 180 s unless forceRefresh is set.
    /// </summary>
    public async Task<List<AppNetworkUsageModel>> GetAppUsageListAsync(UsageTimeframe timeframe, string searchQuery = "", bool forceRefresh = false)
    {
        var data = await GetAppUsageDataAsync(timeframe, searchQuery, forceRefresh);
        return data.Apps;
    }

    public async Task<AppUsageSummaryModel> GetAppUsageSummaryAsync(UsageTimeframe timeframe, bool forceRefresh = false)
    {
        var data = await GetAppUsageDataAsync(timeframe, "", forceRefresh);
        return data.Summary;
    }

    /// <summary>
    /// Passes no search and no forced refresh, so within the cache period it returns the cached
    /// summary totals.
    /// </summary>
    public async Task<(long TotalBytes, long DownloadBytes, long UploadBytes)> GetSystemDataUsageAsync(UsageTimeframe timeframe)
    {
        var data = await GetAppUsageDataAsync(timeframe, "", false);
        return (data.Summary.TotalBytes, data.Summary.TotalDownloadBytes, data.Summary.TotalUploadBytes);
    }

    public async Task<AppUsageHistoryDetailModel> GetAppUsageHistoryDetailAsync(AppNetworkUsageModel app, UsageTimeframe timeframe)
    {
        // Return cached item immediately if valid
        string cacheKey = $"{app.AppName}_{app.AttributionId}_{timeframe}";
        // The key joins AppName, AttributionId and timeframe with underscores. Entries older than
        // 180 s are rebuilt and overwritten.
        if (_historyDetailCache.TryGetValue(cacheKey, out var cachedEntry))
        {
            if ((DateTime.UtcNow - cachedEntry.Time).TotalSeconds < 180.0)
            {
                return cachedEntry.Model;
            }
        }
        // Headline figures are copied from the list row, so they match the timeframe query that
        // produced app rather than the interval sums below.
        var model = new AppUsageHistoryDetailModel
        {
            AppName = app.AppName,
            DisplayName = app.DisplayName,
            ExecutablePath = app.ExecutablePath,
            AttributionId = app.AttributionId,
            ProcessId = app.ProcessId,
            IsActive = app.IsActive,
            ActiveSockets = app.ActiveConnections,
            CurrentSpeedBytes = app.CurrentDlRate + app.CurrentUlRate,
            Timeframe = timeframe,
            CompanyName = app.CompanyName,
            FileDescription = app.FileDescription,
            ProductVersion = app.ProductVersion,
            NetworkProfileName = app.NetworkProfileName,
            TotalDownload = app.DownloadBytes,
            TotalUpload = app.UploadBytes,
            SystemSharePercentage = app.PercentageOfTotal
        };

        var now = DateTimeOffset.Now;
        var intervals = new List<AppUsageTimeIntervalModel>();
        var states = new NetworkUsageStates { Roaming = TriStates.DoNotCare, Shared = TriStates.DoNotCare };
        // Profiles are fetched before branching, but only non-Session timeframes query them.
        var profiles = GetTargetActiveConnectionProfiles();

        if (timeframe == UsageTimeframe.Session)
        {
            model.FormattedTimeframe = "Current Session Activity Breakdown";

            var sessionStart = _sessionStartTime;
            // If the start time lies after now, for example after a clock change, a 5-minute
            // window is used instead.
            if (sessionStart > now) sessionStart = now.AddMinutes(-5);

            var elapsed = now - sessionStart;
            // Interval length grows with session length: up to 2 h uses 5 minutes, up to 8 h uses
            // 15, and beyond that 60. Example: a 3 h session gets twelve 15-minute intervals.
            int intervalMinutes = elapsed.TotalHours <= 2 ? 5 : (elapsed.TotalHours <= 8 ? 15 : 60);

            for (var start = sessionStart; start < now; start = start.AddMinutes(intervalMinutes))
            {
                var end = start.AddMinutes(intervalMinutes);
                // The last interval is clipped at now, so it can be shorter than the rest.
                if (end > now) end = now;

                intervals.Add(new AppUsageTimeIntervalModel
                {
                    PeriodLabel = start.ToString("hh:mm tt"),
                    SubtitleLabel = start.ToString("MMM dd"),
                    TimeStart = start,
                    TimeEnd = end
                });
            }

            // The loop adds nothing only when sessionStart equals now. The single Live interval
            // then carries the app's session totals directly.
            if (intervals.Count == 0)
            {
                intervals.Add(new AppUsageTimeIntervalModel
                {
                    PeriodLabel = sessionStart.ToString("hh:mm tt"),
                    SubtitleLabel = "Live",
                    TimeStart = sessionStart,
                    TimeEnd = now,
                    DownloadBytes = app.DownloadBytes,
                    UploadBytes = app.UploadBytes
                });
            }
        }
        else if (timeframe == UsageTimeframe.Today)
        {
            model.FormattedTimeframe = "Last 24 Hours (Hourly Activity Breakdown)";
            // Builds 24 rolling hourly windows, oldest first, where i = 0 is the hour ending now.
            // The label prints the start hour with a literal :00, so a window from 1:37 PM to 2:37
            // PM reads 01:00 PM.
            for (int i = 23; i >= 0; i--)
            {
                var start = now.AddHours(-(i + 1));
                var end = now.AddHours(-i);
                if (end > now) end = now;

                intervals.Add(new AppUsageTimeIntervalModel
                {
                    PeriodLabel = start.ToString("hh:00 tt"),
                    SubtitleLabel = i == 0 ? "Now" : $"{i}h ago",
                    TimeStart = start,
                    TimeEnd = end
                });
            }
        }
        else if (timeframe == UsageTimeframe.Last7Days)
        {
            model.FormattedTimeframe = "Past 7 Days (Daily Consumption History)";
            // Days are aligned to local midnight in now's offset: six full days plus today, whose
            // window ends at now.
            var baseDay = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset);
            for (int i = 6; i >= 0; i--)
            {
                var start = baseDay.AddDays(-i);
                var end = start.AddDays(1);
                if (end > now) end = now;

                intervals.Add(new AppUsageTimeIntervalModel
                {
                    PeriodLabel = start.ToString("ddd, MMM dd"),
                    SubtitleLabel = i == 0 ? "Today" : $"{i} days ago",
                    TimeStart = start,
                    TimeEnd = end
                });
            }
        }
        else if (timeframe == UsageTimeframe.Last30Days)
        {
            model.FormattedTimeframe = "Past 30 Days (Daily Consumption History)";
            // Same midnight-aligned scheme as the 7-day view, over 30 days.
            var baseDay = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, now.Offset);
            for (int i = 29; i >= 0; i--)
            {
                var start = baseDay.AddDays(-i);
                var end = start.AddDays(1);
                if (end > now) end = now;

                intervals.Add(new AppUsageTimeIntervalModel
                {
                    PeriodLabel = start.ToString("MMM dd"),
                    SubtitleLabel = start.ToString("ddd"),
                    TimeStart = start,
                    TimeEnd = end
                });
            }
        }
        else // All Time
        {
            model.FormattedTimeframe = "All Time History (Monthly Breakdown)";
            // Six calendar months ending with the current one, which is cut off at now. This span
            // is longer than the 90 days GetAppUsageDataAsync uses for the same timeframe.
            var firstOfMonth = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
            for (int i = 5; i >= 0; i--)
            {
                var start = firstOfMonth.AddMonths(-i);
                var end = start.AddMonths(1);
                if (end > now) end = now;

                intervals.Add(new AppUsageTimeIntervalModel
                {
                    PeriodLabel = start.ToString("MMM yyyy"),
                    SubtitleLabel = i == 0 ? "This Month" : $"{i}m ago",
                    TimeStart = start,
                    TimeEnd = end
                });
            }
        }

        // COARSE PRE-FILTER: Execute a single bulk GetAttributedNetworkUsageAsync query over the whole window
        // to check if this app has ANY records in the database. This skips the per-interval WinRT calls 
        // for apps with no records.
        if (profiles != null && profiles.Count > 0 && timeframe != UsageTimeframe.Session)
        {
            // The pre-check spans from the oldest interval's start to now.
            var windowStart = intervals.Count > 0 ? intervals[0].TimeStart : now.AddDays(-30);
            bool hasWinRtRecords = false;
            try
            {
                // One 5 s timeout covers both the start of Task.Run and every profile query inside
                // it. A timeout makes the check false, which skips the interval queries and leaves
                // every bar at zero.
                using var ctsCheck = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // Offload to background thread pool (Task.Run) to prevent synchronous WinRT 
                // native calls from blocking the UI thread
                hasWinRtRecords = await Task.Run(async () =>
                {
                    foreach (var p in profiles)
                    {
                        try
                        {
                            var records = await p.GetAttributedNetworkUsageAsync(windowStart, now, states).AsTask(ctsCheck.Token);
                            if (records != null)
                            {
                                foreach (var r in records)
                                {
                                    // Returns on the first matching record, so an app with any
                                    // traffic in the window ends the scan early.
                                    if (IsAppAttributionMatch(r.AttributionId ?? string.Empty, app))
                                        return true;
                                }
                            }
                        }
                        catch { }
                    }
                    return false;
                }, ctsCheck.Token);
            }
            catch { }

            // Intervals are filled only when the pre-check found a match; otherwise they stay at
            // zero bytes.
            if (hasWinRtRecords)
            {
                // Process intervals in parallel with a concurrency limit of 4
                using (var ctsQuery = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                {
                    // At most four intervals query Windows at once, and all of them share the 8 s
                    // timeout.
                    var sem = new SemaphoreSlim(4, 4);
                    var tasks = intervals.Select(async interval =>
                    {
                        // A wait cancelled by the timeout throws before the try, so finally never
                        // releases a slot that was not taken. The catch around WhenAll absorbs
                        // that exception.
                        await sem.WaitAsync(ctsQuery.Token);
                        try
                        {
                            foreach (var p in profiles)
                            {
                                // Once the timeout fires, remaining profiles are skipped and the
                                // interval keeps whatever it has summed so far.
                                if (ctsQuery.IsCancellationRequested) break;
                                try
                                {
                                    var records = await p.GetAttributedNetworkUsageAsync(interval.TimeStart, interval.TimeEnd, states).AsTask(ctsQuery.Token);
                                    if (records == null) continue;
                                    foreach (var rawUsage in records)
                                    {
                                        if (IsAppAttributionMatch(rawUsage.AttributionId ?? string.Empty, app))
                                        {
                                            // Each task writes only its own interval object and
                                            // runs its profiles one after another, so these
                                            // additions do not race.
                                            interval.DownloadBytes += (long)rawUsage.BytesReceived;
                                            interval.UploadBytes += (long)rawUsage.BytesSent;
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                        finally
                        {
                            sem.Release();
                        }
                    });
                    try { await Task.WhenAll(tasks); } catch { }
                }
            }
        }

        long winRtIntervalSum = intervals.Sum(i => i.TotalBytes);
        // Session intervals are not queried from Windows, so their sum is zero unless the Live
        // interval was used. In that case the app's session totals go into the last interval, the
        // most recent one before the newest-first sort.
        if (timeframe == UsageTimeframe.Session && app.TotalBytes > 0 && winRtIntervalSum == 0 && intervals.Count > 0)
        {
            intervals.Last().DownloadBytes = app.DownloadBytes;
            intervals.Last().UploadBytes = app.UploadBytes;
            winRtIntervalSum = app.TotalBytes;
        }

        // Bars are scaled against the busiest interval, and the floor of 1 avoids dividing by zero
        // when all are empty. Example: a 100 MB interval next to a 400 MB peak fills 25.0 percent.
        long maxBarBytes = intervals.Count > 0 ? intervals.Max(i => i.TotalBytes) : 1;
        if (maxBarBytes <= 0) maxBarBytes = 1;

        // Because OrderByDescending is a stable sort, ties keep the earlier interval.
        var peakInterval = intervals.OrderByDescending(i => i.TotalBytes).FirstOrDefault(i => i.TotalBytes > 0);
        if (peakInterval != null && peakInterval.TotalBytes > 0)
        {
            model.PeakIntervalLabel = peakInterval.PeriodLabel ?? "";
            model.FormattedPeakUsage = peakInterval.FormattedTotal;
        }
        else
        {
            // Reached when no interval has bytes.
            model.PeakIntervalLabel = winRtIntervalSum > 0 ? "Active Session" : "Interval Telemetry Unavailable";
            model.FormattedPeakUsage = winRtIntervalSum > 0 ? app.FormattedTotal : "--";
        }

        foreach (var inter in intervals)
        {
            inter.FillPercentage = Math.Round((double)inter.TotalBytes / maxBarBytes * 100.0, 1);
        }

        model.TotalDownload = app.DownloadBytes;
        model.TotalUpload = app.UploadBytes;
        model.SystemSharePercentage = app.PercentageOfTotal;
        // Stored newest first.
        model.Intervals = intervals.OrderByDescending(i => i.TimeStart).ToList();

        // Store completed history breakdown in cache (180s TTL)
        _historyDetailCache[cacheKey] = (DateTime.UtcNow, model);

        return model;
    }

    // ==================================================================================
    // ATTRIBUTION MATCHING
    // ==================================================================================

    private bool IsAppAttributionMatch(string rawId, AppNetworkUsageModel app)
    {
        // Checks run in this order, and the first hit wins: a blank ID against the system bucket,
        // then the exact attribution ID, then the converted path against ExecutablePath, then the
        // derived name against AppName.
        if (string.IsNullOrWhiteSpace(rawId))
        {
            return app.AppName.Equals("System and Windows Update", StringComparison.OrdinalIgnoreCase) ||
                   app.DisplayName.Equals("System and Windows Update", StringComparison.OrdinalIgnoreCase);
        }

        // The exact ID match ignores case and is skipped when the row has no stored ID, as with a
        // system row created from the adapter gap.
        if (!string.IsNullOrEmpty(app.AttributionId) && string.Equals(rawId, app.AttributionId, StringComparison.OrdinalIgnoreCase))
            return true;

        string converted = ConvertDevicePathToDosPath(rawId);
        if (!string.IsNullOrEmpty(app.ExecutablePath) && string.Equals(converted, app.ExecutablePath, StringComparison.OrdinalIgnoreCase))
            return true;

        // CleanAppNameFromPath mirrors the naming used when aggregating historic records: the file
        // name with extension, or the package family plus .exe with any Microsoft. prefix dropped.
        string cleaned = CleanAppNameFromPath(converted, out _);
        return string.Equals(cleaned, app.AppName, StringComparison.OrdinalIgnoreCase);
    }

    // =======================================================
    // BACKGROUND NATIVE SOCKET TELEMETRY
    // =======================================================

    /// <summary>
    /// Extracts IPv4 TCP and UDP sockets and counts them per owning PID.
    /// </summary>
    private Dictionary<int, int> GetActiveNetworkPids()
    {
        // Keys are PIDs; values are the number of IPv4 TCP and UDP table rows each PID owns.
        var pids = new Dictionary<int, int>();

        // 1. TCP Table Extraction
        int bufferSize = 0;
        // The first call, with a null buffer, only reports the needed size in bufferSize, and its
        // return code is ignored.
        GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, false, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
        if (bufferSize > 0)
        {
            IntPtr tcpTablePtr = Marshal.AllocHGlobal(bufferSize);
            try
            {
                // The second call fills the buffer. A nonzero result leaves TCP out of this
                // sample's counts.
                if (GetExtendedTcpTable(tcpTablePtr, ref bufferSize, false, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0) == 0)
                {
                    // The table starts with a 4-byte row count followed by packed rows.
                    int numRows = Marshal.ReadInt32(tcpTablePtr);
                    IntPtr currentPtr = IntPtr.Add(tcpTablePtr, 4);
                    // With this layout a row is 24 bytes, so the pointer steps 24 bytes per row.
                    int structSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                    for (int i = 0; i < numRows; i++)
                    {
                        var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(currentPtr);
                        int pid = (int)row.owningPid;
                        // PID 0 rows are not counted, so System Idle receives no share from this
                        // table.
                        if (pid > 0)
                        {
                            // The OWNER_PID_ALL class includes listening sockets as well as
                            // connections, so idle listeners also raise a process's share.
                            pids[pid] = pids.GetValueOrDefault(pid, 0) + 1;
                        }
                        currentPtr = IntPtr.Add(currentPtr, structSize);
                    }
                }
            }
            finally
            {
                // Freed in finally so that a marshaling exception does not leak the native buffer.
                Marshal.FreeHGlobal(tcpTablePtr);
            }
        }

        // 2. UDP Table Extraction
        bufferSize = 0;
        // Same two-call pattern for UDP, whose rows are local endpoints only.
        GetExtendedUdpTable(IntPtr.Zero, ref bufferSize, false, AF_INET, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, 0);
        if (bufferSize > 0)
        {
            IntPtr udpTablePtr = Marshal.AllocHGlobal(bufferSize);
            try
            {
                if (GetExtendedUdpTable(udpTablePtr, ref bufferSize, false, AF_INET, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, 0) == 0)
                {
                    int numRows = Marshal.ReadInt32(udpTablePtr);
                    IntPtr currentPtr = IntPtr.Add(udpTablePtr, 4);
                    // UDP rows are 12 bytes: address, four port bytes and PID.
                    int structSize = Marshal.SizeOf(typeof(MIB_UDPROW_OWNER_PID));
                    for (int i = 0; i < numRows; i++)
                    {
                        var row = Marshal.PtrToStructure<MIB_UDPROW_OWNER_PID>(currentPtr);
                        int pid = (int)row.owningPid;
                        if (pid > 0)
                        {
                            pids[pid] = pids.GetValueOrDefault(pid, 0) + 1;
                        }
                        currentPtr = IntPtr.Add(currentPtr, structSize);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(udpTablePtr);
            }
        }

        return pids;
    }

    /// <summary>
    /// Resolves friendly executable process display name and absolute executable path from PID.
    /// </summary>
    private static string ResolveProcessName(int pid, out string fullPath)
    {
        // fullPath stays empty unless MainModule can be read.
        fullPath = string.Empty;
        // PIDs 0 and 4 get fixed names without a Process lookup; 4 matches the fallback used in
        // IngestTrafficSample.
        if (pid == 0) return "System Idle";
        if (pid == 4) return "System";

        try
        {
            // GetProcessById throws if the process has exited since the socket table was read,
            // which sends control to the outer catch.
            using var proc = Process.GetProcessById(pid);
            var name = proc.ProcessName;
            try
            {
                // MainModule can throw for processes this one may not inspect. The name is still
                // returned, with an empty path.
                fullPath = proc.MainModule?.FileName ?? string.Empty;
            }
            catch { }
            // ProcessName has no extension, so .exe is appended to line up with the file-name keys
            // of historic records.
            return name + ".exe";
        }
        catch
        {
            // Each vanished PID gets its own key, so its bytes stay in a separate row.
            return $"Process ({pid})";
        }
    }

    /// <summary>
    /// Restarts session accounting by resetting the start time, byte totals and live rates and
    /// dropping the timeframe cache. Socket counts, paths and last PIDs stay in place.
    /// </summary>
    public void ResetSession()
    {
        _sessionStartTime = DateTimeOffset.Now;
        _sessionUsage.Clear();
        _currentDlRates.Clear();
        _currentUlRates.Clear();
        InvalidateCache();
    }

    // ==================================================================================
    // STATIC HELPER METHODS (profile/path resolution)
    // ==================================================================================

    public static List<ConnectionProfile> GetTargetActiveConnectionProfiles()
    {
        // Returns the internet profile first, then other profiles with internet, constrained or
        // local connectivity. An exception ends the scan and returns what was gathered so far.
        var activeProfiles = new List<ConnectionProfile>();
        try
        {
            var internetProfile = NetworkInformation.GetInternetConnectionProfile();
            if (internetProfile != null) activeProfiles.Add(internetProfile);

            var allProfiles = NetworkInformation.GetConnectionProfiles();
            if (allProfiles != null)
            {
                foreach (var p in allProfiles)
                {
                    // Profiles are compared by name, so another adapter sharing the internet
                    // profile's name is skipped as a duplicate.
                    if (internetProfile != null && string.Equals(p.ProfileName, internetProfile.ProfileName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var level = p.GetNetworkConnectivityLevel();
                    if (level == NetworkConnectivityLevel.InternetAccess ||
                        level == NetworkConnectivityLevel.ConstrainedInternetAccess ||
                        level == NetworkConnectivityLevel.LocalAccess)
                    {
                        activeProfiles.Add(p);
                    }
                }
                // Reached only with no internet profile and no other connected profile; the first
                // two profiles are then tried anyway.
                if (activeProfiles.Count == 0 && allProfiles.Count > 0)
                {
                    activeProfiles.AddRange(allProfiles.Take(2));
                }
            }
        }
        catch { }
        return activeProfiles;
    }

    /// <summary>
    /// Static map from NT device prefix to drive letter, such as \Device\HarddiskVolume3 to C:,
    /// shared by all engine instances.
    /// </summary>
    private static readonly Dictionary<string, string> _deviceToDriveMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private static void InitializeDriveMapping()
    {
        // Once any drive has been mapped, later calls return at once; if none was mapped, every
        // conversion tries again.
        if (_deviceToDriveMap.Count > 0) return;
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // DriveInfo names look like C:\, while QueryDosDevice expects C: without the
                // trailing backslash.
                string driveLetter = drive.Name.TrimEnd('\\');
                var sb = new System.Text.StringBuilder(260);
                // A zero return means the lookup failed, and that drive is skipped.
                if (QueryDosDevice(driveLetter, sb, 260) > 0)
                {
                    string devicePath = sb.ToString();
                    _deviceToDriveMap[devicePath] = driveLetter;
                }
            }
        }
        catch { }
    }

    public static string ConvertDevicePathToDosPath(string devicePath)
    {
        if (string.IsNullOrWhiteSpace(devicePath)) return string.Empty;
        InitializeDriveMapping();

        // The prefix must end at a path separator, so "\Device\HarddiskVolume1" does not match a
        // path on "\Device\HarddiskVolume10".
        foreach (var kvp in _deviceToDriveMap)
        {
            if (devicePath.StartsWith(kvp.Key, StringComparison.OrdinalIgnoreCase) &&
                (devicePath.Length == kvp.Key.Length || devicePath[kvp.Key.Length] == '\\'))
            {
                // Example: \Device\HarddiskVolume3\Windows\notepad.exe becomes
                // C:\Windows\notepad.exe when volume 3 maps to C:.
                return kvp.Value + devicePath.Substring(kvp.Key.Length);
            }
        }
        // Unmatched input comes back as given. Package IDs keep their lack of separators, which
        // callers test for.
        return devicePath;
    }

    /// <summary>
    /// Per-path metadata cache for the process lifetime. Nothing removes entries, so a file read
    /// once keeps its first result.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string FriendlyName, string CompanyName, string FileDescription, string ProductVersion)> _fileMetaCache 
        = new ConcurrentDictionary<string, (string, string, string, string)>(StringComparer.OrdinalIgnoreCase);

    private static (string FriendlyName, string CompanyName, string FileDescription, string ProductVersion) GetCachedFileMetadata(string dosPath)
    {
        if (string.IsNullOrWhiteSpace(dosPath)) return (string.Empty, string.Empty, string.Empty, string.Empty);
        // Under contention GetOrAdd may run the factory more than once, but only one result is
        // stored.
        return _fileMetaCache.GetOrAdd(dosPath, path =>
        {
            string friendlyName = string.Empty;
            string company = string.Empty;
            string fileDesc = string.Empty;
            string version = string.Empty;
            try
            {
                if (File.Exists(path))
                {
                    var info = FileVersionInfo.GetVersionInfo(path);
                    company = info.CompanyName?.Trim() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(info.FileDescription))
                    {
                        fileDesc = info.FileDescription.Trim();
                        friendlyName = fileDesc;
                    }
                    version = info.ProductVersion?.Trim() ?? string.Empty;
                }
            }
            catch { }

            // Without a description, both the friendly name and the description fall back to the
            // file name without extension, while company and version stay empty when unreadable.
            if (string.IsNullOrWhiteSpace(friendlyName))
            {
                friendlyName = Path.GetFileNameWithoutExtension(Path.GetFileName(path));
                if (string.IsNullOrWhiteSpace(fileDesc))
                    fileDesc = friendlyName;
            }
            return (friendlyName, company, fileDesc, version);
        });
    }

    /// <summary>
    /// Returns the key-style name (a file name, or a package family plus .exe) and sets
    /// friendlyName to a display form: the file description if known, otherwise the package family
    /// or the system label.
    /// </summary>
    public static string CleanAppNameFromPath(string rawPath, out string friendlyName)
    {
        friendlyName = string.Empty;
        // Blank input maps to the system bucket in both outputs, matching how blank attribution
        // IDs are handled elsewhere.
        if (string.IsNullOrWhiteSpace(rawPath)) { friendlyName = "System and Windows Update"; return "System and Windows Update"; }
        // Converting an already converted path is harmless, since it no longer starts with a
        // device prefix and passes through.
        var dosPath = ConvertDevicePathToDosPath(rawPath);

        // Check if it's an AppX PackageFamilyName (no path separators)
        if (!dosPath.Contains('\\') && !dosPath.Contains('/'))
        {
            int underscoreIndex = dosPath.IndexOf('_');
            // Example: Microsoft.Foo_abc gives family Foo, friendly name Foo and key Foo.exe. An
            // ID starting with an underscore is kept whole.
            string family = underscoreIndex > 0 ? dosPath.Substring(0, underscoreIndex) : dosPath;
            if (family.StartsWith("Microsoft.", StringComparison.OrdinalIgnoreCase))
                family = family.Substring("Microsoft.".Length);
            friendlyName = family;
            return family + ".exe";
        }

        try
        {
            // The metadata lookup is cached per path, so matching the same file repeatedly does
            // not reread it.
            var fileMeta = GetCachedFileMetadata(dosPath);
            friendlyName = fileMeta.FriendlyName;
            return Path.GetFileName(dosPath);
        }
        catch
        {
            // Reached only if the lookup throws; the name then comes from the path alone.
            friendlyName = Path.GetFileNameWithoutExtension(dosPath);
            return Path.GetFileName(dosPath);
        }
    }

    // ==================================================================================
    // WIN32 INTEROP STRUCTURES & ENUMS
    // ==================================================================================

    private enum TCP_TABLE_CLASS
    {
        /// <summary>
        /// Members take implicit values 0 through 8 in this order, and the native call receives
        /// that number as the table class, so TCP_TABLE_OWNER_PID_ALL is 5. Reordering or inserting
        /// members changes what is requested.
        /// </summary>
        TCP_TABLE_BASIC_LISTENER,
        TCP_TABLE_BASIC_CONNECTIONS,
        TCP_TABLE_BASIC_ALL,
        TCP_TABLE_OWNER_PID_LISTENER,
        TCP_TABLE_OWNER_PID_CONNECTIONS,
        TCP_TABLE_OWNER_PID_ALL,
        TCP_TABLE_OWNER_MODULE_LISTENER,
        TCP_TABLE_OWNER_MODULE_CONNECTIONS,
        TCP_TABLE_OWNER_MODULE_ALL
    }

    /// <summary>
    /// Implicit values 0 to 2, so UDP_TABLE_OWNER_PID is passed as 1; order matters as with the TCP
    /// enum.
    /// </summary>
    private enum UDP_TABLE_CLASS
    {
        UDP_TABLE_BASIC,
        UDP_TABLE_OWNER_PID,
        UDP_TABLE_OWNER_MODULE
    }

    /// <summary>
    /// Sequential layout mirrors one native TCP row. Each port is split into four bytes so that the
    /// field sizes add up to 24, and only owningPid is read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint state;
        public uint localAddr;
        public byte localPort1;
        public byte localPort2;
        public byte localPort3;
        public byte localPort4;
        public uint remoteAddr;
        public byte remotePort1;
        public byte remotePort2;
        public byte remotePort3;
        public byte remotePort4;
        public uint owningPid;
    }

    /// <summary>
    /// Native UDP row layout, 12 bytes, of which only owningPid is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_UDPROW_OWNER_PID
    {
        public uint localAddr;
        public byte localPort1;
        public byte localPort2;
        public byte localPort3;
        public byte localPort4;
        public uint owningPid;
    }
}
