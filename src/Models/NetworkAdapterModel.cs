/*
 * Describes one network adapter for display: the engine fills the raw fields, and the computed
 * properties turn them into labels. DisplayName, TypeName, TypeBadge and FormattedSpeed each
 * derive their text from the raw fields on every read, so changing a field changes the label at
 * once.
 */
using System.Net.NetworkInformation;

namespace SpeedMonitor.Models;

public class NetworkAdapterModel
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NetworkInterfaceType InterfaceType { get; set; }
    public OperationalStatus Status { get; set; }
    public long SpeedBitsPerSec { get; set; }
    public string MacAddress { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string SubnetMask { get; set; } = string.Empty;
    public string Gateway { get; set; } = string.Empty;
    public string DnsServers { get; set; } = string.Empty;

    // Preferential selection flags
    public bool HasInternetGateway { get; set; } = false;

    public bool IsUp => Status == OperationalStatus.Up;
    
    public string DisplayName
    {
        get
        {
            // A blank or whitespace Name falls back to the bare Description; otherwise both are
            // shown, as in "Ethernet 2 (Some Adapter)".
            if (!string.IsNullOrWhiteSpace(Name))
                return $"{Name} ({Description})";
            return Description;
        }
    }

    public string TypeName
    {
        get
        {
            // An Ethernet adapter counts as virtual when its Description contains "Virtual" or
            // "Hyper-V", or its Name contains "vEthernet", ignoring case. Types with no case here
            // show the enum name.
            return InterfaceType switch
            {
                NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                NetworkInterfaceType.Ethernet => (Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) || Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) || Name.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)) ? "Virtual (WSL/Hyper-V)" : "Ethernet",
                NetworkInterfaceType.GigabitEthernet => "Gigabit Ethernet",
                NetworkInterfaceType.Ppp => "Point-to-Point (PPP)",
                NetworkInterfaceType.Loopback => "Loopback",
                NetworkInterfaceType.Tunnel => "VPN / Tunnel",
                _ => InterfaceType.ToString()
            };
        }
    }

    public string TypeBadge
    {
        get
        {
            // A shorter set of labels with the same virtual test as TypeName; every type other
            // than Wi-Fi and Ethernet becomes "Other".
            return InterfaceType switch
            {
                NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                NetworkInterfaceType.Ethernet => (Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) || Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) || Name.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)) ? "Virtual" : "Ethernet",
                _ => "Other"
            };
        }
    }

    public string StatusDisplay => IsUp ? "Up" : "Down";

    public string FormattedSpeed
    {
        get
        {
            // Picks the largest decimal unit the value reaches, and "0.##" drops trailing zeros:
            // 1,500,000,000 gives "1.5 Gbps" and 100,000,000 gives "100 Mbps". Zero or negative
            // gives "N/A".
            if (SpeedBitsPerSec <= 0) return "N/A";
            if (SpeedBitsPerSec >= 1_000_000_000_000) return $"{(SpeedBitsPerSec / 1_000_000_000_000.0):0.##} Tbps";
            if (SpeedBitsPerSec >= 1_000_000_000) return $"{(SpeedBitsPerSec / 1_000_000_000.0):0.##} Gbps";
            if (SpeedBitsPerSec >= 1_000_000) return $"{(SpeedBitsPerSec / 1_000_000.0):0.##} Mbps";
            if (SpeedBitsPerSec >= 1000) return $"{(SpeedBitsPerSec / 1000.0):0.##} Kbps";
            return $"{SpeedBitsPerSec} bps";
        }
    }

    public override string ToString() => DisplayName;
}
