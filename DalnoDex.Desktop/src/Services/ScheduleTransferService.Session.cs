using DalnoDex.Desktop.Services.Transfer;
using DibdProtocol.Protocol;

namespace DalnoDex.Desktop.Services;

public partial class ScheduleTransferService
{
    /// <summary>
    /// 전송 세션 위에서 HEX 명령 하나: 프레임을 보내고 ACK(0x5B 상태 응답)를 기다린다.
    /// <paramref name="detectSwitchNak"/>: 1바이트 0x80(저장 방식 전환 중)이면 대기 후 1회 재전송
    /// (<see cref="HandleSwitchNakOnDataResponseAsync"/>); <paramref name="expectStatusAck"/>: 상태 바이트를 읽어
    /// 건너뛰기·재시도·실패를 가린다(<see cref="HandleLegacyStatusAsync"/>). 화면 설정처럼 ACK 형식이 다른 명령은
    /// 응답 없이도 넘어간다(expectStatusAck=false → ACK 선택).
    /// <paramref name="waitMessage"/>가 있으면 응답을 기다리는 동안 1초째와 5초마다 경과 문구를 알린다.
    /// </summary>
    private async Task SendOnSession(ITransferSession session, HexCommand cmd, byte[] data, TimeSpan timeout, CancellationToken ct,
        Func<int, string>? waitMessage = null, bool expectStatusAck = true, bool detectSwitchNak = false, bool residualNakIsFatal = true)
    {
        var settings = _settingService.Current;
        // The first frame byte is the RS-485 address when RS-485 is on, otherwise 0x00.
        var packet = PacketBuilder.BuildHex(settings.IsRs485 ? (byte)settings.Rs485AddrNum : (byte)0x00, cmd, data);
        // Without status checking, the ACK is requested as optional, so commands whose reply has a
        // different shape can pass without one.
        var policy = expectStatusAck ? AckPolicy.Required : AckPolicy.Optional;

        var response = waitMessage is null
            ? await session.SendRawAsync(packet, policy, timeout, ct).ConfigureAwait(false)
            : await TransferHeartbeat.AwaitWithLogAsync(() => session.SendRawAsync(packet, policy, timeout, ct),
                m => { _logService.Info(m); _statusNotify?.Invoke(m); }, waitMessage, ct).ConfigureAwait(false);

        var failureMessage = $"{cmd} 전송 실패";
        // detectSwitchNak wins when both flags are set. Only the one-byte 0x80 check runs, and the
        // ordinary status byte is not examined.
        if (detectSwitchNak)
            await HandleSwitchNakOnDataResponseAsync(session, cmd, packet, response, timeout, ct, failureMessage, residualNakIsFatal).ConfigureAwait(false);
        else if (expectStatusAck)
            await HandleLegacyStatusAsync(session, cmd, packet, response, timeout, ct, failureMessage).ConfigureAwait(false);
    }
}
