/*
 * Carries a full render result: RGB332 pixels, dimensions, one overall error and per-section
 * errors by id.
 */
namespace NorbeVik.Core.Rendering;

using System.Collections.Immutable;
using NorbeVik.Core.Models;
using DibdProtocol.Image;
using DibdProtocol.Model;

public record RenderAllOutcome(byte[] Rgb332, int Width, int Height, RenderError GlobalError, ImmutableDictionary<byte, RenderError> SectionErrors);
