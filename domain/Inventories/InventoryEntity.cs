using System;
using SparePart.Core;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Inventories;

/// <summary>A ledger entry of stock moving in or out.</summary>
public class InventoryEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    /// <summary>The batch (number) of the form that moved the stock.</summary>
    public string Batch { get; set; }
    public bool IsAccounOf { get; set; }
    public InventoryOperateTypeEnum OperateType { get; set; }
    public decimal Num { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public Guid? OperatorId { get; set; }
    public string OperatorName { get; set; }
    public DateTime OperationTime { get; set; }

    protected InventoryEntity() { }

    public InventoryEntity(Guid id) : base(id) { }
}
