/*
 * Supplies IIdGenerator ids as version 7 UUIDs, which sort by creation time.
 */
namespace ZalmeVex.Core.Ports;

public sealed class UuidV7Generator : IIdGenerator
{
    public Guid NewId() => Guid.CreateVersion7();
}
