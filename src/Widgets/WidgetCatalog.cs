using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SpeedMonitor.Widgets.Variants;

namespace SpeedMonitor.Widgets
{
    /// <summary>
    /// One gallery or selection entry. Index is expected to equal the entry's position in Items,
    /// because GetByIndex looks entries up by position.
    /// </summary>
    public class WidgetItem
    {
        public int Index { get; set; }
        public string Id { get; set; } = string.Empty;
        public string NumberPrefix { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public Type? WidgetType { get; set; }
        public Func<UserControl>? Factory { get; set; }
    }

    /// <summary>
    /// Fixed list of widget styles. Order, Index and NumberPrefix must stay in step: position n has
    /// Index n and prefix n+1 with two digits.
    /// </summary>
    public static class WidgetCatalog
    {
        /// <summary>
        /// A public mutable list. Adding or removing entries at runtime changes what each index
        /// resolves to.
        /// </summary>
        public static readonly List<WidgetItem> Items = new()
        {
            new WidgetItem
            {
                Index = 0,
                Id = "pill_compact",
                NumberPrefix = "01.",
                Title = "Pill Compact",
                Subtitle = "Minimal & elegant",
                Description = "Dual-tier rounded capsule with live transfer rates and resource bars.",
                WidgetType = typeof(CompactPillWidget),
                Factory = () => new CompactPillWidget()
            },
            new WidgetItem
            {
                Index = 1,
                Id = "circle_compact",
                NumberPrefix = "02.",
                Title = "Circle Compact",
                Subtitle = "Ultra compact",
                Description = "Glowing radial speedometer with mini CPU/RAM arc rings and live data usage.",
                WidgetType = typeof(InternetSpeedWidget),
                Factory = () => new InternetSpeedWidget()
            },
            new WidgetItem
            {
                Index = 2,
                Id = "minimal_card",
                NumberPrefix = "03.",
                Title = "Minimal Card",
                Subtitle = "Clean & compact",
                Description = "Glass card with status beacon, real-time waveform, and hardware meters.",
                WidgetType = typeof(MinimalCardWidget),
                Factory = () => new MinimalCardWidget()
            },
            new WidgetItem
            {
                Index = 3,
                Id = "dual_gauge",
                NumberPrefix = "04.",
                Title = "Dual Gauge",
                Subtitle = "Separate indicators",
                Description = "Twin side-by-side radial arc speedometers for download and upload.",
                WidgetType = typeof(DualGaugeWidget),
                Factory = () => new DualGaugeWidget()
            },
            new WidgetItem
            {
                Index = 4,
                Id = "glass_bar",
                NumberPrefix = "05.",
                Title = "Glass Bar",
                Subtitle = "Simple & professional",
                Description = "High-clarity frosted glass bar with dual transfer metrics and live sparkline.",
                WidgetType = typeof(GlassBarWidget),
                Factory = () => new GlassBarWidget()
            },
            new WidgetItem
            {
                Index = 5,
                Id = "vertical",
                NumberPrefix = "06.",
                Title = "Vertical",
                Subtitle = "Ultra compact",
                Description = "Space-saving vertical orientation optimized for screen docking.",
                WidgetType = typeof(VerticalTrafficWidget),
                Factory = () => new VerticalTrafficWidget()
            },
            new WidgetItem
            {
                Index = 6,
                Id = "ring_compact",
                NumberPrefix = "07.",
                Title = "Ring Compact",
                Subtitle = "Total speed + details",
                Description = "Combined total bandwidth circular gauge with proportional progress meters.",
                WidgetType = typeof(RingSpeedWidget),
                Factory = () => new RingSpeedWidget()
            },
            new WidgetItem
            {
                Index = 7,
                Id = "wave_slim",
                NumberPrefix = "08.",
                Title = "Wave Slim",
                Subtitle = "Animated style",
                Description = "Smooth animated Catmull-Rom spline wave visualizing live throughput.",
                WidgetType = typeof(WaveTrafficWidget),
                Factory = () => new WaveTrafficWidget()
            },
            new WidgetItem
            {
                Index = 8,
                Id = "mini_stats",
                NumberPrefix = "09.",
                Title = "Mini Stats",
                Subtitle = "Ultra compact",
                Description = "Compact numeric readout with stacked speed telemetry and resource drawer.",
                WidgetType = typeof(MiniStatsWidget),
                Factory = () => new MiniStatsWidget()
            },
            new WidgetItem
            {
                Index = 9,
                Id = "dot",
                NumberPrefix = "10.",
                Title = "Dot",
                Subtitle = "Minimal dot style",
                Description = "Minimal dot indicators with expandable slide-out hardware drawer.",
                WidgetType = typeof(DotCompactWidget),
                Factory = () => new DotCompactWidget()
            },
            new WidgetItem
            {
                Index = 10,
                Id = "taskbar_meter",
                NumberPrefix = "11.",
                Title = "Taskbar Meter",
                Subtitle = "Dockable taskbar style",
                Description = "Ultra-compact horizontal taskbar-dockable meter with dual stacked speeds, CPU, RAM, and today's usage.",
                WidgetType = typeof(TaskbarMeterWidget),
                Factory = () => new TaskbarMeterWidget()
            }
        };

        /// <summary>
        /// Any out-of-range index, including a negative one, falls back to the first entry instead
        /// of throwing. For example, index 11 or -1 gives "pill_compact".
        /// </summary>
        public static WidgetItem GetByIndex(int index)
        {
            if (index >= 0 && index < Items.Count)
                return Items[index];
            // This throws if Items is empty.
            return Items[0];
        }

        /// <summary>
        /// Each call builds a new control instance. Callers own it and must host it themselves.
        /// </summary>
        public static UserControl CreateWidget(int index)
        {
            var item = GetByIndex(index);
            // Every catalog entry sets Factory. An entry added without one fails here with a
            // NullReferenceException.
            return item.Factory!();
        }
    }
}
