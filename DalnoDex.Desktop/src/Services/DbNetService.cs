/*
 * Builds, sends and parses the text commands of a device protocol over UDP and serial ports, and
 * lists the network adapters and COM ports a user can pick. Search sends a search command from
 * each chosen IPv4 adapter to two device ports and collects fixed-offset replies through
 * ParseDibdResponse. SendSett, SendReset and SendInfoWrite format commands and hand them to
 * SendUdpText, which sends without waiting for replies. The serial methods wrap the same command
 * texts in a "++SET++![ ... !]" frame and open a new port on each call. All text goes through one
 * shared EUC-KR encoding, and the UDP destination comes from the static Settings through Target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// DIBD 프로토콜 서비스
/// UDP 5108(유선), 5107(무선), 5109(바인드)
/// </summary>
public class DbNetService
{
#region Constants
/// <summary>
/// Every encode and decode in this class uses this encoding, so field widths counted in bytes treat
/// each Hangul character as two bytes.
/// </summary>
private static readonly Encoding EucKr;

/// <summary>
/// Registers the code-page provider before asking for euc-kr, because on .NET Core and later
/// GetEncoding throws for that name without it. An exception here would make the whole type
/// unusable.
/// </summary>
static DbNetService()
{
    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    EucKr = Encoding.GetEncoding("euc-kr");
}

/// <summary>
/// Each UDP command is sent twice, first to the Ethernet port and then to the Wi-Fi port.
/// </summary>
private const int UDP_PORT_ETHERNET = 5108;
private const int UDP_PORT_WIFI = 5107;
/// <summary>
/// Search and SendInfoReadAndReceive try to bind this local port first. If Bind throws, they fall
/// back to a port the OS chooses.
/// </summary>
private const int UDP_BIND_PORT = 5109;
private const string SEARCH_CMD = "SEARCHING DIBD  B\r\n";
private const int RECV_BUFFER = 1024;
/// <summary>
/// Used as the no-reply deadline in Search and as the fixed read window in SearchSerial and
/// SendInfoReadSerial.
/// </summary>
private const double RECV_TIMEOUT_SEC = 3;

/// <summary>설정 "dbnetTarget"을 읽는 곳 (AppServices.Wire가 넣는다). 값이 없거나 IP가 아니면 255.255.255.255로 보낸다.</summary>
public static SettingService? Settings { get; set; }
internal static IPAddress Target => IPAddress.TryParse(Settings?.GetProperty("dbnetTarget"), out var ip) ? ip : IPAddress.Broadcast;
#endregion

#region Serial Port
/// <summary>사용 가능한 시리얼 포트 목록</summary>
public static List<string> GetSerialPorts()
{
    // Any failure, including one from GetPortNames, gives an empty list instead of an exception.
    try
    {
        // 들어오는 BT SPP(DEVICE\...) 포트는 프로그램 포트에서 제외 (CheckForErrandSerial)
        var incoming = GetIncomingBtPortNamesSafe();
        return System.IO.Ports.SerialPort.GetPortNames()
            .Where(p => !incoming.Contains(p))
            .OrderBy(p => { int n; return int.TryParse(p.Replace("COM", ""), out n) ? n : 999; })
            .ToList();
    }
    catch
    {
        return new List<string>();
    }
}

/// <summary>들어오는 BT SPP 포트 이름 집합 (실패 시 빈 집합)</summary>
private static HashSet<string> GetIncomingBtPortNamesSafe()
{
    try
    {
        // Resolved from the app's service container on each call. If resolving or querying fails,
        // the empty set excludes no port. The comparison ignores case, so "com5" and "COM5" match.
        return App.Services.GetRequiredService<BleBthPortResolver>()
            .GetIncomingBtPorts().ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
    catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
}

/// <summary>네트워크 인터넷 선택 목록 (프로그램 포트 드롭다운용)</summary>
public static List<(string value, string display)> GetNetworkSelections()
{
    // The "UDP:" or "SERIAL:" prefix tells the transport. The part after the colon has the form
    // the bindIp and portName parameters in this class take.
    var items = new List<(string, string)>();

    // UDP - 전체 (All)
    items.Add(("UDP:0.0.0.0", "UDP - 전체 (All)"));

    // UDP - 개별 NIC
    foreach (var (ip, name) in GetNetworkInterfaces())
    {
        items.Add(($"UDP:{ip}", $"UDP - {name} ({ip})"));
    }

    // Serial 포트
    foreach (var port in GetSerialPorts())
    {
        items.Add(($"SERIAL:{port}", $"Serial - {port}"));
    }

    return items;
}

/// <summary>네트워크 인터페이스 목록 (가상/관리형 제외)</summary>
public static List<(string ip, string name)> GetNetworkInterfaces()
{
    // Adds one entry per IPv4 unicast address of each adapter that is up and not loopback, so an
    // adapter with two addresses gives two entries under the same name.
    var result = new List<(string, string)>();
    try
    {
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;

            // 가상/관리형 어댑터 제외
            var desc = ni.Description.ToLower();
            var niname = ni.Name.ToLower();
            // Matches lower-cased substrings of the description, and also of the name for
            // tailscale. Any adapter whose description contains one of these words is dropped.
            if (desc.Contains("virtual") || desc.Contains("vmware") || desc.Contains("vbox")
                || desc.Contains("tailscale") || niname.Contains("tailscale") || desc.Contains("hyper-v")
                || desc.Contains("docker"))
                continue;

            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 is kept, because every socket in this class is created with
                // AddressFamily.InterNetwork.
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var ip = addr.Address.ToString();
                if (ip.StartsWith("127.")) continue;

                result.Add((ip, ni.Name));
            }
        }
    }
    catch { }

    if (result.Count == 0)
        result.Add(("0.0.0.0", "기본"));

    return result;
}
#endregion

#region UDP Search
/// <summary>
/// DIBD 장치 검색 (ifs_onDIBD_FS01_Search 재현)
/// bindIp: "0.0.0.0"이면 전체 NIC, 특정 IP면 해당 NIC만
/// </summary>
public static List<DbNetDevice> Search(
    string bindIp = "0.0.0.0",
    Action<string>? onLog = null,
    Action<DbNetDevice>? onDevice = null)
{
    // Devices are returned in arrival order. A MAC already in seenMacs is ignored, so a device
    // that answers on both ports or through two adapters appears once.
    var devices = new List<DbNetDevice>();
    var seenMacs = new HashSet<string>();
    // Encoded once; the same bytes go out on every adapter and to both ports.
    byte[] cmdBytes = EucKr.GetBytes(SEARCH_CMD);

    onLog?.Invoke($"TX: {SEARCH_CMD.TrimEnd()} ({cmdBytes.Length}바이트)");
    onLog?.Invoke($"TX HEX: {BitConverter.ToString(cmdBytes).Replace("-", " ")}");

    // 전송할 NIC IP 목록
    var adapterIps = new List<string>();
    if (bindIp == "0.0.0.0")
    {
        foreach (var (ip, name) in GetNetworkInterfaces())
        {
            adapterIps.Add(ip);
            onLog?.Invoke($"어댑터: {name} ({ip})");
        }
    }
    else
    {
        adapterIps.Add(bindIp);
        onLog?.Invoke($"어댑터: {bindIp}");
    }

    var sockets = new List<Socket>();
    try
    {
        foreach (var ip in adapterIps)
        {
            Socket? sock = null;
            try
            {
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                // ReuseAddress is set before Bind so several adapter sockets can try the same
                // port. If Bind still throws, an OS-chosen port on the same address is used.
                try
                {
                    sock.Bind(new IPEndPoint(IPAddress.Parse(ip), UDP_BIND_PORT));
                }
                catch
                {
                    sock.Bind(new IPEndPoint(IPAddress.Parse(ip), 0));
                }

                // Sends to the Ethernet port, waits 50 ms, then sends to the Wi-Fi port. A socket
                // joins the sockets list only if both sends succeed; otherwise it is disposed and
                // the next adapter is tried.
                sock.SendTo(cmdBytes, new IPEndPoint(Target, UDP_PORT_ETHERNET));
                System.Threading.Thread.Sleep(50);
                sock.SendTo(cmdBytes, new IPEndPoint(Target, UDP_PORT_WIFI));
                onLog?.Invoke($"TX: {ip} → {Target}:{UDP_PORT_ETHERNET}+{UDP_PORT_WIFI}");
                sockets.Add(sock);
            }
            catch (Exception ex)
            {
                sock?.Dispose();
                onLog?.Invoke($"어댑터 {ip} 실패: {ex.Message}");
            }
        }

        // The deadline starts after all sends, so slow adapters don't shorten the listening
        // window.
        DateTime deadline = DateTime.Now.AddSeconds(RECV_TIMEOUT_SEC);
        DateTime lastResponse = DateTime.Now;
        byte[] recvBuf = new byte[RECV_BUFFER];
        // With a 200 ms timeout, one silent socket holds up a pass for at most 200 ms. For
        // example, a quiet pass over three sockets takes about 600 ms.
        foreach (var sock in sockets)
            sock.ReceiveTimeout = 200;

        // Stops 3 s after sending if no valid device has arrived, or 1.5 s after the last new
        // device once at least one has. Each new device extends the wait, so a steady stream of
        // devices keeps the search running past 3 s. With no open sockets, the loop runs until the
        // deadline.
        while (true)
        {
            if (devices.Count == 0 && DateTime.Now >= deadline) break;
            if (devices.Count > 0 && (DateTime.Now - lastResponse).TotalMilliseconds >= 1500) break;

            foreach (var sock in sockets)
            {
                try
                {
                    EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                    // A receive timeout raises SocketException, which the catch below treats as no
                    // data from this socket in this pass.
                    int bytesRead = sock.ReceiveFrom(recvBuf, ref ep);
                    // A datagram shorter than 142 bytes can't hold the fields ParseDibdResponse
                    // always reads, so it is dropped without logging. The parser then checks the
                    // decoded character length again.
                    if (bytesRead < 142) continue; // 최소 142바이트 이상

                    string text = EucKr.GetString(recvBuf, 0, bytesRead);
                    DbNetDevice? dev = ParseDibdResponse(text);

                    // Unparsable replies and repeated MACs don't refresh lastResponse, so only new
                    // devices extend the wait. onDevice runs on the calling thread as each device
                    // is found.
                    if (dev != null && !string.IsNullOrEmpty(dev.Mac) && seenMacs.Add(dev.Mac))
                    {
                        devices.Add(dev);
                        lastResponse = DateTime.Now;
                        onDevice?.Invoke(dev);
                        onLog?.Invoke($"RX: {dev.Mac} ({dev.Ip}:{dev.Port} {dev.Name})");
                        onLog?.Invoke($"RX HEX: {BitConverter.ToString(recvBuf, 0, bytesRead).Replace("-", " ")}");
                        onLog?.Invoke(text.TrimEnd('\r', '\n'));
                    }
                }
                catch (SocketException) { }
            }
        }
    }
    finally
    {
        // The finally covers both the send and receive phases, so the sockets are disposed even if
        // a callback throws.
        foreach (var sock in sockets)
            sock.Dispose();
    }

    onLog?.Invoke($"검색 완료: {devices.Count}개 발견");
    return devices;
}
#endregion

#region Parse & Convert
/// <summary>
/// DIBD 응답 텍스트 파싱 (ifs_onDIBD_FS01_Search 역방향)
/// 소스의 Format 오프셋 기준 substring
/// </summary>
public static DbNetDevice? ParseDibdResponse(string text)
{
    // Reads fixed character offsets, with each field followed by a two-character gap: MAC at 6 (17
    // characters), IP at 25, subnet at 42 and gateway at 59 (15 each), port at 76 (5), DHCP mode
    // at 83 (2), server IP at 87, server port at 104, server mode at 111, name at 115 (20) and
    // keep-alive at 137 (3).
    if (text.Length < 142 || !text.StartsWith("DIBD"))
        return null;

    // Mode fields arrive as two digits with a leading 3, and % 30 removes it: "31" gives 1 and
    // "30" gives 0. An unparsable mode defaults to 30, which also gives 0. Port falls back to
    // 5000, and server port and keep-alive fall back to 0.
    var dev = new DbNetDevice
    {
        Mac = text.Substring(6, 17).Trim(),
        Ip = NormalizeIp(text.Substring(25, 15)),
        Subnet = NormalizeIp(text.Substring(42, 15)),
        Gateway = NormalizeIp(text.Substring(59, 15)),
        Port = SafeInt(text.Substring(76, 5), 5000),
        DhcpMode = SafeInt(text.Substring(83, 2), 30) % 30,
        ServerIp = NormalizeIp(text.Substring(87, 15)),
        ServerPort = SafeInt(text.Substring(104, 5), 0),
        ServerMode = SafeInt(text.Substring(111, 2), 30) % 30,
        Name = text.Substring(115, 20).Trim(),
        KeepAlive = SafeInt(text.Substring(137, 3), 0),
    };

    // 소스 원본 Format: DIBD(0:4) + MAC(6:17) + IP(25:15) + Subnet(42:15) + GW(59:15) + Port(76:5)
    if (text.Length >= 172)
        dev.DnsName = text.Substring(142, 30).Trim();
    // Like the DNS name above, each optional field is read only when the reply reaches that
    // field's end (194, 216, 220). A 142-character reply leaves all four at their DbNetDevice
    // defaults.
    if (text.Length >= 194)
        dev.WifiSsid = text.Substring(174, 20).Trim();
    if (text.Length >= 216)
        dev.WifiPw = text.Substring(196, 20).Trim();
    if (text.Length >= 220)
        dev.ApMode = SafeInt(text.Substring(218, 2), 30) % 30;

    return dev;

    // 로컬 헬퍼
    string NormalizeIp(string padded)
    {
        try { return string.Join(".", padded.Split('.').Select(p => int.Parse(p.Trim()).ToString())); }
        catch { return padded.Trim(); }
    }
    // Trims before parsing, so " 5000" and "05000" both give 5000.
    int SafeInt(string s, int def) => int.TryParse(s.Trim(), out var v) ? v : def;
}
#endregion

#region SETT (설정 변경) — ifs_onDIBD_OP1_Setting 그대로 재현
/// <summary>
/// 장치 설정 변경 (DIBD SETT)
/// 소스: 233바이트 TCP 구조를 UDP SendTo로 전송
/// 전체 235바이트, EUC-KR 인코딩
/// </summary>
public static bool SendSett(DbNetDevice dev, string bindIp = "0.0.0.0", Action<string>? onLog = null)
{
    // Builds a fixed-width record in which each field is padded to its width and followed by two
    // spaces. IPs go through PadIp, numbers are zero-filled and text is sized in EUC-KR bytes by
    // SizedString. With a 17-character MAC, the fields sit at the offsets ParseDibdResponse reads,
    // and AP mode ends at byte 220, before the CRLF.
    string cmd = "SETT  ";
    cmd += dev.Mac + "  ";
    cmd += PadIp(dev.Ip) + "  ";
    cmd += PadIp(dev.Subnet) + "  ";
    cmd += PadIp(dev.Gateway) + "  ";
    cmd += dev.Port.ToString("D5") + "  ";
    // Modes are written with the leading 3 that the parsers remove, so a DhcpMode of 1 becomes
    // "31". A mode must be a single digit to keep this field two characters wide.
    cmd += $"3{dev.DhcpMode}" + "  ";
    cmd += PadIp(dev.ServerIp) + "  ";
    cmd += dev.ServerPort.ToString("D5") + "  ";
    cmd += $"3{dev.ServerMode}" + "  ";
    cmd += SizedString(dev.Name, 20) + "  ";
    cmd += dev.KeepAlive.ToString("D3") + "  ";
    cmd += SizedString(dev.DnsName, 30) + "  ";
    cmd += SizedString(dev.WifiSsid, 20) + "  ";
    cmd += SizedString(dev.WifiPw, 20) + "  ";
    cmd += $"3{dev.ApMode}";
    cmd += "\r\n";

    // cmd.Length counts characters, so with Hangul in the name or Wi-Fi fields the logged number
    // is smaller than the encoded byte count.
    onLog?.Invoke($"TX SETT: {cmd.Length}바이트, MAC={dev.Mac}, IP={dev.Ip}");
    string hexStr = BitConverter.ToString(EucKr.GetBytes(cmd)).Replace("-", " ");
    onLog?.Invoke($"TX HEX: {hexStr}");
    onLog?.Invoke(cmd.TrimEnd('\r', '\n'));

    // No reply is read. true only means that at least one adapter sent the command.
    return SendUdpText(cmd, bindIp, onLog);
}

/// <summary>IP를 3자리 패딩 "B.B.B.B" → CCC.CCC.CCC.CCC</summary>
public static string PadIp(string ip)
{
    return string.Join(".", ip.Split('.').Select(p => p.Trim().PadLeft(3, '0').Substring(0, 3)));
}

/// <summary>문자열을 바이트 길이에 맞춰 공백 패딩/트림 (Sized 함수 재현)</summary>
public static string SizedString(string data, int length)
{
    // Counts EUC-KR bytes, not characters, and stops before any character that would go past
    // length. For length 3, "A가나" gives "A가" (1 + 2 bytes) with no padding; for length 20, "AB"
    // gives "AB" plus 18 spaces. A two-byte character that would cross the limit is left out and
    // spaces fill the gap, so the encoded result is length bytes.
    string result = "";
    int currentBytes = 0;

    foreach (char ch in data)
    {
        byte[] charBytes = EucKr.GetBytes(ch.ToString());
        if (currentBytes + charBytes.Length > length) break;
        result += ch;
        currentBytes += charBytes.Length;
    }

    // 공백 패딩
    result += new string(' ', length - currentBytes);
    return result;
}
#endregion

#region RESET
/// <summary>
/// 장치 리셋 (DIBD RESET)
/// 소스: "RESET  " + MAC
/// </summary>
public static bool SendReset(string mac, string bindIp = "0.0.0.0", Action<string>? onLog = null)
{
    // Uses the same two-space separator as the other commands. No reply is read.
    string cmd = $"RESET  {mac}\r\n";
    onLog?.Invoke($"TX RESET: {mac}");
    return SendUdpText(cmd, bindIp, onLog);
}
#endregion

#region INFO_R (FW 정보 읽기) — ifs_onDIBD_OP1_InfoLIN_Read 재현
/// <summary>
/// 장치 FW 정보 읽기 (DIBD INFO_R)
/// UDP 소켓으로 직접 전송/수신
/// </summary>
public static Db300Info? SendInfoReadAndReceive(string mac, string bindIp = "0.0.0.0", Action<string>? onLog = null)
{
    try
    {
        using (var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            try
            {
                sock.Bind(new IPEndPoint(IPAddress.Parse(bindIp), UDP_BIND_PORT));
            }
            catch
            {
                sock.Bind(new IPEndPoint(IPAddress.Parse(bindIp), 0));
            }

            byte[] cmdBytes = EucKr.GetBytes($"INFO_R  {mac}\r\n");
            onLog?.Invoke($"TX INFO_R: {mac}");

            sock.SendTo(cmdBytes, new IPEndPoint(Target, UDP_PORT_ETHERNET));
            System.Threading.Thread.Sleep(100);
            sock.SendTo(cmdBytes, new IPEndPoint(Target, UDP_PORT_WIFI));

            // Set after sending. A timed-out ReceiveFrom throws SocketException, which the inner
            // catch logs as a timeout and turns into null. Other failures, such as an unparsable
            // bindIp, reach the outer catch and also give null.
            sock.ReceiveTimeout = 3000;
            byte[] recvBuf = new byte[RECV_BUFFER];
            try
            {
                EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                int bytesRead = sock.ReceiveFrom(recvBuf, ref ep);

                string text = EucKr.GetString(recvBuf, 0, bytesRead);
                onLog?.Invoke($"RX INFO_R: {bytesRead}바이트");
                onLog?.Invoke($"RX HEX: {BitConverter.ToString(recvBuf, 0, bytesRead).Replace("-", " ")}");
                onLog?.Invoke(text.TrimEnd('\r', '\n'));

                // ParseInfoRResponse never returns null, so any received datagram yields a
                // Db300Info, even one with none of the expected lines.
                return ParseInfoRResponse(text);
            }
            catch (SocketException)
            {
                onLog?.Invoke("RX INFO_R: 타임아웃");
                return null;
            }
        }
    }
    catch (Exception ex)
    {
        onLog?.Invoke($"INFO_R 실패: {ex.Message}");
        return null;
    }
}

/// <summary>
/// INFO_R 응답 파싱 (ifs_onDIBD_OP1_InfoLIN_Read Format 기준)
/// 필드 순서: Mac → debugState/connectPort/baudRateIdx → 인터페이스 타입 + 버전
/// </summary>
public static Db300Info? ParseInfoRResponse(string text)
{
    var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
    var info = new Db300Info();
    int fieldIdx = 0;

    foreach (string line in lines)
    {
        string trimmed = line.Trim();
        // 소스 onTCPrecv: 명령 문자열 "INFO_R"이 나오면 큐 초기화
        if (trimmed == "INFO_R") { fieldIdx = 0; continue; }

        fieldIdx++;

        switch (fieldIdx)
        {
            case 1: info.Mac = trimmed; break;
            case 2: // debugState + connectPort + baudRateIdx (3 chars)
                if (trimmed.Length >= 3)
                {
                    // Subtracting '0' turns a digit character into its value, so "105" gives
                    // DebugState 1, ConnectPort 0 and BaudRateIdx 5. A non-digit character gives a
                    // value outside 0-9 instead of an error.
                    info.DebugState = trimmed[0] - '0';
                    info.ConnectPort = trimmed[1] - '0';
                    info.BaudRateIdx = trimmed[2] - '0';
                }
                break;
            case 3:
                // 예: "B      V26.01.22F" → 인터페이스 타입 + 버전
                int vIdx = trimmed.IndexOf('V');
                if (vIdx >= 0)
                {
                    string ifPart = trimmed.Substring(0, vIdx).Trim();
                    string ver = trimmed.Substring(vIdx).Trim();
                    info.HasEthernet = ifPart.Contains('E');
                    info.HasWifi = ifPart.Contains('W');
                    info.HasBluetooth = ifPart.Contains('B');
                    string ifTypes = "";
                    if (info.HasEthernet) ifTypes = "Ethernet";
                    if (info.HasWifi) ifTypes = "WiFi";
                    if (info.HasBluetooth) ifTypes += (ifTypes.Length > 0 ? " & " : "") + "Bluetooth";
                    info.VersionString = ifTypes + " " + ver;
                }
                break;
            // 나머지 필드는 사용하지 않음
            default: break;
        }
    }

    // Returned even when no line matched, with empty strings, zeros and false flags.
    return info;
}

/// <summary>INFO_R 명령 전송 (하위 호환)</summary>
public static bool SendInfoRead(string mac, string bindIp = "0.0.0.0", Action<string>? onLog = null)
{
    // Sends the same INFO_R text as SendInfoReadAndReceive, but through SendUdpText, which reads
    // no reply.
    string cmd = $"INFO_R  {mac}\r\n";
    onLog?.Invoke($"TX INFO_R: {mac}");
    return SendUdpText(cmd, bindIp, onLog);
}
#endregion

#region INFO_W (펌웨어 정보 쓰기)
/// <summary>
/// DIBD INFO_W 명령 (펌웨어 INFO 필드 갱신)
/// 포맷:
///   "INFO_W" + sp(2) + MAC + sp(2) + debug + port + baud + ASCII 2자 + HEX 2개 + timeout(3) + 공백(6) + CRLF
/// </summary>
public static bool SendInfoWrite(string mac, int debug, int port, int baud,
    string ascFirst = "!", string ascSecond = "]", string hexFirst = "10", string hexSecond = "03",
    int timeoutMs = 10, string bindIp = "0.0.0.0", Action<string>? onLog = null)
{
    // Fields after the MAC are packed without separators. With debug 1, port 0, baud 5 and the
    // defaults, the tail reads "105!]1003010", then six spaces and CRLF. timeoutMs is zero-filled
    // to three digits, so 10 becomes "010". The defaults give one character for each ASCII
    // argument and two for each hex argument.
    string cmd = $"INFO_W  {mac}  {debug}{port}{baud}{ascFirst}{ascSecond}{hexFirst}{hexSecond}{timeoutMs:D3}      \r\n";

    onLog?.Invoke($"TX INFO_W: {mac} (debug={debug} port={port} baud={baud})");
    onLog?.Invoke($"TX HEX: {BitConverter.ToString(EucKr.GetBytes(cmd)).Replace("-", " ")}");

    return SendUdpText(cmd, bindIp, onLog);
}
#endregion

#region Serial Communication
/// <summary>Serial로 전체 검색 (COM 포트)</summary>
public static List<DbNetDevice> SearchSerial(string portName, int baudRate = 115200, Action<string>? onLog = null)
{
    // Opens the port for this call only, at 8N1, and the using declaration closes it on return.
    // The search text is sent wrapped in "++SET++![" and "!]".
    var devices = new List<DbNetDevice>();

    try
    {
        using var serial = new System.IO.Ports.SerialPort(portName, baudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
        serial.ReadTimeout = 3000;
        serial.WriteTimeout = 1000;
        serial.Open();

        byte[] sendData = EucKr.GetBytes("++SET++" + "![" + "SEARCHING DIBD  B\r\n" + "!]");
        onLog?.Invoke($"TX Serial ({portName}@{baudRate}): ++SET++![SEARCHING DIBD  B\\r\\n!] ({sendData.Length}바이트)");
        serial.Write(sendData, 0, sendData.Length);

        // 응답 수집 (3초)
        System.Threading.Thread.Sleep(500);
        var buf = new byte[RECV_BUFFER];
        int totalRead = 0;
        var deadline = DateTime.Now.AddSeconds(RECV_TIMEOUT_SEC);

        // After a 500 ms pause, collects whatever arrives until 3 s pass or the 1024-byte buffer
        // fills. The loop doesn't stop when replies end, so a search takes about 3.5 s unless the
        // buffer fills first.
        while (DateTime.Now < deadline && totalRead < buf.Length)
        {
            try
            {
                if (serial.BytesToRead > 0)
                {
                    int read = serial.Read(buf, totalRead, Math.Min(serial.BytesToRead, buf.Length - totalRead));
                    totalRead += read;
                }
                else { System.Threading.Thread.Sleep(50); }
            }
            catch (TimeoutException) { break; }
        }

        if (totalRead > 0)
        {
            // Before the text is split into lines, everything from the first "TX" onward is
            // removed.
            string responseText = EucKr.GetString(buf, 0, totalRead);
            onLog?.Invoke($"RX Serial: {totalRead}바이트");

            // "TX"가 섞이면 그 이전까지만 (소스: ReadString.Text("TX"))
            if (responseText.Contains("TX"))
                responseText = responseText.Substring(0, responseText.IndexOf("TX"));

            // 소스: "DIBD" 마커로 분리하여 필드별 큐에 순차 저장
            // DIBD\r\nMAC\r\nIP\r\nSubnet\r\nGW\r\nPort\r\n...(name, keepalive 등)
            var lines = responseText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var seenMacs = new HashSet<string>();
            DbNetDevice? current = null;
            int fieldIndex = 0;

            foreach (var line in lines)
            {
                string trimmed = line.Trim();
                // Each bare "DIBD" line starts a new device and resets the field count. The
                // previous device is kept only if it has a MAC that hasn't been seen yet. Lines
                // before the first DIBD are ignored.
                if (trimmed == "DIBD")
                {
                    // 이전 장치 저장
                    if (current != null && !string.IsNullOrEmpty(current.Mac) && seenMacs.Add(current.Mac))
                        devices.Add(current);
                    current = new DbNetDevice();
                    fieldIndex = 0;
                    continue;
                }

                if (current == null) continue;
                fieldIndex++;

                // 필드 순서: MAC/IP/Subnet/GW/Port/(DHCP)/SvrIP/SvrPort/(SvrMode)/Name/KeepAlive/-/SSID/PW/(AP)
                switch (fieldIndex)
                {
                    case 1: current.Mac = trimmed; break;
                    case 2: current.Ip = NormalizeIp(trimmed); break;
                    case 3: current.Subnet = NormalizeIp(trimmed); break;
                    case 4: current.Gateway = NormalizeIp(trimmed); break;
                    // Port defaults to 5000, and server port and keep-alive default to 0, when
                    // their text doesn't parse.
                    case 5: current.Port = int.TryParse(trimmed, out var p) ? p : 5000; break;
                    // Here each mode is its own line. Exactly "30" means 0 and anything else,
                    // including an empty line, means 1, unlike the % 30 rule in the UDP parser.
                    // ApMode only needs to contain "30". Field 12 is not stored, and DnsName keeps
                    // its default.
                    case 6: current.DhcpMode = trimmed == "30" ? 0 : 1; break;
                    case 7: current.ServerIp = NormalizeIp(trimmed); break;
                    case 8: current.ServerPort = int.TryParse(trimmed, out var sp) ? sp : 0; break;
                    case 9: current.ServerMode = trimmed == "30" ? 0 : 1; break;
                    case 10: current.Name = trimmed; break;
                    case 11: current.KeepAlive = int.TryParse(trimmed, out var ka) ? ka : 0; break;
                    // fieldIndex 12 → 건너뜀
                    case 13: current.WifiSsid = trimmed; break;
                    case 14: current.WifiPw = trimmed; break;
                    case 15: current.ApMode = trimmed.Contains("30") ? 0 : 1; break;
                }
            }
            // 마지막 장치 저장
            if (current != null && !string.IsNullOrEmpty(current.Mac) && seenMacs.Add(current.Mac))
                devices.Add(current);
        }

        onLog?.Invoke($"Serial 검색 완료: {devices.Count}개 발견");
    }
    catch (Exception ex)
    {
        // Errors are logged instead of thrown, so callers always get a list, which may be empty.
        onLog?.Invoke($"Serial 검색 실패: {ex.Message}");
    }

    return devices;
}

/// <summary>Serial 원본 바이트 전송 (간판 데이터 등 비-텍스트)</summary>
public static bool SendSerialBytes(byte[] data, string portName, int baudRate, Action<string>? onLog = null)
{
    try
    {
        // Opens, writes and closes the port on every call. No reply is read.
        using var serial = new System.IO.Ports.SerialPort(portName, baudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
        serial.WriteTimeout = 1000;
        serial.Open();
        serial.Write(data, 0, data.Length);
        onLog?.Invoke($"TX Serial ({portName}): {data.Length}바이트");
        return true;
    }
    catch (Exception ex)
    {
        onLog?.Invoke($"Serial 전송 실패: {ex.Message}");
        return false;
    }
}

/// <summary>SETT via Serial (++SET++![ ... !] 래핑)</summary>
public static bool SendSettSerial(DbNetDevice dev, string portName, int baudRate, Action<string>? onLog = null)
{
    // 233바이트 배열 — 공백 초기화 후 필드만 채움 (소스: Dim str=Space(233), Mid.Replace)
    byte[] buf = new byte[233];
    // Starts as 233 spaces, so Skip leaves two spaces between fields without writing them.
    Array.Fill(buf, (byte)' ');

    int pos = 0;
    // Put copies no further than the end of the buffer but always advances pos by the full byte
    // count, so an oversized field cannot write outside the array.
    void Put(string s) { byte[] b = EucKr.GetBytes(s); Array.Copy(b, 0, buf, pos, Math.Min(b.Length, buf.Length - pos)); pos += b.Length; }
    void Skip(int n) { pos += n; }

    // 소스 Format: "++SET++" + "![" + "SETT" + "  " + MAC + "  " + IP + ...
    Put("++SET++![SETT");
    // After the 13-byte prefix "++SET++![SETT", each field sits 9 bytes later than in the UDP
    // SendSett record. With a 17-byte MAC, AP mode ends just before byte 229.
    Skip(2); Put(dev.Mac);
    Skip(2); Put(PadIp(dev.Ip));
    Skip(2); Put(PadIp(dev.Subnet));
    Skip(2); Put(PadIp(dev.Gateway));
    Skip(2); Put(dev.Port.ToString("D5"));
    Skip(2); Put($"3{dev.DhcpMode}");
    Skip(2); Put(PadIp(dev.ServerIp));
    Skip(2); Put(dev.ServerPort.ToString("D5"));
    Skip(2); Put($"3{dev.ServerMode}");
    Skip(2); Put(SizedString(dev.Name, 20));
    Skip(2); Put(dev.KeepAlive.ToString("D3"));
    Skip(2); Put(SizedString(dev.DnsName, 30));
    Skip(2); Put(SizedString(dev.WifiSsid, 20));
    Skip(2); Put(SizedString(dev.WifiPw, 20));
    Skip(2); Put($"3{dev.ApMode}");

    // 소스: Format.Mid(229,4, _& vbCr& vbLf& "!]") → pos 229~232
    buf[229] = 0x0D; // \r
    // These four bytes are written after the fields, so CRLF and the closing "!]" always occupy
    // bytes 229-232, even if a field reached into that range.
    buf[230] = 0x0A; // \n
    buf[231] = (byte)'!';
    buf[232] = (byte)']';

    onLog?.Invoke($"TX Serial SETT: {portName}@{baudRate}, 233바이트");
    return SendSerialBytes(buf, portName, baudRate, onLog);
}

/// <summary>RESET via Serial (++SET++![ ... !] 래핑)</summary>
public static bool SendResetSerial(string mac, string portName, int baudRate, Action<string>? onLog = null)
{
    // The same RESET text as SendReset inside the serial frame, with its CRLF placed before "!]".
    byte[] sendData = EucKr.GetBytes("++SET++" + "![" + $"RESET  {mac}\r\n" + "!]");
    onLog?.Invoke($"TX Serial RESET: {mac}");
    return SendSerialBytes(sendData, portName, baudRate, onLog);
}

/// <summary>INFO_R via Serial</summary>
public static Db300Info? SendInfoReadSerial(string mac, string portName, int baudRate, Action<string>? onLog = null)
{
    try
    {
        using var serial = new System.IO.Ports.SerialPort(portName, baudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
        serial.ReadTimeout = 3000;
        serial.WriteTimeout = 1000;
        serial.Open();

        byte[] sendData = EucKr.GetBytes("++SET++" + "![" + $"INFO_R  {mac}\r\n" + "!]");
        onLog?.Invoke($"TX Serial INFO_R: {mac}");
        serial.Write(sendData, 0, sendData.Length);

        // Waits 500 ms, then reads for a fixed 3 s or until 256 bytes arrive. The "TX" cut used by
        // SearchSerial is not applied here, and any bytes received at all go to
        // ParseInfoRResponse.
        System.Threading.Thread.Sleep(500);
        var buf = new byte[256];
        int total = 0;
        var dl = DateTime.Now.AddSeconds(RECV_TIMEOUT_SEC);
        while (DateTime.Now < dl && total < buf.Length)
        {
            if (serial.BytesToRead > 0)
                total += serial.Read(buf, total, Math.Min(serial.BytesToRead, buf.Length - total));
            else System.Threading.Thread.Sleep(50);
        }

        if (total > 0)
        {
            string text = EucKr.GetString(buf, 0, total);
            onLog?.Invoke($"RX Serial INFO_R: {total}바이트");
            return ParseInfoRResponse(text);
        }
        // null only when nothing arrived; failures in opening, writing or reading are logged by
        // the catch and also give null.
        return null;
    }
    catch (Exception ex)
    {
        onLog?.Invoke($"Serial INFO_R 실패: {ex.Message}");
        return null;
    }
}

/// <summary>INFO_W via Serial (++SET++![ ... !] 래핑)</summary>
public static bool SendInfoWriteSerial(string mac, int debug, int port, int baud,
    string ascFirst, string ascSecond, string hexFirst, string hexSecond,
    int timeoutMs, string portName, int baudRate, Action<string>? onLog = null)
{
    // Builds the same text as SendInfoWrite, but every argument is required here.
    string cmd = $"INFO_W  {mac}  {debug}{port}{baud}{ascFirst}{ascSecond}{hexFirst}{hexSecond}{timeoutMs:D3}      \r\n";
    byte[] sendData = EucKr.GetBytes("++SET++" + "![" + cmd + "!]");
    onLog?.Invoke($"TX Serial INFO_W: {mac}");
    return SendSerialBytes(sendData, portName, baudRate, onLog);
}
#endregion

#region UDP Send Helper
private static string NormalizeIp(string padded)
{
    try { return string.Join(".", padded.Trim().Split('.').Select(p => int.Parse(p).ToString())); }
    catch { return padded.Trim(); }
}
#endregion

#region UDP Send Helper
// SendUdpText 정의

    /// <summary>
    /// UDP 텍스트 명령 전송.
    /// bindIp == "0.0.0.0" → 전체 NIC로 전송 (검색과 동일)
    /// bindIp == 특정 IP → 해당 NIC에서만 전송
    /// </summary>
    private static bool SendUdpText(string data, string bindIp, Action<string>? onLog)
    {
        // 보낼 어댑터 목록
        var adapterIps = new List<string>();
        // Chooses adapters the same way as Search, but binds an OS-chosen port instead of 5109 and
        // waits for no reply.
        if (bindIp == "0.0.0.0")
        {
            foreach (var (ip, _) in GetNetworkInterfaces()) adapterIps.Add(ip);
            if (adapterIps.Count == 0) adapterIps.Add("0.0.0.0");
        }
        else
        {
            adapterIps.Add(bindIp);
        }

        byte[] bytes = EucKr.GetBytes(data);
        int sentCount = 0;

        foreach (var ip in adapterIps)
        {
            try
            {
                using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);

                // If the adapter address can't be bound, the fallback binds any interface so the
                // command still goes out, though not necessarily from that adapter.
                try { sock.Bind(new IPEndPoint(IPAddress.Parse(ip), 0)); }
                catch { sock.Bind(new IPEndPoint(IPAddress.Any, 0)); }

                sock.SendTo(bytes, new IPEndPoint(Target, UDP_PORT_ETHERNET));
                System.Threading.Thread.Sleep(50);
                sock.SendTo(bytes, new IPEndPoint(Target, UDP_PORT_WIFI));
                // An adapter counts only when both of its sends succeed.
                sentCount++;
            }
            catch (Exception ex)
            {
                onLog?.Invoke($"전송 실패 ({ip}): {ex.Message}");
            }
        }

        if (sentCount > 0)
            onLog?.Invoke($"전송 완료 → {sentCount}개 어댑터 broadcast ({UDP_PORT_ETHERNET}+{UDP_PORT_WIFI}, {bytes.Length}바이트)");

        // true when any adapter sent both copies; failures on the other adapters are only logged.
        return sentCount > 0;
    }
    #endregion
}

/// <summary>DB-300 펌웨어 INFO_R 응답 파싱 결과</summary>
public class Db300Info
{
    public int DebugState { get; set; }    // 0=꺼짐, 1=켜짐
    public int ConnectPort { get; set; }   // 0=MASTER(Link), 1=SLAVE(CoLink)
    public int BaudRateIdx { get; set; }   // baudRate 인덱스

    // ifs_onDIBD_OP1_InfoLIN_Read 파싱 (소스 line 3)
    public string Mac { get; set; } = "";
    /// <summary>
    /// Set from the letters E, W and B found before the 'V' on the third reply line.
    /// </summary>
    public bool HasEthernet { get; set; }
    public bool HasWifi { get; set; }
    public bool HasBluetooth { get; set; }
    /// <summary>
    /// Holds the interface label followed by the version text, for example "Bluetooth V26.01.22F".
    /// It stays empty when no 'V' was found.
    /// </summary>
    public string VersionString { get; set; } = "";
}
