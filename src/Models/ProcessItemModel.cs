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
    public class ProcessItemModel : INotifyPropertyChanged
    {
        private double _memoryMb;
        private double _cpuPercent;
        private int _threadCount;
        private int _instanceCount;
        private string _status = "Running";
        private ImageSource? _appIcon;
        private bool _isExpanded;
        private List<int> _groupPids = new();
        private List<ProcessItemModel> _children = new();

        public int Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Only groups show a count, for example Name "chrome" with InstanceCount 5 gives "chrome
        /// (5)"; single processes and children show the bare name.
        /// </summary>
        public string DisplayName => IsGroup && InstanceCount > 0 ? $"{Name} ({InstanceCount})" : Name;

        public double MemoryMb
        {
            get => _memoryMb;
            set
            {
                if (_memoryMb != value)
                {
                    _memoryMb = value;
                    OnPropertyChanged();
                    // The formatted text and the label are computed from MemoryMb, so they are
                    // raised here too or bound cells would keep showing the old value.
                    OnPropertyChanged(nameof(FormattedMemory));
                    OnPropertyChanged(nameof(MemoryIntensityLabel));
                }
            }
        }

        public double CpuPercent
        {
            get => _cpuPercent;
            set
            {
                if (_cpuPercent != value)
                {
                    _cpuPercent = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(FormattedCpu));
                    OnPropertyChanged(nameof(CpuIntensityLabel));
                }
            }
        }

        public int ThreadCount
        {
            get => _threadCount;
            set
            {
                if (_threadCount != value)
                {
                    _threadCount = value;
                    OnPropertyChanged();
                }
            }
        }

        public int InstanceCount
        {
            get => _instanceCount;
            set
            {
                if (_instanceCount != value)
                {
                    _instanceCount = value;
                    OnPropertyChanged();
                    // DisplayName includes InstanceCount, so it must be re-announced when the
                    // count changes.
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        public string Status
        {
            get => _status;
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged();
                }
            }
        }

        public ImageSource? AppIcon
        {
            get => _appIcon;
            set
            {
                if (_appIcon != value)
                {
                    _appIcon = value;
                    OnPropertyChanged();
                }
            }
        }

        public string FilePath { get; set; } = "";

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged();
                }
            }
        }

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
        public bool IsChild { get; set; }

        public string FormattedMemory => $"{MemoryMb:F0} MB";
        public string FormattedCpu => $"{CpuPercent:F1}%";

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

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
