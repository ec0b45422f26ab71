using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Tags;

/// <summary>A label that products carry, such as "设备" for devices.</summary>
public class Tag : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string Name { get; set; }

    protected Tag() { }

    public Tag(Guid id, string name, Guid? tenantId = null) : base(id)
    {
        Name = name;
        TenantId = tenantId;
    }
}
