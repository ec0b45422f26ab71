/*
 * Data shapes for receive applications, their items and the list filter. The read type and its
 * items carry Ids from EntityDto<Guid>, while the create/update types carry none and nest their
 * items in Items. Status is an int on output but nullable on input, so an input may leave it out.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.Receive.Dtos;

public class ReceiveApplayDto : EntityDto<Guid>
{
    public string ApplayNo { get; set; }
    public string ApplayName { get; set; }
    public int Status { get; set; }
    public int? BusinessType { get; set; }
    public string BusinessNo { get; set; }
    public string BusinessName { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public Guid? RoomId { get; set; }
    public string Remark { get; set; }
    public string CreatorName { get; set; }
    public DateTime CreationTime { get; set; }
    public List<ReceiveApplayItemDto> Items { get; set; }
}

/// <summary>
/// Input of create, update and SaveBatchAsync alike, with the items nested in Items.
/// </summary>
public class CreateUpdateReceiveApplayDto
{
    /// <summary>Given by the service.</summary>
    public string ApplayNo { get; set; }
    public string ApplayName { get; set; }
    /// <summary>0 (or empty in a batch): a draft.</summary>
    public int? Status { get; set; }
    public int? BusinessType { get; set; }
    public string BusinessNo { get; set; }
    public string BusinessName { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public Guid? RoomId { get; set; }
    public string Remark { get; set; }
    public List<CreateUpdateReceiveApplayItemDto> Items { get; set; }
}

public class ReceiveApplayItemDto : EntityDto<Guid>
{
    public Guid ApplayId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    /// <summary>
    /// ApplayNumber is a decimal here, while ProductApplayItemDto of the batch requisition counts
    /// in int.
    /// </summary>
    public decimal ApplayNumber { get; set; }
    public string Remark { get; set; }
}

public class CreateUpdateReceiveApplayItemDto
{
    public Guid ProductId { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public decimal ApplayNumber { get; set; }
    public string Remark { get; set; }
}

/// <summary>Which receive-apply records to list.</summary>
public class GetReceiveApplayDto : PagedAndSortedResultRequestDto
{
    /// <summary>
    /// An int filter, matching the int Status of ReceiveApplayDto.
    /// </summary>
    public int? Status { get; set; }
    public string ApplayNo { get; set; }
    public string ApplayName { get; set; }
    public string BusinessNo { get; set; }
    public int? BusinessType { get; set; }
    /// <summary>Bounds of the planned use time.</summary>
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public Guid? DepartmentId { get; set; }
    /// <summary>Part of the number or of the name.</summary>
    public string KeyWords { get; set; }
}
