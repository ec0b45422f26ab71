using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.ApplyProductPlans;

/// <summary>One line of a demand plan.</summary>
public class ApplyProductPlanItem : FullAuditedEntity<long>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected ApplyProductPlanItem() { }

    public ApplyProductPlanItem(long id) : base(id) { }
}
