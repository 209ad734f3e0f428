/*
 * Estimates a DNS server's latency by timing hand-built UDP queries for one fixed name on port 53.
 * Measure repeats QueryOnce, which sends a packet built by BuildQuery. Timeouts, exceptions and
 * mismatched replies become null and drop out of the sample set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GamingDnsChanger;

public static class DnsProbe
{
    private const string ProbeDomain = "www.google.com";

    public static long? Measure(string serverIp, int samples = 3, int timeoutMs = 800)
    {
        var readings = new List<double>();
        for (int i = 0; i < samples; i++)
        {
            var q = QueryOnce(serverIp, timeoutMs);
            if (q != null) readings.Add(q.Value);
        }
        if (readings.Count == 0) return null;
        readings.Sort();
        // Takes the middle sorted reading, or the upper of the two middle ones for an even count.
        // Readings 40, 12, 25 sort to 12, 25, 40 and give 25, while 12, 40 gives 40. No samples,
        // or only failures, return null.
        return (long)Math.Round(readings[readings.Count / 2]);
    }

    private static double? QueryOnce(string serverIp, int timeoutMs)
    {
        try
        {
            ushort id = (ushort)Random.Shared.Next(0, 65536);
            var query = BuildQuery(id, ProbeDomain);
            using var udp = new UdpClient();
            udp.Client.ReceiveTimeout = timeoutMs;
            udp.Connect(IPAddress.Parse(serverIp), 53);
            var sw = Stopwatch.StartNew();
            udp.Send(query, query.Length);
            var remote = new IPEndPoint(IPAddress.Any, 0);
            var resp = udp.Receive(ref remote);
            sw.Stop();
            if (resp.Length < 2) return null;
            ushort respId = (ushort)((resp[0] << 8) | resp[1]);
            // A reply whose transaction id differs from the random id that was sent is not
            // counted.
            if (respId != id) return null;
            return sw.Elapsed.TotalMilliseconds;
        }
        catch { return null; }
    }

    private static byte[] BuildQuery(ushort id, string domain)
    {
        using var ms = new MemoryStream();
        void Write16(int value)
        {
            ms.WriteByte((byte)(value >> 8));
            ms.WriteByte((byte)value);
        }
        Write16(id);
        // The value 0x0100 sets only the recursion-desired flag. The next four words declare one
        // question and no answer, authority or additional records.
        Write16(0x0100);
        Write16(1);
        Write16(0);
        Write16(0);
        Write16(0);
        foreach (var label in domain.Split('.'))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            ms.WriteByte((byte)bytes.Length);
            ms.Write(bytes, 0, bytes.Length);
        }
        ms.WriteByte(0);
        Write16(1);
        Write16(1);
        return ms.ToArray();
    }
}
