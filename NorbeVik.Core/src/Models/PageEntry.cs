/*
 * Declares PageEntry, a record with no members, so any two instances compare equal.
 */
namespace NorbeVik.Core.Models;

public record PageEntry
{
}
