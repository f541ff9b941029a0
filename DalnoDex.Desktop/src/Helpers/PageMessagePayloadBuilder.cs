/*
 * Builds a display-message payload for a slot and stamps the page number into its first byte.
 */
using DibdProtocol.Protocol;
using DalnoDex.Desktop.ViewModels;

namespace DalnoDex.Desktop.Helpers;

public static class PageMessagePayloadBuilder
{
    public static byte[] Build(SimulatorViewModel.SlotSettings slot, int pageNumber, int section = 0)
    {
        var payload = MessagePayloadBuilder.Build(
            SimulatorViewModel.SlotToDisplayMessageSpec(slot, 0, (byte)section));
        // Page numbers start at 1 here but at 0 in the byte, clamped to 0–9; page 12 becomes 9.
        if (payload.Length > 0)
            payload[0] = (byte)Math.Clamp(pageNumber - 1, 0, 9);
        return payload;
    }
}
