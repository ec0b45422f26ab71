using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Receive;

/// <summary>One line of a receive-apply record.</summary>
public class ReceiveApplayItem : FullAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    /// <summary>The record the line belongs to.</summary>
    public Guid ApplayId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public decimal ApplayNumber { get; set; }
    public string Remark { get; set; }

    /// <summary>A new line (as the object mapper makes it from its DTO) with an id of its own, so that the lines of one record differ before they are saved.</summary>
    protected ReceiveApplayItem() : this(Guid.NewGuid()) { }

    public ReceiveApplayItem(Guid id) : base(id) { }
}
