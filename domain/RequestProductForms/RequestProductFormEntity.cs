using System;
using System.Collections.Generic;
using SparePart.Core;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.RequestProductForms;

/// <summary>A request form: a requisition, a borrowing or a move between rooms.</summary>
public class RequestProductFormEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    /// <summary>The form's number, given by <see cref="IRequestProductFormManager"/>.</summary>
    public string Code { get; set; }
    public string Title { get; set; }
    public RequestFormTypeEnum FormType { get; set; }
    public RequestProductFormStateEnum State { get; set; }
    public Guid? RequestUserId { get; set; }
    public string RequestUserName { get; set; }
    public DateTime RequestDate { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    /// <summary>The room the parts come from.</summary>
    public Guid? RoomId { get; set; }
    /// <summary>For a move: the room the parts go to.</summary>
    public Guid? ToRoomId { get; set; }
    /// <summary>Where the parts will be used.</summary>
    public string UserPlace { get; set; }
    public string Remark { get; set; }
    public int? BusinessType { get; set; }
    public string BusinessNo { get; set; }
    public string BusinessName { get; set; }
    public DateTime? PlanUseTime { get; set; }
    /// <summary>The approval process started for the form.</summary>
    public string WorkflowTemplateInstanceId { get; set; }
    public string CancelRemark { get; set; }
    /// <summary>The number an outside system gave the form when it was handed over.</summary>
    public string DockNo { get; set; }
    public List<RequestProductFormItemEntity> RequestProductFormItems { get; set; } = new();

    protected RequestProductFormEntity() { }

    public RequestProductFormEntity(Guid id) : base(id) { }

    /// <summary>Tells the other systems (distributed event, sent when the form is saved) that the form was taken.</summary>
    public void PublishDistributedEventData(string roomCode, string roomName)
    {
        AddDistributedEvent(new RequestProductFormEto
        {
            Id = Id,
            TenantId = TenantId,
            Code = Code,
            Title = Title,
            RequestUserId = RequestUserId,
            RequestUserName = RequestUserName,
            RequestOrganizationUnitId = RequestOrganizationUnitId,
            RequestOrganizationUnitName = RequestOrganizationUnitName,
            RoomCode = roomCode,
            RoomName = roomName,
            BusinessType = BusinessType,
            BusinessNo = BusinessNo,
            BusinessName = BusinessName,
            PlanUseTime = PlanUseTime,
            Items = RequestProductFormItems.ConvertAll(i => new RequestProductFormEto.Item
            {
                ProductId = i.ProductId,
                ProductCode = i.ProductCode,
                ProductName = i.ProductName,
                Num = i.Num
            })
        });
    }
}
