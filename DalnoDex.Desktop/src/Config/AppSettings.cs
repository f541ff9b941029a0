using System.Text.Json;
using System.Text.Json.Serialization;
using DibdProtocol.Transport;

namespace DalnoDex.Desktop.Config;

// ROLE: 전송 모드/연결정보/표시설정/DIBD 전용 설정 데이터 레코드.

public record AppSettings
{
	public const string DefaultOpenPortName = "COM1";

	public TransportType ConnectType { get; init; }
	public string OpenPortName { get; init; } = DefaultOpenPortName;
	public int SerialBaudRate { get; init; } = 115200;
	public int Rs485AddrNum { get; init; }
	public bool IsRs485 { get; init; }
	public string TcpIp { get; init; } = "192.168.0.201";
	public int TcpPort { get; init; } = 5000;
	// DIBD server-mode TCP: PC가 TCP 서버로 Listen할 로컬 바인딩. BottomLed v2 등
	// 발광기가 이 PC에 "전송"으로 접속 요청하는 흐름에서 사용. TcpIp/TcpPort는
	// 기존 Tx(Client) 전송 전용 값이라 Listen 바인딩에 재사용하지 않는다.
	public string ServerTcpAddr { get; init; } = "0.0.0.0";
	public int ServerTcpPort { get; init; } = 5000;
	public string UdpIp { get; init; } = "192.168.1.241";
	public int UdpPort { get; init; } = 5108;
	public bool IsBluetooth { get; init; }
	public bool KeepOpen { get; init; }

	// DIBD 전송 수단 확장:
	public string MqttBroker { get; init; } = "192.168.0.10";
	public int MqttPort { get; init; } = 1883;
	public string MqttUsername { get; init; } = "";
	public string MqttPassword { get; init; } = "";
	public string MqttTransportMode { get; init; } = "TCP";
	public string MqttMac { get; init; } = "";
	public string MqttDeviceName { get; init; } = "";
	public string MqttApiUrl { get; init; } = "";
	public string BlePortName { get; init; } = "";
	public string BleName { get; init; } = "";
	public string BlePassword { get; init; } = "";

	public bool IsAscii { get; init; } = true;
	public bool AsciiUtf16 { get; init; }
	public int ResponseLatencyMs { get; init; } = 1000;
	public int DisplayRowSize { get; init; } = 2;
	public int DisplayColumnSize { get; init; } = 6;
	public int BitsPerPixel { get; init; } = 1;
	public string HowToArrange { get; init; } = "0";
	public int PageMsgCount { get; init; } = 1;
	public int SectionEffectIndex { get; init; }
	public string UploadFirmwarePath { get; init; } = "";
	public string R2UnlockKey { get; init; } = "";
	public string ApiKey { get; init; } = "";
	public string Language { get; init; } = "ko";
	public int SelectedSignalIndex { get; init; }
	public string SelectedSignalName { get; init; } = "";
	public int ColorOrderIndex { get; init; }
	public int ScanOrderIndex { get; init; }
	public bool SimIsRealtimeMessage { get; init; } = true;
	public int SimSectionIndex { get; init; }
	public bool SimIsHexProtocol { get; init; }
	public string FontDirPath { get; init; } = "";
	public int FillColorIndex { get; init; }
	public int BackgroundImageNum { get; init; }
	public int BrightnessIndex { get; init; }

	public int BrightnessMode { get; init; }
	public int BrightnessManual { get; init; } = 100;
	public int BrightnessTime1 { get; init; } = 6;
	public int BrightnessTime2 { get; init; } = 10;
	public int BrightnessTime3 { get; init; } = 18;
	public int BrightnessTime4 { get; init; } = 22;
	public int BrightnessVal1 { get; init; } = 100;
	public int BrightnessVal2 { get; init; } = 75;
	public int BrightnessVal3 { get; init; } = 50;
	public int BrightnessVal4 { get; init; } = 25;

	// CDS 광량 범위(Min/Max) — 0~100 min/max 범위로 마젠타→흰색 그라데이션을
	// 그리는 분류를 따른다. AutoBrightnessConfig.cds_lux_range / cds_bright_range와 1:1.
	public int CdsLuxMin { get; init; } = 50;
	public int CdsLuxMax { get; init; } = 100;
	public int CdsBrightMin { get; init; } = 20;
	public int CdsBrightMax { get; init; } = 100;

	public string LastSchedulePath { get; init; } = "";
	public int AutoTransferInterval { get; init; } = 3;
	public int ResetPageIndex { get; init; }
	public string ThemeId { get; init; } = "Light";

	public string Dcv2LastFilePath { get; init; } = string.Empty;
	public string IpPresetIp { get; init; } = "";
	public string IpPresetSubnet { get; init; } = "";
	public string IpPresetGateway { get; init; } = "";
	public int IpPresetPort { get; init; }

	public double WindowLeft { get; init; } = -1;
	public double WindowTop { get; init; } = -1;
	public double WindowHeight { get; init; } = -1;
	public int LiveOutputScale { get; init; } = 4;
	public bool LiveOutputTopmost { get; init; } = true;
	public int PreviewScaleN { get; init; } = 2;
	public bool IsLogExpanded { get; init; }
	public double LogPanelHeight { get; init; } = 150;

	// 엔지니어 모드: 평소(표준 사용자)엔 숨기는 FPGA/Flash/UDP CH Ack/
	// 밝기 엔드포인트/수신 시뮬/시간표 진단/DIBD 진단 등 도구를 노출한다.
	// F6 핫키·설정 창 체크박스로 토글. 영속화해서 다음 실행에도 유지.
	public bool IsEngineerMode { get; init; }

	// DIBD v2 카드/IP 자동 발견:
	// 자동 발견은 한 번에 카드 한 장만 동기 처리하므로, 다른 카드 제어/구성이 느려지지
	// 않도록 기본값은 OFF이다. 켜면 연결/전송 배지의 "자동인식 중" 표시를 사용한다.
	public bool DbNetV2Enabled { get; init; }

	// 자동 발견이 마지막으로 찾아낸 카드 IP.
	public string DbNetV2TargetIp { get; init; } = "192.168.0.211";

	// 자동 발견이 마지막으로 찾아낸 카드의 Wi-Fi SSID/GroupId. 소프트웨어 업데이트가
	// 같은 카드인지 확인하고 Wi-Fi 접속에 사용한다. 연결 전/구버전 카드는 비워 둔다.
	public string DbNetV2WifiSsid { get; init; } = "";
	public string DbNetV2WifiGroupId { get; init; } = "";

	// 포맷 변경 결과 화면(페이지 미리보기/Live Output)의 Raw 튜브 광 색상 필터.
	// 0=RGB(원본 설정, 필터 없음), 1=R, 2=G, 3=B. 전광판에 쓰는 PNG 포맷 설정
	// 자체(`OutputImageFormat.ColorBitDepth` 등)는 건드리지 않는 순수 화면
	// 진단용 표시 필터 — 백업/복원(BackupRootConfig/BackupPageText)에는 포함하지
	// 않고, 일반 앱 설정(appsettings.json)에 그대로 순직렬화로 접혀 저장된다.
	public int ImageColorDepthIndex { get; init; }

}
