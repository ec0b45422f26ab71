using System;
using System.Collections.Generic;

namespace Jalrinix.SparePart.RequestProductForms.Dtos;

/// <summary>A requisition or a borrowing to make.</summary>
public class CreateRequestFormDto
{
    /// <summary>The approval process chosen (a requisition needs one).</summary>
    public string ProcessDefinitionKey { get; set; }
    /// <summary>The requester; the signed-in user when empty.</summary>
    public Guid? RequestUserId { get; set; }
    public Guid? RoomId { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    /// <summary>The unit whose managers approve; for a requisition the requesting unit when empty.</summary>
    public Guid? AuditOrganizationUnitId { get; set; }
    public string UserPlace { get; set; }
    public string Remark { get; set; }
    public int? BusinessType { get; set; }
    public string BusinessNo { get; set; }
    public string BusinessName { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public List<CreateRequestFormItemDto> Items { get; set; }
}

public class CreateRequestFormItemDto
{
    public Guid ProductId { get; set; }
    public int Num { get; set; }
}
