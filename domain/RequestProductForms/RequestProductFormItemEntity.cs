using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.SparePart.RequestProductForms;

/// <summary>One line of a request form.</summary>
public class RequestProductFormItemEntity : FullAuditedEntity<long>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public Guid RequestProductFormId { get; set; }
    public Guid ProductId { get; set; }
    /// <summary>Empty until the parts are taken out of a given SKU.</summary>
    public Guid ProductSkuId { get; set; }
    public string ProductCode { get; set; }
    public string ProductName { get; set; }
    public string ProductSpec { get; set; }
    public int Num { get; set; }
    public string Remark { get; set; }
    /// <summary>The room the line takes its stock from, where the line names one.</summary>
    public Guid? RoomId { get; set; }
    /// <summary>Where the line stands in the requisition's course.</summary>
    public HighValueConsumableMaterialStateEnum MaterialRequisitionsFormStatus { get; set; }
    /// <summary>The quantity the director approved.</summary>
    public int QuantityRequisitionDirectorLead { get; set; }
    /// <summary>The form of the line.</summary>
    public RequestProductFormEntity RequestProductFormEntity { get; set; }

    public RequestProductFormItemEntity() { }

    public RequestProductFormItemEntity(long id) : base(id) { }
}
