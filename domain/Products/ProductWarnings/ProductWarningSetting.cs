using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Products.ProductWarnings;

/// <summary>The stock limits that raise warnings for a product.</summary>
public class ProductWarningSetting : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected ProductWarningSetting() { }

    public ProductWarningSetting(Guid id) : base(id) { }
}
