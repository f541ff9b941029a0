/*
 * Builds and parses payloads for the V2 UDP protocol and runs request/response exchanges with
 * devices on the local network. DiscoverAsync broadcasts one DISCOVER frame from a socket per
 * local adapter and collects DISCOVER_RESP replies into DbNetV2Device records, deduplicated by
 * MAC. The read, write, reset and info methods each build a payload with the static builders and
 * pass it to SendReceiveAsync. SendReceiveAsync frames the payload with a fresh sequence number,
 * sends it to one validated unicast IPv4 address and returns the first valid reply carrying that
 * number. The caller then checks the reply command and, except for reset, its status byte. The
 * only shared mutable state is the sequence counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NorbeVik.Core;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// nRF54L15 V2 프로토콜 서비스 (DibdProtocol v2, UDP 브로드캐스트 + 유니캐스트).
/// 폐쇄망, 로컬 네트워크 전용.
/// </summary>
public class DbNetV2Service
{
    /// <summary>
    /// Requests go to port 5108. Replies are read on a socket bound to 5109 when that port can be
    /// bound; otherwise the OS picks an ephemeral port.
    /// </summary>
    private const int UdpBroadcastPort = 5108;  // 목적지 포트 (장치가 수신하는 포트)
    private const int UdpBindPort = 5109;       // 바인딩 포트 (응답 수신용)
    /// <summary>
    /// Bounds only SendReceiveAsync. DiscoverSync uses its own 3 s / 1.5 s deadlines and a 200 ms
    /// per-socket receive timeout.
    /// </summary>
    private const int RecvTimeoutMs = 3000;
    /// <summary>
    /// Size of the receive buffer in both paths. Each datagram fills it from index 0, so only bytes
    /// [..n] belong to the current packet.
    /// </summary>
    private const int DiscoverBufSize = 1024;

    private readonly LogService _logService;
    /// <summary>
    /// Advanced with Interlocked and truncated to a byte, so concurrent calls get distinct values.
    /// It starts at 0, so the first sequence is 1, and the count 256 yields sequence 0 again.
    /// </summary>
    private int _seq;

    /// <summary>FID별 value 크기 상수 사전 (R4 계약 단일 출처).</summary>
    public static readonly IReadOnlyDictionary<DibdNetV2FieldId, int> FieldSizes =
        new Dictionary<DibdNetV2FieldId, int>
        {
            { DibdNetV2FieldId.Serial,        4 },
            { DibdNetV2FieldId.ModelNo,       4 },
            { DibdNetV2FieldId.FwVersion,     4 },
            { DibdNetV2FieldId.TcpPort,       2 },
            { DibdNetV2FieldId.DhcpClient,    1 },
            { DibdNetV2FieldId.ClientIp,      4 },
            { DibdNetV2FieldId.ClientPort,    2 },
            { DibdNetV2FieldId.KeepAlive,     1 },
            { DibdNetV2FieldId.NetworkName,  20 },
            { DibdNetV2FieldId.DeviceId,      2 },
            { DibdNetV2FieldId.DeviceAlias,  29 },
            { DibdNetV2FieldId.DnsName,      20 },
            { DibdNetV2FieldId.WifiSsid,     20 },
            { DibdNetV2FieldId.WifiCh,        1 },
            { DibdNetV2FieldId.WifiMode,      1 },
            { DibdNetV2FieldId.WifiIp,        4 },
            { DibdNetV2FieldId.LedComm,       1 },
            { DibdNetV2FieldId.LedRun,        1 },
            { DibdNetV2FieldId.LedSrvWind,    1 },
            { DibdNetV2FieldId.LedSrvOn,      1 },
            { DibdNetV2FieldId.LedSrvOff,     1 },
            { DibdNetV2FieldId.BaudRate,      2 },
        };

    public DbNetV2Service(LogService logService)
    {
        _logService = logService;
    }

    // === 페이로드 빌더 (static) ===

    /// <summary>DISCOVER 페이로드 (0바이트). payload.Length==0.</summary>
    public static byte[] BuildDiscoverPayload() => Array.Empty<byte>();

    /// <summary>READ_REQ 페이로드 (1바이트 — 요청 FID). payload.Length==1.</summary>
    public static byte[] BuildReadPayload(DibdNetV2FieldId fid) => new[] { (byte)fid };

    /// <summary>
    /// WRITE_REQ 페이로드 (1B FID + value).
    /// ReadOnly FID → InvalidOperationException.
    /// value.Length != FieldSizes[fid] → ArgumentException.
    /// </summary>
    public static byte[] BuildWritePayload(DibdNetV2FieldId fid, byte[] value)
    {
        // The read-only check runs before the size check, so a read-only FID is rejected even when
        // its value has the right length.
        if (DibdNetV2FieldDestructive.ReadOnly.Contains(fid))
            throw new InvalidOperationException(
                $"FID 0x{(byte)fid:X2} ({fid})는 읽기 전용. WRITE 불가.");

        // A FID absent from FieldSizes skips the size check, and a value of any length is accepted
        // for it.
        if (FieldSizes.TryGetValue(fid, out int expectedSize) && value.Length != expectedSize)
            throw new ArgumentException(
                $"FID 0x{(byte)fid:X2} ({fid}) value 크기 불일치: 기대 {expectedSize}B, 실 {value.Length}B.",
                nameof(value));

        // For example, TcpPort with value {0x88, 0x13} gives the 3-byte payload [(byte)TcpPort,
        // 0x88, 0x13].
        var result = new byte[1 + value.Length];
        result[0] = (byte)fid;
        value.CopyTo(result, 1);
        return result;
    }

    /// <summary>RESET_REQ 페이로드 (mac==null → 1바이트 0xFF broadcast, mac=6B → 유니캐스트).</summary>
    public static byte[] BuildResetPayload(byte[]? mac = null)
    {
        // A null MAC becomes the single 0xFF marker. The payload still goes only to the unicast IP
        // passed to SendReceiveAsync.
        if (mac == null) return new byte[] { 0xFF };
        if (mac.Length != 6) throw new ArgumentException("MAC은 6B 고정.", nameof(mac));
        // Cloned so that later changes to the caller's array cannot alter the payload.
        return (byte[])mac.Clone();
    }

    /// <summary>INFO_READ 페이로드 (0바이트). INFO_READ CMD=0x05.</summary>
    public static byte[] BuildInfoReadPayload() => Array.Empty<byte>();

    /// <summary>INFO_WRITE 페이로드 (24B: SSID 20 + GroupID 4). INFO_WRITE CMD=0x06.</summary>
    public static byte[] BuildInfoWritePayload(byte[] ssidBytes, byte[] groupIdBytes)
    {
        if (ssidBytes.Length > 20) throw new ArgumentException("SSID는 최대 20B.", nameof(ssidBytes));
        if (groupIdBytes.Length != 4) throw new ArgumentException("GroupID는 4B 고정.", nameof(groupIdBytes));
        // The new array is zero-filled, so a shorter SSID is NUL-padded. For example, a 5-byte
        // SSID occupies [0..4], [5..19] stay zero, and GroupID sits at [20..23].
        var payload = new byte[24];
        ssidBytes.CopyTo(payload, 0);
        groupIdBytes.CopyTo(payload, 20);
        return payload;
    }

    // === DISCOVER_RESP 파서 ===

    /// <summary>
    /// DISCOVER_RESP payload 파싱.
    /// R4 계약: payload 레이아웃 —
    ///   [0..5]  MAC 6B
    ///   [6..9]  IP 4B
    ///   [10..13] Netmask 4B
    ///   [14..17] Gateway 4B
    ///   [18..19] Port 2B (리틀엔디언)
    ///   [20]    IsDhcp 1B (0=static, 1=dhcp)
    ///   [21..40] Name 20B (UTF-8, 패딩 0)
    ///   [41]    FwVersion.Fw1 1B
    ///   [42]    FwVersion.Fw2 1B
    ///   [43]    FwVersion.Fw3 1B
    /// </summary>
    public static DbNetV2Device ParseDiscoverResponse(byte[] payload)
    {
        // Shorter payloads throw; longer ones are accepted, and bytes past index 43 are ignored.
        if (payload.Length < 44)
            throw new ArgumentException(
                $"DISCOVER_RESP payload는 44B 필요. 실 {payload.Length}B.", nameof(payload));

        var mac = payload[0..6];
        var ip = ParseIpLE(payload, 6);
        var netmask = ParseIpLE(payload, 10);
        var gateway = ParseIpLE(payload, 14);
        // Little-endian read: bytes 0x88, 0x13 give 0x1388 = 5000.
        ushort port = (ushort)(payload[18] | (payload[19] << 8));
        bool isDhcp = payload[20] != 0;
        // TrimEnd removes only trailing NULs. A NUL followed by non-zero bytes stays inside the
        // name.
        var name = Encoding.UTF8.GetString(payload, 21, 20).TrimEnd('\0');
        byte fw1 = payload[41], fw2 = payload[42], fw3 = payload[43];

        return new DbNetV2Device
        {
            Mac = BitConverter.ToString(mac).Replace("-", ":"),
            MacBytes = (byte[])mac.Clone(),
            Ip = ip,
            Netmask = netmask,
            Gateway = gateway,
            Port = port,
            IsDhcp = isDhcp,
            Name = name,
            FwVersion = $"{fw1}.{fw2}.{fw3}"
        };
    }

    private static string ParseIpLE(byte[] buf, int offset)
        => $"{buf[offset]}.{buf[offset + 1]}.{buf[offset + 2]}.{buf[offset + 3]}";

    // === V2 브로드캐스트 / 유니캐스트 송수신 인프라 ===

    private byte NextSeq() => (byte)System.Threading.Interlocked.Increment(ref _seq);

    /// <summary>
    /// 유니캐스트 IPv4 검증. null/`""` 파싱실패 / 0.0.0.0 / 255.255.255.255 / 마지막 옥텟 .255 / 224.0.0.0/4 → ArgumentException.
    /// WRITE/RESET 유니캐스트 진입부(SendReceiveAsync)에서 호출.
    /// </summary>
    public static IPAddress ParseUnicastIp(string targetIp)
    {
        // TryParse returns false for null or an empty string, so both end in this
        // ArgumentException.
        if (!IPAddress.TryParse(targetIp, out var ip))
            throw new ArgumentException($"유효한 유니캐스트 IP 필요 (파싱실패). 입력값: \"{targetIp}\"", nameof(targetIp));

        if (ip.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException($"IPv4 유니캐스트 IP 필요 (IPv6 미지원). 입력값: \"{targetIp}\"", nameof(targetIp));

        var b = ip.GetAddressBytes();
        if (ip.Equals(IPAddress.Any))
            throw new ArgumentException($"broadcast fallback 금지 (0.0.0.0). 입력값: \"{targetIp}\"", nameof(targetIp));
        if (ip.Equals(IPAddress.Broadcast))
            throw new ArgumentException($"전역 broadcast(255.255.255.255) 금지 — WRITE/RESET이 전체 장치에 적용될 위험. 입력값: \"{targetIp}\"", nameof(targetIp));
        if (b[3] == 255)
            throw new ArgumentException($"subnet broadcast(마지막 옥텟=255) 금지. 입력값: \"{targetIp}\"", nameof(targetIp));
        if (b[0] >= 224 && b[0] <= 239)
            throw new ArgumentException($"멀티캐스트 주소 금지. 입력값: \"{targetIp}\"", nameof(targetIp));
        return ip;
    }

    /// <summary>UDP 소켓을 생성하여 payload를 전송하고, 응답 1개를 수신한다.</summary>
    private async Task<(bool Ok, DibdNetV2Command Cmd, byte[] Payload)> SendReceiveAsync(
        string targetIp,
        DibdNetV2Command cmd,
        byte[] txPayload,
        CancellationToken ct = default)
    {
        // Validation runs before NextSeq and before any socket is opened, so bad input throws
        // without using up a sequence number.
        var targetAddr = ParseUnicastIp(targetIp);   // 0.0.0.0/broadcast/멀티캐스트/null/공란 → ArgumentException

        var seq = NextSeq();
        var frame = DibdNetV2Framer.Frame(cmd, seq, txPayload);

        _logService.Debug($"[V2] TX: cmd=0x{(byte)cmd:X2}({cmd}) seq={seq} len={txPayload.Length} " +
                          $"| {BitConverter.ToString(frame).Replace("-", " ")}");

        // A new socket per exchange. The using declaration disposes it on every return path,
        // including exceptions.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);

        try
        {
            // If 5109 cannot be bound, for example because another socket holds it, the fallback
            // binds an ephemeral port. The device then has to reply to the sender's port for the
            // answer to arrive.
            socket.Bind(new IPEndPoint(IPAddress.Any, UdpBindPort));
        }
        catch
        {
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        var dest = new IPEndPoint(targetAddr, UdpBroadcastPort);
        // The 3 s timer is armed after the send, so the timeout counts from when the frame left.
        await socket.SendToAsync(frame, dest, ct).ConfigureAwait(false);

        // 응답 수신 (RecvTimeoutMs 경과 또는 외부 취소 시 종료)
        var buf = new byte[DiscoverBufSize];
        // Linked to the caller's token, so either caller cancellation or the timeout ends the
        // wait. Both surface from WaitAsync as OperationCanceledException.
        using var timeoutPollCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutPollCts.CancelAfter(RecvTimeoutMs);

        while (true)
        {
            try
            {
                EndPoint recvEp = new IPEndPoint(IPAddress.Any, 0);
                // The sender's endpoint is not checked. Any host's datagram is accepted if it
                // passes the version, CRC and sequence checks below.
                var result = await socket.ReceiveFromAsync(
                    new ArraySegment<byte>(buf), SocketFlags.None, recvEp)
                    .WaitAsync(timeoutPollCts.Token).ConfigureAwait(false);

                int n = result.ReceivedBytes;
                // Empty datagrams are skipped and the wait continues under the same deadline.
                if (n < 1) continue;

                // 버전 바이트 체크: 0xDB가 아니면 V1 — drop
                if (buf[0] != 0xDB)
                {
                    _logService.Debug($"[V2] RX: 첫 바이트 0x{buf[0]:X2} — V1 패킷 무시");
                    continue;
                }

                // Copies only the received bytes, so TryDeframe sees the exact frame length and
                // not the rest of the 1024-byte buffer.
                var raw = buf[..n];
                _logService.Debug($"[V2] RX raw: {n}B | " +
                                  $"{BitConverter.ToString(raw).Replace("-", " ")}");

                if (!DibdNetV2Framer.TryDeframe(raw, out var rxCmd, out var rxSeq, out var rxPayload))
                {
                    _logService.Debug("[V2] RX: TryDeframe 실패 (CRC 오류 또는 양식 불일치)");
                    continue;
                }

                // A frame with another sequence number, such as a late reply to an earlier
                // exchange, is dropped, and waiting continues within the same 3 s window.
                if (rxSeq != seq)
                {
                    _logService.Debug($"[V2] RX: SEQ 불일치 (기대 {seq}, 실 {rxSeq}) — 무시");
                    continue;
                }

                _logService.Debug($"[V2] RX: cmd=0x{(byte)rxCmd:X2}({rxCmd}) seq={rxSeq} payloadLen={rxPayload.Length}");
                // The reply command is not checked here. Each caller compares Cmd against the
                // response it expects.
                return (true, rxCmd, rxPayload);
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation during the wait also lands here, so it yields a false result
                // instead of an exception. Cancellation during SendToAsync still throws.
                break; // 타임아웃 또는 외부 취소
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                break;
            }
        }

        _logService.Debug($"[V2] RX: 타임아웃 (cmd=0x{(byte)cmd:X2}, seq={seq})");
        // On timeout, Cmd is the default value 0 and the payload is empty, so every caller's
        // command check fails.
        return (false, 0, Array.Empty<byte>());
    }

    // === DISCOVER (브로드캐스트, 다중 응답) ===

    /// <summary>
    /// DISCOVER 브로드캐스트 후 최대 3초간 수집.
    /// 255.255.255.255/5108 송신, MAC 중복제거 (첫 응답 우선).
    /// </summary>
    public Task<List<DbNetV2Device>> DiscoverAsync(
        string bindIp = "0.0.0.0",
        CancellationToken ct = default)
    {
        // Runs the blocking DiscoverSync on the thread pool. If ct is already cancelled, Task.Run
        // returns a cancelled task without running it.
        return Task.Run(() => DiscoverSync(bindIp, ct), ct);
    }

    private List<DbNetV2Device> DiscoverSync(
        string bindIp,
        CancellationToken ct)
    {
        // One sequence number covers the whole discovery. Every adapter sends the same frame, and
        // replies are accepted only if they echo it.
        var seq = NextSeq();
        var frame = DibdNetV2Framer.Frame(DibdNetV2Command.DISCOVER, seq, BuildDiscoverPayload());
        var devices = new List<DbNetV2Device>();
        var seenMacs = new HashSet<string>();

        _logService.Debug($"[V2] DISCOVER TX: seq={seq} | {BitConverter.ToString(frame).Replace("-", " ")}");

        // 소켓을 인터페이스별로 분리 생성 — 리눅스는 같은 포트 소켓이 뒤 인터페이스로 라우팅됨
        var bindTargets = bindIp != "0.0.0.0"
            ? new List<string> { bindIp }
            : DbNetService.GetNetworkInterfaces().Select(x => x.ip).ToList();

        // Holds only the sockets that bound and sent successfully. The finally block disposes them
        // all, even on cancellation or exceptions.
        var sockets = new List<Socket>();
        try
        {
            foreach (var ip in bindTargets)
            {
                Socket? s = null;
                try
                {
                    s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                    try
                    {
                        // Each adapter's socket tries the fixed reply port on that adapter's
                        // address and falls back to an ephemeral port on the same address.
                        s.Bind(new IPEndPoint(IPAddress.Parse(ip), UdpBindPort));
                    }
                    catch
                    {
                        s.Bind(new IPEndPoint(IPAddress.Parse(ip), 0));
                    }

                    // broadcast: 인터페이스별 소켓에서 전송
                    s.SendTo(frame, new IPEndPoint(DbNetService.Target, UdpBroadcastPort));
                    // Set after the send, so each ReceiveFrom below blocks for at most about 200
                    // ms. One idle pass over N sockets therefore takes up to N × 200 ms.
                    s.ReceiveTimeout = 200;
                    sockets.Add(s);
                    _logService.Debug($"[V2] DISCOVER TX: 어댑터 {ip} → {DbNetService.Target}:{UdpBroadcastPort}");
                }
                catch (Exception ex)
                {
                    // A failing adapter is skipped and discovery continues with the others. If
                    // every adapter fails, the loop has no sockets and ends at the 3 s deadline
                    // with an empty list.
                    s?.Dispose();
                    _logService.Debug($"[V2] DISCOVER: 어댑터 {ip} 소켓 실패 — {ex.Message}");
                }
            }

            // Applies only while no device has been found.
            var hardDeadline = DateTime.UtcNow.AddSeconds(3);
            // 장치 발견 후 1.5s 동안 새 응답이 없으면 조기 종료
            var lastDiscover = DateTime.UtcNow;
            var recvBuf = new byte[DiscoverBufSize];

            while (!ct.IsCancellationRequested)
            {
                // With no devices, the loop stops at 3 s. Once any device is found, it stops 1.5 s
                // after the newest one, so the total can exceed 3 s. For example, a first reply at
                // 2.8 s keeps the loop running until about 4.3 s.
                if (devices.Count == 0 && DateTime.UtcNow >= hardDeadline) break;
                if (devices.Count > 0 &&
                    (DateTime.UtcNow - lastDiscover).TotalMilliseconds >= 1500) break;
                foreach (var s in sockets)
                {
                    try
                    {
                        EndPoint recvEp = new IPEndPoint(IPAddress.Any, 0);
                        int n = s.ReceiveFrom(recvBuf, ref recvEp);

                        // Datagrams under 7 bytes are dropped before deframing.
                        if (n < 7) continue;

                        if (recvBuf[0] != 0xDB)
                        {
                            // V1 패킷(0xDB 아님) — drop
                            continue;
                        }

                        var decRaw = recvBuf[..n];
                        if (!DibdNetV2Framer.TryDeframe(decRaw, out var rxCmd, out var rxSeq, out var rxPayload))
                            continue;

                        // The sequence, command and 44-byte checks filter out frames that are not
                        // replies to this DISCOVER, so ParseDiscoverResponse does not throw for
                        // short payloads.
                        if (rxSeq != seq) continue;
                        if (rxCmd != DibdNetV2Command.DISCOVER_RESP) continue;
                        if (rxPayload.Length < 44) continue;

                        try
                        {
                            var device = ParseDiscoverResponse(rxPayload);
                            // HashSet.Add returns false for a MAC already seen, so the first reply
                            // wins. lastDiscover is refreshed only for new MACs, so repeated
                            // replies from one device do not extend the window.
                            if (!seenMacs.Add(device.Mac)) continue;
                            devices.Add(device);
                            lastDiscover = DateTime.UtcNow;
                            _logService.Debug($"[V2] DISCOVER RX: MAC={device.Mac} IP={device.Ip}:{device.Port} FW={device.FwVersion} Name={device.Name}");
                        }
                        catch (Exception ex)
                        {
                            _logService.Debug($"[V2] DISCOVER: ParseDiscoverResponse 실패 — {ex.Message}");
                        }
                    }
                    catch (SocketException)
                    {
                        // 타임아웃(200ms) — 다음 소켓으로
                    }
                }
            }
        }
        finally
        {
            foreach (var s in sockets) s.Dispose();
        }

        // Cancellation also ends the loop normally, and the devices gathered so far are returned.
        _logService.Info($"[V2] DISCOVER 완료: {devices.Count}개 발견");
        return devices;
    }

    // === READ_REQ / WRITE_REQ ===

    /// <summary>READ_RESP 페이로드 파싱: payload[0]=1B status + payload[1]=1B fid + value.</summary>
    public static (bool Ok, byte[] Value) ParseReadResponse(
        byte[] payload,
        DibdNetV2FieldId requestedFid)
    {
        // Needs a status byte, a FID byte and at least one value byte, so a 2-byte OK reply with
        // an empty value counts as a failure.
        if (payload.Length < 3)
            return (false, Array.Empty<byte>());

        byte status = payload[0];
        byte respFid = payload[1];

        if (status != 0x00)
            return (false, Array.Empty<byte>());

        if (respFid != (byte)requestedFid)
            return (false, Array.Empty<byte>());

        // The value's length is not checked against FieldSizes; everything after the FID is
        // returned.
        return (true, payload[2..]);
    }

    /// <summary>READ_REQ → READ_RESP 교환.</summary>
    public async Task<(bool Ok, byte[] Value)> ReadFieldAsync(
        string targetIp,
        DibdNetV2FieldId fid,
        CancellationToken ct = default)
    {
        var (ok, cmd, rxPayload) = await SendReceiveAsync(
            targetIp, DibdNetV2Command.READ_REQ, BuildReadPayload(fid), ct);

        // A timeout or wrong reply command returns false with no further log beyond
        // SendReceiveAsync's timeout message.
        if (!ok || cmd != DibdNetV2Command.READ_RESP)
            return (false, Array.Empty<byte>());

        var (parseOk, value) = ParseReadResponse(rxPayload, fid);
        // Re-inspects the raw payload only to pick a log message: a non-zero status first, then a
        // FID mismatch, and otherwise a length failure. For example, {0x00, fid} with no value
        // falls to the last branch.
        if (!parseOk)
        {
            // 에러 또는 fid 불일치
            if (rxPayload.Length >= 1 && rxPayload[0] != 0x00)
                _logService.Warn($"[V2] READ FID=0x{(byte)fid:X2}({fid}) 에러: status=0x{rxPayload[0]:X2}");
            else if (rxPayload.Length >= 2 && rxPayload[1] != (byte)fid)
                _logService.Warn($"[V2] READ FID 불일치: 요청=0x{(byte)fid:X2}, 응답=0x{rxPayload[1]:X2}");
            else
                _logService.Warn($"[V2] READ FID=0x{(byte)fid:X2}({fid}) 응답 파싱 실패: payload {rxPayload.Length}B");
            return (false, Array.Empty<byte>());
        }

        _logService.Debug($"[V2] READ FID=0x{(byte)fid:X2}({fid}): {BitConverter.ToString(value).Replace("-", " ")}");
        return (true, value);
    }

    /// <summary>WRITE_REQ → WRITE_RESP 교환.</summary>
    public async Task<bool> WriteFieldAsync(
        string targetIp,
        DibdNetV2FieldId fid,
        byte[] value,
        CancellationToken ct = default)
    {
        // BuildWritePayload throws for a read-only FID or a wrong-sized value, before any socket
        // is opened or any sequence number is used.
        var payload = BuildWritePayload(fid, value);
        var (ok, cmd, rxPayload) = await SendReceiveAsync(
            targetIp, DibdNetV2Command.WRITE_REQ, payload, ct);

        // A reply must carry at least the status byte; a shorter WRITE_RESP counts as failure.
        if (!ok || cmd != DibdNetV2Command.WRITE_RESP || rxPayload.Length < 1)
            return false;

        byte status = rxPayload[0];
        if (status != 0x00)
        {
            _logService.Warn($"[V2] WRITE FID=0x{(byte)fid:X2}({fid}) ERR status=0x{status:X2}");
            return false;
        }

        _logService.Debug($"[V2] WRITE FID=0x{(byte)fid:X2}({fid}) OK");
        return true;
    }

    // === RESET_REQ ===

    /// <summary>
    /// RESET_REQ → RESET_RESP 교환.
    /// mac==null → broadcast (1바이트 0xFF 페이로드).
    /// mac=6B → 유니캐스트 (MAC 지정).
    /// </summary>
    public async Task<bool> ResetAsync(
        string targetIp,
        byte[]? mac = null,
        CancellationToken ct = default)
    {
        // mac == null still goes to targetIp alone, because SendReceiveAsync rejects broadcast
        // addresses.
        var payload = BuildResetPayload(mac);
        var (ok, cmdResult, _) = await SendReceiveAsync(targetIp, DibdNetV2Command.RESET_REQ, payload, ct);
        if (ok) _logService.Debug("[V2] RESET OK (MAC=" + (mac == null ? "broadcast" : BitConverter.ToString(mac).Replace("-", ":")) + ")");
        // True only when a reply arrived and its command is RESET_RESP. The reply payload is not
        // inspected.
        return ok && cmdResult == DibdNetV2Command.RESET_RESP;
    }

    // === INFO_READ / INFO_WRITE ===

    /// <summary>INFO_READ → SSID + GroupID 조회.</summary>
    public async Task<(bool Ok, string Ssid, uint GroupId)> InfoReadAsync(
        string targetIp,
        CancellationToken ct = default)
    {
        var (ok, cmd, rxPayload) = await SendReceiveAsync(
            targetIp, DibdNetV2Command.INFO_READ, BuildInfoReadPayload(), ct);

        // The reply needs at least 25 bytes: a status byte, a 20-byte SSID and a 4-byte GroupID.
        if (!ok || cmd != DibdNetV2Command.INFO_READ_RESP || rxPayload.Length < 1 + 20 + 4)
            return (false, string.Empty, 0);

        byte status = rxPayload[0];
        if (status != 0x00)
        {
            _logService.Warn($"[V2] INFO_READ ERR status=0x{status:X2}");
            return (false, string.Empty, 0);
        }

        string ssid = Encoding.UTF8.GetString(rxPayload, 1, 20).TrimEnd('\0');
        // BitConverter reads bytes [21..24] in host byte order, which matches the little-endian
        // note on little-endian hosts. For example, 01 00 00 00 gives 1.
        uint groupId = BitConverter.ToUInt32(rxPayload, 21); // 리틀엔디언
        _logService.Debug($"[V2] INFO_READ: SSID={ssid} GroupID={groupId}");
        return (true, ssid, groupId);
    }

    /// <summary>INFO_WRITE → SSID + GroupID 설정.</summary>
    public async Task<bool> InfoWriteAsync(
        string targetIp,
        byte[] ssidBytes,
        byte[] groupIdBytes,
        CancellationToken ct = default)
    {
        // The builder throws for an SSID over 20 bytes or a GroupID that is not exactly 4 bytes,
        // before anything is sent.
        var payload = BuildInfoWritePayload(ssidBytes, groupIdBytes);
        var (ok, cmd, rxPayload) = await SendReceiveAsync(
            targetIp, DibdNetV2Command.INFO_WRITE, payload, ct);

        if (!ok || cmd != DibdNetV2Command.INFO_WRITE_RESP || rxPayload.Length < 1)
            return false;

        // A status of 0x00 means success; any other value is logged and returns false.
        byte status = rxPayload[0];
        if (status != 0x00)
        {
            _logService.Warn($"[V2] INFO_WRITE ERR status=0x{status:X2}");
            return false;
        }

        _logService.Debug("[V2] INFO_WRITE OK");
        return true;
    }
}
