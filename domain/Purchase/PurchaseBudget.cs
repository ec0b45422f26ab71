using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Purchase;

/// <summary>A purchase budget of a department.</summary>
public class PurchaseBudget : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public decimal BudgetAmount { get; set; }
    /// <summary>What approved purchase applications have taken of it.</summary>
    public decimal UsedAmount { get; set; }
    /// <summary>1: the department's current budget; 0: an older one.</summary>
    public int Status { get; set; }
    public string CreatorName { get; set; }
    public string Remark { get; set; }

    protected PurchaseBudget() { }

    public PurchaseBudget(Guid id) : base(id) { }
}
