using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.SparePart.Useless;

/// <summary>A product name list of an older version; no longer used.</summary>
public class ProductNameList : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected ProductNameList() { }

    public ProductNameList(Guid id) : base(id) { }
}
