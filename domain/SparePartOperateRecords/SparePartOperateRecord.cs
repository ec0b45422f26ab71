/*
 * Holds one operation record as a multi-tenant, fully audited aggregate: the product touched, the
 * kind of inventory operation, the quantity, and who did it, by id and by name.
 */
using System;
using SparePart.Core;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.SparePartOperateRecords;

/// <summary>A record of an operation on a form.</summary>
public class SparePartOperateRecord : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public InventoryOperateTypeEnum InventoryOperateType { get; set; }
    public decimal Count { get; set; }
    public string Remark { get; set; }
    /// <summary>The user who did it.</summary>
    public Guid? Operator { get; set; }
    public string OperateName { get; set; }

    /// <summary>
    /// Protected, so outside code must supply an id through the other constructor.
    /// </summary>
    protected SparePartOperateRecord() { }

    public SparePartOperateRecord(Guid id) : base(id) { }
}
