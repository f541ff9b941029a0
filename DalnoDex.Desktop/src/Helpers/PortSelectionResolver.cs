namespace DalnoDex.Desktop.Helpers;

public static class PortSelectionResolver
{
    // 저장된 포트명을 목록에서 찾고, 없으면 첫 항목을 선택한다.
    // 저장값이 COM1인데 목록에 없을 때만 첫 항목의 포트명을 보정값으로 돌려준다.
    public static (int selectedIndex, string? correctedPort) Resolve(
        string? savedPort,
        IReadOnlyList<string> availablePorts)
    {
        for (int i = 0; i < availablePorts.Count; i++)
            if (availablePorts[i] == savedPort)
                return (i, null);

        // 저장된 포트를 현재 목록에서 찾지 못함
        if (availablePorts.Count == 0)
            return (-1, null);

        string first = availablePorts[0];
        bool shouldDefaultToCom1 = savedPort == "COM1";
        // The first port is returned as a correction only when the saved value was COM1; otherwise
        // the correction is null.
        return (0, shouldDefaultToCom1 && !string.IsNullOrEmpty(first) ? first : null);
    }
}
