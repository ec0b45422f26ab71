using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreFroms;

/// <summary>A store form: goods put in, taken out or counted in a store room.</summary>
public class StoreFormEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public List<StoreFormItemEntity> StoreFormItems { get; set; } = new();

    protected StoreFormEntity() { }

    public StoreFormEntity(Guid id) : base(id) { }
}
