using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace SpeedMonitor.Models
{
    /// <summary>
    /// One row of the process grid: a single process, a group of same-named processes (IsGroup), or
    /// one member shown under an expanded group (IsChild).
    /// </summary>
    public partial class ProcessItemModel
    {
        private List<int> _groupPids = new();
        private List<ProcessItemModel> _children = new();

        public List<int> GroupPids
        {
            get => _groupPids;
            set
            {
                // Null becomes an empty list, so callers can read Count without a null check.
                _groupPids = value ?? new List<int>();
                OnPropertyChanged();
            }
        }

        public List<ProcessItemModel> Children
        {
            get => _children;
            set
            {
                _children = value ?? new List<ProcessItemModel>();
                OnPropertyChanged();
            }
        }

        public bool IsGroup { get; set; }

        /// <summary>
        /// The comparisons are strict, so a value exactly on a threshold falls into the lower band:
        /// 800 MB gives "High" and 300 MB also gives "High".
        /// </summary>
        public string MemoryIntensityLabel
        {
            get
            {
                if (MemoryMb > 800) return "Critical";
                if (MemoryMb > 250) return "High";
                if (MemoryMb > 80) return "Moderate";
                return "Optimized";
            }
        }

        public string CpuIntensityLabel
        {
            get
            {
                // For example, exactly 10.0% gives "Moderate" and 2.5% also gives "Moderate".
                if (CpuPercent > 10.0) return "Heavy";
                if (CpuPercent > 2.0) return "Moderate";
                return "Low";
            }
        }
    }
}
