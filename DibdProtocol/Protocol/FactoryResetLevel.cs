namespace DibdProtocol.Protocol;

/// <summary>Factory reset depth: Hard keeps only MAC and password; Soft clears schedules and realtime messages (M9, firmware V3.6.1+).</summary>
public enum FactoryResetLevel
{
    Hard,
    Soft,
}
