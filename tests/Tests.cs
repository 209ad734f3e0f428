using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GamingDnsChanger.Tests;

public class DnsProbeTests
{
    // A DNS server on a free loopback address that answers each query with what `answer` makes of it.
    private static (UdpClient Server, string Ip) Responder(Func<byte[], byte[]> answer)
    {
        for (int tries = 0; ; tries++)
        {
            string ip = $"127.53.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}";
            try
            {
                var server = new UdpClient(new IPEndPoint(IPAddress.Parse(ip), 53));
                Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var from = new IPEndPoint(IPAddress.Any, 0);
                            var reply = answer(server.Receive(ref from));
                            server.Send(reply, reply.Length, from);
                        }
                    }
                    catch (ObjectDisposedException) { }
                    catch (SocketException) { }
                });
                return (server, ip);
            }
            catch (SocketException) when (tries < 20) { }
        }
    }

    [Fact]
    public void Measure_counts_only_answers_that_carry_the_query_id()
    {
        var (echo, echoIp) = Responder(query => query);
        using (echo) Assert.NotNull(DnsProbe.Measure(echoIp, 3, 800));

        var (other, otherIp) = Responder(query => { query[0] ^= 0xFF; return query; });
        using (other) Assert.Null(DnsProbe.Measure(otherIp, 3, 800));

        Assert.Null(DnsProbe.Measure(otherIp, 1, 300));
    }
}

public class AppStorageTests
{
    private readonly string _config = Directory.CreateTempSubdirectory().FullName;

    public AppStorageTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);

    [Fact]
    public void Saved_custom_dns_and_language_load_back_and_a_broken_file_loads_as_defaults()
    {
        AppStorage.Save(new AppSettings
        {
            Language = "fa",
            CustomDns = { new SavedDns { Id = "custom-1", Name = "Home", P = "192.0.2.1", S = "192.0.2.2" } }
        });
        var loaded = AppStorage.Load();
        Assert.Equal("fa", loaded.Language);
        var dns = Assert.Single(loaded.CustomDns);
        Assert.Equal(("custom-1", "Home", "192.0.2.1", "192.0.2.2"), (dns.Id, dns.Name, dns.P, dns.S));

        File.WriteAllText(Path.Combine(_config, "GamingDnsChanger", "settings.json"), "{ not json");
        loaded = AppStorage.Load();
        Assert.Equal("en", loaded.Language);
        Assert.Empty(loaded.CustomDns);
    }
}

public class TextsTests
{
    [Fact]
    public void Persian_turns_the_window_right_to_left_and_an_unknown_code_falls_back_to_English()
    {
        Texts.SetLanguage("fa");
        Assert.True(Texts.IsRtl);
        Assert.Equal(Texts.Strings["fa"]["apply"], Texts.T("apply"));
        Assert.NotEqual(Texts.Strings["en"]["apply"], Texts.T("apply"));

        Texts.SetLanguage("xx");
        Assert.Equal("en", Texts.Current);
        Assert.False(Texts.IsRtl);
        Assert.Equal("Apply", Texts.T("apply"));
        Assert.Equal("no_such_key", Texts.T("no_such_key"));
    }

    [Fact]
    public void Every_key_the_window_uses_has_a_text_in_both_languages()
    {
        string window = File.ReadAllText(Path.Combine(Paths.Root(), "src", "MainWindow.xaml.cs"));
        var used = Regex.Matches(window, @"T\(([^()]*)\)").SelectMany(m => Regex.Matches(m.Groups[1].Value, "\"([a-z_]+)\""))
            .Select(m => m.Groups[1].Value).ToHashSet();
        Assert.Equal(60, used.Count);
        foreach (var texts in Texts.Strings.Values)
        {
            Assert.Equal(used.Order(), texts.Keys.Order());
            foreach (var text in texts.Values) string.Format(text, "x");
        }
        Assert.Equal(Texts.Names.Keys.Order(), Texts.Strings.Keys.Order());
    }
}

public class DnsDataTests
{
    [Fact]
    public void Every_server_has_its_own_id_and_valid_IPv4_addresses()
    {
        Assert.Equal(DnsData.All.Count, DnsData.All.Select(d => d.Id).Distinct().Count());
        foreach (var ip in DnsData.All.SelectMany(d => new[] { d.P, d.S }).Where(ip => ip.Length > 0))
        {
            Assert.True(IPAddress.TryParse(ip, out var address) && address.AddressFamily == AddressFamily.InterNetwork, ip);
        }
    }
}

public class NetworkHelperTests
{
    private readonly string _state = Path.Combine(Directory.CreateTempSubdirectory().FullName, "netsh-state");

    public NetworkHelperTests()
    {
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        string stubs = Path.Combine(Paths.Root(), "stubs");
        if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        Environment.SetEnvironmentVariable("NETSH_STATE", _state);
    }

    private string[] DnsOf(string adapter) =>
        File.ReadAllLines(_state).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Single(words => words[0] == adapter).Skip(1).ToArray();

    [Fact]
    public void The_active_adapter_is_the_one_with_the_default_route_and_its_DNS_is_read()
    {
        var route = File.ReadLines("/proc/net/route").Skip(1).Select(l => l.Split('\t')).FirstOrDefault(f => f[1] == "00000000");
        var net = NetworkHelper.GetActiveAdapter();
        Assert.Equal(route?[0], net?.AdapterName);
        var servers = File.ReadLines("/etc/resolv.conf").Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(w => w.Length > 1 && w[0] == "nameserver" && !w[1].Contains(':')).Select(w => w[1]);
        Assert.Equal(servers, NetworkHelper.GetCurrentDns(net ?? new NetInfo { InterfaceId = "lo" }));
    }

    [Fact]
    public void SetDns_puts_the_primary_then_the_secondary_on_the_adapter()
    {
        Assert.Equal((true, ""), NetworkHelper.SetDns("lo", "192.0.2.1", "192.0.2.2"));
        Assert.Equal(new[] { "192.0.2.1", "192.0.2.2" }, DnsOf("lo"));

        Assert.Equal((true, ""), NetworkHelper.SetDns("lo", "192.0.2.3", null));
        Assert.Equal(new[] { "192.0.2.3" }, DnsOf("lo"));

        Assert.Equal((false, "There is no adapter named \"nosuch0\"."), NetworkHelper.SetDns("nosuch0", "192.0.2.1", null));
    }

    [Fact]
    public void ResetDns_empties_the_adapter_list_and_FlushDns_returns()
    {
        NetworkHelper.SetDns("lo", "192.0.2.1", "192.0.2.2");
        Assert.Equal((true, ""), NetworkHelper.ResetDns("lo"));
        Assert.Empty(DnsOf("lo"));
        NetworkHelper.FlushDns();
    }
}

internal static class Paths
{
    public static string Root([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, ".."));
}
