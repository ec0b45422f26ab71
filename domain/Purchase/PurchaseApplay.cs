using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.Purchase;

/// <summary>A purchase application.</summary>
public class PurchaseApplay : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    /// <summary>The application's number ("CG_" and the time it was made).</summary>
    public string ApplayNo { get; set; }
    public string ApplayName { get; set; }
    public PurchaseApplayEnum Status { get; set; }
    public int? BusinessType { get; set; }
    public DateTime? PlanUseTime { get; set; }
    /// <summary>The department that applies; its budget pays.</summary>
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    /// <summary>What the application costs.</summary>
    public decimal TotalAmount { get; set; }
    /// <summary>The department's budget as the applicant saw it.</summary>
    public decimal BudgetAmount { get; set; }
    public string Remark { get; set; }
    /// <summary>The approval process started for the application.</summary>
    public string WorkflowInstanceId { get; set; }
    public string CancelRemark { get; set; }
    /// <summary>The number an outside system gave the application when it was handed over.</summary>
    public string DockNo { get; set; }
    public List<PurchaseApplayItem> Items { get; set; } = new();
    /// <summary>The businesses (orders) the purchase serves.</summary>
    public List<PurchaseApplayBusiness> Orders { get; set; } = new();

    protected PurchaseApplay() { }

    public PurchaseApplay(Guid id) : base(id) { }

    /// <summary>Asks for the approval process (a local event, handled when the application is saved).</summary>
    public void PublishLocalFlowableEventData()
    {
        AddLocalEvent(new PurchaseApplayFlowableEventData { PurchaseApplayId = Id, TenantId = TenantId });
    }

    /// <summary>Tells the other systems (distributed event, sent when the application is saved) that it was approved.</summary>
    public void PublishDistributedEventData(string userName)
    {
        AddDistributedEvent(new PurchaseApplayEto
        {
            Id = Id,
            TenantId = TenantId,
            ApplayNo = ApplayNo,
            ApplayName = ApplayName,
            BusinessType = BusinessType,
            PlanUseTime = PlanUseTime,
            DepartmentId = DepartmentId,
            DepartmentName = DepartmentName,
            TotalAmount = TotalAmount,
            CreatorName = userName,
            Items = Items.Select(i => new PurchaseApplayEto.Item
            {
                ProductId = i.ProductId,
                ProductCode = i.ProductCode,
                ProductName = i.ProductName,
                Num = i.Num,
                Price = i.Price
            }).ToList()
        });
    }
}
