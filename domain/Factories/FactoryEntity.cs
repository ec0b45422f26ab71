using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Factories;

/// <summary>A maker of products; its name is unique.</summary>
public class FactoryEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string FactoryName { get; set; }

    protected FactoryEntity() { }

    public FactoryEntity(Guid id) : base(id) { }
}
