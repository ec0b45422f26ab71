using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.ApplyProductPlans;

/// <summary>A spare-part demand plan.</summary>
public class ApplyProductPlan : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected ApplyProductPlan() { }

    public ApplyProductPlan(Guid id) : base(id) { }
}
