using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SpeedMonitor.Models;

public class UrlBlockerEngine
{
    /// <summary>
    /// Built from the System folder plus drivers\etc\hosts, so it follows whatever system directory
    /// Windows reports.
    /// </summary>
    private static readonly string HostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");
    private static readonly string StoragePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalvorixSpeedMonitor", "blocked_urls.json");
    /// <summary>
    /// Both markers are matched case-insensitively when the old block is found and when lines are
    /// skipped in SyncFromHostsFile.
    /// </summary>
    private const string MarkerStart = "# --- TALVORIX SPEED MONITOR BLOCKLIST START ---";
    private const string MarkerEnd = "# --- TALVORIX SPEED MONITOR BLOCKLIST END ---";
    /// <summary>
    /// The characters a host name in the hosts file may hold, the same set SyncFromHostsFile
    /// reads back; anything else, such as white space or a line break, would add other mappings.
    /// </summary>
    private const string DomainPattern = @"^[a-zA-Z0-9.\-_]+\z";

    /// <summary>
    /// The list is its own lock object; each method that reads or changes it takes lock(_items)
    /// first.
    /// </summary>
    private readonly List<BlockedUrlModel> _items = new();
    /// <summary>
    /// A semaphore with one slot is used rather than lock because the hosts rewrite is awaited, and
    /// it makes the whole read, change and write of the file run one call at a time.
    /// </summary>
    private readonly SemaphoreSlim _hostsLock = new(1, 1);

    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern uint DnsFlushResolverCache();

    /// <summary>
    /// Loading comes before syncing, so the sync overwrites loaded IsBlocked values with what the
    /// hosts file holds and then saves the merged list back to JSON.
    /// </summary>
    public UrlBlockerEngine()
    {
        LoadStorage();
        SyncFromHostsFile();
    }

    /// <summary>
    /// Any exception from the identity lookup gives false instead of propagating, so callers treat
    /// it as "not admin".
    /// </summary>
    public static bool IsRunningAsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blocked items come first, newest AddedAt first within each group; the list is new but holds
    /// the same model objects as _items.
    /// </summary>
    public List<BlockedUrlModel> GetItems()
    {
        lock (_items)
        {
            return _items.OrderByDescending(i => i.IsBlocked)
                         .ThenByDescending(i => i.AddedAt)
                         .ToList();
        }
    }

    public int BlockedCount
    {
        get
        {
            lock (_items)
            {
                return _items.Count(i => i.IsBlocked);
            }
        }
    }

    /// <summary>
    /// Reads every loopback mapping in the hosts file, not only those inside the markers, so lines
    /// added by hand also appear in the list; any failure is swallowed and leaves the list
    /// unchanged.
    /// </summary>
    public void SyncFromHostsFile()
    {
        try
        {
            if (!File.Exists(HostsPath)) return;

            var lines = File.ReadAllLines(HostsPath);
            var activeHostDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawLine in lines)
            {
                string line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.Equals(MarkerStart, StringComparison.OrdinalIgnoreCase) || 
                    line.Equals(MarkerEnd, StringComparison.OrdinalIgnoreCase) || line.StartsWith("#")) continue;

                var mapping = Regex.Match(line, @"^(?:127\.0\.0\.1|0\.0\.0\.0|::1)\s+([a-zA-Z0-9.\-_]+)", RegexOptions.IgnoreCase);
                if (mapping.Success)
                {
                    string domain = mapping.Groups[1].Value.Trim().ToLowerInvariant();
                    if (domain.StartsWith("www.")) domain = domain.Substring(4);

                    // Skips local and container names, names with no dot and names under 4
                    // characters; a.b (length 3) is skipped even though it has a dot.
                    if (domain == "localhost" || domain == "broadcasthost" || domain == "local" ||
                        domain.EndsWith(".local") || domain.EndsWith(".internal") || domain.EndsWith(".test") ||
                        domain == "host.docker.internal" || domain == "gateway.docker.internal" || domain == "kubernetes.docker.internal" ||
                        !domain.Contains('.') || domain.Length < 4)
                    {
                        continue;
                    }
                    activeHostDomains.Add(domain);
                }
            }

            lock (_items)
            {
                // Update status of existing domains based on hosts file
                foreach (var item in _items)
                {
                    // A stored domain with no mapping left in the file becomes unblocked, even if
                    // the JSON said it was blocked.
                    item.IsBlocked = activeHostDomains.Contains(item.Domain);
                }

                // Add any new ones found in the hosts file that aren't in our storage yet
                foreach (var domain in activeHostDomains)
                {
                    // Domains found only in the hosts file are added as blocked, with the current
                    // time and an inferred category.
                    if (!_items.Any(i => i.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)))
                    {
                        _items.Add(new BlockedUrlModel
                        {
                            Domain = domain,
                            Category = InferCategory(domain),
                            AddedAt = DateTime.Now,
                            IsBlocked = true
                        });
                    }
                }
            }
            // Runs after the lock is released because SaveStorage takes the same lock while it
            // serializes.
            SaveStorage();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Groups are tested in order and the first match wins; the tests are plain substring checks,
    /// so youtube.com gives Entertainment and an unmatched name falls back to "Hosts File".
    /// </summary>
    private static string InferCategory(string domain)
    {
        string d = domain.ToLowerInvariant();
        if (d.Contains("facebook") || d.Contains("tiktok") || d.Contains("instagram") || d.Contains("twitter") || d.Contains("x.com") || d.Contains("reddit") || d.Contains("snapchat") || d.Contains("threads") || d.Contains("linkedin"))
            return "Social Media";
        if (d.Contains("youtube") || d.Contains("netflix") || d.Contains("twitch") || d.Contains("disney") || d.Contains("primevideo") || d.Contains("hulu"))
            return "Entertainment";
        if (d.Contains("doubleclick") || d.Contains("analytics") || d.Contains("adservice") || d.Contains("telemetry") || d.Contains("tracker") || d.Contains("adserver"))
            return "Ads & Trackers";
        return "Hosts File";
    }

    public async Task<BlockerOperationResult> BlockDomainAsync(string inputUrl, string category)
    {
        string cleanDomain = SanitizeDomain(inputUrl);
        // A domain must be at least 3 characters long, contain a dot and hold only host-name
        // characters. Sync uses a stricter length limit of 4.
        if (string.IsNullOrWhiteSpace(cleanDomain) || cleanDomain.Length < 3 || !cleanDomain.Contains('.') || !Regex.IsMatch(cleanDomain, DomainPattern))
            return Fail("Invalid domain or URL. Example: facebook.com or https://tiktok.com");

        // Admin rights are checked before anything changes, so this early return needs no
        // rollback.
        if (!IsRunningAsAdmin())
            return new BlockerOperationResult { Success = false, NeedsAdmin = true, Message = "Administrator rights required to modify Windows hosts file. Click 'Restart as Administrator' to apply." };

        List<BlockedUrlModel> backup;
        lock (_items)
        {
            // The copy is deep because an existing item is changed in place below; without it the
            // rollback would restore the changed objects.
            backup = CloneList(_items);
            var existing = _items.FirstOrDefault(i => i.Domain.Equals(cleanDomain, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.IsBlocked = true;
                // An existing item keeps its category when the new one is empty or "Custom", but a
                // new item stores "Custom" as given and infers a category only when the value is
                // empty.
                if (!string.IsNullOrWhiteSpace(category) && category != "Custom") existing.Category = category;
            }
            else
            {
                _items.Add(new BlockedUrlModel
                {
                    Domain = cleanDomain,
                    Category = string.IsNullOrWhiteSpace(category) ? InferCategory(cleanDomain) : category,
                    AddedAt = DateTime.Now,
                    IsBlocked = true
                });
            }
        }

        // Called with no domain, so only the marked block is rebuilt; mappings outside it are left
        // alone.
        var result = await ApplyToHostsAsync();
        if (!result.Success)
        {
            lock (_items)
            {
                _items.Clear();
                _items.AddRange(backup);
            }
            // Syncs again after the rollback so the list matches what is really on disk, since the
            // core may or may not have written the file before failing.
            SyncFromHostsFile();
            return result;
        }
        // The JSON is saved only after the hosts file has been written.
        SaveStorage();
        return result;
    }

    /// <summary>
    /// The domain is not checked against DomainPattern here; if it is not in the list, the hosts
    /// file is still rewritten and its outside mappings are still commented out.
    /// </summary>
    public async Task<BlockerOperationResult> UnblockDomainAsync(string domain)
    {
        string clean = SanitizeDomain(domain);
        if (!IsRunningAsAdmin())
            return new BlockerOperationResult { Success = false, NeedsAdmin = true, Message = "Administrator rights required to modify Windows hosts file. Click 'Restart as Administrator' to apply." };

        List<BlockedUrlModel> backup;
        lock (_items)
        {
            backup = CloneList(_items);
            var existing = _items.FirstOrDefault(i => i.Domain.Equals(clean, StringComparison.OrdinalIgnoreCase));
            if (existing != null) existing.IsBlocked = false;
        }

        // Passing the domain makes the core comment out matching lines outside the block; without
        // this, the next sync would find them and mark the domain blocked again.
        var result = await ApplyToHostsAsync(clean);
        if (!result.Success)
        {
            lock (_items)
            {
                _items.Clear();
                _items.AddRange(backup);
            }
            SyncFromHostsFile();
            return result;
        }
        SaveStorage();
        return result;
    }

    /// <summary>
    /// Returns a failure for an unknown domain before touching the file; the new state decides
    /// whether outside mappings are commented out.
    /// </summary>
    public async Task<BlockerOperationResult> ToggleBlockAsync(string domain)
    {
        string clean = SanitizeDomain(domain);
        if (!IsRunningAsAdmin())
            return new BlockerOperationResult { Success = false, NeedsAdmin = true, Message = "Administrator rights required to modify Windows hosts file. Click 'Restart as Administrator' to apply." };

        bool newState;
        List<BlockedUrlModel> backup;
        lock (_items)
        {
            backup = CloneList(_items);
            var existing = _items.FirstOrDefault(i => i.Domain.Equals(clean, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.IsBlocked = !existing.IsBlocked;
                newState = existing.IsBlocked;
            }
            else return Fail($"Domain '{domain}' was not found.");
        }

        // Blocking passes null because commenting out lines is needed only when the domain is
        // being unblocked.
        var result = await ApplyToHostsAsync(newState ? null : clean);
        if (!result.Success)
        {
            lock (_items)
            {
                _items.Clear();
                _items.AddRange(backup);
            }
            SyncFromHostsFile();
            return result;
        }
        SaveStorage();
        return result;
    }

    /// <summary>
    /// Removing the domain also comments out its outside mappings, so the next sync does not add it
    /// back.
    /// </summary>
    public async Task<BlockerOperationResult> RemoveDomainAsync(string domain)
    {
        string clean = SanitizeDomain(domain);
        if (!IsRunningAsAdmin())
            return new BlockerOperationResult { Success = false, NeedsAdmin = true, Message = "Administrator rights required to modify Windows hosts file. Click 'Restart as Administrator' to apply." };

        List<BlockedUrlModel> backup;
        lock (_items)
        {
            backup = CloneList(_items);
            _items.RemoveAll(i => i.Domain.Equals(clean, StringComparison.OrdinalIgnoreCase));
        }

        var result = await ApplyToHostsAsync(clean);
        if (!result.Success)
        {
            lock (_items)
            {
                _items.Clear();
                _items.AddRange(backup);
            }
            SyncFromHostsFile();
            return result;
        }
        SaveStorage();
        return result;
    }

    public static string SanitizeDomain(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        string clean = input.Trim().ToLowerInvariant();
        if (clean.StartsWith("https://")) clean = clean.Substring(8);
        if (clean.StartsWith("http://")) clean = clean.Substring(7);
        int slashIdx = clean.IndexOf('/');
        if (slashIdx >= 0) clean = clean.Substring(0, slashIdx);
        int colonIdx = clean.IndexOf(':');
        if (colonIdx >= 0) clean = clean.Substring(0, colonIdx);
        if (clean.StartsWith("www.")) clean = clean.Substring(4);
        return clean.Trim();
    }

    /// <summary>
    /// The semaphore is released in finally, so a throwing or cancelled run cannot leave later
    /// calls waiting forever; the file work runs on the thread pool.
    /// </summary>
    private async Task<BlockerOperationResult> ApplyToHostsAsync(string? unblockedDomain = null)
    {
        await _hostsLock.WaitAsync();
        try
        {
            return await Task.Run(() => ApplyToHostsCore(unblockedDomain));
        }
        finally
        {
            _hostsLock.Release();
        }
    }

    /// <summary>
    /// Removes the previous marked block, can comment out outside mappings of one domain, and
    /// appends a fresh block built from the current blocked items.
    /// </summary>
    private BlockerOperationResult ApplyToHostsCore(string? unblockedDomain = null)
    {
        // Declared outside the try so the catch can write the file back as it was read.
        string original = string.Empty;
        try
        {
            if (!File.Exists(HostsPath)) return Fail($"Windows hosts file not found at {HostsPath}");

            if (!IsRunningAsAdmin())
            {
                return new BlockerOperationResult
                {
                    Success = false,
                    Message = "Administrator privileges are required to modify the Windows hosts file. Click 'Restart as Administrator' to apply.",
                    NeedsAdmin = true
                };
            }

            // Clears the read-only flag so the write can succeed; the flag is not set again
            // afterwards.
            FileAttributes attrs = File.GetAttributes(HostsPath);
            if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(HostsPath, attrs & ~FileAttributes.ReadOnly);
            }

            original = File.ReadAllText(HostsPath);
            int startIdx = original.IndexOf(MarkerStart, StringComparison.OrdinalIgnoreCase);
            int endIdx = original.IndexOf(MarkerEnd, StringComparison.OrdinalIgnoreCase);

            string cleanOriginal;
            // The block is cut out only when the start marker comes before the end marker;
            // otherwise the text is kept whole and a new block is appended after it.
            if (startIdx >= 0 && endIdx > startIdx)
            {
                string before = original.Substring(0, startIdx).TrimEnd();
                string after = original.Substring(endIdx + MarkerEnd.Length).TrimStart();
                // Text before the block loses trailing white space and text after it loses leading
                // white space, and the two are joined by one CRLF.
                cleanOriginal = string.IsNullOrWhiteSpace(after) ? before : before + "\r\n" + after;
            }
            else
            {
                cleanOriginal = original.TrimEnd();
            }

            if (!string.IsNullOrEmpty(unblockedDomain))
            {
                string lowerDomain = unblockedDomain.ToLowerInvariant();
                var lines = cleanOriginal.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).ToList();
                bool changed = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    string l = lines[i].Trim();
                    // Regex.Escape makes the dots literal, and the required white space or end of
                    // line after the name keeps example.com from matching example.community.
                    if (!l.StartsWith("#") && Regex.IsMatch(l, @"^(?:127\.0\.0\.1|0\.0\.0\.0|::1)\s+(?:www\.)?" + Regex.Escape(lowerDomain) + @"(?:\s|$)", RegexOptions.IgnoreCase))
                    {
                        // Such lines now begin with #, so SyncFromHostsFile skips them, and the
                        // original mapping can still be read in the comment.
                        lines[i] = "# [Unblocked by Talvorix] " + lines[i];
                        changed = true;
                    }
                }
                // The file is rejoined with CRLF only when a line changed, so other line endings
                // survive in that case.
                if (changed) cleanOriginal = string.Join("\r\n", lines);
            }

            List<BlockedUrlModel> activeToBlock;
            lock (_items)
            {
                // This snapshot is taken under the lock so the file can be built and written
                // without holding _items. A stored domain that is not a plain host name is never
                // written.
                activeToBlock = _items.Where(i => i.IsBlocked && Regex.IsMatch(i.Domain, DomainPattern)).ToList();
            }

            string finalContent;
            if (activeToBlock.Count > 0)
            {
                // The empty first entry puts a blank line before the start marker, and the second
                // line records when the block was written.
                var block = new List<string>
                {
                    "",
                    MarkerStart,
                    $"# Updated by Talvorix Speed Monitor on {DateTime.Now:yyyy-MM-dd HH:mm:ss}"
                };

                foreach (var item in activeToBlock)
                {
                    block.Add($"127.0.0.1 {item.Domain}");
                    block.Add($"127.0.0.1 www.{item.Domain}");
                    block.Add($"::1 {item.Domain}");
                    block.Add($"::1 www.{item.Domain}");
                }

                block.Add(MarkerEnd);
                block.Add("");

                // The trailing empty entry makes the file end with a CRLF after the end marker.
                finalContent = cleanOriginal + "\r\n" + string.Join("\r\n", block);
            }
            else
            {
                // With nothing blocked, no markers are written and only the cleaned text with a
                // final CRLF is written.
                finalContent = cleanOriginal + "\r\n";
            }

            File.WriteAllText(HostsPath, finalContent, Encoding.UTF8);

            // The DNS flush starts in the background, and success is reported without waiting for
            // it.
            StartDnsFlush();
            return new BlockerOperationResult { Success = true, Message = "Applied successfully." };
        }
        catch (UnauthorizedAccessException)
        {
            // No restore is tried for access errors, because the write itself was refused.
            return new BlockerOperationResult
            {
                Success = false,
                Message = "Access denied by Windows security. Please restart Talvorix Speed Monitor as Administrator.",
                NeedsAdmin = true
            };
        }
        catch (Exception ex)
        {
            // The original text is written back only if it was read; an error during the restore
            // is ignored so the first error is the one reported.
            if (!string.IsNullOrEmpty(original))
            {
                try { File.WriteAllText(HostsPath, original, Encoding.UTF8); } catch { }
            }
            return Fail($"Failed to update hosts file: {ex.Message}");
        }
    }

    /// <summary>
    /// This method returns at once and the work runs in the background. Both the
    /// resolver API and ipconfig are tried, ipconfig waits at most 2 seconds, and all errors are
    /// swallowed.
    /// </summary>
    public static void StartDnsFlush()
    {
        Task.Run(() =>
        {
            try
            {
                // Errors such as a missing DLL or entry point are caught, so the ipconfig step
                // still runs.
                DnsFlushResolverCache();
            }
            catch { }
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "ipconfig",
                    Arguments = "/flushdns",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                using var proc = Process.Start(psi);
                // The return value is ignored, so a flush that takes longer than 2 seconds keeps
                // running while this task ends.
                proc?.WaitForExit(2000);
            }
            catch { }
        });
    }

    private static List<BlockedUrlModel> CloneList(List<BlockedUrlModel> source)
    {
        // Copies the four properties into new objects, so later in-place changes to the live items
        // do not reach the backup.
        return source.Select(i => new BlockedUrlModel { Domain = i.Domain, Category = i.Category, AddedAt = i.AddedAt, IsBlocked = i.IsBlocked }).ToList();
    }

    /// <summary>
    /// A missing file, unreadable JSON or a null result leaves the list as it is; loaded domains
    /// are not checked here, and only those matching DomainPattern are later written to the hosts
    /// file.
    /// </summary>
    private void LoadStorage()
    {
        try
        {
            if (File.Exists(StoragePath))
            {
                string json = File.ReadAllText(StoragePath);
                var loaded = JsonSerializer.Deserialize<List<BlockedUrlModel>>(json);
                if (loaded != null)
                {
                    lock (_items)
                    {
                        _items.Clear();
                        _items.AddRange(loaded);
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Creates the folder on first save and serializes under the lock, but writes the file outside
    /// it; a failed save is swallowed and leaves the older JSON in place.
    /// </summary>
    private void SaveStorage()
    {
        try
        {
            string dir = Path.GetDirectoryName(StoragePath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string json;
            lock (_items)
            {
                json = JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true });
            }
            File.WriteAllText(StoragePath, json);
        }
        catch { }
    }

    /// <summary>
    /// Sets only Success and Message; failures that need admin rights build their own result so
    /// they can set NeedsAdmin.
    /// </summary>
    private static BlockerOperationResult Fail(string message)
    {
        return new BlockerOperationResult { Success = false, Message = message };
    }
}
