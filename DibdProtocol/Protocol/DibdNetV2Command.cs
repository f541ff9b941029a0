namespace DibdProtocol.Protocol;

/// <summary>Commands of the dbNet V2 (nRF54L15) UDP protocol. Each reply is its request with bit 7 set (chosen; INFO_READ = 0x05 and INFO_WRITE = 0x06 are the program's).</summary>
public enum DibdNetV2Command : byte
{
    DISCOVER = 0x01,
    READ_REQ = 0x02,
    WRITE_REQ = 0x03,
    RESET_REQ = 0x04,
    INFO_READ = 0x05,
    INFO_WRITE = 0x06,
    DISCOVER_RESP = DISCOVER | 0x80,
    READ_RESP = READ_REQ | 0x80,
    WRITE_RESP = WRITE_REQ | 0x80,
    RESET_RESP = RESET_REQ | 0x80,
    INFO_READ_RESP = INFO_READ | 0x80,
    INFO_WRITE_RESP = INFO_WRITE | 0x80,
}
