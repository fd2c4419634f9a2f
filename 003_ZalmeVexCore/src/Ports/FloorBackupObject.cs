/*
 * Snapshot of one floor object in a section, with its position, size, rotation, shape, colour and
 * optional image and text.
 */
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

public sealed record FloorBackupObject(
    Guid Id,
    Guid SectionId,
    string Kind,
    int X,
    int Y,
    int Width,
    int Height,
    int Rotation,
    string Shape,
    string? ImageFile,
    string Color,
    string? Text);
