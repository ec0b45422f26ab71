using System;
using System.Collections.Generic;

namespace Jalrinix.SparePart.Purchase.Dtos;

/// <summary>One requisition of a batch: a department asks for parts of one room.</summary>
public class CreateReceiveApplayDto
{
    public Guid? DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    public Guid? RoomId { get; set; }
    public int? BusinessType { get; set; }
    public string BusinessNo { get; set; }
    public string BusinessName { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public string Remark { get; set; }
    public List<ProductApplayItemDto> Items { get; set; }
}

/// <summary>A count of a product asked for (from a room).</summary>
public class ProductApplayItemDto
{
    public Guid? RoomId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; }
    public int ApplayNumber { get; set; }
    public string Remark { get; set; }
}
