/*
 * Feeds fixed text to WifiManagerEngine's static parsers and profile builder, so these tests need
 * no wireless hardware or service. The text is laid out as name : value lines. Interfaces, SSIDs
 * and driver sections each form a block, and BSSID entries nest under their SSID. Each parser is
 * called directly with a string, and ParseDrivers fills an existing details model instead of
 * returning one.
 */
using SpeedMonitor.Models;
using Xunit;

namespace SpeedMonitor.Tests;

public class WifiManagerEngineTests
{
    /// <summary>
    /// Two interfaces are listed and the disconnected one comes first, so the parser has to choose
    /// by state rather than by position.
    /// </summary>
    private const string Interfaces = @"
There are 2 interfaces on the system:

    Name                   : Wi-Fi 2
    Description            : USB Wireless Adapter
    Physical address       : 00:11:22:33:44:55
    State                  : disconnected
    Radio status           : Hardware On

    Name                   : Wi-Fi
    Description            : Example Wireless AX Adapter
    GUID                   : 0b9a3c1e-0000-0000-0000-000000000001
    Physical address       : a4:b1:c1:00:11:22
    Interface type         : Primary
    State                  : connected
    SSID                   : HomeNet
    AP BSSID               : 10:20:30:40:50:60
    Band                   : 5 GHz
    Channel                : 36
    Network type           : Infrastructure
    Radio type             : 802.11ax
    Authentication         : WPA2-Personal
    Cipher                 : CCMP
    Connection mode        : Auto Connect
    Receive rate (Mbps)    : 1201
    Transmit rate (Mbps)   : 866.7
    Signal                 : 92%
    Rssi                   : -48
    Profile                : HomeNet

    Hosted network status  : Not available
";

    [Fact]
    public void ParseInterfaces_TakesTheConnectedInterface()
    {
        var d = WifiManagerEngine.ParseInterfaces(Interfaces);

        Assert.True(d.IsConnected);
        Assert.Equal("Wi-Fi", d.InterfaceName);
        Assert.Equal("Example Wireless AX Adapter", d.AdapterDescription);
        Assert.Equal("HomeNet", d.Ssid);
        Assert.Equal("10:20:30:40:50:60", d.Bssid);
        Assert.Equal(("5 GHz", "36"), (d.Band, d.Channel));
        // The 802.11ax radio type is shown with its Wi-Fi generation label.
        Assert.Equal("Wi-Fi 6 (802.11ax)", d.ProtocolDisplay);
        Assert.Equal(("WPA2-Personal", "CCMP"), (d.Authentication, d.Cipher));
        // Signal percent and RSSI are read from their own lines as numbers.
        Assert.Equal((92, -48), (d.SignalPercent, d.RssiDbm));
        // The transmit rate is shown first, then the receive rate.
        Assert.Equal("866.7 Mbps / 1201 Mbps", d.FormattedRates);
    }

    [Theory]
    [InlineData("\n    Name                   : Wi-Fi\n    State                  : disconnected\n    Radio status           : Hardware On\n")]
    [InlineData("The Wireless AutoConfig Service (wlansvc) is not running.\n")]
    public void ParseInterfaces_WithoutAConnectionIsDisconnected(string text)
    {
        var d = WifiManagerEngine.ParseInterfaces(text);

        Assert.False(d.IsConnected);
        Assert.Equal("No Signal", d.FormattedSignal);
    }

    [Fact]
    public void ParseNetworks_KeepsTheStrongestAccessPointPerSsid()
    {
        // HomeNet has two BSSIDs, at 40% and 88%. CafeGuest has no Band line, and SSID 3 has an
        // empty name.
        const string text = @"
Interface name : Wi-Fi
There are 3 networks currently visible.

SSID 1 : HomeNet
    Network type            : Infrastructure
    Authentication          : WPA2-Personal
    Encryption              : CCMP
    BSSID 1                 : 10:20:30:40:50:60
         Signal             : 40%
         Radio type         : 802.11n
         Band               : 2.4 GHz
         Channel            : 6
         Basic rates (Mbps) : 1 2 5.5 11
    BSSID 2                 : 10:20:30:40:50:61
         Signal             : 88%
         Radio type         : 802.11ax
         Band               : 5 GHz
         Channel            : 44
         Channel Utilization: 12 (4 %)

SSID 2 : CafeGuest
    Network type            : Infrastructure
    Authentication          : Open
    Encryption              : None
    BSSID 1                 : 70:80:90:a0:b0:c0
         Signal             : 95%
         Radio type         : 802.11ac
         Channel            : 149

SSID 3 : 
    Network type            : Infrastructure
    Authentication          : WPA2-Personal
    Encryption              : CCMP
    BSSID 1                 : 01:02:03:04:05:06
         Signal             : 70%
         Radio type         : 802.11ac
         Channel            : 100
";
        var networks = WifiManagerEngine.ParseNetworks(text);

        // The empty SSID is dropped and each name appears only once. HomeNet's band, channel and
        // radio type all come from its stronger 88% BSSID.
        Assert.Equal(new[] { "CafeGuest", "HomeNet" }, networks.Select(n => n.Ssid));
        var cafe = networks[0];
        // Open authentication with no encryption counts as unsecured, while HomeNet's
        // WPA2-Personal counts as secured.
        Assert.False(cafe.IsSecured);
        // Without a Band line, only the channel is shown.
        Assert.Equal("Channel 149", cafe.BandAndChannel);
        var home = networks[1];
        Assert.True(home.IsSecured);
        Assert.Equal("WPA2-Personal", home.Authentication);
        Assert.Equal("88%", home.FormattedSignal);
        Assert.Equal("5 GHz (Channel 44)", home.BandAndChannel);
        Assert.Equal("Wi-Fi 6 (802.11ax)", home.ProtocolDisplay);
    }

    /// <summary>
    /// A key that itself contains a colon comes back whole, so only the first colon on the line
    /// separates name from value. A key marked present with no content line, an open network and an
    /// unknown profile all give the empty string.
    /// </summary>
    [Theory]
    [InlineData("    Authentication         : WPA2-Personal\n    Security key           : Present\n    Key Content            : s3cret:pass\n", "s3cret:pass")]
    [InlineData("    Authentication         : WPA2-Personal\n    Security key           : Present\n", "")]
    [InlineData("    Authentication         : Open\n    Security key           : Absent\n", "")]
    [InlineData("Profile \"Nowhere\" is not found on the system.\n", "")]
    public void ParseKeyContent_ReturnsTheClearKeyOrEmpty(string text, string expected)
    {
        Assert.Equal(expected, WifiManagerEngine.ParseKeyContent(text));
    }

    [Fact]
    public void ParseDrivers_FillsTheDriverOfTheDetailsInterface()
    {
        const string text = @"
Interface name: Wi-Fi 2

    Driver                    : USB Wireless Adapter
    Vendor                    : Other Vendor
    Version                   : 1.0.0.1

Interface name: Wi-Fi

    Driver                    : Example Wireless AX Adapter
    Vendor                    : Example Corporation
    Provider                  : Example
    Date                      : 7/15/2024
    Version                   : 23.60.1.2
    Type                      : Native Wi-Fi Driver
";
        var details = new ActiveWifiDetailsModel { InterfaceName = "Wi-Fi" };

        // Only the details model passed in is filled, and it is matched by its InterfaceName.
        WifiManagerEngine.ParseDrivers(text, details);

        // The asserted values all come from the second section, not from the first, whose name
        // also begins with Wi-Fi.
        Assert.Equal("Example Wireless AX Adapter", details.DriverName);
        Assert.Equal("Example Corporation", details.DriverVendor);
        Assert.Equal("23.60.1.2", details.DriverVersion);
        Assert.Equal("7/15/2024", details.DriverDate);
    }

    /// <summary>
    /// Each row maps a scanned authentication and encryption to the profile's values. WPA2 and WPA3
    /// personal with CCMP become AES with a passPhrase key, and open WEP keeps a networkKey. Open
    /// with none has no key elements at all, so both read back as null.
    /// </summary>
    [Theory]
    [InlineData("WPA2-Personal", "CCMP", "WPA2PSK", "AES", "passPhrase")]
    [InlineData("WPA3-Personal", "CCMP", "WPA3SAE", "AES", "passPhrase")]
    [InlineData("Open", "WEP", "open", "WEP", "networkKey")]
    [InlineData("Open", "None", "open", "none", null)]
    public void BuildProfileXml_MapsTheScannedSecurity(string auth, string enc, string xmlAuth, string xmlEnc, string? keyType)
    {
        // The name holds an ampersand and the key a less-than sign; parsing the XML and reading
        // both back unchanged shows they are escaped.
        var doc = System.Xml.Linq.XDocument.Parse(WifiManagerEngine.BuildProfileXml("Home & Co", auth, enc, "pa<ss"));
        // Matching on the local name ignores any XML namespace, and the helper returns null when
        // no such element exists.
        string? Value(string name) => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;

        Assert.Equal("Home & Co", Value("name"));
        Assert.Equal(xmlAuth, Value("authentication"));
        Assert.Equal(xmlEnc, Value("encryption"));
        Assert.Equal(keyType, Value("keyType"));
        Assert.Equal(keyType == null ? null : "pa<ss", Value("keyMaterial"));
    }
}
