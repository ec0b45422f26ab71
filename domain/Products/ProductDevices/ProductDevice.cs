/*
 * Entity marking a product as a device; it holds the product id, the product navigation and a
 * maintenance period.
 */
using System;
using Jalrinix.SparePart.Products.Products;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.ProductDevices;

/// <summary>A product kept as a device, with its maintenance period.</summary>
public class ProductDevice : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid ProductId { get; set; }
    public StoreProductEntity Product { get; set; }
    /// <summary>Days between two maintenances.</summary>
    public int MaintenancePeriod { get; set; }

    protected ProductDevice() { }

    /// <summary>
    /// The caller passes the tenant in; ProductDeviceManager passes the current tenant.
    /// </summary>
    public ProductDevice(Guid id, Guid productId, int maintenancePeriod, Guid? tenantId) : base(id)
    {
        ProductId = productId;
        MaintenancePeriod = maintenancePeriod;
        TenantId = tenantId;
    }
}
