using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Purchase;

/// <summary>A purchase application.</summary>
public class PurchaseApplay : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected PurchaseApplay() { }

    public PurchaseApplay(Guid id) : base(id) { }
}
