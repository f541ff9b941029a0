namespace DibdProtocol.Protocol;

/// <summary>Fields a WRITE must not touch: the module's identity and firmware facts.</summary>
public static class DibdNetV2FieldDestructive
{
    public static IReadOnlySet<DibdNetV2FieldId> ReadOnly { get; } = new HashSet<DibdNetV2FieldId>
    {
        DibdNetV2FieldId.Serial,
        DibdNetV2FieldId.ModelNo,
        DibdNetV2FieldId.FwVersion,
        DibdNetV2FieldId.Fid_FirmwareVersion,
        DibdNetV2FieldId.Fid_BoardID,
    };
}
