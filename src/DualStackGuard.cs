using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

/// <summary>
/// Keeps a broken IPv6 route from stalling setup: when a host has IPv6 and IPv4 addresses and a
/// short connect to its IPv6 address fails, connections to that host use IPv4 for the rest of the
/// run.
/// </summary>
internal static class DualStackGuard
{
    private static readonly HashSet<string> ipv4Only = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan ProbeTime = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Throws nothing: a failed look-up or connect is left for the request that follows to report.
    /// </summary>
    internal static async Task PrepareAsync(Uri address)
    {
        try
        {
            if (!IPv4Only(address))
            {
                IPAddress[] found = await Dns.GetHostAddressesAsync(address.DnsSafeHost);
                IPAddress ipv6 = found.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6);
                if (ipv6 == null || !found.Any(a => a.AddressFamily == AddressFamily.InterNetwork)) return;
                using (TcpClient probe = new TcpClient(AddressFamily.InterNetworkV6))
                {
                    Task connect = probe.ConnectAsync(ipv6, address.Port);
                    if (await Task.WhenAny(connect, Task.Delay(ProbeTime)) == connect && connect.Status == TaskStatus.RanToCompletion) return;
                }
                lock (ipv4Only) ipv4Only.Add(address.Host);
            }
            // Set before every request, since an idle service point can be dropped and made anew.
            // HttpClientHandler on .NET Framework connects through this service point; throwing for
            // an IPv6 address makes it go on to the next address.
            ServicePointManager.FindServicePoint(address).BindIPEndPointDelegate = delegate(ServicePoint point, IPEndPoint remote, int retry)
            {
                if (remote.AddressFamily == AddressFamily.InterNetworkV6) throw new SocketException((int)SocketError.AddressFamilyNotSupported);
                return null;
            };
        }
        catch (Exception) { }
    }

    /// <summary>A fixed word for the setup report, which holds no addresses.</summary>
    internal static string Note(Uri address)
    {
        return IPv4Only(address) ? " IPv4Only" : "";
    }

    private static bool IPv4Only(Uri address)
    {
        lock (ipv4Only) return ipv4Only.Contains(address.Host);
    }
}
