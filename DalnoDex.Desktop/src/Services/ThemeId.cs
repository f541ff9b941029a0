/*
 * Six themes, Light plus five dark ones; Light is the zero default.
 */
namespace DalnoDex.Desktop.Services;

public enum ThemeId
{
    Light,
    DarkPureBlack,
    DarkGitHub,
    DarkObsidian,
    DarkCursor,
    DarkSlate
}
