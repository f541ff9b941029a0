namespace DalnoDex.Desktop.ViewModels;

/// <summary>정보판 텍스트 섹션 전송 데이터(좌표 범위, 글꼴, 코드/색상 배열)</summary>
public record InfoTextSectionData(int XStart, int XEnd, int YStart, int YEnd, int Font, int[] Codes, int[] Colors);
