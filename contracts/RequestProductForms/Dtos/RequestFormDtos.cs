/*
 * Read shapes of request forms and their items. RequestFormBaseDto holds a form's own fields, with
 * FormType telling the kinds apart, and RequestFormDto adds the room names and the items that the
 * requisition, borrow and move services return. An item links back to its form by
 * RequestProductFormId and can also carry its product and its form.
 */
using System;
using System.Collections.Generic;
using Jalrinix.SparePart.Products.Products;
using SparePart.Core;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.SparePart.RequestProductForms.Dtos;

public class RequestFormBaseDto : EntityDto<Guid>
{
    public string Code { get; set; }
    public string Title { get; set; }
    public RequestFormTypeEnum FormType { get; set; }
    public RequestProductFormStateEnum State { get; set; }
    public Guid? RequestUserId { get; set; }
    public string RequestUserName { get; set; }
    public DateTime RequestDate { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    public Guid? RoomId { get; set; }
    /// <summary>
    /// ToRoomId is the target room of a move; RoomName and ToRoomName in RequestFormDto name these
    /// two rooms.
    /// </summary>
    public Guid? ToRoomId { get; set; }
    public string UserPlace { get; set; }
    public string Remark { get; set; }
    public int? BusinessType { get; set; }
    public string BusinessNo { get; set; }
    public string BusinessName { get; set; }
    public DateTime? PlanUseTime { get; set; }
    public string WorkflowTemplateInstanceId { get; set; }
    public string CancelRemark { get; set; }
    public string DockNo { get; set; }
    public DateTime CreationTime { get; set; }
}

public class RequestFormDto : RequestFormBaseDto
{
    public string RoomName { get; set; }
    public string ToRoomName { get; set; }
    public List<RequestFormItemDto> Items { get; set; }
}

/// <summary>
/// Items are keyed by long, unlike forms, which are keyed by Guid.
/// </summary>
public class RequestFormItemDto : EntityDto<long>
{
    public Guid RequestProductFormId { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductSkuId { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string ProductSpec { get; set; }
    /// <summary>
    /// Num is an int here, while stock quantities elsewhere are decimal.
    /// </summary>
    public int Num { get; set; }
    public string Remark { get; set; }
    public ProductDto Product { get; set; }
    /// <summary>The item's form, in the item list.</summary>
    public RequestFormDto RequestProductFormDto { get; set; }
}
