using System;
using SparePart.Core;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreFroms;

/// <summary>One line of a store form: a product, its room and shelf.</summary>
public class StoreFormItemEntity : FullAuditedEntity<long>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid FormId { get; set; }
    public StoreFormEntity StoreForm { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    /// <summary>The SKU the line took from or counted, if any.</summary>
    public Guid? ProductSkuId { get; set; }
    public Guid RoomId { get; set; }
    /// <summary>The shelf (store room area) of the line, if any.</summary>
    public Guid? ShelfId { get; set; }
    public string Unit { get; set; }
    public Guid? FactoryId { get; set; }
    public string FactoryName { get; set; }
    public Guid? SupplierId { get; set; }
    public string SupplierName { get; set; }
    public decimal? Warranty { get; set; }
    public WarrantyTypeEnum? WarrantyType { get; set; }
    public DateTime? ProductionDate { get; set; }
    /// <summary>The day the goods expire (made on, plus the warranty).</summary>
    public DateTime? ProductionInDate { get; set; }
    public decimal? Price { get; set; }
    public decimal? TotalPrice { get; set; }
    public decimal Num { get; set; }
    /// <summary>The quantity that stands after amendments; zero until one is made.</summary>
    public decimal RealNum { get; set; }
    /// <summary>For stock-taking: the quantity the SKU held before the count.</summary>
    public decimal? NumBefore { get; set; }
    /// <summary>The pieces' asset codes, comma-separated.</summary>
    public string AssetCodes { get; set; }

    public StoreFormItemEntity() { }

    public StoreFormItemEntity(long id) : base(id) { }
}
