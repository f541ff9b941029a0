using DibdProtocol.Codec;

namespace DibdProtocol.Protocol;

/// <summary>
/// Commands of the Bluetooth module, sent raw over its serial port in code page 949. Chosen form (the callers show only the
/// reply <c>![DIBD BLE OK!]</c>): <c>![DIBD BLE {VERB}[,arg…]!]</c>.
/// </summary>
public static class BleCommandBuilder
{
    public const string Prefix = "![DIBD BLE ";

    public static byte[] Search() => Build("SEARCH");

    public static byte[] Set(string name, string password) => Build($"SET,{name},{password}");

    public static byte[] Begin(string password) => Build($"BEGIN,{password}");

    public static byte[] End(string password) => Build($"END,{password}");

    private static byte[] Build(string body) => EncodingConverter.EucKr.GetBytes(Prefix + body + "!]");
}
