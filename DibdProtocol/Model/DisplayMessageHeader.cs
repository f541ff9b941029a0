namespace DibdProtocol.Model;

/// <summary>
/// The 16 header bytes of a HEX display message (<c>HexCommand.DisplayMessage</c>), one property per byte, in payload order.
/// <list type="bullet">
/// <item>0 <see cref="MessageType"/>: 0 = realtime, n = page n; 1 <see cref="Section"/>; 2 <see cref="Countdown"/>: repeat count (99 = endless);</item>
/// <item>3 <see cref="ApplyDisplay"/>: 1 = show at once; 4 <see cref="CharCode"/>; 5 <see cref="FontLevel"/>: font-size code;</item>
/// <item>6/7 <see cref="EnterEffect"/>/<see cref="ExitEffect"/>: effect codes; 8 <see cref="FontGroup"/>; 9 <see cref="EnterSpeed"/>;</item>
/// <item>10 <see cref="EffectTime"/>: hold code; 11-14 <see cref="StartX"/>..<see cref="EndY"/>: area in 4-px units (0 = canvas edge); 15 <see cref="BackgroundImage"/>.</item>
/// </list>
/// Callers of other generations name the same bytes differently: the second constructor and the alias properties
/// (<see cref="MsgType"/>, <see cref="XStart"/>, <see cref="EffectIn"/>, <see cref="Speed"/>, …) map those names onto the same bytes.
/// </summary>
public sealed record DisplayMessageHeader(
    byte MessageType,
    byte Section,
    byte Countdown,
    byte ApplyDisplay,
    CharCode CharCode,
    byte FontLevel,
    byte EnterEffect,
    byte ExitEffect,
    byte FontGroup,
    byte EnterSpeed,
    byte EffectTime,
    byte StartX,
    byte StartY,
    byte EndX,
    byte EndY,
    byte BackgroundImage)
{
    /// <summary>
    /// The same 16 bytes under the names of the ASCII-attribute generation. The trailing optional parameter only keeps the
    /// signature apart from the primary constructor, so plain positional calls still bind to that one.
    /// </summary>
    public DisplayMessageHeader(
        byte MsgType, byte SectionNo, byte Repeat, byte Enter, CharCode Encoding, byte Speed,
        byte Convert, byte Height, byte Reserved, byte ScrollStart, byte ScrollWide,
        byte XPos, byte YPos, byte XWorking, byte YWorking, byte PausePeriod, bool legacyNames = true)
        : this(MsgType, SectionNo, Repeat, Enter, Encoding, Speed, Convert, Height, Reserved, ScrollStart, ScrollWide,
            XPos, YPos, XWorking, YWorking, PausePeriod)
    {
    }

    public byte MsgType { get => MessageType; init => MessageType = value; }
    public byte XStart { get => StartX; init => StartX = value; }
    public byte YStart { get => StartY; init => StartY = value; }
    public byte XEnd { get => EndX; init => EndX = value; }
    public byte YEnd { get => EndY; init => EndY = value; }
    public byte EffectIn => EnterEffect;
    public byte EffectOut => ExitEffect;
    /// <summary>Effect / scroll speed (byte 9).</summary>
    public byte Speed => EnterSpeed;
    /// <summary>Font-size code (byte 5), see <see cref="FontSizeCodeHelper.ToPixels"/>.</summary>
    public byte FontSize => FontLevel;
    /// <summary>Hold-time code (byte 10).</summary>
    public byte HoldTime => EffectTime;
}
