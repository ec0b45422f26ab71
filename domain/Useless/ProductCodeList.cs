using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.SparePart.Useless;

/// <summary>A product code list of an older version; no longer used.</summary>
public class ProductCodeList : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected ProductCodeList() { }

    public ProductCodeList(Guid id) : base(id) { }
}
