using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Purchase;

/// <summary>One line of a purchase application.</summary>
public class PurchaseApplayItem : FullAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected PurchaseApplayItem() { }

    public PurchaseApplayItem(Guid id) : base(id) { }
}
