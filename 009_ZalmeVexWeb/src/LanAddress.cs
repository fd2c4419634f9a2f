/*
 * Collects this machine's IPv4 addresses from interfaces that are up, skipping loopback and tunnel
 * interfaces and 169.254.x addresses, and puts those on interfaces with a usable gateway first, so
 * Best returns the likeliest LAN address.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZalmeVex.Web;

/// The addresses other things on the LAN reach this machine by
public static class LanAddress
{
    /// Every IPv4 address of a network interface that is up. Addresses with a gateway first
    public static IReadOnlyList<IPAddress> All()
    {
        var found = new List<(IPAddress Address, bool HasGateway)>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            if (nic.OperationalStatus == OperationalStatus.Up
                && nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            {
                var properties = nic.GetIPProperties();
                var gateway = properties.GatewayAddresses
                    .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                found.AddRange(properties.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                                && !IPAddress.IsLoopback(a.Address)
                                && !a.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                    .Select(a => (a.Address, gateway)));
            }

        var addresses = new List<IPAddress>();
        // True sorts before false, and the sort is stable, so interface order holds within each
        // group; Distinct then keeps an address's first, gateway-favoured place.
        addresses.AddRange(found
            .OrderByDescending(f => f.HasGateway)
            .Select(f => f.Address)
            .Distinct());

        // Empty when no interface qualifies, which makes Best return null.
        return [.. addresses];
    }

    /// The best address
    public static IPAddress? Best() => All().FirstOrDefault();
}
