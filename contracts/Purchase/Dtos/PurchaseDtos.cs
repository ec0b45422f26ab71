/*
 * Data shapes for purchase applications, their lines, their business references and department
 * budgets. Each read type derives from EntityDto<Guid> and so carries an Id, while each
 * create/update type has none, so the key travels apart from the payload. An application nests its
 * lines in Items and its business references in Orders, on both the read and the write side. The
 * view type flattens one line together with its parent application's fields.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Purchase.Dtos;

/// <summary>
/// Read model of one application; unlike the input it also carries the number, the workflow
/// instance, the cancel remark, the dock number, the creator and the creation time, none of which a
/// caller can send.
/// </summary>
public class PurchaseApplayDto : EntityDto<Guid>
{
    public string ApplayNo { get; set; }
    public string ApplayName { get; set; }
    public PurchaseApplayEnum Status { get; set; }
    public int? BusinessType { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal BudgetAmount { get; set; }
    public string Remark { get; set; }
    public string WorkflowInstanceId { get; set; }
    public string CancelRemark { get; set; }
    public string DockNo { get; set; }
    public Guid? CreatorId { get; set; }
    public DateTime CreationTime { get; set; }
    public List<PurchaseApplayItemDto> Items { get; set; }
    public List<PurchaseApplayBusinessDto> Orders { get; set; }
}

/// <summary>
/// Serves as both the create and the update input of the application service, with the lines and
/// business references sent along in Items and Orders.
/// </summary>
public class CreateUpdatePurchaseApplayDto
{
    public string ApplayName { get; set; }
    /// <summary>编辑中 keeps it a draft; 待审批 submits it.</summary>
    public PurchaseApplayEnum Status { get; set; }
    public int? BusinessType { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal BudgetAmount { get; set; }
    public string Remark { get; set; }
    public List<CreateUpdatePurchaseApplayItemDto> Items { get; set; }
    public List<CreateUpdatePurchaseApplayBusinessDto> Orders { get; set; }
}

/// <summary>
/// ApplayId names the owning application; Num and Price are decimals, so fractional quantities fit.
/// </summary>
public class PurchaseApplayItemDto : EntityDto<Guid>
{
    public Guid ApplayId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public decimal Num { get; set; }
    public decimal Price { get; set; }
    public string Remark { get; set; }
}

public class CreateUpdatePurchaseApplayItemDto
{
    public Guid ProductId { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public decimal Num { get; set; }
    public decimal Price { get; set; }
    public string Remark { get; set; }
}

/// <summary>A line of a purchase application with its application's data.</summary>
public class PurchaseApplayViewDto : EntityDto<Guid>
{
    /// <summary>
    /// ApplayId ties a row to its application, so rows that share it come from one application and
    /// repeat its fields and Orders.
    /// </summary>
    public Guid ApplayId { get; set; }
    public string ApplayNo { get; set; }
    public string ApplayName { get; set; }
    public int? BusinessType { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public string DockNo { get; set; }
    public string CancelRemark { get; set; }
    public Guid ProductId { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public decimal Num { get; set; }
    public decimal Price { get; set; }
    public string Remark { get; set; }
    public List<PurchaseApplayBusinessDto> Orders { get; set; }
}

/// <summary>
/// UsedAmount sits beside BudgetAmount, and Status is a plain int rather than an enum.
/// </summary>
public class PurchaseBudgetDto : EntityDto<Guid>
{
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public decimal BudgetAmount { get; set; }
    public decimal UsedAmount { get; set; }
    public int Status { get; set; }
    public string CreatorName { get; set; }
    public string Remark { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>
/// Only department, amount and remark can be sent; UsedAmount and Status have no input here.
/// </summary>
public class CreateUpdatePurchaseBudgetDto
{
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public decimal BudgetAmount { get; set; }
    public string Remark { get; set; }
}

public class PurchaseApplayBusinessDto : EntityDto<Guid>
{
    public string BusinessNo { get; set; }
    public string BusinessName { get; set; }
}

/// <summary>
/// Input form of a business reference, with the same number and name but no Id.
/// </summary>
public class CreateUpdatePurchaseApplayBusinessDto
{
    public string BusinessNo { get; set; }
    public string BusinessName { get; set; }
}
