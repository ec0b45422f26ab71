using System;
using System.Collections.Generic;
using SparePart.Core;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.StoreFroms;

/// <summary>A store form: goods put in, taken out or counted in a store room.</summary>
public class StoreFormEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public StoreFormOperateTypeEnum FormType { get; set; }
    public string Title { get; set; }
    /// <summary>The form's number, e.g. CK202601010001 for the first outbound form of a day.</summary>
    public string Batch { get; set; }
    public string FormNo { get; set; }
    public DateTime FormDate { get; set; }
    public string StoreName { get; set; }
    public DateTime? StartDate { get; set; }
    public string Review { get; set; }
    public string StoreFormRemark { get; set; }
    /// <summary>The pictures' addresses, comma-separated.</summary>
    public string StoreFormImages { get; set; }
    public string SignatureImages { get; set; }
    public Guid? OperatorId { get; set; }
    public string OperatorName { get; set; }
    public DateTime OperationTime { get; set; }
    /// <summary>The signed-in user who made the form.</summary>
    public Guid? UserId { get; set; }
    public int? FormBusinessType { get; set; }
    public Guid? StockCheckFormId { get; set; }
    public bool IsFinished { get; set; }
    public bool IsOperatingSystemOfWms { get; set; }
    /// <summary>The request form whose goods this form issued.</summary>
    public Guid? RequestFormId { get; set; }
    public Guid? RequestOrganizationUnitId { get; set; }
    public string RequestOrganizationUnitName { get; set; }
    public List<StoreFormItemEntity> StoreFormItems { get; set; } = new();

    /// <summary>A new form with an id of its own, so that lines can point to it before it is saved.</summary>
    public StoreFormEntity() : this(Guid.NewGuid()) { }

    public StoreFormEntity(Guid id) : base(id) { }

    /// <summary>Whether the form puts goods in.</summary>
    public bool IsInStore() => FormType is StoreFormOperateTypeEnum.In or StoreFormOperateTypeEnum.Fault
        or StoreFormOperateTypeEnum.Backflow or StoreFormOperateTypeEnum.OpeningBalance or StoreFormOperateTypeEnum.ProductBinding;

    /// <summary>Whether the form takes goods out.</summary>
    public bool IsOutStore() => FormType is StoreFormOperateTypeEnum.Out or StoreFormOperateTypeEnum.Reject
        or StoreFormOperateTypeEnum.Loss or StoreFormOperateTypeEnum.Scrap or StoreFormOperateTypeEnum.ProductSend
        or StoreFormOperateTypeEnum.OtherOut;
}
