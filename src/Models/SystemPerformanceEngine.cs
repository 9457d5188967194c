/*
 * Collects system-wide and per-process performance data for the monitor. Start runs a loop on a
 * pool thread that builds a SystemMetricsModel on each PeriodicTimer tick and raises
 * MetricsUpdated with it; _last is kept so that failed reads carry earlier CPU and memory values
 * forward. GetProcessList enumerates running processes into ProcessItemModel rows and computes
 * each one's CPU from user-time deltas held in _cpuSamples between calls. GetGroupedProcessList
 * folds that list into one group row per process name, each with copied child rows. KillProcess
 * and KillProcessGroup end processes and return failures as messages instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SpeedMonitor.Helpers;

namespace SpeedMonitor.Models
{
    [SupportedOSPlatform("windows")]
    public class SystemPerformanceEngine : IDisposable
    {
        private readonly int _refreshMs;
        private readonly SystemUsageSampler _usage = new();
        private PeriodicTimer? _timer;
        /// <summary>
        /// Starts as an empty model, so until the first successful read the carried-over CPU and
        /// memory values are the model's defaults.
        /// </summary>
        private SystemMetricsModel _last = new();
        /// <summary>
        /// User processor time and wall time per PID from the previous process list, from which
        /// each process's CPU percent is the delta.
        /// </summary>
        private Dictionary<int, (double UserMs, DateTime At)> _cpuSamples = new();

        /// <summary>
        /// Raised every refreshMs on a pool thread once Start has been called.
        /// </summary>
        public event Action<SystemMetricsModel>? MetricsUpdated;

        public SystemPerformanceEngine(int refreshMs)
        {
            _refreshMs = refreshMs;
        }

        /// <summary>
        /// Raised only from ReportHardwareMetrics, which passes the caller's CPU percent, RAM
        /// percent, RAM text, temperature and maker string through unchanged.
        /// </summary>
        public event EventHandler<(double CpuPercent, double RamPercent, string RamText, double CpuTemp, string CpuMaker)>? HardwareMetricsUpdated;

        public void ReportHardwareMetrics(double cpu, double ramPct, string ramText, double temp, string maker)
        {
            HardwareMetricsUpdated?.Invoke(this, (cpu, ramPct, ramText, temp, maker));
        }

        public void TriggerHardwareRefresh()
        {
            // Passthrough; actual metrics are supplied by the outer hardware polling loop manually.
        }

        /// <summary>
        /// Takes a first sample at once, then one every refreshMs until Dispose. The first CPU
        /// figure is 0, because the first sample only records the baseline.
        /// </summary>
        public void Start()
        {
            // The loop captures the timer in a local. WaitForNextTickAsync returns false once the
            // timer is disposed, which ends the do-while after Dispose.
            _timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_refreshMs));
            var timer = _timer;
            _ = Task.Run(async () =>
            {
                do
                {
                    // The sample is taken before the first wait, so subscribers get a value
                    // straight away. Handlers run on the pool thread and must marshal to the UI
                    // themselves.
                    MetricsUpdated?.Invoke(Sample());
                }
                while (await timer.WaitForNextTickAsync());
            });
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        /// <summary>
        /// A new model per sample. Process and thread counts and the kernel32 CPU and memory
        /// figures are read apart, so a failure in one leaves the other's values in place; CPU and
        /// memory then keep their previous values.
        /// </summary>
        private SystemMetricsModel Sample()
        {
            // Process and thread counts are not copied from _last. They start at zero and stay
            // zero if enumeration fails.
            var metrics = new SystemMetricsModel
            {
                CpuUsagePercent = _last.CpuUsagePercent,
                MemoryUsagePercent = _last.MemoryUsagePercent,
                TotalMemoryGb = _last.TotalMemoryGb,
                UsedMemoryGb = _last.UsedMemoryGb,
                AvailableMemoryGb = _last.AvailableMemoryGb
            };

            try
            {
                Process[] procs = Process.GetProcesses();
                metrics.TotalProcessCount = procs.Length;
                foreach (var p in procs)
                {
                    try
                    {
                        // Reading Threads can throw for a process that has exited or denies
                        // access. Such a process is still included in TotalProcessCount but adds
                        // no threads.
                        metrics.TotalThreadCount += p.Threads.Count;
                    }
                    catch
                    {
                    }
                    // GetProcesses returns one handle-holding object per process, and each is
                    // disposed as soon as it has been read.
                    p.Dispose();
                }
            }
            catch
            {
            }

            try
            {
                metrics.CpuUsagePercent = _usage.SampleCpu(_last.CpuUsagePercent);
                if (SystemUsageSampler.TryReadMemory(out ulong total, out ulong available, out double usedPercent))
                {
                    // Converts byte counts to GiB. For example, 17179869184 total bytes gives
                    // 16.0.
                    const double Gb = 1024.0 * 1024.0 * 1024.0;
                    metrics.MemoryUsagePercent = usedPercent;
                    metrics.TotalMemoryGb = total / Gb;
                    // Used memory is total minus available: 16 GB total with 6 GB available gives
                    // 10 GB used.
                    metrics.UsedMemoryGb = (total - available) / Gb;
                    metrics.AvailableMemoryGb = available / Gb;
                }
            }
            catch
            {
            }

            _last = metrics;
            return metrics;
        }

        public List<ProcessItemModel> GetProcessList()
        {
            var processList = new List<ProcessItemModel>();
            // The old map is only read while a fresh one is filled. When the fresh map replaces it
            // whole, PIDs that did not appear in this enumeration drop out.
            var previousCpu = _cpuSamples;
            var currentCpu = new Dictionary<int, (double UserMs, DateTime At)>();

            try
            {
                Process[] procs = Process.GetProcesses();
                foreach (var p in procs)
                {
                    try
                    {
                        // PID 0 is skipped and never becomes a row.
                        if (p.Id == 0) continue;

                        string name = p.ProcessName;
                        double memMb = p.WorkingSet64 / (1024.0 * 1024.0);
                        int threads = p.Threads.Count;

                        // Worked example for the delta below: user time 1500 ms now and 1000 ms
                        // before, 2000 ms of wall time between, and 4 processors give 500 / 2000 /
                        // 4 × 100 = 6.25%.
                        double userTime = p.UserProcessorTime.TotalMilliseconds;
                        var now = DateTime.UtcNow;
                        currentCpu[p.Id] = (userTime, now);
                        // The share of all cores used since the previous list; 0 on the first one.
                        double cpuPercent = previousCpu.TryGetValue(p.Id, out var prev) && now > prev.At
                            ? (userTime - prev.UserMs) / (now - prev.At).TotalMilliseconds / Environment.ProcessorCount * 100.0
                            : 0;

                        string path = "";
                        try
                        {
                            // MainModule can throw for protected processes. The path then stays
                            // empty, and the row later gets no icon, because GetCachedIcon returns
                            // null for an empty path.
                            path = p.MainModule?.FileName ?? "";
                        }
                        catch
                        {
                        }

                        // If reading the name, memory, threads or times throws, the process is
                        // skipped entirely. The finally block still disposes it.
                        processList.Add(new ProcessItemModel
                        {
                            Id = p.Id,
                            Name = name,
                            MemoryMb = memMb,
                            CpuPercent = cpuPercent, // Clamped and rounded below
                            ThreadCount = threads,
                            Status = "Running",
                            FilePath = path,
                            GroupPids = new List<int> { p.Id },
                            IsGroup = false,
                            IsChild = false
                        });
                    }
                    catch
                    {
                    }
                    finally
                    {
                        p.Dispose();
                    }
                }
                // Replaced only after the loop completes. If GetProcesses itself throws, the
                // previous samples remain in place.
                _cpuSamples = currentCpu;

                foreach (var item in processList)
                {
                    // Clamped to 0..100 and rounded to one decimal, so 130 becomes 100 and 6.27
                    // becomes 6.3.
                    item.CpuPercent = Math.Round(Math.Max(0, Math.Min(100, item.CpuPercent)), 1);
                    item.AppIcon = GetCachedIcon(item.FilePath);
                }

                // Sorted largest working set first. The page's "first 50" filter takes from this
                // order.
                processList.Sort((a, b) => b.MemoryMb.CompareTo(a.MemoryMb));
            }
            catch
            {
            }

            return processList;
        }

        public List<ProcessItemModel> GetGroupedProcessList()
        {
            var rawList = GetProcessList();
            // Groups by exact, case-sensitive process name. The children are new copies flagged
            // IsChild rather than the flat list's own items.
            var grouped = rawList.GroupBy(p => p.Name)
                                 .Select(g =>
                                 {
                                     var children = g.Select(c => new ProcessItemModel
                                     {
                                         Id = c.Id,
                                         Name = c.Name,
                                         MemoryMb = c.MemoryMb,
                                         CpuPercent = c.CpuPercent,
                                         ThreadCount = c.ThreadCount,
                                         Status = c.Status,
                                         FilePath = c.FilePath,
                                         AppIcon = c.AppIcon,
                                         IsChild = true,
                                         GroupPids = new List<int> { c.Id }
                                     }).ToList();

                                     // The group takes its Id, path and icon from its first
                                     // member. GroupBy keeps source order, so this is the member
                                     // with the most memory. Instances at 100, 50 and 30 MB give
                                     // 180 MB with InstanceCount 3. The CPU sum is rounded but not
                                     // clamped, so a group can show more than 100%.
                                     return new ProcessItemModel
                                     {
                                         Id = g.First().Id,
                                         Name = g.Key,
                                         MemoryMb = g.Sum(x => x.MemoryMb),
                                         CpuPercent = Math.Round(g.Sum(x => x.CpuPercent), 1),
                                         ThreadCount = g.Sum(x => x.ThreadCount),
                                         InstanceCount = g.Count(),
                                         Status = "Running",
                                         FilePath = g.First().FilePath,
                                         AppIcon = g.First().AppIcon,
                                         IsGroup = true,
                                         GroupPids = g.Select(x => x.Id).ToList(),
                                         Children = children,
                                         IsExpanded = false
                                     };
                                 })
                                 .OrderByDescending(g => g.MemoryMb)
                                 .ToList();

            return grouped;
        }

        /// <summary>
        /// GetProcessById throws when no such process is running, and the catch turns that into the
        /// error message. Kill(true) ends the whole process tree, not only this process.
        /// </summary>
        public bool KillProcess(int pid, out string errorMessage)
        {
            errorMessage = "";
            try
            {
                using Process p = Process.GetProcessById(pid);
                if (p.HasExited)
                {
                    errorMessage = "Process already exited.";
                    return false;
                }

                p.Kill(true);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Every PID is attempted even after earlier failures. Only the last failure's message is
        /// returned.
        /// </summary>
        public (int Killed, int Failed, string ErrorMessage) KillProcessGroup(List<int> pids)
        {
            int killed = 0;
            int failed = 0;
            string lastError = "";

            foreach (int pid in pids)
            {
                if (KillProcess(pid, out string err))
                {
                    killed++;
                }
                else
                {
                    failed++;
                    lastError = err;
                }
            }

            return (killed, failed, lastError);
        }

        private ImageSource? GetCachedIcon(string filePath)
        {
            // An empty or non-existent path returns null without attempting extraction.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return null;

            try
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(filePath);
                if (icon == null) return null;

                // Turns the associated icon's handle into a 24x24 WPF bitmap. Freezing it lets the
                // UI thread use a bitmap that was built on a pool thread.
                var bs = Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(24, 24));
                bs.Freeze();
                return bs;
            }
            catch
            {
                return null;
            }
        }
    }
}
