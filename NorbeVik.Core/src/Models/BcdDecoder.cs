/*
 * Converts a one-byte hold-time code into milliseconds through a fixed lookup table, so code 15
 * yields 7500.
 */
namespace NorbeVik.Core.Models;

public static class BcdDecoder
{
    public static int HoldTimeToMilliseconds(byte code)
    {
        // Unlisted bytes such as 1 or 99 fall to the default arm and return 0, the same as code 0.
        return code switch
        {
            0 => 0,
            2 => 1000,
            4 => 2000,
            8 => 4000,
            10 => 5000,
            15 => 7500,
            20 => 10000,
            30 => 15000,
            40 => 20000,
            60 => 30000,
            80 => 40000,
            90 => 120000,
            91 => 180000,
            92 => 300000,
            93 => 600000,
            94 => 1800000,
            95 => 3600000,
            96 => 10800000,
            97 => 18000000,
            98 => 32400000,
            _ => 0
        };
    }
}
