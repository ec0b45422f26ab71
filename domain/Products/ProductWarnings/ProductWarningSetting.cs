using System;
using Jalrinix.SparePart.Products.Products;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.ProductWarnings;

/// <summary>The stock limits that raise warnings for a product in a room (a null room: all rooms).</summary>
public class ProductWarningSetting : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid ProductId { get; set; }
    public StoreProductEntity Product { get; set; }
    public Guid? RoomId { get; set; }
    /// <summary>Above it (when over zero) the stock is too high.</summary>
    public decimal MaxLimit { get; set; }
    /// <summary>Below it the stock is too low.</summary>
    public decimal MinLimit { get; set; }

    protected ProductWarningSetting() { }

    public ProductWarningSetting(Guid id) : base(id) { }

    public ProductWarningSetting(Guid id, Guid productId, Guid? roomId, decimal maxLimit, decimal minLimit, Guid? tenantId) : base(id)
    {
        ProductId = productId;
        RoomId = roomId;
        MaxLimit = maxLimit;
        MinLimit = minLimit;
        TenantId = tenantId;
    }
}
