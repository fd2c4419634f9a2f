using System;

namespace ZalmeVex.Core.Ports
{
    /// <summary>樓面備份：區域（含背景圖與排序）。</summary>
    public sealed record FloorBackupSection(
        Guid Id,
        string Name,
        int SortOrder,
        string ImageFile,
        int ImageWidth,
        int ImageHeight);

    /// <summary>樓面備份：桌位（格線位置、座位數、自由座標、尺寸、形狀、旋轉與桌型）。</summary>
    public sealed record FloorBackupTable(
        Guid Id,
        Guid SectionId,
        string Name,
        int GridRow,
        int GridCol,
        int Seats,
        int? X,
        int? Y,
        int Width,
        int Height,
        string Shape,
        int Rotation,
        Guid? TypeId);

    /// <summary>樓面備份：桌型。</summary>
    public sealed record FloorBackupType(
        Guid Id,
        string Name,
        string Shape,
        string ImageFile);
}
