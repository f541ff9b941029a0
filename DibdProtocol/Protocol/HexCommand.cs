namespace DibdProtocol.Protocol;

/// <summary>
/// Command byte of a HEX frame. Names from several program generations share one value where they mean the same
/// command. Values the program does not show are placed in free codes and marked "chosen".
/// </summary>
public enum HexCommand : byte
{
    SetScreenSize = 0x40,
    ConfigSetup = SetScreenSize,
    DisplayConfig = SetScreenSize,
    LedPower = 0x41,
    FillScreen = 0x42,
    DDaySet = 0x43,
    SetBrightness = 0x44,
    Brightness = SetBrightness,
    ResetMode = 0x45,
    AutoPowerSchedule = 0x46,
    SyncTime = 0x47,
    TimeSync = SyncTime,
    /// <summary>Chosen: continuous-lighting brightness setting.</summary>
    BrightnessContinuousLighting = 0x48,
    JobThisProcess = 0x49,
    /// <summary>Chosen: display stop (<c>[0x02]</c>) / start (<c>[0x01]</c>).</summary>
    DisplayControl = 0x4A,
    DeleteAllPages = 0x4B,
    MemoryInitialize = DeleteAllPages,
    PageReset = DeleteAllPages,
    /// <summary>Chosen: number of pages in use.</summary>
    PageCount = 0x4C,
    /// <summary>Chosen: animation display setup (<c>[0xF1, …]</c>).</summary>
    AniDisplayConfig = 0x4D,
    BackgroundImage = 0x4F,
    /// <summary>Status reply of the legacy commands; <c>Data[0]</c> = 0x00 OK, 0x10 unknown command, 0x20 unsupported, 0x40 out of range, 0x80 other.</summary>
    StatusResponse = 0x5B,
    ReadTime = 0x66,
    TimeRead = ReadTime,
    ReadVersion = 0x67,
    ReadStatus = 0x69,
    BrightnessSunSensor = ReadStatus,
    Echo = 0x6A,
    ConnectTest = Echo,
    ServerInfo = Echo,
    ReadVersionV5 = 0x6B,
    ReadBoardInfo = 0x6F,
    /// <summary>Chosen: raw block transfer.</summary>
    TransmitAddRawData = 0x90,
    /// <summary>Chosen: PLA-mode schedule data.</summary>
    PlaScheduleData = 0x91,
    /// <summary>Chosen: PLA-mode image block.</summary>
    PlaImageDataBlock = 0x92,
    VideoDataBlock = 0x93,
    DisplayMessage = 0x94,
    DisplayText = DisplayMessage,
    SendMessage = DisplayMessage,
    PageMessage = 0x95,
    InfoMessage = 0x96,
    InfoText = InfoMessage,
    /// <summary>Chosen: PLA-mode video block.</summary>
    PlaVideoDataBlock = 0x98,
    TransmitScheduleData = 0x99,
    ImageDataBlock = 0x9A,
}
