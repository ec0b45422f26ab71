using System;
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

    protected ProductSku() { }

    public ProductSku(Guid id) : base(id) { }
}
