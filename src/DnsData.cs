/*
 * Holds the built-in catalogue of DNS resolvers the program offers, each as an immutable DnsInfo
 * with an id, a display name, primary and secondary IPv4 addresses and two flags. The catalogue is
 * a static list built once and shared by every reader. Only the constructor's optional argument
 * sets isCustom, and no built-in entry passes it.
 */
using System.Collections.Generic;

namespace GamingDnsChanger;

/// <summary>
/// Read-only once constructed, while SavedDns keeps string fields of the same names, P and S, in
/// settable form for JSON storage.
/// </summary>
public sealed class DnsInfo
{
    public string Id { get; }
    public string Name { get; }
    public string P { get; }
    public string S { get; }
    public bool IsGame { get; }
    public bool IsCustom { get; }

    public DnsInfo(string id, string name, string p, string s, bool isGame, bool isCustom = false)
    {
        Id = id; Name = name; P = p; S = s; IsGame = isGame; IsCustom = isCustom;
    }
}

public static class DnsData
{
    /// <summary>
    /// Ids are distinct lowercase keys, and not all of them are letters. Two entries have an empty
    /// secondary address, so code reading S must accept an empty string. Each entry sets isGame
    /// explicitly and leaves isCustom at its default of false.
    /// </summary>
    public static readonly List<DnsInfo> All = new()
    {
        new DnsInfo("electro", "Electro", "78.157.42.100", "78.157.42.101", true),
        new DnsInfo("403", "403 Online", "10.202.10.202", "10.202.10.102", true),
        new DnsInfo("radar", "Radar Game", "10.202.10.10", "10.202.10.11", true),
        new DnsInfo("begzar", "Begzar", "185.55.226.26", "185.55.225.25", true),
        new DnsInfo("shecan", "Shecan", "178.22.122.100", "185.51.200.2", false),
        new DnsInfo("shelter", "Shelter", "94.103.125.157", "94.103.125.158", false),
        new DnsInfo("vanid", "Vanid", "10.139.177.21", "10.139.177.22", false),
        new DnsInfo("zanus", "Zanus", "37.32.5.60", "37.32.5.61", false),
        new DnsInfo("shatel", "Shatel", "85.15.1.14", "85.15.1.15", false),
        new DnsInfo("asiatech", "Asiatech", "194.225.150.10", "194.225.150.20", false),
        new DnsInfo("cloudflare", "Cloudflare", "1.1.1.1", "1.0.0.1", true),
        new DnsInfo("google", "Google Public DNS", "8.8.8.8", "8.8.4.4", true),
        new DnsInfo("opendns", "OpenDNS", "208.67.222.222", "208.67.220.220", true),
        new DnsInfo("quad9", "Quad9", "9.9.9.9", "149.112.112.112", true),
        new DnsInfo("dnswatch", "DNS.Watch", "84.200.69.80", "84.200.70.40", true),
        new DnsInfo("adguard", "AdGuard DNS", "94.140.14.14", "94.140.15.15", true),
        new DnsInfo("controld", "Control D (Free)", "76.76.2.0", "76.76.10.0", true),
        new DnsInfo("surfshark", "Surfshark DNS", "194.169.169.169", "", true),
        new DnsInfo("mullvad", "Mullvad DNS", "194.242.2.2", "194.242.2.3", true),
        new DnsInfo("dns4eu", "DNS4EU (Unfiltered)", "86.54.11.100", "", true),
        new DnsInfo("safedns", "Safe DNS", "195.46.39.39", "195.46.39.40", false),
        new DnsInfo("ntt", "NTT", "129.250.35.250", "129.250.35.251", false),
        new DnsInfo("cleanbrowsing", "CleanBrowsing (Security)", "185.228.168.9", "185.228.169.9", false),
        new DnsInfo("dnssb", "DNS.SB", "185.222.222.222", "185.184.222.222", false),
    };
}
