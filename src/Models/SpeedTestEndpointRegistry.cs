/*
 * Holds a fixed set of named speed-test server profiles, each with ping, download and upload URLs,
 * and turns a free-text profile key into an ordered list of servers to try. ResolveEndpoint maps
 * the key to one profile; GetEligibleEndpoints starts from that profile and appends region-ordered
 * fallbacks; GetEligibleUploadUrls builds an upload URL list, since several profiles carry no
 * upload URLs of their own. Static field initializers run in textual order, so the endpoint fields
 * must stay declared above the dictionary, or the dictionary would hold nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SpeedMonitor.Models
{
    public static class SpeedTestEndpointRegistry
    {
        /// <summary>
        /// Default profile and last resort of ResolveEndpoint; its single upload URL is always
        /// appended by GetEligibleUploadUrls, whatever endpoint is active.
        /// </summary>
        public static readonly SpeedTestEndpoint AutoAnycast = new SpeedTestEndpoint
        {
            Id = "auto",
            Name = "Auto (Fastest Anycast)",
            Region = "Global Anycast",
            LocationLabel = "Anycast Edge",
            PingUrls = new[] { "https://speed.cloudflare.com/__down?bytes=0" },
            DownloadUrls = new[] { "https://speed.cloudflare.com/__down?bytes=25000000", "https://speed.cloudflare.com/__down?bytes=15000000" },
            UploadUrls = new[] { "https://speed.cloudflare.com/__up" },
            UploadProviderNote = "Global Anycast Edge Gateway"
        };

        /// <summary>
        /// Profiles with no upload URLs use an empty array rather than null, so enumerating their
        /// UploadUrls never throws.
        /// </summary>
        public static readonly SpeedTestEndpoint India = new SpeedTestEndpoint
        {
            Id = "in",
            Name = "India (Mumbai / Chennai Edge)",
            Region = "India (South Asia)",
            LocationLabel = "Mumbai / Chennai Node",
            PingUrls = new[] { "https://speedtest.mumbai1.linode.com/", "https://speedtest.chennai.linode.com/" },
            DownloadUrls = new[] { "https://speedtest.mumbai1.linode.com/100MB-mumbai.bin", "https://speedtest.chennai.linode.com/100MB-chennai.bin" },
            UploadUrls = Array.Empty<string>(),
            UploadProviderNote = "Linode mirror is download-only; upload uses gateway"
        };

        public static readonly SpeedTestEndpoint Singapore = new SpeedTestEndpoint
        {
            Id = "sg",
            Name = "Singapore (Southeast Asia Node)",
            Region = "Singapore (APAC)",
            LocationLabel = "Singapore Hub",
            PingUrls = new[] { "https://speedtest.singapore.linode.com/" },
            DownloadUrls = new[] { "https://speedtest.singapore.linode.com/100MB-singapore.bin" },
            UploadUrls = Array.Empty<string>(),
            UploadProviderNote = "Linode mirror is download-only; upload uses gateway"
        };

        public static readonly SpeedTestEndpoint HongKong = new SpeedTestEndpoint
        {
            Id = "hk",
            Name = "Hong Kong (East Asia Gateway)",
            Region = "Hong Kong (East Asia)",
            LocationLabel = "Hong Kong Gateway",
            PingUrls = new[] { "https://mirror.xtom.com.hk/" },
            DownloadUrls = new[] { "https://mirror.xtom.com.hk/debian/dists/bookworm/main/binary-amd64/Packages.gz" },
            UploadUrls = Array.Empty<string>(),
            UploadProviderNote = "xTom mirror is download-only; upload uses gateway"
        };

        /// <summary>
        /// Japan's, Europe's and North America's upload URLs, together with the anycast one, form
        /// the fixed fallback pool in GetEligibleUploadUrls.
        /// </summary>
        public static readonly SpeedTestEndpoint Japan = new SpeedTestEndpoint
        {
            Id = "jp",
            Name = "Japan (Tokyo Node)",
            Region = "Japan (East Asia)",
            LocationLabel = "Tokyo Node",
            PingUrls = new[] { "https://speedtest.tokyo2.linode.com/" },
            DownloadUrls = new[] { "https://speedtest.tokyo2.linode.com/100MB-tokyo2.bin" },
            UploadUrls = new[] { "https://librespeed.a573.net/backend/empty.php" },
            UploadProviderNote = "Tokyo LibreSpeed Node"
        };

        /// <summary>
        /// The only profile that sets IsChinaAccessible to true, and GetEligibleEndpoints offers it
        /// as a fallback only from the Hong Kong profile.
        /// </summary>
        public static readonly SpeedTestEndpoint ChinaMainland = new SpeedTestEndpoint
        {
            Id = "cn",
            Name = "China Mainland (Domestic Mirror)",
            Region = "China Mainland",
            LocationLabel = "China Domestic CDN Mirrors (Aliyun / 163 / USTC)",
            IsChinaAccessible = true,
            PingUrls = new[] { "https://mirrors.aliyun.com/", "https://mirrors.163.com/", "https://mirrors.ustc.edu.cn/" },
            DownloadUrls = new[] { "https://mirrors.aliyun.com/debian/dists/bookworm/main/binary-amd64/Packages.gz", "https://mirrors.163.com/debian/dists/bookworm/main/binary-amd64/Packages.gz", "https://mirrors.ustc.edu.cn/debian/dists/bookworm/main/binary-amd64/Packages.gz" },
            UploadUrls = Array.Empty<string>(),
            UploadProviderNote = "Domestic package mirrors are download-only; upload uses gateway"
        };

        public static readonly SpeedTestEndpoint Europe = new SpeedTestEndpoint
        {
            Id = "eu",
            Name = "Europe (Frankfurt / London Node)",
            Region = "Europe",
            LocationLabel = "Frankfurt / London Node",
            PingUrls = new[] { "https://speedtest.frankfurt.linode.com/", "https://speedtest.london.linode.com/" },
            DownloadUrls = new[] { "https://speedtest.frankfurt.linode.com/100MB-frankfurt.bin", "https://speedtest.london.linode.com/100MB-london.bin" },
            UploadUrls = new[] { "https://fra.speedtest.clouvider.net/backend/empty.php", "https://lon.speedtest.clouvider.net/backend/empty.php" },
            UploadProviderNote = "Frankfurt / London LibreSpeed Node"
        };

        public static readonly SpeedTestEndpoint NorthAmerica = new SpeedTestEndpoint
        {
            Id = "us",
            Name = "North America (US East / West Node)",
            Region = "North America",
            LocationLabel = "New York / Fremont Node",
            PingUrls = new[] { "https://speedtest.newark.linode.com/", "https://speedtest.fremont.linode.com/" },
            DownloadUrls = new[] { "https://speedtest.newark.linode.com/100MB-newark.bin", "https://speedtest.fremont.linode.com/100MB-fremont.bin" },
            UploadUrls = new[] { "https://nyc.speedtest.clouvider.net/backend/empty.php", "https://la.speedtest.clouvider.net/backend/empty.php" },
            UploadProviderNote = "New York / Los Angeles LibreSpeed Node"
        };

        /// <summary>
        /// Keys must equal each profile's Id, because GetEligibleEndpoints switches on Id and
        /// AddCandidate deduplicates by Id; the case-insensitive comparer lets "SG" and "sg" hit
        /// the same entry.
        /// </summary>
        private static readonly Dictionary<string, SpeedTestEndpoint> _endpoints = new Dictionary<string, SpeedTestEndpoint>(StringComparer.OrdinalIgnoreCase)
        {
            { "auto", AutoAnycast },
            { "in", India },
            { "sg", Singapore },
            { "hk", HongKong },
            { "jp", Japan },
            { "cn", ChinaMainland },
            { "eu", Europe },
            { "us", NorthAmerica }
        };

        /// <summary>
        /// Builds a new list on every read, so callers that change the returned list leave the
        /// dictionary untouched.
        /// </summary>
        public static IReadOnlyList<SpeedTestEndpoint> AllEndpoints => _endpoints.Values.ToList();

        /// <summary>
        /// Tries four steps in order and returns the first hit: an exact key, an exact Name, Id or
        /// Region, a keyword inside the key, then the anycast profile. It never returns null.
        /// </summary>
        public static SpeedTestEndpoint ResolveEndpoint(string key)
        {
            // Null, empty or whitespace-only keys go straight to the anycast profile.
            if (string.IsNullOrWhiteSpace(key))
                return AutoAnycast;

            // Trimming matters because the dictionary lookup ignores case but not surrounding
            // spaces, so " sg " only matches after this step.
            var normalized = key.Trim().ToLowerInvariant();
            if (_endpoints.TryGetValue(normalized, out SpeedTestEndpoint? endpoint))
                return endpoint;

            // Compares the untrimmed original key, so "Singapore (APAC)" resolves through Region
            // and "Japan (Tokyo Node)" through Name.
            foreach (var ep in _endpoints.Values)
            {
                if (ep.Name.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                    ep.Id.Equals(key, StringComparison.OrdinalIgnoreCase) ||
                    ep.Region.Equals(key, StringComparison.OrdinalIgnoreCase))
                    return ep;
            }

            // Keyword checks run in this order and the first match wins; "hong kong via singapore"
            // returns Singapore, because that check comes before the Hong Kong one.
            if (normalized.Contains("india") || normalized.Contains("mumbai") || normalized.Contains("chennai"))
                return India;
            if (normalized.Contains("singapore"))
                return Singapore;
            if (normalized.Contains("hong kong") || normalized.Contains("hkg"))
                return HongKong;
            if (normalized.Contains("japan") || normalized.Contains("tokyo"))
                return Japan;
            if (normalized.Contains("china") || normalized.Contains("aliyun") || normalized.Contains("tsinghua"))
                return ChinaMainland;
            if (normalized.Contains("europe") || normalized.Contains("frankfurt") || normalized.Contains("london"))
                return Europe;
            // "us" and "usa" match only as whole words, so "russia" and "australia" do not land
            // here.
            if (normalized.Contains("america") || Regex.IsMatch(normalized, @"\busa?\b") || normalized.Contains("new york"))
                return NorthAmerica;

            // Keys that match nothing, such as "brazil", fall back to the anycast profile.
            return AutoAnycast;
        }

        /// <summary>
        /// The resolved profile always sits at index 0, followed by its fallbacks in preference
        /// order, with duplicates removed by AddCandidate.
        /// </summary>
        public static List<SpeedTestEndpoint> GetEligibleEndpoints(string profileKey)
        {
            var primary = ResolveEndpoint(profileKey);
            var list = new List<SpeedTestEndpoint> { primary };

            // Every Id except "auto" has its own case, so only the anycast profile reaches
            // default. Its list holds 7 entries, every profile except China Mainland.
            switch (primary.Id)
            {
                case "in":
                    AddCandidate(list, Singapore);
                    AddCandidate(list, AutoAnycast);
                    AddCandidate(list, HongKong);
                    AddCandidate(list, Japan);
                    AddCandidate(list, Europe);
                    AddCandidate(list, NorthAmerica);
                    break;
                case "sg":
                    AddCandidate(list, India);
                    AddCandidate(list, HongKong);
                    AddCandidate(list, Japan);
                    AddCandidate(list, AutoAnycast);
                    AddCandidate(list, Europe);
                    AddCandidate(list, NorthAmerica);
                    break;
                case "hk":
                    AddCandidate(list, Singapore);
                    AddCandidate(list, Japan);
                    AddCandidate(list, ChinaMainland);
                    AddCandidate(list, AutoAnycast);
                    AddCandidate(list, India);
                    AddCandidate(list, Europe);
                    break;
                case "jp":
                    AddCandidate(list, HongKong);
                    AddCandidate(list, Singapore);
                    AddCandidate(list, AutoAnycast);
                    AddCandidate(list, NorthAmerica);
                    AddCandidate(list, Europe);
                    break;
                // The China Mainland list is anycast-light: cn, hk, sg, jp, then auto, for 5
                // entries in all.
                case "cn":
                    AddCandidate(list, HongKong);
                    AddCandidate(list, Singapore);
                    AddCandidate(list, Japan);
                    AddCandidate(list, AutoAnycast);
                    break;
                case "eu":
                    AddCandidate(list, AutoAnycast);
                    AddCandidate(list, NorthAmerica);
                    AddCandidate(list, Singapore);
                    AddCandidate(list, India);
                    break;
                // The shortest list: us, auto, eu, jp.
                case "us":
                    AddCandidate(list, AutoAnycast);
                    AddCandidate(list, Europe);
                    AddCandidate(list, Japan);
                    break;
                default:
                    AddCandidate(list, India);
                    AddCandidate(list, Singapore);
                    AddCandidate(list, HongKong);
                    AddCandidate(list, Japan);
                    AddCandidate(list, Europe);
                    AddCandidate(list, NorthAmerica);
                    break;
            }

            return list;
        }

        /// <summary>
        /// Puts the active endpoint's upload URLs first, then the anycast, Europe, North America
        /// and Japan URLs, skipping blanks and exact duplicates. For India, with none of its own,
        /// that gives 1 + 2 + 2 + 1 = 6 URLs. For Europe, its own 2 come first and its repeats are
        /// skipped later, which again gives 6.
        /// </summary>
        public static List<string> GetEligibleUploadUrls(SpeedTestEndpoint activeEndpoint)
        {
            var urls = new List<string>();

            // Only the caller's endpoint is null-checked; the four fixed sources below are
            // enumerated directly, so their UploadUrls must stay non-null.
            if (activeEndpoint.UploadUrls != null)
            {
                foreach (var u in activeEndpoint.UploadUrls)
                    if (!string.IsNullOrWhiteSpace(u) && !urls.Contains(u)) urls.Add(u);
            }

            // The pool order here decides which gateways are tried after the active endpoint's own
            // URLs.
            foreach (var u in AutoAnycast.UploadUrls)
                if (!string.IsNullOrWhiteSpace(u) && !urls.Contains(u)) urls.Add(u);
            foreach (var u in Europe.UploadUrls)
                if (!string.IsNullOrWhiteSpace(u) && !urls.Contains(u)) urls.Add(u);
            foreach (var u in NorthAmerica.UploadUrls)
                if (!string.IsNullOrWhiteSpace(u) && !urls.Contains(u)) urls.Add(u);
            foreach (var u in Japan.UploadUrls)
                if (!string.IsNullOrWhiteSpace(u) && !urls.Contains(u)) urls.Add(u);

            return urls;
        }

        /// <summary>
        /// Matches by Id rather than by reference and only appends, so the first position of a
        /// profile is kept and the primary stays at index 0.
        /// </summary>
        private static void AddCandidate(List<SpeedTestEndpoint> list, SpeedTestEndpoint ep)
        {
            if (!list.Any(x => x.Id == ep.Id))
                list.Add(ep);
        }
    }
}
