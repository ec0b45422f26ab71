/*
 * A line of a demand plan naming the product, SKU and quantity. Its ProductId, ProductName and Num
 * are what ApplyPlanFlowableHelper puts into the ProductCounts variable when the plan's approval
 * starts.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.ApplyProductPlans;

/// <summary>One line of a demand plan.</summary>
public class ApplyProductPlanItem : FullAuditedEntity<long>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    /// <summary>The plan the line belongs to.</summary>
    public Guid RequestProductFormId { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductSkuId { get; set; }
    public string ProductName { get; set; }
    public decimal Num { get; set; }

    public ApplyProductPlanItem() { }

    public ApplyProductPlanItem(long id) : base(id) { }
}
