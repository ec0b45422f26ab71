using System;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Purchase.Dtos;

/// <summary>Which purchase applications to list.</summary>
public class GetPurchaseApplayDto : PagedAndSortedResultRequestDto
{
    public PurchaseApplayEnum? Status { get; set; }
    public string ApplayNo { get; set; }
    public string ApplayName { get; set; }
    public int? BusinessType { get; set; }
    /// <summary>Bounds of the planned use time.</summary>
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public Guid? DepartmentId { get; set; }
    /// <summary>Part of the number or of the name.</summary>
    public string KeyWords { get; set; }
}

/// <summary>Which purchase application lines to list.</summary>
public class GetPurchaseApplayViewDto : PagedAndSortedResultRequestDto
{
    public int? BusinessType { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string KeyWords { get; set; }
}

/// <summary>Which budgets to list.</summary>
public class GetPurchaseBudgetDto : PagedAndSortedResultRequestDto
{
    public Guid? DepartmentId { get; set; }
}
