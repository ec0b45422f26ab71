using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Receive;

/// <summary>A receive-apply record: a draft of parts a department will ask for.</summary>
public class ReceiveApplay : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    /// <summary>The record's number ("WLSL_" and the time it was made).</summary>
    public string ApplayNo { get; set; }
    public string ApplayName { get; set; }
    /// <summary>0: a draft, which may be edited.</summary>
    public int Status { get; set; }
    public int? BusinessType { get; set; }
    public string BusinessNo { get; set; }
    public string BusinessName { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public Guid? RoomId { get; set; }
    public string Remark { get; set; }
    public string CreatorName { get; set; }
    public List<ReceiveApplayItem> Items { get; set; } = new();

    protected ReceiveApplay() { }

    public ReceiveApplay(Guid id) : base(id) { }
}
