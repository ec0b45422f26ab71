using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.ProductWarnings;

/// <summary>A stock warning raised for a product.</summary>
public class ProductWarning : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected ProductWarning() { }

    public ProductWarning(Guid id) : base(id) { }
}
