using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.SparePartOperateRecords;

/// <summary>A record of an operation on a form.</summary>
public class SparePartOperateRecord : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }

    protected SparePartOperateRecord() { }

    public SparePartOperateRecord(Guid id) : base(id) { }
}
