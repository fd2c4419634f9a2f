namespace ZalmeVex.Core.Ports;

/// <summary>
/// 商品グループの読み取り用情報
/// POSレジの商品グループボタン表示などに使用する。
/// </summary>
/// <param name="Id">グループID</param>
/// <param name="Name">グループ名</param>
/// <param name="ShortName">略称</param>
/// <param name="Color">表示色（hex）</param>
/// <param name="SortOrder">並び順</param>
/// <param name="ShowInSale">POSレジ商品ボタン表示フラグ</param>
/// <![CDATA[
/// [DCDsgn:TypeResponsibility]
/// - 型: ProductGroupInfo (POSレジ用商品グループ読み取り情報)
/// - 知っていること:
///   - Id / Name / ShortName / Color / SortOrder / ShowInSale
/// - してはならないこと:
///   - データベースアクセス
/// - 協調して引き受けるもの:
///   - IPosTransactionPort.GetProductGroupsForSaleAsync が列挙で返す
/// ]]>
/// [DCDsgn:Flow]
/// (ZalmeVex.Core.Ports.IPosTransactionPort) --列挙で返す--> (ProductGroupInfo)
/// [DCDsgn:DirectoryMapping]
/// - ZalmeVex.Core -> Ports (他レイヤーへ依存しないコアの抽象)
/// [DCDsgn:RelatedSpecs]
/// - ZalmeVex.Core.Ports.IPosTransactionPort
/// - ZalmeVex.Core.Ports.ProductInfo
/// [DCDsgn:DirectoryLayout]
/// - src/ZalmeVex.Core/Ports/ProductGroupInfo.cs
/// ]]>
public sealed record ProductGroupInfo(long Id, string Name, string ShortName, string Color, int SortOrder,
    bool ShowInSale = true);
