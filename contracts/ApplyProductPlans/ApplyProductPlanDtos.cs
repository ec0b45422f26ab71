/*
 * Request and response shapes for demand plans: a plan header with its item lines, the input used
 * both to create and to update a plan, and the paged filter for listing plans.
 * ApplyProductPlanItemDto serves both directions, so the same line shape is read back in
 * ApplyProductPlanDto and sent in CreateApplyProductPlanDto. Plans are keyed by Guid, lines by
 * long.
 */
using System;
using System.Collections.Generic;
using Jalrinix.SparePart.Products.Products;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.ApplyProductPlans;

public class ApplyProductPlanDto : EntityDto<Guid>
{
    public string Code { get; set; }
    public string Title { get; set; }
    public ApplyProductPlanStateEnum State { get; set; }
    public Guid? RequestUserId { get; set; }
    public string RequestUserName { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    public DateTime? BegPlanUseDate { get; set; }
    public DateTime? EndPlanUseDate { get; set; }
    public int? BusinessType { get; set; }
    public string UserPlace { get; set; }
    public string Remark { get; set; }
    /// <summary>
    /// Kept as a string, unlike the Guid ids around it.
    /// </summary>
    public string WorkflowTemplateInstanceId { get; set; }
    public string CancelRemark { get; set; }
    public DateTime CreationTime { get; set; }
    public List<ApplyProductPlanItemDto> Items { get; set; }
}

public class ApplyProductPlanItemDto : EntityDto<long>
{
    public Guid RequestProductFormId { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductSkuId { get; set; }
    public string ProductName { get; set; }
    /// <summary>
    /// Decimal, so a line can ask for a fractional quantity such as 2.5 of a unit.
    /// </summary>
    public decimal Num { get; set; }
    /// <summary>
    /// A nested copy of the product next to the flat ProductId and ProductName; because input lines
    /// reuse this type, it is part of their shape too.
    /// </summary>
    public ProductDto Product { get; set; }
}

/// <summary>A demand plan to write or to change; <see cref="State"/> Audit submits it.</summary>
public class CreateApplyProductPlanDto
{
    /// <summary>The requester; the signed-in user when empty.</summary>
    public Guid? RequestUserId { get; set; }
    public ApplyProductPlanStateEnum State { get; set; }
    public DateTime? BegPlanUseDate { get; set; }
    public DateTime? EndPlanUseDate { get; set; }
    public int? BusinessType { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    public string UserPlace { get; set; }
    public string Remark { get; set; }
    public List<ApplyProductPlanItemDto> Items { get; set; }
}

/// <summary>Which demand plans to list.</summary>
public class GetApplyProductPlanDto : PagedAndSortedResultRequestDto
{
    /// <summary>Only named as the default sort.</summary>
    public DateTime? CreationTime { get; set; }
    /// <summary>Part of a product's name or code.</summary>
    public string Keyword { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>
    /// Nullable, so a list request can leave the state unset like the other optional filters.
    /// </summary>
    public ApplyProductPlanStateEnum? State { get; set; }
}
