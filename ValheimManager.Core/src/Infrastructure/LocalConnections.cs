using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValheimManager.Infrastructure;

/// <summary>Addresses that players on the local network can join.</summary>
public static class LocalConnections
{
    /// <summary>ip:port for each IPv4 address of the network interfaces that are up.</summary>
    public static IEnumerable<string> Addresses(int port) => NetworkInterface.GetAllNetworkInterfaces()
        .Where(x => x.OperationalStatus == OperationalStatus.Up)
        .SelectMany(x => x.GetIPProperties().UnicastAddresses)
        .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
        .Select(x => $"{x.Address}:{port}");
}
