using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Inventories;

/// <summary>A ledger entry of stock moving in or out.</summary>
public class InventoryEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected InventoryEntity() { }

    public InventoryEntity(Guid id) : base(id) { }
}
