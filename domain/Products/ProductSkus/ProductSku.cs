using System;
using Jalrinix.SparePart.StoreRoomWarnings;
using SparePart.Core;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.ProductSkus;

/// <summary>The stock of one product on one shelf of a store room.</summary>
public class ProductSku : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public Guid? FactoryId { get; set; }
    public string FactoryName { get; set; }
    public Guid? SupplierId { get; set; }
    public string SupplierName { get; set; }
    public string Unit { get; set; }
    public Guid RoomId { get; set; }
    /// <summary>The shelf (store room area) that holds the stock.</summary>
    public Guid? ShelfId { get; set; }
    public decimal Num { get; set; }
    /// <summary>The day the stock expires (made on, plus the warranty).</summary>
    public DateTime? ProductionInDate { get; set; }

    public ProductSku() { }

    public ProductSku(Guid id) : base(id) { }

    public string ProductCode { get; set; }
    public DateTime? ProductionDate { get; set; }
    public decimal? Warranty { get; set; }
    public WarrantyTypeEnum? WarrantyType { get; set; }
    /// <summary>The asset codes of the pieces held, comma-separated.</summary>
    public string AssetCodes { get; set; }
    /// <summary>The value of the stock put in when the SKU was made.</summary>
    public decimal? TatolMoeny { get; set; }
    public DateTime? LatestPurchasingDate { get; set; }
    public decimal? LatestPurchasingPrice { get; set; }
    /// <summary>The product's stock row of the room, if any.</summary>
    public StoreRoomWarning StoreRoomWarning { get; set; }

    /// <summary>Adds to the stock held (a negative number takes from it).</summary>
    public void AddNum(decimal num)
    {
        Num += num;
    }
}
