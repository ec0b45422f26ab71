using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Receive;

/// <summary>One line of a receive-apply record.</summary>
public class ReceiveApplayItem : FullAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected ReceiveApplayItem() { }

    public ReceiveApplayItem(Guid id) : base(id) { }
}
