using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using NorbeVik.Core;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Services;

public class DbNetDevice
{
    public string Mac { get; set; } = "";
    public string Name { get; set; } = "";
    public string Ip { get; set; } = "";
    public string Subnet { get; set; } = "";
    public string Gateway { get; set; } = "";
    public int Port { get; set; } = 5000;
    public string ServerIp { get; set; } = "0.0.0.0";
    /// <summary>
    /// DhcpMode, ServerMode, KeepAlive and ApMode are plain ints with no range enforced here.
    /// </summary>
    public int DhcpMode { get; set; } = 0;
    public int ServerPort { get; set; } = 0;
    public int ServerMode { get; set; } = 0;
    public int KeepAlive { get; set; } = 0;
    public string DnsName { get; set; } = "";
    public int ApMode { get; set; } = 0;
    public string WifiSsid { get; set; } = "";
    public string WifiPw { get; set; } = "";
}
