/*
 * Holds a fixed internal table of four unsigned 32-bit values, Offsets.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Data;

internal static class PageLayout
{
    internal static readonly uint[] Offsets = [3091062056, 3371972883, 4200412296, 3854038166];
}
