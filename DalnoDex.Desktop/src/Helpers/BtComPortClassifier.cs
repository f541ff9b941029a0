using System.Linq;

namespace DalnoDex.Desktop.Helpers;

/// <summary>
/// 블루투스 COM 포트 판별 순수 로직.
/// Windows의 블루투스 Serial COM은 포트 쌍으로 할당되며, 아웃고잉 포트는
/// PNPDeviceID의 BD_ADDR 자리가 전부 0이다 → 아웃고잉 포트는 후보에서 제외하는 데 쓴다.
/// WMI 의존 없이 PNPDeviceID 문자열만 다루므로 단위 테스트 가능 —
/// WMI 조회·UI 표시는 호출부에서 처리.
/// </summary>
public static class BtComPortClassifier
{
    private const string BtEnumeratorPrefix = @"BTHENUM\";
    private const int BdAddrHexLength = 12;

    public static BtComPortClassification Classify(string pnpDeviceId)
    {
        if (string.IsNullOrEmpty(pnpDeviceId)
            || !pnpDeviceId.StartsWith(BtEnumeratorPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return new BtComPortClassification(BtComPortKind.NonBluetooth, null);
        }

        // BTHENUM DeviceID의 마지막 "&"~마지막 "_" 사이 12자리 16진수가 BD_ADDR
        int lastAmp = pnpDeviceId.LastIndexOf('&');
        int lastUnderscore = pnpDeviceId.LastIndexOf('_');
        if (lastAmp < 0 || lastUnderscore <= lastAmp + 1)
            return new BtComPortClassification(BtComPortKind.BtOutgoing, null);

        string bdAddrHex = pnpDeviceId.Substring(lastAmp + 1, lastUnderscore - lastAmp - 1);
        if (bdAddrHex.Length != BdAddrHexLength || !System.Linq.Enumerable.All(bdAddrHex, System.Uri.IsHexDigit))
            return new BtComPortClassification(BtComPortKind.BtOutgoing, null);

        BtComPortKind kind = System.Linq.Enumerable.All(bdAddrHex, c => c == '0')
            ? BtComPortKind.BtOutgoing
            : BtComPortKind.BtIncoming;
        return new BtComPortClassification(kind, bdAddrHex);
    }
}
