using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Purchase;

/// <summary>A purchase budget.</summary>
public class PurchaseBudget : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected PurchaseBudget() { }

    public PurchaseBudget(Guid id) : base(id) { }
}
