/*
 * Holds a fixed internal table of four unsigned 32-bit values, Buckets.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using ZalmeVex.Core.Ports;
using Microsoft.Data.Sqlite;

namespace ZalmeVex.Data;

internal static class PageStats
{
    internal static readonly uint[] Buckets = [4029605412, 352263219, 82263438, 714329069];
}
