using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoDex.Desktop.Services.Transfer;

/// <summary>
/// RAII 전송 세션 인터페이스.
/// <para>
/// 생성 = ESC Hold 발행(데이터 수신 진입), Dispose = ESC Release 발행(MCU 정상 상태 복귀).
/// 예외 발생 시에도 Dispose가 항상 호출되므로 Escape Hold 잠금이 누수되지 않음.
/// </para>
/// </summary>
public interface ITransferSession : IAsyncDisposable
{
    /// <summary>Escape Hold 진입 + 버퍼 드레인. Open 직후 호출.</summary>
    Task BeginAsync(CancellationToken ct = default);

    /// <summary>
    /// 원본 패킷을 전송하고 ACK 정책에 따라 응답을 처리.
    /// PLA/BGP 같은 16진 문서 페이로드(ex: ESC-base16 인코딩)에서 사용한다.
    /// </summary>
    /// <param name="packet">전송할 원본 패킷 (이스케이프 변환 없이 그대로 전송).</param>
    /// <param name="policy">ACK 응답 처리 정책.</param>
    /// <param name="timeout">ACK 대기 타임아웃 (Required/Optional 시 사용).</param>
    /// <param name="ct">취소 토큰.</param>
    /// <returns>수신된 ACK 패킷 바이트. Ignore 정책 또는 Optional 타임아웃 시 빈 배열.</returns>
    Task<byte[]> SendRawAsync(byte[] packet, AckPolicy policy, TimeSpan timeout, CancellationToken ct = default);
}
