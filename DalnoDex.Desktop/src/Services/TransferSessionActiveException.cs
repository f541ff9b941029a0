using System;

namespace DalnoDex.Desktop.Services;

/// <summary>
/// 보드와의 전송 세션이 이미 활성화된 상태에서 새 세션을 생성하려 할 때 발생한다.
/// Message는 사용자가 바로 볼 수 있는 정책 안내 문구다.
/// </summary>
public sealed class TransferSessionActiveException : InvalidOperationException
{
    /// <summary>
    /// Message goes to the user unchanged, so write it as user-facing text.
    /// </summary>
    public TransferSessionActiveException(string message) : base(message) { }
}
