namespace NorbeVik.Core;

using NorbeVik.Core.Internal;
using DibdProtocol.Model;
using DibdProtocol.Protocol;

/// <summary>
/// Virtual BELVARIO IBD controller: ingests TX-shaped <c>FE</c> traffic and maintains panel sections plus a scheduler cursor.
/// Safe on a single background thread; UI should receive snapshots or immutable messages.
/// </summary>
public sealed class VirtualControllerCore
{
    private readonly SectionManager _sections = new();

    private readonly PageScheduler _pages = new();

    private readonly FontGroupStore _fonts = new();

    /// <summary>
    /// One lock guards all three stores. Each public read or write takes it, so no caller sees a
    /// section change half-applied.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Applies one DLE-escaped blob (same shape as <see cref="DibdProtocol.Codec.DleFramer.EscapeForSerial"/>): <c>FE LL CC dat… CHK LL</c>.
    /// </summary>
    public ApplyResult ApplyHexFrame(ReadOnlySpan<byte> framedPacket)
    {
        // A frame that fails deframing is reported as a result, not thrown.
        if (!DibdProtocol.Codec.DleFramer.TryDeframe(framedPacket, out byte addr, out byte cmd, out byte[] data))
        {
            return ApplyResult.MalformedFrame("DleFramer.TryDeframe failed");
        }

        return ApplyHexParsed(new DibdProtocol.Protocol.HexParsedResponse(addr, (HexCommand)cmd, data));
    }

    /// <summary>Applies an already-split response (<c>FE LL CMD … CHK LL</c>); used by <see cref="Diff.ReplayEngine"/>.</summary>
    public ApplyResult ApplyHexParsed(DibdProtocol.Protocol.HexParsedResponse parsed)
    {
        // Only DisplayMessage changes state; every other command comes back as Unsupported with
        // its command byte.
        if (parsed.Cmd != HexCommand.DisplayMessage)
        {
            return ApplyResult.Unsupported((byte)parsed.Cmd);
        }

        if (!PacketParser.TryParseDisplayMessagePayload(parsed.Data, out var spec, out var err))
        {
            return ApplyResult.MalformedPayload(err);
        }

        return ApplyDisplayMessage(spec);
    }

    /// <summary>Applies an already-decoded section message (tests and library callers).</summary>
    public ApplyResult ApplyDisplayMessage(DisplayMessageSpec spec)
    {
        lock (_gate)
        {
            // This replaces whatever was stored under that section id.
            _sections.SetSection(spec.Header.Section, spec);
            return ApplyResult.Ok();
        }
    }

    public Models.ControllerState Snapshot()
    {
        lock (_gate)
        {
            // The snapshot is built under the lock, so sections, pages and fonts all come from the
            // same moment.
            return new Models.ControllerState(_sections.Snapshot(), _pages.Snapshot(), _fonts.Current);
        }
    }

    /// <summary>Read-only access to cached logical sections (for rendering and tests).</summary>
    public DisplayMessageSpec GetSection(byte sectionId)
    {
        lock (_gate)
        {
            return _sections.GetSection(sectionId);
        }
    }
}
