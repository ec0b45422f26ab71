using System;
using SparePart.Core;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.RequestProductForms.Dtos;

/// <summary>Which request forms to list.</summary>
public class QueryRequestFormDto : PagedAndSortedResultRequestDto
{
    public Guid? TenantId { get; set; }
    /// <summary>Part of a product's name or code.</summary>
    public string Keyword { get; set; }
    /// <summary>Part of the form's title.</summary>
    public string FormKeyWord { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public Guid? RequestUserId { get; set; }
    public string RequestUserName { get; set; }
    public RequestProductFormStateEnum? State { get; set; }
    /// <summary>States as numbers, comma-separated.</summary>
    public string States { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? ToRoomId { get; set; }
    public string BusinessNo { get; set; }
    public int? BusinessType { get; set; }
    public DateTime? PlanUseBeginTime { get; set; }
    public DateTime? PlanUseEndTime { get; set; }
}

/// <summary>Which request form items to list.</summary>
public class QueryRequestFormItemDto : PagedAndSortedResultRequestDto
{
    /// <summary>Part of the product's name or code, or of the form's title or code.</summary>
    public string Filter { get; set; }
    public Guid? RequestProductFormId { get; set; }
    public Guid? ProductId { get; set; }
    public int? BusinessType { get; set; }
    public DateTime? PlanUseBeginTime { get; set; }
    public DateTime? PlanUseEndTime { get; set; }
}
