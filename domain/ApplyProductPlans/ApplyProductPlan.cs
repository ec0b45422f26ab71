using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.ApplyProductPlans;

/// <summary>A spare-part demand plan.</summary>
public class ApplyProductPlan : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    /// <summary>The plan's number, given by <see cref="IApplyProductPlanManager"/>.</summary>
    public string Code { get; set; }
    public string Title { get; set; }
    public ApplyProductPlanStateEnum State { get; set; }
    public Guid? RequestUserId { get; set; }
    public string RequestUserName { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    /// <summary>When the parts will be used: from, to.</summary>
    public DateTime? BegPlanUseDate { get; set; }
    public DateTime? EndPlanUseDate { get; set; }
    public int? BusinessType { get; set; }
    public string UserPlace { get; set; }
    public string Remark { get; set; }
    /// <summary>The approval process started for the plan.</summary>
    public string WorkflowTemplateInstanceId { get; set; }
    public string CancelRemark { get; set; }
    public List<ApplyProductPlanItem> RequestProductFormItems { get; set; } = new();

    protected ApplyProductPlan() { }

    public ApplyProductPlan(Guid id) : base(id) { }
}
