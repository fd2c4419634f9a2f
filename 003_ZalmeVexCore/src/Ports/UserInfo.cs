using System;

namespace ZalmeVex.Core.Ports;

/// <summary>
/// ユーザー（POS入力操作者）の読み取り用情報
/// 値割引時の上司権限付与などの判定に使用する。
/// </summary>
/// <param name="Id">ユーザーID（UserMaster.MasterId 相当）</param>
/// <param name="Username">ユーザー名</param>
/// <param name="DisplayName">表示名（漢字氏名）</param>
/// <param name="IsSupervisor">上司権限（マスタの「上司権限」列由来）</param>
/// <param name="CanDiscount">値割引権限（マスタの「値割引」列由来）</param>
/// <![CDATA[
/// [DCDsgn:TypeResponsibility]
/// - 型: UserInfo (POSレジ入力操作者の権限読み取り情報)
/// - 知っていること:
///   - Id / Username / DisplayName / IsSupervisor / CanDiscount
/// - してはならないこと:
///   - データベースアクセス
/// - 協調して引き受けるもの:
///   - IPosTransactionPort.GetUserAsync が返す（未登録時は null）
/// ]]>
/// [DCDsgn:Flow]
/// (ZalmeVex.Core.Ports.IPosTransactionPort) --返す--> (UserInfo)
/// [DCDsgn:DirectoryMapping]
/// - ZalmeVex.Core -> Ports (他レイヤーへ依存しないコアの抽象)
/// [DCDsgn:RelatedSpecs]
/// - ZalmeVex.Core.Ports.IPosTransactionPort
/// [DCDsgn:DirectoryLayout]
/// - src/ZalmeVex.Core/Ports/UserInfo.cs
/// ]]>
public sealed record UserInfo(long Id, string Username, string DisplayName, bool IsSupervisor, bool CanDiscount)
{
    /// <summary>値割引権限あり時の既定の値引き上限（円単位）</summary>
    public const decimal DefaultDiscountLimit = 10m;

    /// <summary>
    /// 値引き上限（円単位）。
    /// 既定値：値割引権限ありは DefaultDiscountLimit、なしは 0。
    /// </summary>
    public decimal DiscountLimit { get; init; } = CanDiscount ? DefaultDiscountLimit : 0m;

    /// <summary>
    /// 保存値（UserMaster.Reserve2）から値引き上限を求めるファクトリ。
    /// 値があれば 0〜99 の範囲に収める。
    /// NULL 時は値割引権限ありで DefaultDiscountLimit、なしで 0 を返す。
    /// </summary>
    public static decimal LimitOf(bool canDiscount, long? stored)
        => stored.HasValue
            ? Math.Clamp(stored.Value, 0, 99)
            : (canDiscount ? DefaultDiscountLimit : 0m);
}
