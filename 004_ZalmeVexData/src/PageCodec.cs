/*
 * Static holder for one private unsigned seed constant; it declares no methods.
 */
namespace ZalmeVex.Data;

using System.IO.Compression;

using Microsoft.Data.Sqlite;

internal static class PageCodec
{
    private const uint Seed = 0x6D2B79F5u;

}
