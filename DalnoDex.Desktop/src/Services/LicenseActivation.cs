/*
 * Declares an immutable record holding a licensed flag plus anchor and product-class strings.
 */
namespace DalnoDex.Desktop.Services;

public sealed record LicenseStatus(bool Licensed, string Anchor, string ProductClass);
