using System;
using System.Runtime.InteropServices;

namespace SpeedMonitor.Helpers
{
    /// <summary>
    /// CPU and RAM readings through kernel32, shared by the widget data pump and the performance
    /// engine. Each instance keeps its own CPU baseline, so every user measures the busy share
    /// since its own previous sample.
    /// </summary>
    public sealed class SystemUsageSampler
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out long lpIdleTime, out long lpKernelTime, out long lpUserTime);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        private long _prevIdle, _prevKernel, _prevUser;
        private bool _cpuInit;
        private double _lastCpu;

        /// <summary>
        /// Drops the CPU baseline, so the next sample only records a new one.
        /// </summary>
        public void ResetCpuBaseline()
        {
            _cpuInit = false;
        }

        /// <summary>
        /// Busy share of all CPUs since the previous call, in percent with one decimal.
        /// </summary>
        public double SampleCpu(double previous)
        {
            // If the call fails, the previous CPU value is kept instead of showing zero.
            if (!GetSystemTimes(out var idle, out var kernel, out var user)) return previous;
            if (_cpuInit)
            {
                // Kernel time includes idle time, so busy share is (kernel + user − idle) /
                // (kernel + user).
                var total = (user - _prevUser) + (kernel - _prevKernel);
                var idleDelta = idle - _prevIdle;
                if (total > 0)
                {
                    var pct = (total - idleDelta) * 100.0 / total;
                    _lastCpu = Math.Round(Math.Clamp(pct, 0, 100), 1);
                }
            }
            // The first call only records the baseline and returns the previous value, 0 at first.
            _prevIdle = idle; _prevKernel = kernel; _prevUser = user; _cpuInit = true;
            return _lastCpu;
        }

        /// <summary>
        /// Reads physical memory; false when the call fails. usedPercent has one decimal.
        /// </summary>
        public static bool TryReadMemory(out ulong totalBytes, out ulong availableBytes, out double usedPercent)
        {
            // dwLength must be set to the struct size before the call or GlobalMemoryStatusEx
            // fails.
            var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            totalBytes = 0;
            availableBytes = 0;
            usedPercent = 0;
            if (!GlobalMemoryStatusEx(ref mem)) return false;

            totalBytes = mem.ullTotalPhys;
            availableBytes = mem.ullAvailPhys;
            // Example: 16 GB total with 4 GB available gives 75.0.
            usedPercent = mem.ullTotalPhys > 0
                ? Math.Round((mem.ullTotalPhys - mem.ullAvailPhys) * 100.0 / mem.ullTotalPhys, 1)
                : mem.dwMemoryLoad;
            return true;
        }
    }
}
