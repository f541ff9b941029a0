namespace DibdProtocol.Dcv2;

/// <summary>A playlist row being edited: the content id and its display time in seconds as typed.</summary>
public sealed class Dcv2PlaylistItem
{
    public Dcv2PlaylistItem(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }
    /// <summary>Seconds as text (1..3600 is accepted when sent); a new row shows 10.</summary>
    public string DurationText { get; set; } = "10";
}
