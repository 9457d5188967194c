/*
 * Holds one row of the process table as a bindable object: a single process, a group row that sums
 * several instances of one name, or a child row shown under an expanded group. Each setter
 * compares the new value with the stored one and only then raises PropertyChanged, for itself and
 * for every computed display property that reads it. That way bindings to DisplayName,
 * FormattedId, the expander glyph, the indent and the opacity refresh without those properties
 * ever being set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace SpeedMonitor.Models
{
    public partial class ProcessItemModel : INotifyPropertyChanged
    {
        private int _id;
        private string _name = string.Empty;
        private double _memoryMb;
        private double _cpuPercent;
        private string _status = "Running";
        private string _filePath = string.Empty;
        private int _threadCount;
        /// <summary>
        /// Starts at 1 so a fresh item counts as one instance: DisplayName adds no count suffix and
        /// FormattedId shows the PID rather than a group label.
        /// </summary>
        private int _instanceCount = 1;
        private bool _isChild;
        private bool _isExpanded;
        private ImageSource? _appIcon;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a bare OnPropertyChanged()
        /// inside a setter announces that property.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int Id
        {
            get => _id;
            set { if (_id != value) { _id = value; OnPropertyChanged(); OnPropertyChanged(nameof(FormattedId)); OnPropertyChanged(nameof(DisplayName)); } }
        }

        public string Name
        {
            get => _name;
            set { if (_name != value) { _name = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayName)); } }
        }

        public double MemoryMb
        {
            get => _memoryMb;
            // Changes of 0.05 MB or less are neither stored nor announced. For example, 120.00
            // followed by 120.04 keeps 120.00, while a later 120.08 differs by 0.08 and is stored.
            set { if (Math.Abs(_memoryMb - value) > 0.05) { _memoryMb = value; OnPropertyChanged(); OnPropertyChanged(nameof(FormattedMemory)); } }
        }

        public double CpuPercent
        {
            get => _cpuPercent;
            // Uses the same 0.05 dead band as MemoryMb, which is below the one-decimal resolution
            // that FormattedCpu shows.
            set { if (Math.Abs(_cpuPercent - value) > 0.05) { _cpuPercent = value; OnPropertyChanged(); OnPropertyChanged(nameof(FormattedCpu)); } }
        }

        public string Status
        {
            get => _status;
            set { if (_status != value) { _status = value; OnPropertyChanged(); } }
        }

        public string FilePath
        {
            get => _filePath;
            set { if (_filePath != value) { _filePath = value; OnPropertyChanged(); } }
        }

        public int ThreadCount
        {
            get => _threadCount;
            set { if (_threadCount != value) { _threadCount = value; OnPropertyChanged(); } }
        }

        public int InstanceCount
        {
            get => _instanceCount;
            // The count feeds the name suffix, the "Group (n)" label, the expander glyph and its
            // visibility, so each of those is re-announced when it changes.
            set { if (_instanceCount != value) { _instanceCount = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsGroup)); OnPropertyChanged(nameof(DisplayName)); OnPropertyChanged(nameof(FormattedId)); OnPropertyChanged(nameof(ExpanderGlyph)); OnPropertyChanged(nameof(ExpanderVisibility)); } }
        }

        public bool IsChild
        {
            get => _isChild;
            set
            {
                if (_isChild != value)
                {
                    _isChild = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(FormattedId));
                    OnPropertyChanged(nameof(ExpanderGlyph));
                    OnPropertyChanged(nameof(ExpanderVisibility));
                    OnPropertyChanged(nameof(IndentMargin));
                    OnPropertyChanged(nameof(RowOpacity));
                }
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ExpanderGlyph));
                }
            }
        }

        public ImageSource? AppIcon
        {
            get => _appIcon;
            set { if (_appIcon != value) { _appIcon = value; OnPropertyChanged(); } }
        }

        public string DisplayName
        {
            get
            {
                // Child rows always show the PID so that instances sharing a name can be told
                // apart, for example "chrome (PID 42)".
                if (IsChild)
                    return string.IsNullOrWhiteSpace(Name) ? $"PID {Id}" : $"{Name} (PID {Id})";

                // With an empty name, a positive Id gives "Process (7)" and an Id of 0 or below
                // gives "System Process". A count above 1 is then appended, for example "chrome
                // (3)".
                string baseName = !string.IsNullOrWhiteSpace(Name) ? Name : (Id > 0 ? $"Process ({Id})" : "System Process");
                return InstanceCount > 1 ? $"{baseName} ({InstanceCount})" : baseName;
            }
        }

        public string FormattedId
        {
            get
            {
                if (IsChild) return Id.ToString();
                return InstanceCount > 1 ? $"Group ({InstanceCount})" : Id.ToString();
            }
        }

        public string FormattedMemory => $"{MemoryMb:0.0} MB";

        /// <summary>
        /// Values of 0.05 and below read as "&lt; 0.1%", while 0.06 formats as "0.1%".
        /// </summary>
        public string FormattedCpu => CpuPercent > 0.05 ? $"{CpuPercent:0.0}%" : "< 0.1%";

        public string ExpanderGlyph
        {
            get
            {
                // Group rows show an open or closed arrow depending on IsExpanded, child rows show
                // a hook arrow, and plain rows show nothing.
                if (IsGroup) return IsExpanded ? "▼" : "▶";
                return IsChild ? "↳" : "";
            }
        }

        public Visibility ExpanderVisibility
        {
            get
            {
                if (IsGroup) return Visibility.Visible;
                return IsChild ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Child rows are pushed 22 px to the right and drawn at 0.88 opacity so they read as
        /// belonging to the group row above them.
        /// </summary>
        public Thickness IndentMargin => IsChild ? new Thickness(22, 0, 0, 0) : new Thickness(0);

        public double RowOpacity => IsChild ? 0.88 : 1.0;
    }
}
