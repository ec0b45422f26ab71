using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Receive;

/// <summary>A receive-apply record.</summary>
public class ReceiveApplay : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected ReceiveApplay() { }

    public ReceiveApplay(Guid id) : base(id) { }
}
